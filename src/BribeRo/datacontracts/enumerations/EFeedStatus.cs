namespace BribeRo.datacontracts.enumerations
{
    /// <summary>
    /// The platform's data feed status; 0 is online and 2, the start value, offline.
    /// </summary>
    public enum EFeedStatus
    {
        Online = 0,
        Offline = 2
    }
}
