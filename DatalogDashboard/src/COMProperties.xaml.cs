/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace DatalogDashboard
{
    public partial class COMProperties : UserControl
    {
        public COMProperties()
        {
            InitializeComponent();
        }
    }
}
