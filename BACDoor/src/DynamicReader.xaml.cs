/*
 * Code-behind for a view that shows a ParameterGroup's read-only parameters, polls their values
 * over the network, and lets the user add or remove parameters on the matching static layout tab.
 * Context-menu clicks raise DropParameterRequested or AddParameterRequested. The constructor
 * subscribes this class's own handlers to those events, and they edit the StaticTab whose GUID
 * equals the group's GUID. Polling runs through one NetworkParameterValueUpdater per instance,
 * over DataContext's ReadOnlyParameters, and is started or stopped by connection-status events or
 * by direct calls. Hovering over a bit-vector value shows the name of the bit under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SoldaLin;

namespace BACDoor
{
    public partial class DynamicReader
    {
        /// <summary>
        /// When true, a connection-status event stops polling instead of starting it; a direct call
        /// to Start does not check this flag.
        /// </summary>
        public bool DisableScan;

        /// <summary>
        /// Start, Stop, ReadParameters and SetUpdateRateInMs all act on this one updater, so the
        /// polling state lives here.
        /// </summary>
        private readonly NetworkParameterValueUpdater updater = new NetworkParameterValueUpdater();

        public DynamicReader()
        {
            InitializeComponent();
            // The view handles its own request events, so a context-menu click leads back into the
            // page-management methods below.
            DropParameterRequested += PageDropParameterRequested;
            AddParameterRequested += PageAddParameterRequested;
        }

        private void ValueMouseMove(object sender, MouseEventArgs e)
        {
            var txtbox = sender as TextBox;
            if (txtbox == null)
            {
                return;
            }

            // Index of the character under the pointer; -1 means the pointer is not over any text.
            int index = txtbox.GetCharacterIndexFromPoint(e.GetPosition(txtbox), true);
            if (index == -1)
            {
                return;
            }

            BindingExpression be = BindingOperations.GetBindingExpression(txtbox, TextBox.TextProperty);
            if (be == null)
            {
                return;
            }

            var parameter = (Parameter) be.DataItem;
            if (!parameter.Description.Scale.Equals("bit vector", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Characters map onto bits right to left: index 0 shows BitField[15] and index 15
            // shows BitField[0]. The Count check keeps 15 - index below the number of names, so
            // with 8 names only indexes 8 to 15 get a tooltip.
            if (parameter.Description.BitField != null &&
                parameter.Description.BitField.Count() > 15 - index)
            {
                txtbox.ToolTip = parameter.Description.BitField[15 - index];
            }
        }

        #region PAGE MANAGEMENT

        // remove a parameter from the page.

        private void PageDropParameterRequested(object sender, EventArgs e)
        {
            // RaiseDropEvent passes the row's Parameter as sender, so a null or non-Parameter
            // sender is ignored here.
            Parameter sourceParameter = sender as Parameter;
            if (sourceParameter == null)
            {
                return;
            }

            ParameterGroup parent = DataContext as ParameterGroup;

            DropParameterFromPage(sourceParameter, parent);
        }

        private void DropParameterFromPage(Parameter p, ParameterGroup parameters)
        {
            IEnumerable<ParameterDescription> source = ParameterController.PModel.ParameterDescriptions;

            // The page's group and its layout tab are linked by GUID, and only the first matching
            // tab is edited.
            StaticTab tab = ParameterController.PModel.Layout.StaticTabs.Where(g => g.GUID.Equals(parameters.GUID))
                .FirstOrDefault();

            if (tab == null)
            {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType)
                    .Debug("No static tabs declared. Cannot remove parameter");
                return;
            }

            // Only read-only parameters are removed; a parameter that is not in that list leaves
            // the tab unchanged. Entries match by address, and only the first match is removed.
            if (parameters.ReadOnlyParameters.Contains(p))
            {
                var readOnly = tab.ReadOnly.Where(i => i.Address == p.Description.Address);
                tab.ReadOnly.Remove(readOnly.First());
            }

            // Reset the datagrid
            ParameterController.PModel.ParameterDescriptions = source;
        }

        // add parameter to page

        private void PageAddParameterRequested(object sender, EventArgs e)
        {
            // The sender (an AccessEnumeration value) and any placement in the event args are not
            // read; every request adds read-only entries.
            AddParameterToPage(AccessEnumeration.R);
        }

        private void AddParameterToPage(AccessEnumeration? access)
        {
            // Modal picker listing every parameter description, sorted by name.
            var selector = new ParameterSelector
            {
                DataContext =
                    ParameterController.PModel.ParameterDescriptions.OrderBy(g => g.Name)
            };

            selector.ShowDialog();

            // Only an explicit false cancels; a null DialogResult still goes on to use
            // SelectedParameters.
            if (selector.DialogResult.HasValue)
            {
                if (!selector.DialogResult.Value)
                {
                    return;
                }
            }

            List<ParameterDescription> p = selector.SelectedParameters;

            IEnumerable<ParameterDescription> source = ParameterController.PModel.ParameterDescriptions;

            ParameterGroup parameterGroup = DataContext as ParameterGroup;

            // The null check inside the predicate makes a missing group match no tab, so that case
            // ends in the log-and-return branch below.
            StaticTab tab =
                ParameterController.PModel.Layout.StaticTabs.Where(g => (parameterGroup != null && g.GUID == parameterGroup.GUID))
                    .FirstOrDefault();

            if (tab == null)
            {
                LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType)
                    .Debug("No static tabs declared. Cannot add parameter");
                return;
            }

            // Each selected description becomes a new entry with Order 0 in one list chosen by
            // access: R adds to ReadOnly, S to Write and W to Temp. A null access adds nothing,
            // and an address already on the tab gets a second entry.
            foreach (ParameterDescription pd in p)
            {
                if (access == AccessEnumeration.R)
                {
                    tab.ReadOnly.Add(new ScreenGroupItem
                    {
                        Address = pd.Address,
                        Order = 0
                    });
                }

                if (access == AccessEnumeration.S)
                {
                    tab.Write.Add(new ScreenGroupItem
                    {
                        Address = pd.Address,
                        Order = 0
                    });
                }

                if (access == AccessEnumeration.W)
                {
                    tab.Temp.Add(new ScreenGroupItem
                    {
                        Address = pd.Address,
                        Order = 0
                    });
                }
            }

            // Reset the datagrid
            ParameterController.PModel.ParameterDescriptions = source;
        }

        #endregion

        #region reader control

        public void Stop()
        {
            this.updater.StopPoll();
        }

        public void HandleNetworkConnectedEvent(object sender, EventArgs e)
        {
            var ev = (CommunicationStatusEventArgs) e;
            if (ev == null)
            {
                return;
            }

            // Polling stops both when scanning is disabled and when the connection reports closed.
            if (this.DisableScan || !ev.IsOpen)
            {
                this.updater.StopPoll();
                return;
            }

            this.Start();
        }

        public void ReadParameters()
        {
            var parameters = DataContext as ParameterGroup;
            if (parameters == null)
            {
                return;
            }

            // A single read of the group's read-only parameters, separate from the polling loop.
            this.updater.Read(parameters.ReadOnlyParameters);
        }

        public void SetUpdateRateInMs(int ms)
        {
            // The rate is passed straight to the updater; whether a running poll picks it up
            // depends on the updater.
            this.updater.UpdateRateInMs = ms;
        }

        public void Start()
        {
            var parameters = DataContext as ParameterGroup;
            if (parameters == null)
            {
                return;
            }

            // Polls the group's read-only list; if DataContext is not a ParameterGroup, nothing
            // starts.
            this.updater.StartPoll(parameters.ReadOnlyParameters);
        }

        #endregion

        #region events

        public event EventHandler DropParameterRequested;

        private void RaiseDropEvent(Parameter source)
        {
            if (DropParameterRequested != null)
            {
                // The Parameter travels as sender, which is where PageDropParameterRequested reads
                // it.
                DropParameterRequested(source, new EventArgs());
            }
        }

        public event EventHandler AddParameterRequested;

        private void RaiseAddEvent(AccessEnumeration source)
        {
            if (AddParameterRequested != null)
            {
                // The access value is sent as the sender, with empty args.
                AddParameterRequested(source, new EventArgs());
            }
        }

        private void RaiseAddEvent(AccessEnumeration source, Parameter placement)
        {
            if (AddParameterRequested != null)
            {
                // The placement is the row the menu was opened on, carried in ParameterEventArgs.
                AddParameterRequested(source, new ParameterEventArgs {SourceParameter = placement});
            }
        }

        #endregion

        #region context menu handling

        private void RemoveParamClick(object sender, RoutedEventArgs e)
        {
            // The clicked MenuItem's parent ContextMenu supplies PlacementTarget, the element the
            // menu was opened on.
            ContextMenu cm =
                (ContextMenu) ItemsControl.ItemsControlFromItemContainer((MenuItem) e.OriginalSource);

            UIElement target = cm.PlacementTarget;

            if (target == null)
            {
                return;
            }

            Label lbl = target as Label;
            if (lbl == null)
            {
                return;
            }

            // A row label's Content is bound to its Parameter, so the binding's DataItem recovers
            // that row.
            BindingExpression be = lbl.GetBindingExpression(ContentProperty);
            if (be == null)
            {
                return;
            }

            object rowItem = be.DataItem;

            RaiseDropEvent(rowItem as Parameter);
        }

        private void AddParamClick(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = ((ContextMenu)ItemsControl.ItemsControlFromItemContainer((MenuItem)e.OriginalSource));

            UIElement target = cm.PlacementTarget;

            if (target == null)
                return;

            Label lbl = target as Label;
            if (lbl == null)
            {

                // If the menu was opened on the list itself rather than on a row, an add is
                // requested with no placement; any other target does nothing.
                if (!(target is ListView))
                    return;

                RaiseAddEvent(AccessEnumeration.R);
                return;
            }


            BindingExpression be = lbl.GetBindingExpression(ContentProperty);
            if (be == null)
                return;

            object rowItem = be.DataItem;

            // If the menu was opened on a row label, an add is requested at that row's Parameter,
            // which is null if the bound item is not a Parameter.
            RaiseAddEvent(AccessEnumeration.R, rowItem as Parameter);
        }

        #endregion
    }
}
