using System;
using System.Diagnostics;
using System.Globalization;
using Dazzle.BaseClassLibrary;

namespace Dazzle.Logger
{
    /// <summary>
    /// How much detail a trace line carries.
    /// </summary>
    public enum TraceKind
    {
        Info,
        Verbose
    }

    /// <summary>
    /// A named trace source, written through System.Diagnostics.Trace. A message is formatted only
    /// when arguments are given, so a message without them may hold braces.
    /// </summary>
    public sealed class Tracer
    {
        public static readonly Tracer PNA = new Tracer("PNA");
        public static readonly Tracer Misc = new Tracer("Misc");
        public static readonly Tracer DServices = new Tracer("DServices");
        public static readonly Tracer Install = new Tracer("Install");

        private readonly string name;

        private Tracer(string name)
        {
            this.name = name;
        }

        internal static string Format(string format, object[] args)
        {
            if (args == null || args.Length == 0)
                return format;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }

        private void Write(string level, string message)
        {
            System.Diagnostics.Trace.WriteLine(message, name + " " + level);
        }

        /// <summary>
        /// Traces the entry to a block; disposing the result traces its exit and duration.
        /// </summary>
        public IDisposable Block(string format, params object[] args)
        {
            return Block(TraceKind.Info, format, args);
        }

        public IDisposable Block(TraceKind kind, string format, params object[] args)
        {
            string block = Format(format, args);
            Write(kind.ToString(), "> " + block);
            Stopwatch watch = Stopwatch.StartNew();
            return new DisposableAction(() => Write(kind.ToString(), "< " + block + " (" + watch.ElapsedMilliseconds + " ms)"));
        }

        public void Trace(string format, params object[] args)
        {
            Trace(TraceKind.Info, format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            Write(kind.ToString(), Format(format, args));
        }

        public void Error(string format, params object[] args)
        {
            Write("Error", Format(format, args));
        }

        public void Error(Exception e, string format, params object[] args)
        {
            Write("Error", Format(format, args) + ": " + e);
        }

        /// <summary>
        /// An expected network failure, traced with its message only.
        /// </summary>
        public void NetworkError(Exception e, string format, params object[] args)
        {
            Write("Warning", Format(format, args) + ": " + e.Message);
        }

        /// <summary>
        /// An expected, harmless error.
        /// </summary>
        public void UninterestingError(Exception e, string format, params object[] args)
        {
            Write("Verbose", Format(format, args) + ": " + e.Message);
        }

        public void AssertFailed(string message)
        {
            Write("Error", "Assertion failed: " + message);
        }
    }

    /// <summary>
    /// Entries for administrators in the Windows event log; where the log cannot be written, the
    /// entry goes to the trace.
    /// </summary>
    public static class Log
    {
        private const string Source = "Dazzle";

        public static void Write(EventLogEntryType type, string format, params object[] args)
        {
            string message = Tracer.Format(format, args);
            try
            {
                EventLog.WriteEntry(Source, message, type);
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine(message, "EventLog " + type);
            }
        }
    }
}
