/*
 * Creates IPrxLog loggers; DebugLogger turns every call into a single Trace line tagged with
 * prefix, optional time, name and level.
 */
using System;
using System.Diagnostics;
using Proxy.Interface.Log;

namespace Proxy.Log
{
    public static class LogManager
    {
        public static IPrxLog InitializeDebugLogger(string name, string prefix, bool withTimestamp)
        {
            return new DebugLogger(name, prefix, withTimestamp);
        }
    }

    /// <summary>
    /// Writes each call as one line to the process's debug output (System.Diagnostics.Trace).
    /// </summary>
    internal class DebugLogger: IPrxLog
    {
        private readonly string name_;
        private readonly string prefix_;
        private readonly bool withTimestamp_;

        public DebugLogger(string name, string prefix, bool withTimestamp)
        {
            name_ = name;
            prefix_ = prefix;
            withTimestamp_ = withTimestamp;
        }

        public void WriteInfo(string format, params object[] args)
        {
            // String.Format throws FormatException if format holds stray braces or refers to more
            // arguments than args supplies.
            Write("INFO", String.Format(format, args));
        }

        public void WriteError(string format, params object[] args)
        {
            Write("ERROR", String.Format(format, args));
        }

        public void WriteException(Exception ex)
        {
            // A null ex throws at GetType; the stack trace follows a newline, so one call can span
            // several output lines.
            Write("EXCEPTION", String.Format("{0}: {1}{2}{3}", ex.GetType().FullName, ex.Message, Environment.NewLine, ex.StackTrace));
        }

        private void Write(string level, string message)
        {
            // With prefix "T#", name "A", level "INFO" and message "m", a call at 14:03:07.250
            // gives "T# 14:03:07.250 [A] INFO: m", and with timestamps off it gives "T# [A] INFO:
            // m".
            string time = withTimestamp_ ? DateTime.Now.ToString("HH:mm:ss.fff ") : String.Empty;
            Trace.WriteLine(String.Format("{0} {1}[{2}] {3}: {4}", prefix_, time, name_, level, message));
        }
    }
}
