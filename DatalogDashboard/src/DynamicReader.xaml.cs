/*
 * Code-behind for the parameter reader view. When the pointer is over a value box bound to a
 * bit-vector Parameter, its mouse-move handler shows the name of the bit under the pointer as the
 * box's tooltip.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace DatalogDashboard
{
    public partial class DynamicReader : UserControl
    {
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

            // Only parameters whose scale is "bit vector", in any letter case, get bit tooltips;
            // other boxes keep their tooltip unchanged.
            if (!parameter.Description.Scale.Equals("bit vector", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Bits are shown most significant first, so character index i is bit 15 - i. Hovering
            // the rightmost of 16 characters (index 15) shows BitField[0]; the count check skips
            // bits that have no name.
            if (parameter.Description.BitField != null &&
                parameter.Description.BitField.Count() > 15 - characterIndexFromPoint)
            {
                tb.ToolTip = parameter.Description.BitField[15 - characterIndexFromPoint];
            }
        }
    }
}
