/*
 * Opens folders and files in the Windows shell. OpenFolder creates the folder if needed and passes
 * it to Explorer, while OpenFile creates the parent folder, requires the file to exist and then
 * starts it through the shell.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;

namespace c_shell
{
    public static class ApplicationFolderService
    {
        public static void OpenFolder(string folderPath)
        {
            if (String.IsNullOrWhiteSpace(folderPath)) throw new ArgumentException("Ordnerpfad fehlt.", "folderPath");
            System.IO.Directory.CreateDirectory(folderPath);
            Process.Start("explorer.exe", folderPath);
        }

        public static void OpenFile(string filePath)
        {
            if (String.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Dateipfad fehlt.", "filePath");

            string dir = System.IO.Path.GetDirectoryName(filePath);
            if (!String.IsNullOrWhiteSpace(dir)) System.IO.Directory.CreateDirectory(dir);
            if (!System.IO.File.Exists(filePath)) throw new System.IO.FileNotFoundException("Datei wurde nicht gefunden.", filePath);

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = filePath;
            // Shell execution makes a document path start the program registered for its file type
            // instead of being run as an executable.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
    }

}
