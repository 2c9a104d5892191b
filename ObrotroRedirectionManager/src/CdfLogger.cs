using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// Trace output of the redirection managers, written through System.Diagnostics.Trace. A
    /// message is formatted only when arguments are given, so a format without them may hold
    /// braces.
    /// </summary>
    internal static class CdfLogger
    {
        public static void TraceEntryExitLog(string format, params object[] args)
        {
            Write("EntryExit", format, args);
        }

        public static void TraceMessage(string format, params object[] args)
        {
            Write("Message", format, args);
        }

        public static void TraceError(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        private static void Write(string category, string format, object[] args)
        {
            string text = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, format, args);
                }
                catch (FormatException)
                {
                    text = format;
                }
            }
            Trace.WriteLine(text, category);
        }
    }
}

namespace Obrotro.Diagnostics
{
}
