namespace BACDoor
{
    /// <summary>
    /// Adds no members; only its type sets it apart from InnerTab.
    /// </summary>
    public class StaticTab : InnerTab
    {

    }
}
