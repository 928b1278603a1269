// Stand-in for the host SDK's logger: writes one line to standard error for each trace.
using System;

namespace Lantedor.Sdk.Diagnostics.Logging.Core
{
    /// <summary>
    /// A logger named after the class that writes through it.
    /// </summary>
    public class Logger
    {
        private readonly string m_name;

        private Logger(string name)
        {
            m_name = name;
        }

        public static Logger CreateClassLogger(Type type)
        {
            return new Logger(type.Name);
        }

        public void TraceDebug(string message) => Write("DEBUG", null, message);

        public void TraceInformation(string message) => Write("INFO", null, message);

        public void TraceWarning(string message) => Write("WARN", null, message);

        public void TraceWarning(Exception exception, string message) => Write("WARN", exception, message);

        public void TraceError(Exception exception, string message) => Write("ERROR", exception, message);

        public void TraceFatal(Exception exception, string message) => Write("FATAL", exception, message);

        private void Write(string level, Exception exception, string message)
        {
            var error = exception == null ? string.Empty : $" ({exception.GetType().Name}: {exception.Message})";
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {m_name}: {message?.Replace('\n', ' ')}{error}");
        }
    }
}
