/*
 * Moves single files between the local disk and an SSH server over SFTP or SCP, with each transfer
 * running on a thread-pool task. Every public method checks its arguments and the host-key
 * callback on the calling thread first, so bad input throws at the call instead of faulting the
 * returned task. Each client comes from SshSessionService with a 20-second TimeSpan and the
 * caller's keep-alive settings, and is connected, used once and disconnected inside the task.
 * Downloads never write into the target directly. They fill a uniquely named temp file beside it
 * and swap it into place only after the whole transfer has been flushed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Renci.SshNet;

namespace c_shell
{
    public static class FileTransferService
    {
        public static Task SftpUploadAsync(ConnectionProfile profile, string localPath, string remotePath, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            ValidateLocalFile(localPath);
            ValidateRemotePath(remotePath);
            EnsureValidator(hostKeyValidator);

            return Task.Run(delegate
            {
                using (SftpClient client = SshSessionService.CreateSftpClient(profile, TimeSpan.FromSeconds(20), hostKeyValidator, enableKeepAlive, keepAliveSeconds))
                using (FileStream source = File.OpenRead(localPath))
                {
                    // If Connect or the transfer throws, Disconnect is skipped, but the using
                    // blocks still dispose the client and close the source file.
                    client.Connect();
                    // The third argument is true, so an existing remote file is overwritten.
                    client.UploadFile(source, remotePath, true);
                    client.Disconnect();
                }
            });
        }

        public static Task SftpDownloadAsync(ConnectionProfile profile, string remotePath, string localPath, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            ValidateRemotePath(remotePath);
            EnsureLocalTarget(localPath);
            EnsureValidator(hostKeyValidator);

            return Task.Run(delegate
            {
                string tempPath = CreateTempPathBeside(localPath);
                try
                {
                    // The FileStream below opens with CreateNew, so it throws rather than
                    // overwrite if a file with the temp name appeared after the existence check.
                    using (SftpClient client = SshSessionService.CreateSftpClient(profile, TimeSpan.FromSeconds(20), hostKeyValidator, enableKeepAlive, keepAliveSeconds))
                    using (FileStream target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        client.Connect();
                        client.DownloadFile(remotePath, target);
                        // Flush(true) pushes the buffered bytes past the operating-system cache to
                        // disk before the temp file replaces the target.
                        target.Flush(true);
                        client.Disconnect();
                    }

                    // This runs only after the using block has closed the stream, because
                    // File.Replace and File.Move need the temp file to be free.
                    ReplaceTargetWithTemp(tempPath, localPath);
                    // Clearing tempPath tells the finally block that the temp file is now the
                    // target and must not be deleted. On any earlier failure the partial temp file
                    // is removed and an existing target is left as it was.
                    tempPath = null;
                }
                finally
                {
                    DeleteTempIfExists(tempPath);
                }
            });
        }

        /// <summary>
        /// Follows the same flow as SftpUploadAsync but over SCP, and ScpClient.Upload is given no
        /// overwrite flag here.
        /// </summary>
        public static Task ScpUploadAsync(ConnectionProfile profile, string localPath, string remotePath, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            ValidateLocalFile(localPath);
            ValidateRemotePath(remotePath);
            EnsureValidator(hostKeyValidator);

            return Task.Run(delegate
            {
                using (ScpClient client = SshSessionService.CreateScpClient(profile, TimeSpan.FromSeconds(20), hostKeyValidator, enableKeepAlive, keepAliveSeconds))
                using (FileStream source = File.OpenRead(localPath))
                {
                    client.Connect();
                    client.Upload(source, remotePath);
                    client.Disconnect();
                }
            });
        }

        /// <summary>
        /// Follows the same temp-file-and-swap flow as SftpDownloadAsync, with the SCP client doing
        /// the transfer.
        /// </summary>
        public static Task ScpDownloadAsync(ConnectionProfile profile, string remotePath, string localPath, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            ValidateRemotePath(remotePath);
            EnsureLocalTarget(localPath);
            EnsureValidator(hostKeyValidator);

            return Task.Run(delegate
            {
                string tempPath = CreateTempPathBeside(localPath);
                try
                {
                    using (ScpClient client = SshSessionService.CreateScpClient(profile, TimeSpan.FromSeconds(20), hostKeyValidator, enableKeepAlive, keepAliveSeconds))
                    using (FileStream target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        client.Connect();
                        client.Download(remotePath, target);
                        target.Flush(true);
                        client.Disconnect();
                    }

                    ReplaceTargetWithTemp(tempPath, localPath);
                    tempPath = null;
                }
                finally
                {
                    DeleteTempIfExists(tempPath);
                }
            });
        }

        /// <summary>
        /// Upload precondition: the path must be non-blank and name an existing file, and a
        /// directory path fails the File.Exists test.
        /// </summary>
        private static void ValidateLocalFile(string localPath)
        {
            if (String.IsNullOrWhiteSpace(localPath)) throw new ArgumentException("Lokaler Dateipfad fehlt.", "localPath");
            if (!File.Exists(localPath)) throw new FileNotFoundException("Lokale Datei wurde nicht gefunden.", localPath);
        }

        private static void ValidateRemotePath(string remotePath)
        {
            if (String.IsNullOrWhiteSpace(remotePath)) throw new ArgumentException("Remote-Pfad fehlt.", "remotePath");
        }

        /// <summary>
        /// Besides checking the path, this creates any missing parent directories, so a download
        /// can target a folder that does not exist yet. A bare file name has no directory part and
        /// skips that step.
        /// </summary>
        private static void EnsureLocalTarget(string localPath)
        {
            if (String.IsNullOrWhiteSpace(localPath)) throw new ArgumentException("Lokaler Zielpfad fehlt.", "localPath");
            string dir = Path.GetDirectoryName(localPath);
            if (!String.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Transfers throw here when no host-key callback is given, so no connection is ever opened
        /// without a check of the server key.
        /// </summary>
        private static void EnsureValidator(Func<string, string, bool> hostKeyValidator)
        {
            if (hostKeyValidator == null) throw new InvalidOperationException("Host-Key-Pruefung fehlt. Dateiuebertragung wurde abgebrochen.");
        }

        /// <summary>
        /// For example, C:\dl\a.txt yields C:\dl\a.txt.download.&lt;32 hex digits&gt;.tmp, because
        /// the N format prints the Guid without hyphens. A bare file name resolves against the
        /// current directory, just as File.Move later does, and the loop repeats only while a file
        /// of that name already exists.
        /// </summary>
        private static string CreateTempPathBeside(string localPath)
        {
            string dir = Path.GetDirectoryName(localPath);
            if (String.IsNullOrWhiteSpace(dir)) dir = Environment.CurrentDirectory;
            string name = Path.GetFileName(localPath);

            string tempPath;
            do
            {
                tempPath = Path.Combine(dir, name + ".download." + Guid.NewGuid().ToString("N") + ".tmp");
            } while (File.Exists(tempPath));

            return tempPath;
        }

        /// <summary>
        /// When the target exists, File.Replace swaps in the temp file and keeps the old content as
        /// localPath + ".bak". Any stale .bak is deleted first, and the new backup is deleted
        /// afterwards on a best-effort basis. The final true makes File.Replace ignore metadata
        /// merge errors, and when there is no target the temp file is simply moved to the target
        /// name.
        /// </summary>
        private static void ReplaceTargetWithTemp(string tempPath, string localPath)
        {
            string backup = localPath + ".bak";
            if (File.Exists(localPath))
            {
                if (File.Exists(backup)) File.Delete(backup);
                File.Replace(tempPath, localPath, backup, true);
                try { File.Delete(backup); } catch { }
            }
            else
            {
                File.Move(tempPath, localPath);
            }
        }

        /// <summary>
        /// Cleanup never throws, so it cannot hide the exception that led into the finally block. A
        /// null path means the temp file was already moved into place.
        /// </summary>
        private static void DeleteTempIfExists(string tempPath)
        {
            if (String.IsNullOrWhiteSpace(tempPath)) return;
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
        }
    }
}
