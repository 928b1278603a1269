using System;
using Lantedor.Sdk.Diagnostics.Logging.Core;

namespace Lantedor.IntrusionExtensions.ICT.Common.Logging
{
    /// <summary>
    /// A logger of one object.
    /// </summary>
    public interface ILogger : IDisposable
    {
        void TraceDebug(string message);

        void TraceDebug(Exception exception, string message);

        void TraceInformation(string message);

        void TraceWarning(string message);

        void TraceWarning(Exception exception, string message);

        void TraceError(Exception exception, string message);
    }

    /// <summary>
    /// Creates the loggers of objects.
    /// </summary>
    public interface ILoggerFactory
    {
        ILogger CreateInstanceLogger(object instance, string prefix = null);
    }

    /// <summary>
    /// The levels of a log line; TraceEntry marks the start and end of a piece of work.
    /// </summary>
    public enum LogSeverity
    {
        TraceEntry,
        Debug,
        Information,
        Warning,
        Error
    }

    /// <summary>
    /// Creates loggers that write through the host's logger, with the unit in front of each line.
    /// </summary>
    public class SdkUnitLoggerFactory : ILoggerFactory
    {
        private readonly Guid m_unit;

        public SdkUnitLoggerFactory(Guid unit)
        {
            m_unit = unit;
        }

        public ILogger CreateInstanceLogger(object instance, string prefix = null)
        {
            return new SdkLogger(instance.GetType(), $"[{m_unit}]{prefix}");
        }
    }

    /// <summary>
    /// Writes through the host's logger with a prefix.
    /// </summary>
    internal class SdkLogger : ILogger
    {
        private readonly Logger m_logger;
        private readonly string m_prefix;

        public SdkLogger(Type type, string prefix)
        {
            m_logger = Logger.CreateClassLogger(type);
            m_prefix = string.IsNullOrEmpty(prefix) ? string.Empty : prefix + " ";
        }

        public void TraceDebug(string message) => m_logger.TraceDebug(m_prefix + message);

        public void TraceDebug(Exception exception, string message) => m_logger.TraceDebug($"{m_prefix}{message} ({exception?.GetType().Name}: {exception?.Message})");

        public void TraceInformation(string message) => m_logger.TraceInformation(m_prefix + message);

        public void TraceWarning(string message) => m_logger.TraceWarning(m_prefix + message);

        public void TraceWarning(Exception exception, string message) => m_logger.TraceWarning(exception, m_prefix + message);

        public void TraceError(Exception exception, string message) => m_logger.TraceError(exception, m_prefix + message);

        /// <summary>
        /// The host's logger needs no releasing; a disposed logger may still be written to.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Logs a message when a piece of work starts and again when it is disposed.
    /// </summary>
    public class LogWrapper : IDisposable
    {
        private readonly ILogger m_logger;
        private readonly LogSeverity m_severity;
        private readonly string m_message;

        public LogWrapper(ILogger logger, LogSeverity severity, string message)
        {
            m_logger = logger;
            m_severity = severity;
            m_message = message;
            Log($"{m_message} =>");
        }

        public void Dispose()
        {
            Log($"{m_message} <=");
        }

        private void Log(string message)
        {
            switch (m_severity)
            {
                case LogSeverity.Information:
                    m_logger.TraceInformation(message);
                    break;

                case LogSeverity.Warning:
                    m_logger.TraceWarning(message);
                    break;

                case LogSeverity.Error:
                    m_logger.TraceError(null, message);
                    break;

                default:
                    m_logger.TraceDebug(message);
                    break;
            }
        }
    }
}
