/*
 * Declares a change-notifying service that reads or writes a parameter collection once, or starts
 * and stops repeated polling and continuous writing of one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace BACDoor {
    internal interface IParameterValueUpdater : INotifyPropertyChanged {
        void Read(ObservableCollection<Parameter> parameters);
        void StartPoll(ObservableCollection<Parameter> parameters);
        void StopPoll();
        void Write(ObservableCollection<Parameter> parameters);

        void StartContinuousWrite (ObservableCollection<Parameter> parameters);
        void StopContinuousWrite ();

    }
}
