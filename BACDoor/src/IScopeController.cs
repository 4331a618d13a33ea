/*
 * Declares scope operations: arming and trigger status, a channel's datalog points, and reads of
 * channel, timebase and trigger settings; ScopeController and DummyController implement it.
 */
using System.Collections.Generic;
using System.Windows;

namespace BACDoor {
    
    public interface IScopeController {
        IEnumerable<Point> GetDatalogChannelValues(int n);
        bool IsTriggered();
        void Arm();
        int GetChannelAddress(int channelIndex);
        double GetSampleTimebase();
        int GetSamplesPerTrigger();
        int GetTriggerType();
        int GetTriggerMask();
        int GetTriggerLevel();
        int GetPreTrigger();
        int GetArmStatus ();
    }
}
