/*
 * Singleton logger that writes each message as one line on the console's error stream, with a
 * local millisecond timestamp and a level tag padded to five characters. Trace, Debug and Error
 * format their arguments, while Info prefixes a filter tag.
 */
using System;

namespace Solution.Types.Logger
{
    /// <summary>
    /// Writes level-tagged log lines to the console's error stream.
    /// </summary>
    public sealed class LoggerEx
    {
        public enum LoggingFilter
        {
            Content
        }

        private static readonly LoggerEx _instance = new LoggerEx();

        public static LoggerEx Instance
        {
            get { return _instance; }
        }

        public void Trace(string format, params object[] args)
        {
            Write("TRACE", format, args);
        }

        public void Debug(string format, params object[] args)
        {
            Write("DEBUG", format, args);
        }

        public void Error(string format, params object[] args)
        {
            Write("ERROR", format, args);
        }

        public void Info(string message, LoggingFilter filter)
        {
            // Info passes null arguments, so its message is written as is even when it holds
            // braces.
            Write("INFO", "[" + filter + "] " + message, null);
        }

        private static void Write(string level, string format, object[] args)
        {
            // Formats only where arguments are given: some messages hold braces of their own.
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            // For example, an Error logged at 14:03:07.250 writes "14:03:07.250 ERROR text", and
            // INFO is padded to "INFO ".
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1,-5} {2}", DateTime.Now, level, message);
        }
    }
}
