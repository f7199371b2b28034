using System.Runtime.Serialization;

namespace StrategyNetworkProxy.proxies.commons
{
    /// <summary>
    /// The user a Strategy Network call is made for; the session's client speaks for its user.
    /// </summary>
    [DataContract]
    public class UserID
    {
    }
}
