using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using SoldaLin;
using Datalogging;
using Microsoft.Win32;

namespace BACDoor
{
	/// <summary>
	/// Interaction logic for DynamicPage.xaml
	/// </summary>
	public partial class DynamicPage
	{
		#region Private Fields

		private readonly IParameterValueUpdater _updater = new NetworkParameterValueUpdater();
		private readonly ObservableCollection<Parameter> _continuousWrites = new ObservableCollection<Parameter>();

		#endregion

		public DynamicPage()
		{
			InitializeComponent();
			DropParameterRequested += pageDropParameterRequested;
			AddParameterRequested += pageAddParameterRequested;
			ParameterReorderEvent += pageParameterReorderEvent;
            CommunicationSingleton.OpenStatusChanged += handleConnectionEvent;
			Dispatcher.ShutdownStarted += dpageUnloaded;
			// The tab control shows this one page for every group, so a poll stops when the
			// group changes, as it does when the page is hidden.
			DataContextChanged += (sender, e) => StopPoll();
		}

		private void handleConnectionEvent(object sender, EventArgs e)
		{
			// The direct cast throws if the event ever sends another EventArgs type, so the null
			// check only catches a null argument.
			var args = (CommunicationStatusEventArgs)e;
			if (args == null)
			{
				return;
			}

			// Only a visible page reads on connect; hidden pages read when shown, through
			// userControlIsVisibleChanged.
			if (args.IsOpen && IsVisible)
			{
				RefreshParameters();
			}
		}

		/// <summary>
		/// Public method used to refresh the parameters displayed on the page.
		/// This method presumes that it will be okay to read/write all parameters
		/// on the page (except for watchdog parameters)/
		/// </summary>
		public void RefreshParameters()
		{
			try
			{
				var ctx = DataContext as ParameterGroup;
				if (ctx != null)
				{
					// Each list is read in turn; a failure in any read leaves both write buttons
					// disabled, so nothing is written from values that were not read back.
					readParameters(ctx.ReadOnlyParameters);
					readParameters(ctx.SaveParameters);
					// Save_Write is enabled only after the save list reads, and Temp_Write only
					// after the temporary list reads.
					Save_Write.IsEnabled = true;
					readParameters(ctx.TemporaryParameters);
					Temp_Write.IsEnabled = true;
				}
			}
			catch (Exception ex)
			{
				Save_Write.IsEnabled = false;
				Temp_Write.IsEnabled = false;
				handleParameterReadException(ex);
			}
		}

		private void handleParameterReadException(Exception ex)
		{
			LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
			try
			{
				MessageBox.Show("Error reading parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
			catch // Exception will throw if not originally executed on parent thread.
			{
				Dispatcher.BeginInvoke((Action) (() => MessageBox.Show("Error reading parameters", "Error",
					MessageBoxButton.OK, MessageBoxImage.Error)));
			}
		}

		/// <summary>
		/// Custom event handler used to force an update of binding if the key pressed isn't the default
		/// Enter key.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void forceUpdate(object sender, KeyEventArgs e)
		{
			var textBox = (TextBox)sender;
			var bindingExpression = textBox.GetBindingExpression(TextBox.TextProperty);
		}

		/// <summary>
		/// Handles the Click event of the pollClick control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void pollClick(object sender, RoutedEventArgs e)
		{
			if ((Poll_Button.IsChecked != null) && (bool) Poll_Button.IsChecked)
			{
				var ctx = DataContext as ParameterGroup;
				if (ctx != null)
				{
					_updater.StartPoll(ctx.ReadOnlyParameters);
				}
			}
			else
			{
				_updater.StopPoll();
			}

			// Rebinding IsChecked to the updater's Updating property lets the button show the real
			// poll state instead of the user's click.
			var isCheckedBinding = new Binding("Updating");
			isCheckedBinding.Source = _updater;
			((ToggleButton)sender).SetBinding(ToggleButton.IsCheckedProperty, isCheckedBinding);
		}

		/// <summary>
		/// Handles the Click event of the readButtonClick control. Handles exceptions thrown for
		/// communication link.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void readButtonClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var ctx = DataContext as ParameterGroup;
				if (ctx != null)
				{
					readParameters(ctx.ReadOnlyParameters);
				}
			}
			catch (Exception ex)
			{
				handleParameterReadException(ex);
			}
		}

