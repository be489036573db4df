/*
 * Adapts the core ILogFacade to log4net. Each instance holds a log4net logger named for the given
 * type and forwards an entry only when log4net has that level enabled.
 */
using System;
using Aldalix.AutoConnect.Core.Log;
using Aldalix.AutoConnect.Core.Log.Enum;
using log4net;
using log4net.Config;

namespace Aldalix.AutoConnect.Episerver11.Log
{
    public class LogFacade : ILogFacade
    {
        private ILog log;

        public LogFacade(Type type)
        {
            // Configure with no arguments reads the log4net section of the application config, and
            // it runs again for every new LogFacade, and LogInitializer.GetLogger creates one on
            // each call.
            XmlConfigurator.Configure();
            log = LogManager.GetLogger(type);
        }

        public void AddLogentry(LogLevel level, string value, Exception ex = null)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    if (log.IsDebugEnabled)
                    {
                        // The exception is passed to log4net only for Warn, Error and Fatal. For
                        // Debug and Info it is dropped.
                        log.Debug(value);
                    }
                    break;
                case LogLevel.Info:
                    if (log.IsInfoEnabled)
                    {
                        log.Info(value);
                    }
                    break;
                case LogLevel.Warn:
                    if (log.IsWarnEnabled)
                    {
                        if (ex != null)
                            log.Warn(value, ex);
                        else
                            log.Warn(value);
                    }
                    break;
                case LogLevel.Error:
                    if (log.IsErrorEnabled)
                    {
                        if (ex != null)
                            log.Error(value, ex);
                        else
                            log.Error(value);
                    }
                    break;
                case LogLevel.Fatal:
                    if (log.IsFatalEnabled)
                    {
                        // Fatal passes ex even when it is null, whereas Warn and Error choose the
                        // one-argument overload.
                        log.Fatal(value, ex);
                    }
                    break;
                default:
                    // A LogLevel value outside the five handled cases throws instead of being
                    // dropped.
                    throw new ArgumentOutOfRangeException("level");
            }
        }
    }
}
