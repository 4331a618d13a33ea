/*
 * Fixed device register addresses and the datalog block size; ScopeController reads and writes
 * these and adds offsets to Channel1SelectAddress and FirstDatalogAddress.
 */
namespace BACDoor {

    static class Constants {

        public const int IsrFreqAddress = 2;
        /// <summary>
        /// The four select registers are consecutive, so channel index 0 to 3 maps to addresses 184
        /// to 187.
        /// </summary>
        public const int Channel1SelectAddress = 184;
        public const int Channel2SelectAddress = 185;
        public const int Channel3SelectAddress = 186;
        public const int Channel4SelectAddress = 187;
        public const int TriggerLevelAddress = 188;
        public const int TriggerMaskAddress = 189;
        public const int PretriggerAddress = 190;
        public const int TimebaseIsrsAddress = 191;
        public const int TriggerModeAddress = 192;
        public const int TriggerArmAddress = 507;
        public const int FirstDatalogAddress = 512;
        public const int DatalogSize = 256;

    }
}
