/*
 * Implements IScopeController with constant answers and no device access: it returns no datalog
 * points, is never triggered, Arm does nothing, and the remaining getters return fixed numbers.
 */
using System.Collections.Generic;
using System.Windows;

namespace BACDoor {
    class DummyController : IScopeController {

        public IEnumerable<Point> GetDatalogChannelValues(int n) {
            return new List<Point>();
        }

        public bool IsTriggered() {
            return false;
        }

        public void Arm() {

        }

        public int GetChannelAddress(int channelIndex) {
            return 1;
        }

        public double GetSampleTimebase() {
            return 1;
        }

        /// <summary>
        /// Matches ScopeController, which also returns Constants.DatalogSize without reading the
        /// device.
        /// </summary>
        public int GetSamplesPerTrigger() {
            return Constants.DatalogSize;
        }

        public int GetTriggerType() {
            return 0;
        }

        public int GetArmStatus() {
            return 0;
        }

        /// <summary>
        /// Same value ScopeController returns when a trigger mask read fails.
        /// </summary>
        public int GetTriggerMask() {
            return 0xFFFF;
        }

        public int GetTriggerLevel() {
            return 0;
        }

        public int GetPreTrigger() {
            return 64;
        }
    }
}
