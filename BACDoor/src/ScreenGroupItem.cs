/*
 * A plain pair of integers, Address and Order, with no behavior.
 */
namespace BACDoor
{
    public class ScreenGroupItem
    {
        public int Address { get; set; }

        public int Order { get; set; }
    }
}
