using System;
using System.IO;
using System.Threading;

namespace Festplattenwarner
{
    /// <summary>
    /// Appends timestamped lines to the log file, opening and closing it for every line, so backups
    /// can copy the file at any time. A failure to write is swallowed: logging never throws.
    /// </summary>
    internal sealed class Logger
    {
        private static readonly object Sync = new object();

        public void Info(string message)
        {
            Write("INFO", message);
        }

        public void Warn(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message, Exception ex)
        {
            Write("ERROR", message + (ex == null ? "" : " " + ex));
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] pid=" + Compat.ProcessId() + " " + message + Environment.NewLine;
                lock (Sync)
                {
                    // Another process (the elevated SMART check) may hold the file for a moment,
                    // so a few short retries follow a sharing failure.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            using (var stream = new FileStream(RuntimePaths.LogFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                            using (var writer = new StreamWriter(stream))
                            {
                                writer.Write(line);
                            }
                            return;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(50);
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
