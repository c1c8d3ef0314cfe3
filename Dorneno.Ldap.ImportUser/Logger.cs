using System;
using System.Diagnostics;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    ///   Writes the log lines of the import.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Writes a timestamped line to the console and to the trace log.
        /// </summary>
        /// <param name="format">Message or format string.</param>
        /// <param name="args">Format arguments.</param>
        public static void WriteLog(string format, params object[] args)
        {
            // The message is formatted only when arguments are given. A plain message that
            // contains braces is then written as it is instead of throwing FormatException.
            string line = DateTime.Now.ToString("HH:mm:ss") + "\t" + (args != null && args.Length > 0 ? string.Format(format, args) : format);
            Console.WriteLine(line);
            // The trace category is the text "Info".
            Trace.WriteLine(line, TraceLevel.Info.ToString());
        }
    }
}
