using System.Configuration;

namespace com.quadaro.commons
{
    public class ApplicationSettings
    {
        /// <summary>
        /// The value of an appSettings key of the program's config file, or null when absent.
        /// </summary>
        public static string getApplicationSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
