/*
 * The logging calls the client code makes; LogManager.GetLogger returns an implementation that
 * passes each call on to log4net.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public interface ILog
    {
        void Debug(object message);

        void DebugFormat(string format, params object[] args);

        void Info(object message);

        void Warn(object message);

        void Warn(object message, Exception exception);

        void Error(object message);
    }
}
