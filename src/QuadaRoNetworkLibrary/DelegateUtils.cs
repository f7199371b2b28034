/*
 * Holds a shared delegate type for handlers that take no arguments.
 */
namespace QuadaRoNetworkLibrary
{
    public class DelegateUtils
    {
        public delegate void NoParameter();
    }
}
