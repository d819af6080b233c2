/*
 * Appends one line, made of a local timestamp and the formatted message, to LoggingErrors.log in
 * the folder named by the section's "Path" key, creating that folder if it is missing. Every
 * exception from formatting or writing is caught and dropped.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;

namespace Platform.Logging
{
    public static class SimpleFileLogger
    {
        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(null, format, args);
        }

        public static void WriteLine(IConfigurationSection configSection, string format, params object[] args)
        {
            try
            {
                format = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fffff") + " " + string.Format(format, args);

                var path = configSection?.GetValue<string>("Path");

                // A null section and a missing or empty Path key both fall back to the default
                // folder.
                if (String.IsNullOrEmpty(path))
                    path = "c:\\logging";

                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                path = Path.Combine(path, "LoggingErrors.log");
                File.AppendAllText(path, format + "\r\n");
            }
            catch(Exception)
            {
            }
        }
    }
}
