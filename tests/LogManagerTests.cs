/*
 * Checks DebugLogger's output by adding a listener to the global Trace listeners, logging three
 * calls, and inspecting the captured lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Proxy.Interface.Log;
using Proxy.Log;
using Xunit;

namespace Proxy.OnDemandMgr.Tests
{
    public class LogManagerTests
    {
        /// <summary>
        /// Only WriteLine is recorded because DebugLogger emits each call through Trace.WriteLine;
        /// Write is ignored.
        /// </summary>
        private class CapturingListener: TraceListener
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
                Lines.Add(message);
            }
        }

        [Fact]
        public void DebugLoggerWritesEachCallAsOneLineWithPrefixNameAndLevel()
        {
            CapturingListener listener = new CapturingListener();
            Trace.Listeners.Add(listener);
            try
            {
                IPrxLog logger = LogManager.InitializeDebugLogger("LoggerTest", "T#", false);
                logger.WriteInfo("{0} of {1}", 1, "two");
                logger.WriteError("failed: {0}", 3);
                try
                {
                    throw new InvalidOperationException("broken");
                }
                catch (Exception ex)
                {
                    logger.WriteException(ex);
                }
            }
            finally
            {
                // Trace.Listeners is process-wide, so the listener is removed even when logging
                // throws.
                Trace.Listeners.Remove(listener);
            }

            // Other trace output can reach the listener, so only lines naming this logger are
            // kept.
            string[] lines = listener.Lines.Where(line => line.Contains("LoggerTest")).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.All(lines, line => Assert.StartsWith("T#", line));
            Assert.Contains("INFO: 1 of two", lines[0]);
            Assert.Contains("ERROR: failed: 3", lines[1]);
            Assert.Contains("EXCEPTION: System.InvalidOperationException: broken", lines[2]);
            // The exception line carries the stack trace, which names this test method because the
            // throw happens inside it.
            Assert.Contains(nameof(DebugLoggerWritesEachCallAsOneLineWithPrefixNameAndLevel), lines[2]);
        }
    }
}
