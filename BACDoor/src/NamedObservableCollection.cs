/*
 * An observable collection with a name, a visibility flag and a selected item, used like a set of
 * tabs: selecting an item makes it visible and hides the one selected before. The collection has a
 * visibility flag of its own, so a collection of these collections can select among its members.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BACDoor
{
    public class NamedObservableCollection<T> : ObservableCollection<T>, IProvideVisibilityBool
        where T : class, IProvideVisibilityBool
    {
        private string name;
        
        private bool isVisible;

        private T selectedItem;

        public string Name
        {
            get { return name; }
            // A name change raises NameChanged, not PropertyChanged.
            set
            {
                name = value;
                if (NameChanged != null)
                    NameChanged(this, new PropertyChangedEventArgs("Name"));
            }
        }

        public event PropertyChangedEventHandler NameChanged;

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; OnPropertyChanged(new PropertyChangedEventArgs("IsVisible")); }
        }

        public T SelectedItem
        {
            get
            {
                return selectedItem;
            }

            // The value must not be null; selecting the current item again leaves it visible.
            set { 
                if (selectedItem != null)
                    selectedItem.IsVisible = false;
                value.IsVisible = true;
                selectedItem = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));
            }
        }
    }
}
