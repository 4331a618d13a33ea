namespace BACDoor
{
    /// <summary>
    /// An entry of the data log tab's set (DatalogView.DataLoggerSet).
    /// </summary>
    public class DatalogSet
    {
    }
}
