/*
 * Hands the client's log calls on to log4net.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public static class LogManager
    {
        /// <summary>
        /// Each call wraps a new log4net logger for the type, so callers keep the result in a
        /// static field, as Provider does.
        /// </summary>
        public static ILog GetLogger(Type type) => new Log4NetLog(log4net.LogManager.GetLogger(type));

        /// <summary>
        /// Passes every call straight to the wrapped log4net logger with the same arguments, adding
        /// no level check or formatting of its own.
        /// </summary>
        private class Log4NetLog : ILog
        {
            private readonly log4net.ILog _log;

            public Log4NetLog(log4net.ILog log)
            {
                _log = log;
            }

            public void Debug(object message) => _log.Debug(message);

            public void DebugFormat(string format, params object[] args) => _log.DebugFormat(format, args);

            public void Info(object message) => _log.Info(message);

            public void Warn(object message) => _log.Warn(message);

            public void Warn(object message, Exception exception) => _log.Warn(message, exception);

            public void Error(object message) => _log.Error(message);
        }
    }
}
