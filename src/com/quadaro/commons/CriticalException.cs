using System;

namespace com.quadaro.commons
{
    /// <summary>
    /// A failure the back end cannot work around, such as no Strategy Network and no local copy.
    /// </summary>
    public class CriticalException : Exception
    {
        public CriticalException(string message) : base(message)
        {
        }
    }
}
