/*
 * Checks that TraceLogListener expands the date and version placeholders in its path pattern and
 * writes traced events into that file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    public class TraceLogListenerTests
    {
        [Fact]
        public void TraceSourceWritesIntoTodaysFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var source = new TraceSource("TraceLogListenerTests", SourceLevels.Information);
            source.Listeners.Add(new TraceLogListener.TraceLogListener(dir + "\\log\\app_%YYYYMMDD%_%VERSION%.log"));

            source.TraceEvent(TraceEventType.Information, 1, "hello log");

            // The expected name uses today's date as yyyyMMdd and the entry assembly's version,
            // and the log folder under the new directory must be created by the listener.
            string expected = Path.Combine(dir, "log", "app_" + DateTime.Now.ToString("yyyyMMdd") + "_"
                + Assembly.GetEntryAssembly().GetName().Version + ".log");
            Assert.Contains("hello log", File.ReadAllText(expected));
            Directory.Delete(dir, true);
        }
    }
}
