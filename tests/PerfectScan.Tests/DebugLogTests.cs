/*
 * Checks that debuglog's LogException and LogError reach the Trace listeners: a
 * TextWriterTraceListener over a StringWriter captures both calls, and the captured text must hold
 * "Message:", the exception's message and the error text.
 */
using System;
using System.Diagnostics;
using System.IO;
using debuglib;
using Xunit;

namespace PerfectScan.Tests
{
    public class DebugLogTests
    {
        [Fact]
        public void WritesExceptionsAndErrorsToTheDebugOutput()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                debuglog.LogException(new Exception("boom"));
                debuglog.LogError("no pages");
            }
            finally
            {
                // Removing the listener in finally keeps it out of the process-wide
                // Trace.Listeners collection, which other tests share, even when a log call
                // throws.
                Trace.Listeners.Remove(listener);
            }
            listener.Flush();

            Assert.Contains("Message:", output.ToString());
            Assert.Contains("boom", output.ToString());
            Assert.Contains("no pages", output.ToString());
        }
    }
}
