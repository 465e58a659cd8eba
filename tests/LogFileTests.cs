/*
 * Drives LogFile through its ILogFile wrapper. Messages at or below the set level are appended to
 * the file, and the name "<console>" sends them to Console.Out instead. Parallel test runs are
 * switched off for the assembly.
 */
using System;
using System.IO;
using Xunit;

// LogFile and PortalLM keep their state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroLix.Tests
{
    public class LogFileTests
    {
        [Fact]
        public void WriteKeepsMessagesUpToTheLevel()
        {
            string fileName = Path.GetTempFileName();
            // The prefilled line shows that logging appends rather than overwrites.
            File.WriteAllText(fileName, "earlier" + Environment.NewLine);
            LogFile.ILogFile logFile = new LogFile.LogFileImpl();
            logFile.setLogFileName(fileName);
            logFile.setLogLevel(2);

            LogFile.Write(2, "first\nsecond");
            LogFile.Write(1, "third", false);
            LogFile.Write(3, "too detailed");

            string nl = Environment.NewLine;
            // Trace at level 2: "first\nsecond" gives two lines plus a blank line, "third" with
            // false omits that blank line, and level 3 is dropped.
            Assert.Equal("earlier" + nl + "first" + nl + "second" + nl + nl + "third" + nl, File.ReadAllText(fileName));

            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            logFile.setLogFileName("<console>");
            try
            {
                LogFile.Write(2, "on screen");
                LogFile.Write(3, "too detailed");
            }
            finally
            {
                Console.SetOut(console);
                // Returns the shared static level to 0 so later tests log nothing.
                logFile.setLogLevel(0);
            }
            Assert.Equal("on screen" + nl + nl, output.ToString());
        }
    }
}
