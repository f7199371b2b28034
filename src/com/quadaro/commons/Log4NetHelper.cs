using System;
using log4net;

namespace com.quadaro.commons
{
    /// <summary>
    /// log4net loggers, configured once from the log4net section of the program's config file.
    /// </summary>
    public class Log4NetHelper
    {
        private static ILog m_LogInstance;

        static Log4NetHelper()
        {
            log4net.Config.XmlConfigurator.Configure();
            m_LogInstance = getLogInstance(typeof(Log4NetHelper));
        }

        public static ILog LogInstance
        {
            get { return m_LogInstance; }
        }

        public static ILog getLogInstance(Type type)
        {
            return LogManager.GetLogger(type);
        }
    }
}
