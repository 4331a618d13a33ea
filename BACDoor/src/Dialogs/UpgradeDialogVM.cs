/*
 * Holds a replaceable observable collection of double version values for data binding.
 */
using System.Collections.ObjectModel;

namespace BACDoor.Dialogs {
    class UpgradeDialogVM {

        public ObservableCollection<double> VersionCollection { get; set; }
    }
}
