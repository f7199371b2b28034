namespace QuadaRoNetworkLibrary
{
    /// <summary>
    /// Feed status values as the platform reports them.
    /// </summary>
    public class FeedStatus
    {
        public const int Online = 0;
    }
}
