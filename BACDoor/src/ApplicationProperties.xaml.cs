/*
 * Window that shows a list of external command strings; callers fill it with SetExternals and read
 * it back with GetExternals, and the view is bound to one observable collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace BACDoor
{
    public partial class ApplicationProperties : Window
    {
        ObservableCollection<BindableString> externals = new ObservableCollection<BindableString>();
        public ApplicationProperties ()
        {
            InitializeComponent ();
        }

        public ObservableCollection<BindableString> Externals { get => externals; set => externals = value; }
        #region Externals
        internal void SetExternals (List<BindableString> externs)
        {
            ExternView.DataContext = this;
            // Refills the existing collection rather than replacing it, so the bound view sees
            // each change.
            Externals.Clear ();
            externs.ForEach (g => Externals.Add (g));
        }
        internal List<BindableString> GetExternals ()
        {
            // Returns a new list over the same items, so the caller can change the list without
            // touching the view.
            return new List<BindableString> (Externals);
        }
        #endregion
    }
}
