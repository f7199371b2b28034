namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// The life cycle of a version. The upper-case names are the downloader's names for the same
    /// states, so each pair shares its value; a new version starts at the default, Inital.
    /// </summary>
    public enum VersionStatus
    {
        Inital = 0,
        PENDING_DOWNLOAD = Inital,
        Downloading = 1,
        DOWNLOADING = Downloading,
        Installing = 2,
        DOWNLOADED = Installing,
        Ready = 3,
        AVAILABLE_DOWNLOAD = Ready,
        Extended = 4,
        ERROR_DOWNLOADING = 5
    }
}
