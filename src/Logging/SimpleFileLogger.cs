/*
 * Writes text into a folder named by the configuration section's "Path" value, or c:\logging when
 * the section is null or the value empty, creating the folder if needed. WriteLine appends
 * timestamped lines to LoggingErrors.log; WriteFile writes a whole named file. Both methods
 * swallow every exception.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;

namespace Platform.Logging {
    public static class SimpleFileLogger {
        /// <summary>
        /// writes the line to the default folder c:\logging
        /// </summary>
        public static void WriteLine(string format, params object[] args) {
            WriteLine(null, format, args);
        }
        public static void WriteLine(IConfigurationSection configSection, string format, params object[] args) {
            try {
                // If args don't match the format's placeholders, string.Format throws and the
                // catch drops the line.
                format = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffff") + " " + string.Format(format, args);
                string path = configSection?.GetValue<string>("Path");

                if (string.IsNullOrEmpty(path))
                    path = @"c:\logging";

                if(!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }

                path = Path.Combine(path, "LoggingErrors.log");

                // The file grows across calls, and each line ends with CRLF on every platform.
                File.AppendAllText(path, format + "\r\n");
            } catch(Exception) {
            }

        }

        public static void WriteFile(IConfigurationSection configSection, string filename, string content) {
            try {
                string path = configSection?.GetValue<string>("Path");

                if (string.IsNullOrEmpty(path))
                    path = @"c:\logging";

                if (!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }

                path = Path.Combine(path, filename);

                // This replaces any existing file of the same name.
                File.WriteAllText(path, content);

            } catch (Exception) {
            }
        }
    }
}
