/*
 * Connects a Scope object's setting events to device registers reached through
 * CommunicationSingleton. The constructor subscribes static handlers to each Scope change event;
 * each handler turns its value into one short and writes it to a register from Constants, logging
 * and showing a message box if anything throws. The getters read those registers back, and most of
 * them catch errors, log them and return a fallback. Channel sources set through ConfigureChannel
 * are kept in a static array, so the trigger level and datalog values apply the same per-channel
 * scale. Datalog reads fetch a channel's 256-word block in 64-word chunks and turn each word into
 * a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using SoldaLin;
using log4net;

namespace BACDoor {
    class ScopeController : IScopeController {

        /// <summary>
        /// Used only to subscribe to events, to receive the parameter dictionary and to be disposed
        /// in Close.
        /// </summary>
        private readonly Scope scope;
        private static readonly ILog logger = LoggerFactory.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One slot per scope channel, indexed 0 to 3 like the select register offsets; being
        /// static, it is shared by every ScopeController instance. A null slot means no source was
        /// set, and readers then fall back to scale 1.
        /// </summary>
        static readonly ParameterDescription[] ScopedDescriptions = new ParameterDescription[4];

        public ScopeController(Scope scope) {

            this.scope = scope;
            scope.ChannelSourceChanged += ConfigureChannel;
            scope.TriggerTypeChanged += ConfigureTrigger;
            scope.TriggerMaskChanged += TriggerMaskChanged;
            scope.TriggerLevelChanged += TriggerLevelChanged;
            scope.TimebaseChanged += TimebaseChanged;
            scope.PreTriggerChanged += PreTriggerChanged;
        }

        private static void PreTriggerChanged(double pretrigger) {
            try {
                var d = new short[1];
                // Math.Round(double) rounds midpoints to even, so 2.5 writes 2 and 3.5 writes 4.
                d[0] = (short)Math.Round(pretrigger);
                CommunicationSingleton.Object()
                    .Write(Constants.PretriggerAddress, 1, d);
            } catch (Exception e) {
                logger.Error("Exception during Pretrigger change\n" + e);
                MessageBox.Show("Communication error", "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private static void TimebaseChanged(double timebase) {
            try {
                var d = new short[1];
                // The ISR frequency is read first because the device stores the timebase as a
                // count of ISR periods, not as the raw value.
                CommunicationSingleton.Object().Read(Constants.IsrFreqAddress, 1, d);

                short isrFreq = d[0];   // ISR frequency
                // For example, a timebase of 0.002 with an ISR frequency of 5000 writes 10;
                // GetSampleTimebase reverses this division.
                d[0] = (short)Math.Round(timebase * isrFreq);     // turn our freq into the bar timebase

                // A timebase that rounds to zero ISR periods is stored as 1, so the register is
                // never written as zero from this path.
                if (d[0] == 0) {
                    d[0] = 1;
                }

                CommunicationSingleton.Object().Write(Constants.TimebaseIsrsAddress, 1, d);
            } catch (Exception e) {
                logger.Error("Exception during Timebase change\n" + e);
                MessageBox.Show("Communication error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void TriggerLevelChanged(float level) {

            try {
                // NOTE - we need to multiply by the same scaling factor that was used when accessing the channel (if set)
                var scaleSuccess = float.TryParse(ScopedDescriptions[0] != null ? ScopedDescriptions[0].Scale : "1", out float parsedScalefactor);
                var scaleFactor = scaleSuccess ? parsedScalefactor : 1;

                var d = new short[1];
                // The cast truncates toward zero rather than rounding: level 1.5 with scale 10
                // writes 15, and -3.7 with scale 1 writes -3.
                d[0] = (short)(level * scaleFactor);

                CommunicationSingleton.Object().Write(Constants.TriggerLevelAddress, 1, d);
            } catch (Exception e) {
                logger.Error("Exception during trigger level change\n" + e);
                MessageBox.Show("Communication error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void TriggerMaskChanged(int mask) {
            try {
                var d = new short[1];
                // The cast keeps the low 16 bits in an unchecked context, so mask 0xFFFF is sent
                // as the short -1 with the same bit pattern.
                d[0] = (short)mask;
                CommunicationSingleton.Object().Write(Constants.TriggerMaskAddress, 1, d);
            } catch (Exception e) {
                logger.Error("Exception during trigger mask change\n" + e);
                MessageBox.Show("Communication error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        static void ConfigureChannel(ParameterDescription source, int channelindex) {

            try {
                var d = new short[1];
                // Stores the source parameter's register address in the channel's select register
                // at 184 plus the index, so channel 2 uses 186.
                d[0] = (short)source.Address;
                CommunicationSingleton.Object()
                    .Write((ushort)(Constants.Channel1SelectAddress + channelindex), 1, d);
                // Save the scope descriptions, we may need to access the scale factor later
                ScopedDescriptions[channelindex] = source;
            } catch (Exception e) {
                logger.Error("Exception during channel configure change\n" + e);
                MessageBox.Show("Communication error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static void ConfigureTrigger(int type) {
            try {
                var d = new short[1];
                d[0] = (short)type;
                CommunicationSingleton.Object().Write(Constants.TriggerModeAddress, 1, d);
            } catch (Exception e) {
                logger.Error("Exception during trigger change\n" + e);
                MessageBox.Show("Communication error", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The arm register holds 1 while armed; IsTriggered checks the same register for 2. A
        /// closed port returns false without touching the device.
        /// </summary>
        public bool IsArmed() {
            try {
                if (!CommunicationSingleton.Object().IsOpen) {
                    return false;
                }

                var d = new short[1];
                CommunicationSingleton.Object().Read(Constants.TriggerArmAddress, 1, d);
                return d[0] == 1;
            } catch (Exception e) {
                logger.Error("Error reading trigger information " + e);
                return false;
            }
        }

        public bool IsTriggered() {

            try {
                if (!CommunicationSingleton.Object().IsOpen) {
                    return false;
                }

                var d = new short[1];
                CommunicationSingleton.Object().Read(Constants.TriggerArmAddress, 1, d);
                return d[0] == 2;
            } catch (Exception e) {
                logger.Error("Error reading trigger information " + e);
                return false;
            }
        }

        /// <summary>
        /// Writes 1, the value IsArmed reports as armed; there is no catch, so communication errors
        /// reach the caller.
        /// </summary>
        public void Arm() {
            var d = new short[1];
            d[0] = 1;
            CommunicationSingleton.Object().Write(Constants.TriggerArmAddress, 1, d);
        }

        /// <summary>
        /// Reads back the address ConfigureChannel wrote for this channel, or returns 0 after
        /// logging an error.
        /// </summary>
        public int GetChannelAddress(int channelIndex) {
            try {
                var d = new short[1];
                CommunicationSingleton.Object()
                    .Read((ushort)(Constants.Channel1SelectAddress + channelIndex), 1, d);
                return d[0];
            } catch (Exception e) {
                logger.Error("Exception during channel configure read\n" + e);
            }
            return 0;
        }

        public double GetSampleTimebase() {
            try {
                var d = new short[1];
                CommunicationSingleton.Object().Read(Constants.IsrFreqAddress, 1, d);

                short isrFreq = d[0];   // ISR frequency
                CommunicationSingleton.Object().Read(Constants.TimebaseIsrsAddress, 1, d);

                // Inverse of TimebaseChanged: 10 ISR periods at frequency 5000 gives 0.002. A zero
                // frequency does not throw here, because double division yields infinity or NaN.
                return d[0] / (double)isrFreq;
            } catch (Exception e) {
                logger.Error("Exception during Timebase read\n" + e);
            }
            return 1;
        }

        /// <summary>
        /// Fixed at Constants.DatalogSize (256); the device is not queried.
        /// </summary>
        public int GetSamplesPerTrigger() {
            return Constants.DatalogSize;
        }

        /// <summary>
        /// Returns the raw arm register with no catch, so read errors propagate to the caller,
        /// unlike IsArmed and IsTriggered.
        /// </summary>
        public int GetArmStatus() {
            var d = new short[1] { 0x42 };
            CommunicationSingleton.Object().Read(Constants.TriggerArmAddress, 1, d);
            return d[0];
        }

        public int GetTriggerType() {
            try {
                var d = new short[1] { 0x63 };
                CommunicationSingleton.Object().Read(Constants.TriggerModeAddress, 1, d);
                return d[0];
            } catch (Exception e) {
                logger.Error("Exception during trigger read\n" + e);
            }
            return 0;
        }

        public int GetTriggerMask() {
            try {
                var d = new short[1] { 0x4d };
                CommunicationSingleton.Object().Read(Constants.TriggerMaskAddress, 1, d);
                return d[0];
            } catch (Exception e) {
                logger.Error("Exception during trigger mask read\n" + e);
            }
            // The fallback is the int 65535, while a successful read sign-extends the short, so a
            // stored 0xFFFF mask comes back as -1.
            return 0xffff;
        }


        public int GetTriggerLevel() {
            try {
                var d = new short[1] { 0x4d };
                CommunicationSingleton.Object().Read(Constants.TriggerLevelAddress, 1, d);
                return d[0];
            } catch (Exception e) {
                logger.Error("Exception during trigger level read\n" + e);
            }
            // The same 65535 fallback as the mask getter; successful reads return the
            // sign-extended short.
            return 0xffff;
        }

        public int GetPreTrigger() {
            try {
                var d = new short[1] { 0x4d };
                CommunicationSingleton.Object().Read(Constants.PretriggerAddress, 1, d);
                return d[0];
            } catch (Exception e) {
                logger.Error("Exception during pretrigger read\n" + e);
            }
            return 0;
        }
        /// <summary>
        /// Returns Constants.DatalogSize points for channel n, which must be 0 to 3 because it also
        /// indexes ScopedDescriptions. The X value is the sample index minus the pretrigger, and
        /// the Y value is the raw word divided by the channel's scale; nothing here catches errors.
        /// </summary>
        public IEnumerable<Point> GetDatalogChannelValues(int n) {

            var values = new List<Point>();
            var d = new short[64];

            // NOTE - we need to access the pretrigger here
            CommunicationSingleton.Object().Read(Constants.PretriggerAddress, 1, d);
            // Only d[0] is filled by this one-word read; the same 64-word buffer is then reused
            // for the data chunks.
            var pretrigger = d[0];

            // Four reads of 64 words at i = 0, 64, 128 and 192; for n = 1 they start at 768, 832,
            // 896 and 960.
            for (var i = 0; i < Constants.DatalogSize; i += 64) {
                CommunicationSingleton.Object().Read((ushort)(Constants.FirstDatalogAddress + n * Constants.DatalogSize + i), 64, d);

                // A copy of the chunk offset that the lambda increments, so X values continue
                // across chunks: with pretrigger 64, the points run from -64 to 191.
                var index = i;
                d.ToList().ForEach(p => {
                    // Get the scale factor from the selected channel
                    var scaleFactor =
                        float.TryParse(ScopedDescriptions[n] != null ? ScopedDescriptions[n].Scale : "1", out var f)
                            ? f
                            : 1;
                    // add it to the list of points, subtracing the pretrigger amount
                    values.Add(new Point(index - pretrigger, p / scaleFactor));
                    // Advances once per word, so each of the 64 values in a chunk gets its own
                    // sample position.
                    index++;
                });
            }
            return values;
        }

        /// <summary>
        /// Forwards the name-to-description dictionary to the scope, replacing whatever it held.
        /// </summary>
        public void SetParamAddressDictionary(SortedDictionary<string, ParameterDescription> parameters) {
            scope.NameRegisterDictionary = parameters;
        }

        /// <summary>
        /// Disposes the scope.
        /// </summary>
        public void Close() {
            this.scope.Dispose();
        }
    }
}
