using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System;

namespace DatalogDashboard
{
    public partial class COMProperties : UserControl, IComponentConnector
    {
        internal ComboBox PortsComboBox;
        internal ComboBox BaudComboBox;
        internal Button Connect;
        internal CheckBox rxIndicator;
        internal CheckBox txIndicator;
        internal TextBox ChecksumErrorCountLabel;
        internal TextBox TimeoutErrorCountLabel;
        private bool _contentLoaded;

        public COMProperties()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;
            Uri resourceLocater = new Uri("/DatalogDashboard;component/comproperties.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    PortsComboBox = (ComboBox) target;
                    break;

                case 2:
                    BaudComboBox = (ComboBox) target;
                    break;

                case 3:
                    Connect = (Button) target;
                    break;

                case 4:
                    rxIndicator = (CheckBox) target;
                    break;

                case 5:
                    txIndicator = (CheckBox) target;
                    break;

                case 6:
                    ChecksumErrorCountLabel = (TextBox) target;
                    break;

                case 7:
                    TimeoutErrorCountLabel = (TextBox) target;
                    break;

                default:
                    _contentLoaded = true;
                    break;
            }
        }
    }
}
