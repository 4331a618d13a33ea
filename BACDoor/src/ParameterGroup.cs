/*
 * Holds a named group of parameters split into saved, read-only and temporary collections, plus
 * four grid row and column sizes that default to GridLength.Auto. The sizes live in dependency
 * properties so WPF can bind and style them, while their CLR setters and the GroupName setter also
 * raise PropertyChanged for INotifyPropertyChanged listeners.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace BACDoor
{
    public class ParameterGroup : DependencyObject, INotifyPropertyChanged, IProvideVisibilityBool
    {
        public static readonly DependencyProperty Row1HeightProperty = DependencyProperty.Register(
            "Row1Height", typeof(GridLength), typeof(DynamicPage), new FrameworkPropertyMetadata(GridLength.Auto));

        public GridLength Row1Height
        {
            // Returns GridLength.Auto until a value has been set.
            get { return (GridLength) GetValue(Row1HeightProperty); }
            set
            {
                // Raises PropertyChanged on every call, even when the value is unchanged; a
                // binding or style that writes Row1HeightProperty through SetValue skips this
                // wrapper and so raises no PropertyChanged.
                SetValue(Row1HeightProperty, value);
                NotifyPropertyChanged("Row1Height");
            }
        }

        public static readonly DependencyProperty Row2HeightProperty = DependencyProperty.Register(
            "Row2Height", typeof(GridLength), typeof(DynamicPage), new FrameworkPropertyMetadata(GridLength.Auto));

        public GridLength Row2Height
        {
            get { return (GridLength) GetValue(Row2HeightProperty); }
            set
            {
                SetValue(Row2HeightProperty, value);
                NotifyPropertyChanged("Row2Height");
            }
        }

        public static readonly DependencyProperty Column2WidthProperty = DependencyProperty.Register(
            "Column2Width", typeof(GridLength), typeof(DynamicPage), new FrameworkPropertyMetadata(GridLength.Auto));

        public GridLength Column2Width
        {
            get { return (GridLength) GetValue(Column2WidthProperty); }
            set
            {
                SetValue(Column2WidthProperty, value);
                NotifyPropertyChanged("Column2Width");
            }
        }

        public static readonly DependencyProperty Column1WidthProperty = DependencyProperty.Register(
            "Column1Width", typeof(GridLength), typeof(DynamicPage), new FrameworkPropertyMetadata(GridLength.Auto));

        public GridLength Column1Width
        {
            get { return (GridLength) GetValue(Column1WidthProperty); }
            set
            {
                SetValue(Column1WidthProperty, value);
                NotifyPropertyChanged("Column1Width");
            }
        }

        public string GUID { get; set; }

        private string groupName;

        public string GroupName
        {
            get { return groupName; }
            set
            {
                // Unlike the size setters, an equal name is ignored so listeners hear only real
                // changes.
                if (groupName == value)
                {
                    return;
                }
                this.groupName = value;
                NotifyPropertyChanged("GroupName");
            }
        }


        /// <summary>
        /// Replacing a collection raises no PropertyChanged, so views bound to it keep the old
        /// instance, though additions and removals on that instance are still reported.
        /// </summary>
        public ObservableCollection<Parameter> SaveParameters { get; set; }
        public ObservableCollection<Parameter> ReadOnlyParameters { get; set; }
        public ObservableCollection<Parameter> TemporaryParameters { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            // The null check skips raising when nobody has subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Plain auto-property, so changing it notifies no listener.
        /// </summary>
        public bool IsVisible { get; set; }
    }
}
