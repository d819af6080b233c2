/*
 * Checks SimpleFileLogger against a folder given by Logging:Path in an in-memory configuration
 * section. WriteLine appends one stamped line per call to LoggingErrors.log in that folder, and
 * WriteFile replaces the whole content of a named file. The temporary folder is deleted
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Platform.Logging;
using Xunit;

namespace Platform.Tests
{
    public class Part002PlatformLoggingTests
    {
        private static IConfigurationSection Section(string path) =>
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Logging:Path"] = path }).Build().GetSection("Logging");

        [Fact]
        public void SimpleFileLogger_AppendsStampedLinesSkipsBadFormatsAndOverwritesNamedFiles()
        {
            var folder = Path.Combine(Path.GetTempPath(), "part002-" + Guid.NewGuid().ToString("N"));
            try
            {
                var section = Section(folder);
                SimpleFileLogger.WriteLine(section, "hello {0}", 1);
                // The format string has an unclosed brace, so it cannot be formatted; the regex
                // below allows only two lines, so this call must leave no line in the file.
                SimpleFileLogger.WriteLine(section, "broken {", 1);
                SimpleFileLogger.WriteLine(section, "bye");
                var text = File.ReadAllText(Path.Combine(folder, "LoggingErrors.log"));
                // Each line is a two-digit, two-digit, four-digit date, a time with five
                // fractional digits, a space, the formatted message and CRLF.
                Assert.Matches(new Regex(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{5} hello 1\r\n\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{5} bye\r\n$"), text);
                SimpleFileLogger.WriteFile(section, "state.txt", "first");
                SimpleFileLogger.WriteFile(section, "state.txt", "second");
                Assert.Equal("second", File.ReadAllText(Path.Combine(folder, "state.txt")));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
