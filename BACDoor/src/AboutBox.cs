using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace BACDoor
{
    /// <summary>
    /// The About dialog: the program's name and version.
    /// </summary>
    public class AboutBox : Window
    {
        public AboutBox()
        {
            // Name and version come from the executing assembly, so they follow whichever assembly
            // this class is compiled into.
            var name = Assembly.GetExecutingAssembly().GetName();
            Title = "About " + name.Name;
            Content = new TextBlock { Text = name.Name + " " + name.Version, Margin = new Thickness(20) };
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }
}
