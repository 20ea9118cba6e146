/*
 * Entry point: creates the main window and runs the message loop on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace c_shell
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }
}
