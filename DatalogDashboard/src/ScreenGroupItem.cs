/*
 * Pairs an integer address with an integer order value; plain data with no behavior.
 */
namespace DatalogDashboard
{
    public class ScreenGroupItem
    {
        public int Address { get; set; }

        public int Order { get; set; }
    }
}
