namespace BACDoor
{
    /// <summary>
    /// Event args for state change requests
    /// </summary>
    public class ParameterEventArgs : System.EventArgs
    {
        /// <summary>
        ///  Parameter we are changing state from
        /// </summary>
        public Parameter SourceParameter;

        /// <summary>
        /// Parameter we are changing state to
        /// </summary>
        public Parameter TargetParameter;
    }
}
