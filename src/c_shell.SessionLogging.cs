/*
 * Writes the output of one SSH session to a UTF-8 log file. Start opens a new file named after
 * time, user, host and port and writes a header. WriteReceived and WriteLine append while a writer
 * is open, Stop writes a footer and closes it, and every write does nothing while no log is
 * active.
 */
using System;
using System.Text;
using System.IO;

namespace c_shell
{
    public sealed class SessionLogger : IDisposable
    {
        private StreamWriter writer;

        public string LogFilePath { get; private set; }

        public bool IsActive
        {
            get { return writer != null; }
        }

        public void Start(string folder, string host, int port, string user)
        {
            // Any running log is closed with its footer first, so two Starts never leave two files
            // open. A blank folder then leaves logging off.
            Stop();

            if (String.IsNullOrWhiteSpace(folder)) return;
            Directory.CreateDirectory(folder);

            string safeHost = MakeSafeFilePart(host);
            string safeUser = MakeSafeFilePart(user);
            string name = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + safeUser + "@" + safeHost + "_" + port.ToString() + ".log";
            LogFilePath = Path.Combine(folder, name);

            // The file is opened in append mode with AutoFlush, so each write reaches it at once.
            // A second start for the same target within the same second adds to the same file.
            writer = new StreamWriter(LogFilePath, true, new UTF8Encoding(false));
            writer.AutoFlush = true;
            writer.WriteLine("===== c_shell Session Log =====");
            writer.WriteLine("Start: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            writer.WriteLine("Target: " + user + "@" + host + ":" + port.ToString());
            writer.WriteLine();
        }

        public void WriteReceived(string text)
        {
            if (writer == null || text == null) return;
            // Text is written as is, without a line break, so terminal output keeps its own line
            // structure.
            writer.Write(text);
        }

        public void WriteLine(string text)
        {
            if (writer == null) return;
            writer.WriteLine(text == null ? "" : text);
        }

        public void Stop()
        {
            if (writer == null) return;
            try
            {
                writer.WriteLine();
                writer.WriteLine("End: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                writer.WriteLine("===== Ende =====");
                writer.Flush();
            }
            catch { }
            finally
            {
                // The writer is closed and cleared in finally, so the file is released and
                // IsActive turns false even when writing the footer fails.
                try { writer.Dispose(); } catch { }
                writer = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static string MakeSafeFilePart(string text)
        {
            // Blank parts become "session", and invalid file-name characters and spaces become
            // underscores.
            if (String.IsNullOrWhiteSpace(text)) return "session";
            foreach (char c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
            return text.Replace(' ', '_');
        }
    }
}
