using System;

namespace BACDoor
{
    public static class LoggerFactory
    {
        /// <summary>
        /// Gets the specific logger for requesting type
        /// </summary>
        /// <param name="t">The type which will use this logger</param>
        /// <returns></returns>
        public static log4net.ILog GetLogger(Type t)
        {
            // Reloads log4net configuration on every call, which re-reads the config each time a
            // logger is requested.
            log4net.Config.XmlConfigurator.Configure();
            return (log4net.LogManager.GetLogger(t));
        }
    }
}
