/*
 * Shows four traces captured by a device behind IScopeController in a WPF chart, and lets the user
 * set the timebase, pre-trigger, trigger type, mask and level, and each channel's scale and
 * offset. A background thread started in the constructor polls the controller every 100 ms until
 * it reports a trigger while the communication link is open. It then refills currentValues with
 * the four datalog channels under lock(this), writes the trigger arm address, and has the
 * dispatcher redraw the chart. It waits on chartRedrawn, which RedrawChart sets, before it
 * optionally re-arms, so a capture is drawn before the next arm. UI edits are converted between
 * display units (tenths of the capture span, a channel-scaled trigger level) and controller units,
 * forwarded through the public events, and then read back from the controller for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SoldaLin;
using System.Globalization;
using System.Windows.Threading;
using Charts;

namespace BACDoor
{
    /// <summary>
    /// A basic scope for real time PPU trace monitoring
    /// </summary>
    public partial class Scope : UserControl, IDisposable
    {
        /// <summary>
        /// Every controller query reads this property again, so assigning another controller takes
        /// effect at the polling thread's next call. The constructor starts it with a
        /// DummyController.
        /// </summary>
        public IScopeController ScopeController
        {
            get;
            set;
        }

        /// <summary>
        /// Starts signalled and is set at the end of every RedrawChart. The polling thread resets
        /// it before requesting a capture's redraw and waits on it before re-arming.
        /// </summary>
        readonly AutoResetEvent chartRedrawn = new AutoResetEvent(true);

        /// <summary>
        /// Parameter name to description map; the same pairs fill all four channel selectors, and
        /// Address matches the controller's channel addresses.
        /// </summary>
        SortedDictionary<String, ParameterDescription> nameRegisterDictionary;
        /// <summary>
        /// Loop condition of the polling thread, checked in both of its wait loops; cleared by
        /// Dispose.
        /// </summary>
        bool isTriggerThreadRunning = false;
        Thread isTriggeredThread;
        readonly ChartStyleScope cs;
        /// <summary>
        /// The plotted channels in red, blue, orange, green order; index 0 to 3 matches the channel
        /// selectors and the scale and offset boxes. The polling thread's refill and the redraw,
        /// label and export paths take lock(this) around it.
        /// </summary>
        readonly List<ScopeChannel> currentValues = new List<ScopeChannel>();
        /// <summary>
        /// Render scale factors, applied about the chart canvas centre on each redraw.
        /// </summary>
        double zoomX = 1, zoomY = 1;
        /// <summary>
        /// When true the polling thread re-arms after each drawn capture; AutoTriggerSelected sets
        /// it true and NormalTriggerSelected sets it false.
        /// </summary>
        bool normalTrigMode = false;
        /// <summary>
        /// Mirrors IsVisible from UserControlIsVisibleChanged; the polling thread idles on it only
        /// while no trigger has been seen.
        /// </summary>
        bool visible = false;

        /// <summary>
        /// Create a new instance of a Scope
        /// </summary>
        public Scope()
        {
            // add an empty controller
            ScopeController = new DummyController();
            // Must run before the chart style is built, because the style takes the canvases and
            // text blocks that InitializeComponent creates.
            InitializeComponent();
            cs = new ChartStyleScope
            {
                ChartCanvas = chartCanvas,
                TextCanvas = textCanvas,
                Title = "Scope",
                GridlineColor = Brushes.White,
                IsXGrid = true,
                IsYGrid = true,
                GridlinePattern = ChartStyleGridlines.GridlinePatternEnum.Dash,
            };

            // Add all controls that should be resized for a new resolution
            cs.AddChartStyle(tbTitle, tbXLabel, tbYLabel);

            // The four demo channels must exist before the colour assignments below index
            // currentValues[0] to [3], and before any redraw indexes them.
            InitializeDefaultData();
            // A background thread does not keep the process alive; Dispose clears the flag and
            // joins it.
            isTriggeredThread = new Thread(IsTriggeredThreadFunction) { IsBackground = true };
            isTriggerThreadRunning = true;
            isTriggeredThread.Start();

            // Axis labels are recomputed after every layout pass of the chart canvas, which
            // includes passes after a redraw changes its render transform.
            chartCanvas.LayoutUpdated += ChartCanvasLayoutUpdated;
            // Each channel's min and max labels and its selector label take that channel's line
            // colour, so they match the trace.
            tbYMaxC1.Foreground = currentValues[0].LineColor;
            tbYMaxC2.Foreground = currentValues[1].LineColor;
            tbYMaxC3.Foreground = currentValues[2].LineColor;
            tbYMaxC4.Foreground = currentValues[3].LineColor;
            tbYMinC1.Foreground = currentValues[0].LineColor;
            tbYMinC2.Foreground = currentValues[1].LineColor;
            tbYMinC3.Foreground = currentValues[2].LineColor;
            tbYMinC4.Foreground = currentValues[3].LineColor;

            Channel1Label.Foreground = currentValues[0].LineColor;
            Channel2Label.Foreground = currentValues[1].LineColor;
            Channel3Label.Foreground = currentValues[2].LineColor;
            Channel4Label.Foreground = currentValues[3].LineColor;
            armlight.Fill = Brushes.Red;
            // The controller is still the DummyController and NameRegisterDictionary is still null
            // here, so only the timebase and trigger fields are filled.
            InitScopeControls();
        }

        void ChartCanvasLayoutUpdated(object sender, EventArgs e)
        {
            // Maps the text canvas corners into chart canvas coordinates, so a scale transform on
            // the chart shifts the mapped points and the labels show the range that is visible.
            Point translation = textCanvas.TranslatePoint(new Point(0.0, 0.0), chartCanvas);
            var maxInvert = textCanvas.TranslatePoint(new Point(chartCanvas.Width, chartCanvas.Height), chartCanvas);

            // Linear interpolation across the X range. With Xmin 0, Xmax 256 and no zoom,
            // translation.X is 0 and the label reads "000".
            tbXMin.Text = (cs.Xmin + (cs.Xmax - cs.Xmin) * translation.X / chartCanvas.Width).ToString("000");
            if (cs.ChannelCount() > 0)
            {
                tbYMaxC1.Text = GetChannelAxisLabel(translation, 0);
                tbYMaxC2.Text = GetChannelAxisLabel(translation, 1);
                tbYMaxC3.Text = GetChannelAxisLabel(translation, 2);
                tbYMaxC4.Text = GetChannelAxisLabel(translation, 3);
                // The bottom-right corner gives each channel's lower label, the top-left corner
                // its upper label.
                tbYMinC1.Text = GetChannelAxisLabel(maxInvert, 0);
                tbYMinC2.Text = GetChannelAxisLabel(maxInvert, 1);
                tbYMinC3.Text = GetChannelAxisLabel(maxInvert, 2);
                tbYMinC4.Text = GetChannelAxisLabel(maxInvert, 3);
            }
        }

        /// <summary>
        /// Reads the current scope configuration from the controller
        /// and shows it in the scope controls.
        /// </summary>
        public void InitScopeControls()
        {
            // Stays 1 when no dictionary is set, so the trigger level is then shown unscaled.
            float channel1Scale = 1;
            float fVal;
            double timeSpan;
            if (null != NameRegisterDictionary)
            {
                int index = ScopeController.GetChannelAddress(0);
                // FirstOrDefault returns a pair with null key and value when no parameter has that
                // address; a null SelectedValue leaves the selector empty.
                var item1 = NameRegisterDictionary.FirstOrDefault(i => index == i.Value.Address);
                // Setting a selector raises its SelectionChanged handler, so ChannelSourceChanged
                // is raised with the controller's current source.
                Channel1Selector.SelectedValue = item1.Key;
                // Only channel 1's scale is used, because the trigger level is shown in channel 1
                // units; no parameter at that address, or a missing or unparsable scale, gives 1.
                channel1Scale = item1.Value != null && Single.TryParse(item1.Value.Scale, out fVal) ? fVal : 1;
                index = ScopeController.GetChannelAddress(1);
                var item2 = NameRegisterDictionary.FirstOrDefault(i => index == i.Value.Address);
                Channel2Selector.SelectedValue = item2.Key;
                index = ScopeController.GetChannelAddress(2);
                var item3 = NameRegisterDictionary.FirstOrDefault(i => index == i.Value.Address);
                Channel3Selector.SelectedValue = item3.Key;
                index = ScopeController.GetChannelAddress(3);
                var item4 = NameRegisterDictionary.FirstOrDefault(i => index == i.Value.Address);
                Channel4Selector.SelectedValue = item4.Key;
            }

            // Span of one tenth of the capture: sample period times samples per trigger, divided
            // by 10. With a period of 0.001 and 1000 samples this is 0.1, and tbXMax shows
            // 1.00E+000 as the full span.
            timeSpan = ScopeController.GetSampleTimebase() * ScopeController.GetSamplesPerTrigger() / 10;

            tbXMax.Text = String.Format("{0:E2}", timeSpan * 10);
            Timebase.Text = timeSpan.ToString();
            // Pre-trigger samples shown in tenths of the capture: 250 of 1000 samples displays
            // 2.5.
            PreTrigger.Text = (((double)ScopeController.GetPreTrigger()) / ((double)ScopeController.GetSamplesPerTrigger()) * 10).ToString();
            TriggerType.SelectedIndex = ScopeController.GetTriggerType();
            // Cast to Int16 before hex formatting, so the text holds at most four hex digits;
            // 0x00FF shows as FF.
            TriggerMask.Text = ((Int16)ScopeController.GetTriggerMask()).ToString("X");
            // Writing these text boxes raises their TextChanged handlers, which forward the
            // read-back values through the trigger and pre-trigger events.
            TriggerLevel.Text = (ScopeController.GetTriggerLevel() / channel1Scale).ToString();
        }

        public SortedDictionary<String, ParameterDescription> NameRegisterDictionary
        {
            get
            {
                return nameRegisterDictionary;
            }
            // Assigning rebuilds all four selectors from the map in key order; clearing them
            // raises SelectionChanged with no added items, which the selector handlers ignore.
            set
            {
                nameRegisterDictionary = value;
                Channel1Selector.Items.Clear();
                Channel2Selector.Items.Clear();
                Channel3Selector.Items.Clear();
                Channel4Selector.Items.Clear();
                foreach (KeyValuePair<String, ParameterDescription> keyValuePair in nameRegisterDictionary)
                {
                    Channel1Selector.Items.Add(keyValuePair);
                    Channel2Selector.Items.Add(keyValuePair);
                    Channel3Selector.Items.Add(keyValuePair);
                    Channel4Selector.Items.Add(keyValuePair);
                }

            }
        }

        public void Dispose()
        {
            // The polling thread also sees this flag in its wait loops, so a hidden or untriggered
            // scope ends within Join's one second.
            isTriggerThreadRunning = false;
            isTriggeredThread.Join(TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Runs on the background thread, so all UI work here goes through Dispatcher.BeginInvoke
        /// and does not wait for the dispatcher.
        /// </summary>
        private void IsTriggeredThreadFunction()
        {
            do
            {
                try
                {
                    // Polls every 100 ms until the controller reports a trigger and the link is
                    // open; while the control is hidden it stays in the inner loop instead.
                    while ((!ScopeController.IsTriggered() || !CommunicationSingleton.Object().IsOpen) && isTriggerThreadRunning)
                    {
                        Thread.Sleep(100);
                        while (!visible && isTriggerThreadRunning)
                        {
                            Thread.Sleep(100);
                        }
                    }
                    if (!isTriggerThreadRunning)
                        break;
                    // Queued without waiting, so the controls refresh from the controller while
                    // the datalog upload below runs on this thread.
                    Dispatcher.BeginInvoke(new Action(InitScopeControls));
                    ThreadedRetrieveData();
                    // Writes one word to the trigger arm address after the upload; the armed light
                    // then turns red.
                    CommunicationSingleton.Object().Write(Constants.TriggerArmAddress, 1, new Int16[] { 4 });
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler(ClearArmedLight), new Object(), new Object[1]);
                    Thread.Sleep(100);
                    // Blocks until RedrawChart calls chartRedrawn.Set, so the next arm in Auto mode waits
                    // for the captured traces to be drawn.
                    chartRedrawn.WaitOne();
                    // Re-arming only follows a completed redraw, so Auto mode captures at most one
                    // trace set per drawn chart.
                    if (normalTrigMode)
                    {
                        Arm();
                    }
                }
                catch (Exception e)
                {
                    // Logged, and a pause before the next round, so a failing link does not spin.
                    LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("Scope polling failed\n" + e);
                    Thread.Sleep(100);
                }
            } while (isTriggerThreadRunning);
        }

        /// <summary>
        /// Runs on either thread: the direct RedrawChart call covers the UI thread, the queued call
        /// the polling thread.
        /// </summary>
        private void ThreadedRetrieveData()
        {
                try
                {
                    // Clearing and refilling under one lock keeps the redraw, the labels and the
                    // export from seeing fewer than four channels.
                    lock (this)
                    {
                        ClearCurrentData();
                        AddLine(ScopeController.GetDatalogChannelValues(0), Brushes.Red);
                        AddLine(ScopeController.GetDatalogChannelValues(1), Brushes.Blue);
                        AddLine(ScopeController.GetDatalogChannelValues(2), Brushes.Orange);
                        AddLine(ScopeController.GetDatalogChannelValues(3), Brushes.Green);
                    }

                    // Earlier redraws (the first signalled state, resizes) are forgotten, so the
                    // polling thread waits for the redraw of this capture.
                    chartRedrawn.Reset();
                    if (Dispatcher.Thread == Thread.CurrentThread)
                    {
                        RedrawChart();
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler(RedrawChartEvent), new Object(), new Object[1]);
                    }
                }
                catch (Exception e)
                {
                    LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("Exception during datalog upload\n" + e.ToString());
                    MessageBox.Show("Error during datalog upload", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
        }

        /// <summary>
        /// Appends a channel in call order, so the colours and indexes follow the order of the four
        /// calls in ThreadedRetrieveData.
        /// </summary>
        private void AddLine(IEnumerable<Point> points, Brush color)
        {
            lock (this)
            {
                if (currentValues.Count() <= 4)
                {
                    currentValues.Add(new ScopeChannel
                    {
                        Points = points,
                        LineColor = color,
                        LinePattern = DataSeries.LinePatternEnum.Dot,
                        LineThickness = 2
                    });
                }
                else
                {
                    throw new InvalidOperationException("There are already 4 channels");
                }
            }
        }

        /// <summary>
        /// Erases all plots from the scope to be replaced by new lines.
        /// </summary>
        private void InitializeDefaultData()
        {
            // Demo traces of 256 points each, shown until the first capture: a triangle peaking at
            // 128 for x = 128, a falling line, a sine of period 128 and amplitude 100 truncated to
            // whole numbers, and a ramp from -128 to 127.
            ClearCurrentData();
            currentValues.Add(new ScopeChannel
            {
                LineColor = Brushes.Red,
                LinePattern = DataSeries.LinePatternEnum.Dot,
                LineThickness = 2,
                Points = GenerateData((int x) => new Point(x, x < 128 ? x : 256 - x))
            });
            currentValues.Add(new ScopeChannel
            {
                LineColor = Brushes.Blue,
                LinePattern = DataSeries.LinePatternEnum.Dot,
                LineThickness = 2,
                Points = GenerateData((int x) => new Point(x, -x))
            });
            currentValues.Add(new ScopeChannel
            {
                LineColor = Brushes.Orange,
                LinePattern = DataSeries.LinePatternEnum.Dot,
                LineThickness = 2,
                Points = GenerateData((int x) => new Point(x, (int)(Math.Sin(Math.PI * 2 * x / 128) * 100)))
            });
            currentValues.Add(new ScopeChannel
            {
                LineColor = Brushes.Green,
                LinePattern = DataSeries.LinePatternEnum.Dot,
                LineThickness = 2,
                Points = GenerateData((int x) => new Point(x, -128 + x))
            });
        }

        /// <summary>
        /// Calls the generator for x = 0 to 255 and returns the points in that order.
        /// </summary>
        static IEnumerable<Point> GenerateData(Func<int, Point> dataGen)
        {
            var result = new List<Point>();
            for (int i = 0; i < 256; i++)
                result.Add(dataGen(i));
            return result;
        }

        /// <summary>
        /// Assures the canvas conforms to the size of the grid cell.
        /// </summary>
        /// <param name="sender">The object that raised the event</param>
        /// <param name="e">The event arguments.</param>
        private void ChartGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The chart, the text canvas and the grid cell share one size, so the corner mapping
            // in ChartCanvasLayoutUpdated lines up.
            chartCanvas.Width = chartGrid.ActualWidth;
            chartCanvas.Height = chartGrid.ActualHeight;
            textCanvas.Width = chartGrid.ActualWidth;
            textCanvas.Height = chartGrid.ActualHeight;

            // sets the values of the vairiable controls (labels)
            try
            {
                // Redrawing here also sets chartRedrawn, which the polling thread may be waiting
                // on.
                RedrawChart();
            }
            catch (Exception ex)
            {
                LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error(ex.ToString());
                MessageBox.Show("Error during scope init", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearCurrentData()
        {
            lock (this)
            {
                currentValues.Clear();
            }
        }

        private void RedrawChartEvent(object sender, EventArgs args)
        {
            RedrawChart();
        }

        private void SetArmedLight(object sender, EventArgs args)
        {
            SetArmedLight();
        }

        private void SetArmedLight()
        {
            armlight.Fill = Brushes.Green;
        }

        private void ClearArmedLight(object sender, EventArgs args)
        {
            armlight.Fill = Brushes.Red;
        }

        /// <summary>
        /// Expects four channels in currentValues, since it indexes 0 to 3 directly.
        /// </summary>
        private void RedrawChart()
        {
            lock (this)
            {
                double temp;
                // Each channel's scale comes from its text box on every redraw; text that does not
                // parse gives 0.
                currentValues[0].Scale = Double.TryParse(ChannelOneScale.Text, out temp) ? temp : 0;
                currentValues[1].Scale = Double.TryParse(ChannelTwoScale.Text, out temp) ? temp : 0;
                currentValues[2].Scale = Double.TryParse(ChannelThreeScale.Text, out temp) ? temp : 0;
                currentValues[3].Scale = Double.TryParse(ChannelFourScale.Text, out temp) ? temp : 0;

                // Offsets are entered in tenths of the channel's Y range: with a range of -128 to
                // 128, an entry of 2 gives 2 * 256 / 10 = 51.2. Text that does not parse gives
                // NaN.
                currentValues[0].YOffset = Double.TryParse(ChannelOneOffset.Text, out temp) ? temp * (currentValues[0].RangeMaxY - currentValues[0].RangeMinY) / 10 : double.NaN;
                currentValues[1].YOffset = Double.TryParse(ChannelTwoOffset.Text, out temp) ? temp * (currentValues[1].RangeMaxY - currentValues[1].RangeMinY) / 10 : double.NaN;
                currentValues[2].YOffset = Double.TryParse(ChannelThreeOffset.Text, out temp) ? temp * (currentValues[2].RangeMaxY - currentValues[2].RangeMinY) / 10 : double.NaN;
                currentValues[3].YOffset = Double.TryParse(ChannelFourOffset.Text, out temp) ? temp * (currentValues[3].RangeMaxY - currentValues[3].RangeMinY) / 10 : double.NaN;

                chartCanvas.Children.Clear();
                // Keeps the first text canvas child and removes all the rest.
                textCanvas.Children.RemoveRange(1, textCanvas.Children.Count - 1);
                cs.Clear();
                try
                {
                    // Failures while adding series are logged, and the grid and transform are
                    // still redrawn.
                    currentValues.ForEach(DisplayValues);
                }
                catch (Exception ex)
                {
                    LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("Could not add series to chart at index " + ex);
                }

                cs.AddLines();
                cs.RefreshGrid();
                
                var zoomTransform = new TransformGroup();
                // Scaling about the canvas centre keeps the middle of the trace fixed; the corner
                // mapping in ChartCanvasLayoutUpdated then shows the narrowed range.
                chartCanvas.RenderTransformOrigin = new Point(0.5,0.5);
                zoomTransform.Children.Add(new ScaleTransform(zoomX, zoomY));
                zoomTransform.Children.Add(new TranslateTransform(0, 0));
                chartCanvas.RenderTransform = zoomTransform;
            }
            // Set outside the lock, and after the exception handling, so a redraw that failed to
            // add series still lets the polling thread continue.
            chartRedrawn.Set();
        }

        /// <summary>
        /// Interpolates from the top of the range: at Y = 0 it returns the max and at Y = chart
        /// height the min. A range of -128 to 128 gives "128.000" at the top; a missing channel
        /// gives "NA".
        /// </summary>
        private string GetChannelAxisLabel(Point translation, int channel)
        {
            lock (this)
            {
                if (currentValues.Count <= channel)
                {
                    return "NA";
                }
                double max = currentValues.ElementAt(channel).RangeMaxY;
                double min = currentValues.ElementAt(channel).RangeMinY;
                double cur = max - ((max - min) * translation.Y / chartCanvas.Height);
                return cur.ToString("000.000");
            }
        }

        private void DisplayValues(ScopeChannel values)
        {
            cs.AddChannel(values);
        }

        #region Event handlers

        public delegate void ChannelSelectionChangedEventHandler(SoldaLin.ParameterDescription source, Int32 channel);
        public event ChannelSelectionChangedEventHandler ChannelSourceChanged;

        private void Channel1SelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count < 1)
            {
                return;
            }
            // Channel 1 also drives the trigger level display, which is shown in that channel's
            // units.
            raiseChannelChangedEvent(e, 0);

            // get the proper scale for value counter
            var key = getKey(e);
            setTriggerText(key);
        }

        private void setTriggerText(string parameterName)
        {
            // Converts the controller's trigger level into the selected parameter's units; a scale
            // that does not parse counts as 1. Writing TriggerLevel.Text raises
            // TriggerLevelChanged with the new text.
            var pd = NameRegisterDictionary[parameterName];
            var result = Single.TryParse(pd.Scale, out float val) ? val : 1;
            TriggerLevel.Text = (ScopeController.GetTriggerLevel() / result).ToString();
            LevelUnits.Content = "(" + pd.Units + ")";
        }

        private void Channel2SelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count < 1)
            {
                return;
            }
            raiseChannelChangedEvent(e, 1);
        }

        /// <summary>
        /// Ignores an empty key or one not in the map, so only known parameters reach
        /// ChannelSourceChanged subscribers.
        /// </summary>
        private void raiseChannelChangedEvent(SelectionChangedEventArgs e, int channelNumber)
        {
            var key = getKey(e);
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            if (!NameRegisterDictionary.ContainsKey(key))
            {
                return;
            }
            ChannelSourceChanged?.Invoke(NameRegisterDictionary[key], channelNumber);
        }

        private static string getKey(SelectionChangedEventArgs e)
        {
            // Selector items are boxed KeyValuePair values; any other item type yields an empty
            // key.
            var pair = e.AddedItems[0] as KeyValuePair<string, ParameterDescription>?;
            if (pair != null)
            {
                return ((KeyValuePair<string, ParameterDescription>)pair).Key;
            }
            return string.Empty;
        }

        private void Channel3SelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count < 1)
            {
                return;
            }
            raiseChannelChangedEvent(e, 2);
        }

        private void Channel4SelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count < 1)
            {
                return;
            }
            raiseChannelChangedEvent(e, 3);
        }

        public delegate void TriggerTypeChangedEventHandler(int type);
        public event TriggerTypeChangedEventHandler TriggerTypeChanged;

        /// <summary>
        /// Forwards the selected index as the trigger type, matching the index InitScopeControls
        /// reads back.
        /// </summary>
        private void TriggerTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TriggerTypeChanged != null)
            {
                TriggerTypeChanged(TriggerType.SelectedIndex);
            }
        }

        public delegate void TriggerMaskChangedEventHandler(int mask);
        public event TriggerMaskChangedEventHandler TriggerMaskChanged;

        private void TriggerMaskTextChanged(object sender, TextChangedEventArgs e)
        {
            if (TriggerMaskChanged == null)
            {
                return;
            }
            Int32 result;
            // Hex without a prefix: "FF" gives 255, and "0xFF" fails to parse and is not
            // forwarded.
            if (Int32.TryParse(TriggerMask.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result))
            {
                TriggerMaskChanged(result);
            }
        }

        public delegate void TriggerLevelChangedEventHandler(float level);
        public event TriggerLevelChangedEventHandler TriggerLevelChanged;

        private void TriggerLevelTextChanged(object sender, TextChangedEventArgs e)
        {
            ChangeTriggerLevel(TriggerLevel.Text);
        }

        private void ChangeTriggerLevel(string text)
        {
            if (TriggerLevelChanged == null)
            {
                return;
            }
            float result;
            // Parsed with the current culture, the one the level is shown in.
            if (Single.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out result))
            {
                TriggerLevelChanged(result);
            }
        }

        public delegate void PreTriggerChangedEventHandler(double pretrigger);
        public event PreTriggerChangedEventHandler PreTriggerChanged;

        /// <summary>
        /// Converts tenths of the capture back to samples: 2.5 with 1000 samples per trigger sends
        /// 250. The box then shows the controller's value, which may differ from the entry.
        /// </summary>
        private void PreTriggerTextChanged(object sender, TextChangedEventArgs e)
        {
            if (PreTriggerChanged == null)
            {
                return;
            }
            Double result;
            if (Double.TryParse(PreTrigger.Text, out result))
            {
                result /= 10;
                result *= ScopeController.GetSamplesPerTrigger();
                PreTriggerChanged(result);
                PreTrigger.Text = (ScopeController.GetPreTrigger() / (ScopeController.GetSamplesPerTrigger() / 10.0)).ToString();
            }
        }

        public delegate void TimebaseChangedEventHandler(double timebase);
        public event TimebaseChangedEventHandler TimebaseChanged;

        private void TimebaseTextChanged(object sender, TextChangedEventArgs e)
        {
            if (TimebaseChanged == null)
            {
                return;
            }
        }

        private void TriggerButtonClick(object sender, RoutedEventArgs e)
        {
            Arm();
        }

        /// <summary>
        /// Runs on the UI thread from the button and on the polling thread in Auto mode; the light
        /// change is queued to the dispatcher either way.
        /// </summary>
        private void Arm()
        {
            try
            {
                // The light turns green only once the controller took the arm command.
                ScopeController.Arm();
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new EventHandler(SetArmedLight), new Object(), new Object[1]);

            }
            catch (Exception e)
            {
                LoggerFactory.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("Arming the scope failed\n" + e);
            }

        }
        

        private void NormalTriggerSelected(object sender, RoutedEventArgs e)
        {
            normalTrigMode = false;
        }

        private void AutoTriggerSelected(object sender, RoutedEventArgs e)
        {
            normalTrigMode = true;
        }

        private void UserControlIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The event's new value is a boolean, and its string form parses back to it.
            visible = Boolean.Parse(e.NewValue.ToString());
            if (visible)
            {
                // Reads the controller only while the link is open, so showing the control with no
                // connection leaves the fields unchanged.
                if (CommunicationSingleton.Object().IsOpen)
                {
                    InitScopeControls();
                }
                return;
            }
        }

        private void ReadConfigClick(object sender, RoutedEventArgs e)
        {
            InitScopeControls();
        }

        /// <summary>
        /// Handle the re-sizing of the scope, including moving the resizer control.
        /// </summary>
        /// <param name="sender">object which sent this message</param>
        /// <param name="e">additional information about the event</param>
        private void ScrollViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The resizer takes the new size only above its minimum height and width, so a smaller
            // scroll viewer leaves it at its previous size.
            if (e.NewSize.Height > GridResizer.MinHeight)
            {
                GridResizer.Height = e.NewSize.Height;
            }
            if (e.NewSize.Width > GridResizer.MinWidth)
            {
                GridResizer.Width = e.NewSize.Width;
            }
        }
        
        private void ChannelOneScaleKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            // Applied only on Enter; other keys leave the trace as it is until the box loses
            // focus.
            RescaleChannel(box.Text, 0);
        }

        private void ChannelOneScaleLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            RescaleChannel(box.Text, 0);
        }

        private void ChannelTwoScaleKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            RescaleChannel(box.Text, 1);
        }

        private void ChannelTwoScaleLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            RescaleChannel(box.Text, 1);
        }

        private void ChannelThreeScaleKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            RescaleChannel(box.Text, 2);
        }

        private void ChannelThreeScaleLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            RescaleChannel(box.Text, 2);
        }

        private void ChannelFourScaleKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            RescaleChannel(box.Text, 3);
        }

        private void ChannelFourScaleLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            RescaleChannel(box.Text, 3);
        }

        /// <summary>
        /// Ignores a channel not present yet. The YOffset set here is recomputed by RedrawChart
        /// from the same box text, in tenths of the channel range.
        /// </summary>
        private void OffsetChannel(string offset, int channelIndex)
        {
            if (currentValues.Count < channelIndex+1)
            {
                return;
            }
            Double result;
            currentValues[channelIndex].YOffset = Double.TryParse(offset, out result) ? result : double.NaN;
            RedrawChart();
        }

        /// <summary>
        /// Ignores a channel not present yet; RedrawChart reads all four scale boxes again, so this
        /// channel's value comes from its box text.
        /// </summary>
        private void RescaleChannel(string scale, int channelIndex)
        {
            if (currentValues.Count < channelIndex+1)
            {
                return;
            }
            Double result;
            currentValues[channelIndex].Scale = Double.TryParse(scale, out result) ? result : 0;
            RedrawChart();
        }

        private void TimebaseKeyUp(object sender, KeyEventArgs e)
        {
            if (Timebase == null)
            {
                return;
            }
            // if an enter key has been pressed, push it up the displayed value using the value in Timebase
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            SetTimebase();
        }

        /// <summary>
        /// Converts the per-tenth span back to a sample period: 0.2 with 1000 samples per trigger
        /// sends 0.002. The box and tbXMax are then rebuilt from the controller's read-back period.
        /// </summary>
        private void SetTimebase()
        {
            Double result;
            if (Double.TryParse(Timebase.Text, out result))
            {
                result *= (10.0 / ScopeController.GetSamplesPerTrigger());
                TimebaseChanged?.Invoke(result);
                double timeSpan = ScopeController.GetSampleTimebase() * ScopeController.GetSamplesPerTrigger() / 10;
                Timebase.Text = timeSpan.ToString();
                tbXMax.Text = String.Format("{0:E2}", timeSpan * 10);
            }
        }

        private void TimebaseLostFocus(object sender, RoutedEventArgs e)
        {
            if (Timebase == null)
            {
                return;
            }
            SetTimebase();
        }

        private void ChannelOneOffsetLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            OffsetChannel(box.Text, 0);
        }

        private void ChannelOneOffsetKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            OffsetChannel(box.Text, 0);
        }

        private void ChannelTwoOffsetLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            OffsetChannel(box.Text, 1);
        }

        private void ChannelTwoOffsetKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            OffsetChannel(box.Text, 1);
        }

        private void ChannelThreeOffsetLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            OffsetChannel(box.Text, 2);
        }

        private void ChannelThreeOffsetKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            OffsetChannel(box.Text, 2);
        }

        private void ChannelFourOffsetLostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            OffsetChannel(box.Text, 3);
        }

        private void ChannelFourOffsetKeyUp(object sender, KeyEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null)
            {
                return;
            }
            // if an enter key has been pressed, apply the displayed value
            if (e.Key != Key.Return && e.Key != Key.Enter)
            {
                return;
            }
            OffsetChannel(box.Text, 3);
        }

        private void CmdUpClick(object sender, RoutedEventArgs e)
        {
            double val;

            if (Double.TryParse(Timebase.Text, out val))
            {
                // Doubles the span per tenth, for example 0.1 to 0.2, before SetTimebase sends it;
                // text that does not parse is left as is, and SetTimebase then sends nothing.
                val *= 2;
                Timebase.Text = val.ToString();
            }

            SetTimebase();
        }

        private void CmdDownClick(object sender, RoutedEventArgs e)
        {
            double val;

            if (Double.TryParse(Timebase.Text, out val))
            {
                // Halves the span per tenth before SetTimebase sends it, with the same handling of
                // text that does not parse.
                val /= 2;
                Timebase.Text = val.ToString();
            }
            SetTimebase();
        }

        private void ExportDataClick(object sender, RoutedEventArgs e)
        {
            // Under the lock the polling thread refills the channels with, so no half-filled set
            // is exported.
            lock (this)
            {
                DataToFile(currentValues);
            }
        }

        private void DataToFile(List<ScopeChannel> scopeChannels)
        {
            var outputData = new StringBuilder();
            // One row per sample of the longest channel; a channel with fewer points leaves its
            // cell empty.
            int rows = scopeChannels.Count == 0 ? 0 : scopeChannels.Max(c => c.Points.Count());
            for (int i = 0; i < rows; i++)
            {
                // Each row starts with the sample index and every cell ends in a comma. With the
                // demo data the first row is "0,0,0,0,-128,".
                outputData.Append(String.Format("{0},", i));
                foreach(var scopeChannel in scopeChannels)
                {
                    outputData.Append(String.Format("{0},", i < scopeChannel.Points.Count() ? (object)scopeChannel.Points.ElementAt(i).Y : ""));
                }
                outputData.Append(Environment.NewLine);
            } 
            // The rows are copied to the clipboard, not written to a file.
            Clipboard.SetText(outputData.ToString());
        }

        #endregion Event handlers
    }
}
