// Stand-in for the maker's logging library (LoggerUtility), which is not part of this code base:
// one logger that appends timestamped lines ("<yyyy-MM-dd HH:mm:ss.fff> <LEVEL> <message>") to the file
// named by the environment variable NORLALIA_LOG, else writes them to standard error.
using System;
using System.IO;

namespace LoggerUtility.Factories
{
    public static class LoggerFactory
    {
        public static ILogger LoggerInstance { get; } = new TextLogger();

        private class TextLogger : ILogger
        {
            private readonly object _lock = new object();

            public void WriteLine(string message)
            {
                write("INFO", message);
            }

            public void WriteWarning(string message, object detail = null, object moreDetail = null)
            {
                write("WARNING", message);
            }

            public void WriteError(string message)
            {
                write("ERROR", message);
            }

            private void write(string level, string message)
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message;
                lock (_lock)
                {
                    string path = Environment.GetEnvironmentVariable("NORLALIA_LOG");
                    if (string.IsNullOrEmpty(path))
                    {
                        Console.Error.WriteLine(line);
                    }
                    else
                    {
                        File.AppendAllText(path, line + Environment.NewLine);
                    }
                }
            }
        }
    }
}
