/*
 * Main WPF window of a controller engineering tool. It binds the shared parameter model to the
 * reader, fault indicator, static-data and tab views, and routes menu actions to a
 * ParameterController for parameter load and save, flash writes, Python scripts and firmware
 * download. Most firmware paths run in one order: stop polling on every registered DynamicPage,
 * switch the device into its bootloader, close the shared CommunicationSingleton link, let the
 * user pick an .ehx file, check its target, then start a downloader with start, success, progress
 * and failure callbacks. Those callbacks drive a progress overlay through the Dispatcher. Windows
 * device-change messages are hooked once the window handle exists and are raised as
 * PortEnumerationEvent so the port list can refresh.
 */
namespace BACDoor
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Interop;
    using SoldaLin;
    using EngineeringGui;
    using log4net;
    using Microsoft.Win32;

    public partial class TopLevelWindow : Window
    {
        /// <summary>
        /// Nothing in this class binds or handles these four commands.
        /// </summary>
        public static RoutedCommand S1Command = new RoutedCommand();
        public static RoutedCommand S2Command = new RoutedCommand();
        public static RoutedCommand S3Command = new RoutedCommand();
        public static RoutedCommand S4Command = new RoutedCommand();
        /// <summary>
        /// Performs the parameter, flash, script and firmware operations behind the menu handlers.
        /// </summary>
        private readonly ParameterController pController = new ParameterController();
        /// <summary>
        /// The scope control, created here and shown in a separate window on demand. WPF lets it
        /// have only one parent window at a time.
        /// </summary>
        private readonly Scope scope = new Scope();
        /// <summary>
        /// Field initializers run before the constructor body, so this captures whatever model
        /// ParameterController.PModel holds when the window is built.
        /// </summary>
        private readonly ParameterModel pModel = ParameterController.PModel;
        /// <summary>
        /// Parameter pages keyed by their hash code and filled as pages load. Every bootloader path
        /// casts each value to DynamicPage and stops its polling, so only DynamicPage instances
        /// belong here.
        /// </summary>
        private readonly Dictionary<int, UserControl> tabDictionary = new Dictionary<int, UserControl>();
        /// <summary>
        /// Readonly, so it can only be assigned in the constructor. It is built there around the
        /// scope, which then holds a reference back to it.
        /// </summary>
        private readonly ScopeController scopeControl;
        /// <summary>
        /// The last scope window opened, or null until the first one. OpenScopeClick uses it to
        /// allow only one visible scope window at a time.
        /// </summary>
        private Window scopeWindow;

        public TopLevelWindow()
        {
            try
            {
                // The culture is set before any XAML loads, so number parsing and formatting on
                // this thread use en-US rules, such as a '.' decimal separator.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                this.InitializeComponent();

                // Writes the same instance the field captured back to the static property, so
                // other users of ParameterController.PModel see this window's model.
                ParameterController.PModel = this.pModel;
                this.Reader.DataContext = this.pModel.StaticParameters;
                // The reader and indicator each subscribe to link open and close changes, so they
                // can react when the connection state changes.
                CommunicationSingleton.OpenStatusChanged += this.Reader.HandleNetworkConnectedEvent;

                this.Indicator.DataContext = this.pModel.FaultParameters;
                CommunicationSingleton.OpenStatusChanged += this.Indicator.HandleNetworkConnectedEvent;
                this.scopeControl = new ScopeController(this.scope);
                // The scope and its controller reference each other, so each can reach the other
                // after construction.
                this.scope.ScopeController = this.scopeControl;

                this.DataContext = this.pModel.ParameterGroups;

                // Layouts and parameter descriptions must be loaded before the sorted dictionary
                // below reads pModel.ParameterDescriptions.
                this.LoadDefaultDictionary();
                this.StaticData.DataContext = this.pModel.StaticParameters;

                SortedDictionary<string, ParameterDescription> parameters = new SortedDictionary<string, ParameterDescription>();
                // SortedDictionary.Add throws on a repeated name. Two descriptions sharing a name
                // would therefore fail startup through the catch below.
                this.pModel.ParameterDescriptions.ToList().ForEach(p => parameters.Add(p.Name, p));
                this.scopeControl.SetParamAddressDictionary(parameters);

                // Each WM_DEVICECHANGE seen by WndProc then reaches the COM properties model.
                this.PortEnumerationEvent += this.ComProperties.ComModel.OnPortEnumerationEvent;

                // Parameter pages are made by DynamicAccordian's tab template.
                EventManager.RegisterClassHandler(typeof(DynamicPage), LoadedEvent, new RoutedEventHandler(this.DynamicPageLoaded));
            }
            catch (Exception e)
            {
                // The error is logged and then rethrown, so a startup failure still ends window
                // creation.
                LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("Exception on startup: " + e);
                throw;
            }
        }

        /// <summary>
        /// Hooks the window procedure here because the Win32 handle exists only once the source is
        /// initialized. If the presentation source is not an HwndSource, no hook is added and no
        /// port enumeration events are raised.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(this.WndProc);
            }
        }

        // Event signature
        public delegate void PortEnumeration();

        /// <summary>
        /// Raised for every device-change message. Its only subscriber added here is the COM
        /// properties model.
        /// </summary>
        public event PortEnumeration PortEnumerationEvent;

        /// <summary>
        /// Raises PortEnumerationEvent only when something has subscribed, so calling it with no
        /// subscribers does nothing.
        /// </summary>
        public void OnPortEnumerationEvent()
        {
            if (this.PortEnumerationEvent != null)
            {
                this.PortEnumerationEvent();
            }
        }

        // Private methods
        private const int WM_DEVICECHANGE = 0x219;

        /// <summary>
        /// Any WM_DEVICECHANGE triggers enumeration, whatever its wParam. The method returns zero
        /// and leaves handled false, so WPF keeps processing every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                this.OnPortEnumerationEvent();
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Replaces the layout tabs and parameter descriptions on the shared model with those read
        /// from configuration.
        /// </summary>
        private void LoadDefaultDictionary()
        {
            this.pModel.Layout.OuterTabs = ConfigurationController.GetScreenLayoutsFromConfiguration();
            this.pModel.Layout.StaticTabs = ConfigurationController.GetStaticLayoutsFromConfiguration();
            this.pModel.ParameterDescriptions = ConfigurationController.GetParametersFromConfiguration();
        }

        /// <summary>
        /// Delegates file loading entirely to the parameter controller.
        /// </summary>
        private void LoadClick(object sender, RoutedEventArgs e)
        {
            this.pController.FileOpen();
        }

        /// <summary>
        /// The device is put into bootloader mode and the link is closed before the file dialog
        /// opens. Cancelling the dialog therefore leaves the device in bootloader mode with no
        /// download started.
        /// </summary>
        private void BootloaderClick(object sender, RoutedEventArgs e)
        {
            this.GoBootloader();
            CommunicationSingleton.Object().Close();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true, meaning the user chose a
            // file, continues.
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                // This is an exact, case-sensitive string comparison. On a mismatch only a message
                // appears and nothing is downloaded.
                if (ehx.target != "28031-ASI")
                {
                    MessageBox.Show("Target does not match file", "Confirmation", MessageBoxButton.OK);
                }
                else
                {
                    // The downloader receives the selected port and four callbacks:
                    // FileOperationStart shows the overlay, UpdateFileOperationPercentage reports
                    // progress, and the success or failure callback shows a message and hides the
                    // overlay.
                    this.pController.GoRaLinkDownloader(ehx, this.ComProperties.SelectedPort, this.FileOperationStart, this.EhxToControllerSuccess, this.UpdateFileOperationPercentage, this.EhxToControllerFailure);
                }
            }
        }

        /// <summary>
        /// Stops polling on every loaded parameter page first, so page traffic does not reach the
        /// device while it enters the bootloader.
        /// </summary>
        private void GoBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            this.pController.EnterBootLoader();
            CommunicationSingleton.Object().Close();
        }

        /// <summary>
        /// Same flow as BootloaderClick, but it enters the POD bootloader and needs the file target
        /// "POD_STM32F070CB".
        /// </summary>
        private void LinPodBootloaderClick(object sender, RoutedEventArgs e)
        {
            this.GoLinPodBootloader();
            CommunicationSingleton.Object().Close();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                if (ehx.target != "POD_STM32F070CB")
                {
                    MessageBox.Show("Target does not match file", "Confirmation", MessageBoxButton.OK);
                }
                else
                {
                    this.pController.GoRaLinkDownloader(ehx, this.ComProperties.SelectedPort, this.FileOperationStart, this.EhxToControllerSuccess, this.UpdateFileOperationPercentage, this.EhxToControllerFailure);
                }
            }
        }

        /// <summary>
        /// Same flow as BootloaderClick, but it enters the display bootloader and needs the file
        /// target "DISPLAY_STM32F070CB".
        /// </summary>
        private void LinDisplayBootloaderClick(object sender, RoutedEventArgs e)
        {
            this.GoLinDisplayBootloader();
            CommunicationSingleton.Object().Close();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                if (ehx.target != "DISPLAY_STM32F070CB")
                {
                    MessageBox.Show("Target does not match file", "Confirmation", MessageBoxButton.OK);
                }
                else
                {
                    this.pController.GoRaLinkDownloader(ehx, this.ComProperties.SelectedPort, this.FileOperationStart, this.EhxToControllerSuccess, this.UpdateFileOperationPercentage, this.EhxToControllerFailure);
                }
            }
        }

        /// <summary>
        /// Same flow as BootloaderClick, but it enters the BMS bootloader and needs the file target
        /// "BMS_STM32F070CB".
        /// </summary>
        private void LinBmsBootloaderClick(object sender, RoutedEventArgs e)
        {
            this.GoLinBmsBootloader();
            CommunicationSingleton.Object().Close();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                if (ehx.target != "BMS_STM32F070CB")
                {
                    MessageBox.Show("Target does not match file", "Confirmation", MessageBoxButton.OK);
                }
                else
                {
                    this.pController.GoRaLinkDownloader(ehx, this.ComProperties.SelectedPort, this.FileOperationStart, this.EhxToControllerSuccess, this.UpdateFileOperationPercentage, this.EhxToControllerFailure);
                }
            }
        }

        /// <summary>
        /// Same flow as BootloaderClick, but it enters the VCM bootloader over LIN and needs the
        /// file target "VCM_STM32F072VB".
        /// </summary>
        private void LinVCMBootloaderClick(object sender, RoutedEventArgs e)
        {
            this.GoLinVCMBootloader();
            CommunicationSingleton.Object().Close();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                if (ehx.target != "VCM_STM32F072VB")
                {
                    MessageBox.Show("Target does not match file", "Confirmation", MessageBoxButton.OK);
                }
                else
                {
                    this.pController.GoRaLinkDownloader(ehx, this.ComProperties.SelectedPort, this.FileOperationStart, this.EhxToControllerSuccess, this.UpdateFileOperationPercentage, this.EhxToControllerFailure);
                }
            }
        }

        /// <summary>
        /// Modbus variant of the VCM download. It checks the same target string as the LIN path,
        /// but uses the downloader overload that also takes the baud rate.
        /// </summary>
        private void VCMBootloaderClick(object sender, RoutedEventArgs e)
        {
            this.GoModbusVCMBootloader();
            CommunicationSingleton.Object().Close();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                if (ehx.target != "VCM_STM32F072VB")
                {
                    MessageBox.Show("Target does not match file", "Confirmation", MessageBoxButton.OK);
                }
                else
                {
                    this.pController.GoRaLinkDownloader(
                        ehx,
                        this.ComProperties.SelectedPort,
                        Convert.ToUInt32(this.ComProperties.SelectedBaud),
                        this.FileOperationStart,
                        this.EhxToControllerSuccess,
                        this.UpdateFileOperationPercentage,
                        this.EhxToControllerFailure
                        );
                }
            }
        }

        /// <summary>
        /// The CAN path checks the selected port first and returns before closing any connection
        /// when it is not "CAN". It sends no bootloader entry command and performs no target check
        /// on the file.
        /// </summary>
        private void CANBootloaderClick(object sender, RoutedEventArgs e)
        {
            if (this.ComProperties.SelectedPort != "CAN")
            {
                MessageBox.Show("\"CAN\" needs to be selected as port, as well as a valid address & baud rate.", "Confirmation", MessageBoxButton.OK);
                return;
            }

            CommunicationSingleton.Object().Close();

            this.GoCANBootloader();

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "Extended Hex (*.ehx)|*.ehx|All files (*.*)|*.*"
            };
            var result = openFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                EHXDecoder.EhexDataEntity ehx = EHXDecoder.EHXDecoder.DecodeEHXFile(openFileDialog.FileName);
                // The address comes straight from the address text box, and the baud is passed as
                // selected without conversion.
                this.pController.GoCANBootloader(
                    ehx,
                    this.ComProperties.AddressTextBox.Text,
                    this.ComProperties.SelectedBaud,
                    this.FileOperationStart,
                    this.EhxToControllerSuccess,
                    this.UpdateFileOperationPercentage,
                    this.EhxToControllerFailure
                    );
            }
        }

        /// <summary>
        /// Unlike the other Go methods, this only stops page polling and closes the link. It sends
        /// nothing to the device.
        /// </summary>
        private void GoCANBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            CommunicationSingleton.Object().Close();
        }

        private void GoLinPodBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            this.pController.EnterLinPodBootLoader();
            CommunicationSingleton.Object().Close();
        }

        private void GoLinDisplayBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            this.pController.EnterLinDisplayBootLoader();
            CommunicationSingleton.Object().Close();
        }

        private void GoLinBmsBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            this.pController.EnterLinBmsBootLoader();

            CommunicationSingleton.Object().Close();
        }

        /// <summary>
        /// Opens the link with the selected port, baud and address before sending the entry
        /// command, because this path does not rely on an existing connection. The link is closed
        /// again afterwards.
        /// </summary>
        private void GoModbusVCMBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            CommunicationSingleton.Object().Open(this.ComProperties.SelectedPort, this.ComProperties.SelectedBaud, this.ComProperties.AddressTextBox.Text);

            this.pController.EnterModbusVCMBootLoader();
            CommunicationSingleton.Object().Close();
        }

        private void GoLinVCMBootloader()
        {
            foreach (UserControl control in this.tabDictionary.Values)
            {
                ((DynamicPage)control).StopPoll();
            }

            this.pController.EnterLinVCMBootLoader();
            CommunicationSingleton.Object().Close();
        }

        private void AboutClick(object sender, RoutedEventArgs e)
        {
            AboutBox box = new AboutBox();
            box.ShowDialog();
        }

        /// <summary>
        /// Exceptions thrown while starting the save are logged and reported here. Failures
        /// reported later arrive through FromControllerFailure.
        /// </summary>
        private void SaveParameterClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.pController.SaveParameters(this.FileOperationStart, this.FromControllerSuccess, this.UpdateFileOperationPercentage, this.FromControllerFailure);
            }
            catch (Exception excp)
            {
                LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("Exception occurred saving parameters from controller " + excp);
                MessageBox.Show("Error occurred saving parameters ", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Same handling as SaveParameterClick, but it calls the controller's alternate save.
        /// </summary>
        private void SaveParameterAlternateClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.pController.SaveParametersAlternate(this.FileOperationStart, this.FromControllerSuccess, this.UpdateFileOperationPercentage, this.FromControllerFailure);
            }
            catch (Exception excp)
            {
                LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("Exception occurred saving parameters from controller " + excp);
                MessageBox.Show("Error occurred saving parameters ", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and blocks until it finishes, so
        /// workers can call this. For example, 42 is shown as "42 %".
        /// </summary>
        private void UpdateFileOperationPercentage(int percent)
        {
            this.Dispatcher.Invoke(new ThreadStart(() => this.ProgressText.Text = percent + " %"));
        }

        /// <summary>
        /// Resets the progress text to "0 %" before showing the overlay, so a previous run's last
        /// percentage does not appear.
        /// </summary>
        private void FileOperationStart()
        {
            this.UpdateFileOperationPercentage(0);
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Visible));
        }

        /// <summary>
        /// Hides the progress overlay on the UI thread.
        /// </summary>
        private void UpgradeOver()
        {
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        private void EhxToControllerFailure()
        {
            MessageBox.Show("Error loading firmware to controller", "Error loading firmware", MessageBoxButton.OK, MessageBoxImage.Hand);
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        private void EhxToControllerSuccess()
        {
            MessageBox.Show("Firmware download successful", "Success loading firmware", MessageBoxButton.OK, MessageBoxImage.Warning);
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        private void ParameterToControllerFailure()
        {
            MessageBox.Show("Error loading parameters to controller", "Error loading parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        /// <summary>
        /// The prompt defaults to No, so only an explicit Yes writes the loaded parameters to
        /// flash. The overlay is hidden either way.
        /// </summary>
        private void ParameterToControllerSuccess()
        {
            if (MessageBox.Show("Would you like to permanently save these parameters?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                ParameterController.TriggerParamsToFlash();
                MessageBox.Show("Parameters Saved to Flash", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        private void FromControllerFailure()
        {
            MessageBox.Show("Error saving parameters from controller", "Error saving parameters", MessageBoxButton.OK, MessageBoxImage.Hand);
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        private void FromControllerSuccess()
        {
            MessageBox.Show("Controller parameters have been saved to file", "Parameter save successful", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            this.Dispatcher.Invoke(new ThreadStart(() => this.Overlay.Visibility = Visibility.Hidden));
        }

        private void LoadParameterClick(object sender, RoutedEventArgs e)
        {
            try
            {
                this.pController.LoadParameters(this.FileOperationStart, this.ParameterToControllerSuccess, this.UpdateFileOperationPercentage, this.ParameterToControllerFailure);
            }
            catch (Exception excp)
            {
                LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("Exception occurred load parameters from file " + excp);
                MessageBox.Show("Error occurred loading parameters ", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// The timeout and checksum error counters are read before the flash trigger and written
        /// back after it, so whatever the trigger does to them is undone. If the trigger throws,
        /// they are not restored.
        /// </summary>
        private void SaveToFlashClick(object sender, RoutedEventArgs e)
        {
            try
            {
                int timeouts = this.ComProperties.ComModel.TimeoutErrorCount;
                int csums = this.ComProperties.ComModel.ChecksumErrorCount;
                ParameterController.TriggerParamsToFlash();
                this.ComProperties.ComModel.TimeoutErrorCount = timeouts;
                this.ComProperties.ComModel.ChecksumErrorCount = csums;
            }
            catch (Exception excp)
            {
                LoggerFactory.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType).Error("Exception occurred triggering flash write " + excp);
                MessageBox.Show("Error occurred triggering parameters save", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Saves the current layout to configuration and closes the scope controller. Shutdown then
        /// ends the whole application, including any open scope window.
        /// </summary>
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ConfigurationController.SetLayouts(this.pModel.Layout);
            this.scopeControl.Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Selects the first header when the list has any items. An empty list is left with no
        /// selection.
        /// </summary>
        private void DataTabLoaded(object sender, RoutedEventArgs e)
        {
            if (this.HeaderList.Items.Count > 0)
            {
                this.HeaderList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A checked button disables scanning on both the reader and the indicator and stops them.
        /// An unchecked button re-enables both and starts them. A null IsChecked, the indeterminate
        /// state, and a sender that is not a ToggleButton change nothing.
        /// </summary>
        private void ToggleButtonClick(object sender, RoutedEventArgs e)
        {
            ToggleButton triggerButton = sender as ToggleButton;
            if (triggerButton != null)
            {
                if (triggerButton.IsChecked != null)
                {
                    this.Reader.DisableScan = (bool)triggerButton.IsChecked;
                    this.Indicator.DisableScan = (bool)triggerButton.IsChecked;

                    if (this.Reader.DisableScan)
                    {
                        this.Reader.Stop();
                    }

                    if (this.Indicator.DisableScan)
                    {
                        this.Indicator.Stop();
                    }

                    if (!this.Reader.DisableScan)
                    {
                        this.Reader.Start();
                    }

                    if (!this.Indicator.DisableScan)
                    {
                        this.Indicator.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Only one scope window is shown at a time. A second click while it is visible does
        /// nothing.
        /// </summary>
        private void OpenScopeClick(object sender, RoutedEventArgs e)
        {
            if (this.scopeWindow != null)
            {
                if (this.scopeWindow.IsVisible)
                {
                    return;
                }
                else
                {
                    // A closed or hidden window still owns the scope as content. Clearing it
                    // detaches the control so the new window can take it as its content.
                    this.scopeWindow.Content = null;
                }
            }

            this.scopeWindow = new Window()
            {
                Title = "Scope Dialog",
                Content = this.scope,
                Icon = this.Icon,
                Background = System.Windows.Media.Brushes.LightGray
            };

            this.scopeWindow.Show();
        }

        /// <summary>
        /// Returns immediately and has no effect.
        /// </summary>
        private void PControllerScriptStart(PythonEngine.PythonEngine source, PythonEngine.FileSystemScript test)
        {
            return;
        }

        /// <summary>
        /// Returns immediately and has no effect.
        /// </summary>
        private void PControllerScriptDone(PythonEngine.PythonEngine source, PythonEngine.FileSystemScript test)
        {
            return;
        }

        /// <summary>
        /// Analysis mode is switched on before AnalyzeParameters runs. If that call returns false,
        /// the box is unchecked. The final checked state then drives everything below.
        /// </summary>
        private void AnalyzeClick(object sender, RoutedEventArgs e)
        {
            if (this.Analyze.IsChecked)
            {
                CommunicationSingleton.AnalysisMode = true;
                if (!this.pController.AnalyzeParameters())
                {
                    this.Analyze.IsChecked = false;
                }
            }

            // While analysing, the com settings, indicator, reader, scope and datalog page are
            // disabled, and the singleton's mode matches the box. Unchecking re-enables all of
            // them and clears the mode.
            this.ComProperties.IsEnabled = !this.Analyze.IsChecked;
            this.Indicator.IsEnabled = !this.Analyze.IsChecked;
            this.Reader.IsEnabled = !this.Analyze.IsChecked;
            this.scope.IsEnabled = !this.Analyze.IsChecked;
            this.DatalogPage.IsEnabled = !this.Analyze.IsChecked;
            CommunicationSingleton.AnalysisMode = this.Analyze.IsChecked;
        }

        /// <summary>
        /// Empty handler with no effect.
        /// </summary>
        private void ComProperties_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Runs a Python script picked by the user and shows its output.
        /// </summary>
        private void RunScriptClick(object sender, RoutedEventArgs e)
        {
            CommandResults results = new CommandResults();
            // The engine's output properties are static, so they are redirected to this results
            // window before the script runs. They stay redirected after this method returns.
            PythonEngine.PythonEngine.OutputTextWriterRedirect = new TextBoxStreamWriter(results.CommandOutput);
            PythonEngine.PythonEngine.OutputRedirect = new PythonStream(results.CommandOutput);
            // The whole chosen file is read as text and run as one script. The results dialog
            // opens only when RunFileDialogAction returns true.
            if (this.pController.RunFileDialogAction(
                file => new PythonEngine.PythonEngine().RunScripts(new[] { new PythonEngine.FileSystemScript { TestScript = System.IO.File.ReadAllText(file) } }),
                "Python scripts (*.py)|*.py|All files (*.*)|*.*"))
            {
                results.ShowDialog();
            }
        }

        /// <summary>
        /// Registers each parameter page as it is made, so the bootloader paths stop its polling.
        /// </summary>
        private void DynamicPageLoaded(object sender, RoutedEventArgs e)
        {
            // This class handler runs for every DynamicPage loaded anywhere in the application.
            // The indexer assignment replaces the entry on a repeated key rather than throwing.
            this.tabDictionary[sender.GetHashCode()] = (DynamicPage)sender;
        }
    }

    /// <summary>
    /// Holds a tab item together with an integer authorization level.
    /// </summary>
    internal class TabSecurity
    {
        public TabItem Tab { get; set; }

        public int AuthLevel { get; set; }
    }
}
