/*
 * Checks that Log.Init places the file at logs/allevo-tests.log, that each call writes one line
 * with its level, that an error appends the exception after " | ", and that LineWritten receives
 * the same text as the file.
 */
using System.Collections.Generic;
using System.IO;
using Allevo.Core.Logging;
using Xunit;

namespace Allevo.Core.Tests
{
    public class LogTests
    {
        [Fact]
        public void WritesLinesToItsFileAndRaisesLineWritten()
        {
            Log.Init("allevo-tests");
            // Deleting an earlier run's file makes lines[0] the first line written here.
            if (File.Exists(Log.FilePath)) File.Delete(Log.FilePath);
            var seen = new List<string>();
            // Log is static, so the handler is removed in finally to keep it from collecting later
            // tests' lines.
            Log.LineWritten += seen.Add;
            try
            {
                Log.Info("first line");
                Log.Error("failed", new IOException("disk"));
            }
            finally { Log.LineWritten -= seen.Add; }

            Assert.EndsWith(Path.Combine("logs", "allevo-tests.log"), Log.FilePath);
            var lines = File.ReadAllLines(Log.FilePath);
            // Two spaces follow "INFO" against one after "ERROR", so the level is padded to five
            // characters.
            Assert.EndsWith("INFO  first line", lines[0]);
            Assert.Contains("ERROR failed | System.IO.IOException: disk", lines[1]);
            Assert.Equal(2, seen.Count);
            Assert.Equal(lines[0], seen[0]);
        }
    }
}
