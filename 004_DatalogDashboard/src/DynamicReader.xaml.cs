using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System;

namespace DatalogDashboard
{
    public partial class DynamicReader : UserControl, IComponentConnector, IStyleConnector
    {
        internal ListView DisplayOnlyGrid;
        private bool _contentLoaded;

        public DynamicReader()
        {
            this.InitializeComponent();
        }

        private void ValueMouseMove(object sender, MouseEventArgs e)
        {
            if (!(sender is TextBox tb))
            {
                return;
            }

            int characterIndexFromPoint = tb.GetCharacterIndexFromPoint(e.GetPosition(tb), true);
            if (characterIndexFromPoint == -1)
            {
                return;
            }

            BindingExpression bindingExpression = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
            if (bindingExpression == null)
            {
                return;
                
            }

            if (!(bindingExpression.DataItem is Parameter parameter))
            {
                return;
            }

            if (!parameter.Description.Scale.Equals("bit vector", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (parameter.Description.BitField != null &&
                parameter.Description.BitField.Count() > 15 - characterIndexFromPoint)
            {
                tb.ToolTip = parameter.Description.BitField[15 - characterIndexFromPoint];
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }

            this._contentLoaded = true;
            Uri resourceLocater = new Uri("/DatalogDashboard;component/dynamicreader.xaml", UriKind.Relative);
            Application.LoadComponent(this, resourceLocater);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 2)
            {
                this.DisplayOnlyGrid = (ListView) target;
            }
            else
            {
                this._contentLoaded = true;
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            if (connectionId == 1)
            {
                ((TextBox) target).MouseMove += this.ValueMouseMove;
            }
        }
    }
}
