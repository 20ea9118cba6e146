/*
 * Shows a fixed-size information dialog with a title, a read-only text box of program details and
 * an OK button. Colors come from Theme and the icon from AppIcon, and the text is built once in
 * the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace c_shell
{
    public sealed class AboutForm : Form
    {
        public AboutForm(string settingsPath)
        {
            Text = "Info über c_shell";
            // DPI scaling lets the fixed pixel bounds below grow with the display scale.
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(590, 500);
            MinimumSize = new Size(590, 500);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9f);
            AppIcon.ApplyTo(this);

            Label title = MakeLabel("c_shell 0.1", 18, 18, 520, 32, Theme.Accent, 16, true);
            Controls.Add(title);

            Label subtitle = MakeLabel("Eigener WinForms Shell/SSH-Client", 20, 52, 520, 24, Theme.Text, 10, false);
            Controls.Add(subtitle);

            TextBox info = new TextBox();
            info.Multiline = true;
            info.ReadOnly = true;
            info.ScrollBars = ScrollBars.Vertical;
            // These bounds place the text box between the subtitle and the OK button.
            info.SetBounds(20, 88, 550, 352);
            info.BackColor = Theme.Terminal;
            info.ForeColor = Theme.Text;
            info.BorderStyle = BorderStyle.FixedSingle;
            info.Font = new Font("Consolas", 9.5f);
            info.Text = BuildInfoText(settingsPath);
            Controls.Add(info);

            Button ok = new Button();
            ok.Text = "OK";
            ok.SetBounds(490, 456, 80, 30);
            // DialogResult OK closes the dialog when it is shown with ShowDialog, and AcceptButton
            // lets Enter do the same.
            ok.DialogResult = DialogResult.OK;
            ok.BackColor = Theme.Accent;
            ok.ForeColor = Color.FromArgb(8, 20, 16);
            ok.FlatStyle = FlatStyle.Flat;
            ok.FlatAppearance.BorderColor = Theme.Border;
            Controls.Add(ok);
            AcceptButton = ok;
        }

        private static string BuildInfoText(string settingsPath)
        {
            // The version comes from the running assembly's metadata, and the text falls back to
            // 0.1 if none is available.
            System.Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            string version = v == null ? "0.1" : v.ToString();
            return "Programm:       c_shell" + Environment.NewLine +
                "Version:        1.0 Released" + Environment.NewLine +
                "Assembly:       " + version + Environment.NewLine +
                "Written in C++ by Alex Beispiel 2026" + Environment.NewLine +
                Environment.NewLine +
                "Funktionen:" + Environment.NewLine +
                "  - SSH-Verbindung per SSH.NET" + Environment.NewLine +
                "  - Live-Shell mit ShellStream" + Environment.NewLine +
                "  - Profilverwaltung und Quick Connect" + Environment.NewLine +
                "  - Passwort- und Private-Key-Login" + Environment.NewLine +
                "  - optionale verschlüsselte Passwortspeicherung per Windows DPAPI" + Environment.NewLine +
                "  - Host-Key-Prüfung für SSH, SFTP und SCP" + Environment.NewLine +
                "  - KeepAlive, Reconnect mit Backoff und Terminal-Resize" + Environment.NewLine +
                "  - SFTP/SCP Transfer V1 mit sicheren Downloads" + Environment.NewLine +
                "  - Session-Ausgabe-Logging ohne gesendete Tastatureingaben" + Environment.NewLine;
        }

        /// <summary>
        /// Each label gets a transparent background so the form's panel color shows through, and
        /// its own Segoe UI font in the given size and weight.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y, int width, int height, Color color, float size, bool bold)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(x, y, width, height);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            return label;
        }
    }
}