		/// <summary>
		/// Reads the parameters.
		/// </summary>
		/// <param name="parameters">The parameters.</param>
		/// <exception cref="System.ArgumentNullException">parameters</exception>
		private void readParameters(ObservableCollection<Parameter> parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}

			_updater.Read(parameters);
		}

		/// <summary>
		/// Handles the Click event of the tempReadClick control. Handles exceptions thrown with
		/// communication link.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void tempReadClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var ctx = DataContext as ParameterGroup;
				if (ctx != null)
				{
					readParameters(ctx.TemporaryParameters);
				}
			}
			catch (Exception ex)
			{
				Temp_Write.IsEnabled = false;
				handleParameterReadException(ex);
			}
		}

		/// <summary>
		/// Handles the Click event of the tempWriteClick control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void tempWriteClick(object sender, RoutedEventArgs e)
		{
			var ctx = DataContext as ParameterGroup;
			if (ctx != null)
			{
				try
				{
					_updater.Write(ctx.TemporaryParameters);
				}
				catch (Exception ex)
				{
					LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
					MessageBox.Show("Error writing parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Handles the Click event of the saveReadClick control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void saveReadClick(object sender, RoutedEventArgs e)
		{
			try
			{
				var ctx = DataContext as ParameterGroup;
				if (ctx != null)
				{
					readParameters(ctx.SaveParameters);
				}
			}
			catch (Exception ex)
			{
				Save_Write.IsEnabled = false;
				handleParameterReadException(ex);
			}
		}

		/// <summary>
		/// Handles the Click event of the saveWriteClick control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void saveWriteClick(object sender, RoutedEventArgs e)
		{
			var ctx = DataContext as ParameterGroup;
			if (ctx != null)
			{
				try
				{
					_updater.Write(ctx.SaveParameters);
				}
				catch (Exception ex)
				{
					LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
					MessageBox.Show("Error writing parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
		}

		/// <summary>
		/// Handles the IsVisibleChanged event of the userControlIsVisibleChanged control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
		private void userControlIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// NewValue is a boxed bool, so the parse recovers the new visibility. Polling stops
			// whenever the page is hidden.
			if (!bool.Parse(e.NewValue.ToString()))
			{
				StopPoll();
			}
			else
			{
                if (CommunicationSingleton.Object().IsOpen)
                {
                    RefreshParameters();
                }
			}
		}

		/// <summary>
		/// Stops the poll.
		/// </summary>
		public void StopPoll()
		{
			try
			{
				_updater.StopPoll();
			}
			catch (Exception ex)
			{
				LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
				// The second StopPoll is not guarded, so if it throws again the exception leaves
				// this method.
				_updater.StopPoll();
			}
		}

		#region writing from screen
		/// <summary>
		/// Handles the KeyDown event of the valueKeyDownHex control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void valueKeyDownHex(object sender, KeyEventArgs e)
		{
			try
			{
				updateSingleBinding(e, sender);
			}
			catch (Exception ex)
			{
				LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
				MessageBox.Show("Error writing parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Handles the KeyDown event of the valueKeyDownNum control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void valueKeyDownNum(object sender, KeyEventArgs e)
		{
			try
			{
				updateSingleBinding(e, sender);
			}
			catch (Exception ex)
			{
				LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
				MessageBox.Show("Error writing parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Updates the single binding.
		/// </summary>
		/// <param name="e">The e.</param>
		/// <param name="sender">The sender.</param>
		private void updateSingleBinding(KeyEventArgs e, object sender)
		{
			// Only Return commits an edit; other keys leave the text in the box without writing
			// it.
			if (e.Key != Key.Return)
			{
				return;
			}

			BindingExpression be = BindingOperations.GetBindingExpression((TextBox) sender, TextBox.TextProperty);
			if (be != null)
			{
				var param = (Parameter) be.DataItem;
				// The source is updated before the write, so the value sent to the device is the
				// one just typed.
				be.UpdateSource();
				_updater.Write(new ObservableCollection<Parameter>() {param});
			}
		}

		/// <summary>
		/// Handles the KeyDown event of the valueKeyDownBit control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="KeyEventArgs"/> instance containing the event data.</param>
		private void valueKeyDownBit(object sender, KeyEventArgs e)
		{
			try
			{
				updateSingleBinding(e, sender);
			}
			catch (Exception ex)
			{
				LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
				MessageBox.Show("Error writing parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		#endregion

		#region parameter drag and drop

		public event EventHandler DropParameterRequested;

		/// <summary>
		/// Raises the drop event.
		/// </summary>
		/// <param name="source">The source.</param>
		private void raiseDropEvent(Parameter source)
		{
			if (DropParameterRequested != null)
			{
				DropParameterRequested(source, new EventArgs());
			}
		}

		public event EventHandler AddParameterRequested;

		/// <summary>
		/// Raises the add event.
		/// </summary>
		/// <param name="source">The source.</param>
		private void RaiseAddEvent(AccessEnumeration source)
		{
			if (AddParameterRequested != null)
			{
				AddParameterRequested(source, new EventArgs());
			}
		}

		/// <summary>
		/// Raises the add event.
		/// </summary>
		/// <param name="source">The source.</param>
		/// <param name="placement">The placement.</param>
		private void RaiseAddEvent(AccessEnumeration source, Parameter placement)
		{
			if (AddParameterRequested != null)
			{
				AddParameterRequested(source, new ParameterEventArgs() {SourceParameter = placement});
			}
		}

		/// <summary>
		/// Handles the click event of the removeParamClick control. Determines
		/// the source by finding the label that originally spawned the context menu.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void removeParamClick(object sender, RoutedEventArgs e)
		{
			Parameter source;
			if (!getParameter(e, out source))
			{
				return;
			}
			raiseDropEvent(source);
			RefreshParameters();
		}

		/// <summary>
		/// Gets the parameter.
		/// </summary>
		/// <param name="e">The e.</param>
		/// <param name="source">The source.</param>
		/// <returns></returns>
		private static bool getParameter(RoutedEventArgs e, out Parameter source)
		{
			source = null;
			var menuItem = (MenuItem)e.OriginalSource;
			// Assumes the click came from a MenuItem inside a ContextMenu; any other source throws
			// an invalid cast.
			var ctxtMenu = (ContextMenu)ItemsControl.ItemsControlFromItemContainer(menuItem);
			var label = ctxtMenu.PlacementTarget as Label;

			if (label == null)
			{
				return false;
			}

			var be = label.GetBindingExpression(ContentControl.ContentProperty);
			if (be == null)
			{
				return false;
			}

			// Returns true even when DataItem is not a Parameter, in which case source is null.
			source = be.DataItem as Parameter;

			return true;
		}

		/// <summary>
		/// Handles the click event of the addParamClick control. Determines the source either by
		/// finding the label that spawned the context menu or the listview itself.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void addParamClick(object sender, RoutedEventArgs e)
		{
			var menuitem = (MenuItem) e.OriginalSource;
			var ctxmenu = (ContextMenu) ItemsControl.ItemsControlFromItemContainer(menuitem);
			var item = ctxmenu.PlacementTarget;
			if (item == null)
			{
				return;
			}

			var label = item as Label;

			if (label == null) // context menu not spawned by clicking parameter
			{
				var view = item as ListView;
				if (view == null)
				{
					return;
				}
				if (ReferenceEquals(view, WriteSaveGrid)) // parameter is in write save grid
				{
					RaiseAddEvent(AccessEnumeration.S);
				}
				else if (ReferenceEquals(view, DisplayOnlyGrid)) // parameter is in display only grid
				{
					RaiseAddEvent(AccessEnumeration.R);
				}
				else if (ReferenceEquals(view, DisplayTempGrid)) // Using temporary grid
				{
					RaiseAddEvent(AccessEnumeration.W);
				}
			}
			else // context menu spawn by parameter
			{
				var be = label.GetBindingExpression(ContentControl.ContentProperty);
				if (be == null)
				{
					return;
				}
				var source = be.DataItem;
				// The grid is found by walking up the visual tree from the label, so the new
				// parameter goes into the same list as the one clicked.
				var view = findAncestor<ListView>(label);

				if (ReferenceEquals(view, WriteSaveGrid))
				{
					RaiseAddEvent(AccessEnumeration.S, source as Parameter);
				}
				else if (ReferenceEquals(view, DisplayOnlyGrid))
				{
					RaiseAddEvent(AccessEnumeration.R, source as Parameter);
				}
				else if (ReferenceEquals(view, DisplayTempGrid))
				{
					RaiseAddEvent(AccessEnumeration.W, source as Parameter);
				}
			}

			RefreshParameters();
		}
		
		/// <summary>
		/// Handles the DragEnter event of the gridDragEnter control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DragEventArgs"/> instance containing the event data.</param>
		private void gridDragEnter(object sender, DragEventArgs e)
		{
			// A drop is refused when the data is not a parameter, or when the grid that raised the
			// event is also the element under the pointer.
			if (!e.Data.GetDataPresent("myformat") || sender == e.Source)
			{
				e.Effects = DragDropEffects.None;
			}
		}

		/// <summary>
		/// Finds the ancestor, if any, of specified type.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="current">The current dependency parent.</param>
		/// <returns>Parent of type T; null if no such parent exists.</returns>
		private static T findAncestor<T>(DependencyObject current) where T: DependencyObject
		{
			do
			{
				var ancestor = current as T;
				if (ancestor != null)
				{
					return ancestor;
				}
				current = VisualTreeHelper.GetParent(current);
			} while (current != null);
			return null;
		}


		/// <summary>
		/// Handles the PreviewMouseMove event of the gridPreviewMouseMove control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
		private void gridPreviewMouseMove(object sender, MouseEventArgs e)
		{
			var view = sender as ListBox;
			if (view == null)
			{
				return;
			}

			if (Mouse.LeftButton != MouseButtonState.Pressed)
			{
				return;
			}

			// A drag starts only from a parameter label, so clicks on value boxes and empty grid
			// space do not begin a drag.
			if (findAncestor<Label>((DependencyObject) e.OriginalSource) == null)
			{
				return;
			}
			try
			{
				var originalSource = e.OriginalSource as Visual;
				if (originalSource == null)
				{
					return;
				}

				var parameterItem = findAncestor<ListViewItem>((DependencyObject) e.OriginalSource);
				if (parameterItem == null)
				{
					return;
				}

				var parameter = (Parameter) view.ItemContainerGenerator.ItemFromContainer(parameterItem);

				// The format name here is "myformat", the one gridDragEnter and gridDrop look for.
				var data = new DataObject("myformat", parameter);
				// DoDragDrop blocks until the drop finishes, and the reorder event is raised by
				// gridDrop during this call.
				DragDrop.DoDragDrop(view, data, DragDropEffects.Move | DragDropEffects.Scroll);
			}
			catch
			{
				// do nothing. Invalid call.
			}
		}

		/// <summary>
		/// Gets the access from the sender.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <returns>access enum or null if unable to parse</returns>
		private static AccessEnumeration? getAccess(object sender)
		{
			try
			{
				// Only a boxed AccessEnumeration gets through; the parse round-trips its name back
				// to the same value.
				if (sender is AccessEnumeration)
				{
					return
						(AccessEnumeration)
							Enum.Parse(typeof (AccessEnumeration), sender.ToString());
				}
				return null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Pages the drop parameter requested.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void pageDropParameterRequested(object sender, EventArgs e)
		{
			var p = sender as Parameter;
			if (p == null)
			{
				return;
			}
			var parameters = DataContext as ParameterGroup;
			dropParameterFromPage(p, parameters);
		}

		/// <summary>
		/// Drops the parameter from the ParameterGroup
		/// </summary>
		/// <param name="p">The p.</param>
		/// <param name="parameters">The parameters.</param>
		private void dropParameterFromPage(Parameter p, ParameterGroup parameters)
		{
			var l = ParameterController.PModel.ParameterDescriptions;

			var tabs = ParameterController.PModel.Layout.OuterTabs.SelectMany(g => g.NestedTabs).Where(h => h.GUID == parameters.GUID).ToList();

			// Only the first tab with this GUID is edited, and sgs.First() throws when no layout
			// item has the parameter's address. The three lists are checked in order, so a
			// parameter found in more than one list is removed only from the first.
			if (parameters.ReadOnlyParameters.Contains(p))
			{
				var sgs = tabs.SelectMany(g => g.ReadOnly.Where(h => h.Address == p.Description.Address));
				tabs.First().ReadOnly.Remove(sgs.First());
			}
			else if (parameters.SaveParameters.Contains(p))
			{
				var sgs = tabs.SelectMany(g => g.Write.Where(h => h.Address == p.Description.Address));
				tabs.First().Write.Remove(sgs.First());
			}
			else if (parameters.TemporaryParameters.Contains(p))
			{
				var sgs = tabs.SelectMany(g => g.Temp.Where(h => h.Address == p.Description.Address));
				tabs.First().Temp.Remove(sgs.First());
			}

			// Assigning the descriptions back to the model, even as the same instance, is the step
			// that makes the layout change take effect; removing this line leaves the edit to the
			// tab lists out of the screen.
			ParameterController.PModel.ParameterDescriptions = l;
		}

		/// <summary>
		/// Pages the add parameter requested.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void pageAddParameterRequested(object sender, EventArgs e)
		{
			var access = getAccess(sender);
			var parameters = DataContext as ParameterGroup;
			addParameterToPage(parameters, access);
		}

		/// <summary>
		/// Event handler for parameter reorder on a page.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void pageParameterReorderEvent(object sender, EventArgs e)
		{
			var parameters = DataContext as ParameterGroup;
			if (parameters == null)
			{
				return;
			}

			var args = e as ParameterEventArgs;
			if (args == null)
			{
				return;
			}

			var tabs = ParameterController.PModel.Layout.OuterTabs.SelectMany(g => g.NestedTabs).Where(h => h.GUID == parameters.GUID).ToList();

			ScreenGroupItem sourceGroup = null;
			ScreenGroupItem targetGroup = null;
			List<ScreenGroupItem> targetList = null;
			// Unlike removal, these checks are not else-if: if the source is in several lists, the
			// last match decides which list is reordered.
			if (parameters.ReadOnlyParameters.Contains(args.SourceParameter))
			{
				sourceGroup =
					tabs.First().ReadOnly.FirstOrDefault(g => g.Address == args.SourceParameter.Description.Address);
				targetGroup =
					tabs.First().ReadOnly.FirstOrDefault(g => g.Address == args.TargetParameter.Description.Address);
				targetList = tabs.First().ReadOnly;
			}
			if (parameters.SaveParameters.Contains(args.SourceParameter))
			{
				sourceGroup =
					tabs.First().Write.FirstOrDefault(g => g.Address == args.SourceParameter.Description.Address);
				targetGroup =
					tabs.First().Write.FirstOrDefault(g => g.Address == args.TargetParameter.Description.Address);
				targetList = tabs.First().Write;
			}
			if (parameters.TemporaryParameters.Contains(args.SourceParameter))
			{
				sourceGroup =
					tabs.First().Temp.FirstOrDefault(g => g.Address == args.SourceParameter.Description.Address);
				targetGroup =
					tabs.First().Temp.FirstOrDefault(g => g.Address == args.TargetParameter.Description.Address);
				targetList = tabs.First().Temp;
			}

			var l = ParameterController.PModel.ParameterDescriptions;
			if (sourceGroup != null && targetGroup != null)
			{
				// The dragged item takes the target's Order, then every other item at or past that
				// Order moves up by one, so the target and everything after it end up behind the
				// source. Example: orders A=0, B=1, C=2, drag C onto A gives C=0, A=1, B=2.
				sourceGroup.Order = targetGroup.Order;
				// targetList is null only when sourceGroup and targetGroup are both null, so this
				// loop is reached only once a list has been chosen.
				foreach (var item in targetList.Where(g => g.Order >= targetGroup.Order && g != sourceGroup))
				{
					item.Order += 1;
				}
			}
			// Assigned back even when nothing was reordered, so the model is re-applied on every
			// drop that reaches this handler.
			ParameterController.PModel.ParameterDescriptions = l;
		}

		/// <summary>
		/// Adds a parameter to the page.
		/// </summary>
		/// <param name="parameters">The parameters.</param>
		/// <param name="access">The access.</param>
		private void addParameterToPage(ParameterGroup parameters, AccessEnumeration? access)
		{
			var dlg = new ParameterSelector()
						  {
							  DataContext =
								  ParameterController.PModel.ParameterDescriptions.OrderBy(g => g.Name)
						  };
			dlg.ShowDialog();
			// A null DialogResult is let through, so closing the dialog without a result still
			// adds whatever SelectedParameters holds.
			if (dlg.DialogResult != null && !(bool)dlg.DialogResult)
			{
				return;
			}
			var list = dlg.SelectedParameters;

			var l = ParameterController.PModel.ParameterDescriptions;

			var tabs = ParameterController.PModel.Layout.OuterTabs.SelectMany(g => g.NestedTabs).Where(h => h.GUID == parameters.GUID).ToList();

			// With more than one nested tab carrying this group's GUID, tabs.First() could not be
			// relied on to pick the right tab, so the add is refused and only logged.
			if (tabs.Count > 1)
			{
				LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Debug("Multiple Innertabs returned the same GUID. Will not add a parameter");
				return;
			}

			foreach (var item in list)
			{
				if (access == AccessEnumeration.R)
				{
					// New items all start at Order 0; their relative position is set later by
					// dragging and reordering.
					tabs.First().ReadOnly.Add(new ScreenGroupItem() { Address = item.Address, Order = 0 });
				}
				if (access == AccessEnumeration.S)
				{
					tabs.First().Write.Add(new ScreenGroupItem() { Address = item.Address, Order = 0 });
				}
				if (access == AccessEnumeration.W)
				{
					tabs.First().Temp.Add(new ScreenGroupItem() { Address = item.Address, Order = 0 });
				}
			}
			// Reassigning the unchanged description list makes the model apply the newly added
			// layout items; without it the added parameters do not appear.
			ParameterController.PModel.ParameterDescriptions = l;
		}

		#endregion

		/// <summary>
		/// Occurs when the physical user requests a parameter reorder on the parameter group, via
		/// drag and drop on the UI.
		/// </summary>
		public event EventHandler ParameterReorderEvent;

		/// <summary>
		/// Handles the drag/drop event of the gridDrop control. Reorders the parameters according
		/// to drop location, and notifies others of the reorder
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="DragEventArgs"/> instance containing the event data.</param>
		private void gridDrop(object sender, DragEventArgs e)
		{
			if (!e.Data.GetDataPresent("myformat"))
			{
				return;
			}
			var dropParameter = e.Data.GetData("myformat") as Parameter;
			var source = e.OriginalSource as DependencyObject;
			if (source == null)
			{
				return;
			}
			var label = findAncestor<Label>(source);
			if (label == null)
			{
				return;
			}

			var be = label.GetBindingExpression(ContentControl.ContentProperty);
			if (be == null)
			{
				return;
			}

			var parameter = be.DataItem as Parameter;
			// Dropping a parameter on itself would raise a reorder with no change, so it is
			// ignored.
			if (ReferenceEquals(dropParameter, parameter))
			{
				return;
			}

			if (ParameterReorderEvent != null)
			{
				// The page subscribes to its own event, so pageParameterReorderEvent runs here;
				// other listeners get the same arguments.
				ParameterReorderEvent(parameter, new ParameterEventArgs() { SourceParameter = dropParameter, TargetParameter = parameter });
			}
		}

		/// <summary>
		/// Handles the MouseMove event of the valueMouseMove control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
		private void valueMouseMove(object sender, MouseEventArgs e)
		{
			var textBox = sender as TextBox;
			if (textBox == null)
			{
				return;
			}
			var charIndex = textBox.GetCharacterIndexFromPoint(e.GetPosition(textBox), true);
			if (charIndex == -1)
			{
				return;
			}

			var be = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
			if (be == null)
			{
				return;
			}

			var param = (Parameter)be.DataItem;
			if (!param.Description.Scale.Equals("bit vector", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// A bit-vector TextBox shows bit 15 as its first character, so character index i maps
			// to bit 15 - i; index 0 reads BitField[15], index 15 reads BitField[0]. The Count
			// check skips bits that have no name.
			if ((param.Description.BitField != null) && (param.Description.BitField.Count > 15 - charIndex))
			{
				textBox.ToolTip = param.Description.BitField[15 - charIndex];
			}
		}

		#region WatchdogKeepAlive

		/// <summary>
		/// Handles the Checked event of the watchdogChecked control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void watchdogChecked(object sender, RoutedEventArgs e)
		{
			var cb = sender as CheckBox;
			if (cb == null)
			{
				return;
			}
			var param = (Parameter)BindingOperations.GetBindingExpression(cb, ToggleButton.IsCheckedProperty)?.DataItem;
			if (param == null)
			{
				return;
			}

			// The OnValue is set on the bound parameter before it is added, so the continuous
			// writer sends the on value from its first cycle onward.
			param.Value.Value = param.Description.WatchdogValues.OnValue;
			_continuousWrites.Add(param);
			// StartContinuousWrite is called again with the same collection on each check, so
			// every watchdog currently checked stays in the writer's list.
			_updater.StartContinuousWrite(_continuousWrites);
		}

		/// <summary>
		/// Handles the Unchecked event of the watchdogUnchecked control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void watchdogUnchecked(object sender, RoutedEventArgs e)
		{
			var cb = sender as CheckBox;
			if (cb == null)
			{
				return;
			}
			var param = (Parameter)BindingOperations.GetBindingExpression(cb, ToggleButton.IsCheckedProperty)?.DataItem;
			if (param == null)
			{
				return;
			}

			// Removing the parameter from the continuous list first and then writing OffValue once
			// ensures the last value sent is the off value and is not overwritten by the
			// keep-alive loop.
			param.Value.Value = param.Description.WatchdogValues.OffValue;
			if (_continuousWrites.Contains(param))
			{
				_continuousWrites.Remove(param);
			}
			try
			{
				_updater.Write(new ObservableCollection<Parameter>() { param });
			}
			catch (Exception ex)
			{
				LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType)
							 .ErrorFormat("Error stopping Watchdog: {0}", ex);
			}
		}

		#endregion
		
		/// <summary>
		/// Handles dpage unloaded event, and tries to turn off the parameters
		/// that are being written continuously.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
		private void dpageUnloaded(object sender, EventArgs e)
		{
			// Runs at dispatcher shutdown and sends OffValue for every watchdog still held on;
			// failures are ignored because the application is already closing.
			try
			{
				foreach (var p in _continuousWrites)
				{
					p.Value.Value = p.Description.WatchdogValues.OffValue;
				}
				_updater.Write(_continuousWrites);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Writes parameters to the specified file
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void ExportParameters_OnClick(object sender, RoutedEventArgs e)
		{
			var parameters = DataContext as ParameterGroup;
			if (parameters == null)
			{
				return;
			}
			try
			{
				// The save list is read first so the file holds current device values; if the read
				// fails, the last known values are exported.
				_updater.Read(parameters.SaveParameters);
			}
			catch
			{
				// do not check return values, only attempting to update.
			}

			var fileParameters = new List<ParameterController.SerializableParameter>();
			foreach (var parameter in parameters.SaveParameters)
			{
				fileParameters.Add(new ParameterController.SerializableParameter() {
					Address = parameter.Description.Address.ToString(),
					Value = parameter.Value.Value.ToString()
				});
			}

			var dlg = new SaveFileDialog() { Filter = "Xml files (*.xml)|*.xml|All files (*.*)|*.*" };
			if (dlg.ShowDialog() != true)
			{
				return;
			}

			var serializer = new System.Xml.Serialization.XmlSerializer(typeof(List<ParameterController.SerializableParameter>));
			// StreamWriter creates the file or overwrites an existing one at the chosen path.
			using (var writer = new StreamWriter(dlg.FileName))
			{
				serializer.Serialize(writer, fileParameters);
			}
		}

		/// <summary>
		/// Handles the jump to web link event.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void jumpToWeb(object sender, RoutedEventArgs e)
		{
			Parameter parameter;
			if (getParameter(e, out parameter))
			{
				if (!string.IsNullOrEmpty(parameter.Description.Website))
				{
					// Process.Start opens the address with the shell's default handler for it.
					System.Diagnostics.Process.Start(parameter.Description.Website);
				}
			}
		}

		/// <summary>
		/// Handles the ContextMenuOpening event of the parameterModifyContextMenuOpening control.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="System.Windows.Controls.ContextMenuEventArgs"/> instance containing the event data.</param>
		private void parameterModifyContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			var label = e.Source as Label;
			if (label != null)
			{
				var cm = label.ContextMenu;
				var be = label.GetBindingExpression(ContentControl.ContentProperty);
				if (be == null)
				{
					return;
				}
				var parameter = be.DataItem as Parameter;
				showJumpToWeb(cm, parameter != null && !string.IsNullOrEmpty(parameter.Description.Website));
			}
		}

		/// <summary>
		/// Shows/hides the jump to web link.
		/// </summary>
		/// <param name="cm">The cm.</param>
		/// <param name="show">if set to <c>true</c> [show].</param>
		private static void showJumpToWeb(ContextMenu cm, bool show)
		{
			// Every item is cast to MenuItem, so a separator or other non-MenuItem entry in this
			// menu would cause a null dereference.
			foreach (var item in cm.Items)
			{
				var menuItem = item as MenuItem;
				if (menuItem.Name == "jumpToWeb")
				{
					menuItem.IsEnabled = show;
					menuItem.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
				}
			}
		}
	}
}
