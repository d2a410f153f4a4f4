using System;
using System.IO;

namespace MelviRix.Log
{
    public enum EventLogEntryType
    {
        Error,
        Information,
        SuccessAudit,
    }

    /// <summary>
    /// Appends one timestamped line per entry to MelviRix.Osci.log beside the assembly. Entries
    /// from several threads are written one at a time.
    /// </summary>
    public class LogWriter
    {
        public static LogWriter Instance { get; } = new LogWriter();

        private readonly object _lock = new object();
        private readonly string _path = Path.Combine(
            Path.GetDirectoryName(typeof(LogWriter).Assembly.Location), "MelviRix.Osci.log");

        private LogWriter()
        {
        }

        public void WriteToLog(EventLogEntryType type, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
                DateTime.Now, type, message, Environment.NewLine);
            lock (_lock)
            {
                try
                {
                    File.AppendAllText(_path, line);
                }
                catch (Exception)
                {
                    // A log that cannot be written must not stop the caller.
                }
            }
        }

        public void WriteToLog(Exception e)
        {
            WriteToLog(EventLogEntryType.Error, e.ToString());
        }
    }
}
