/*
 * Builds a modal settings dialog from an AppSettings object and writes the edited values back on
 * request. The constructor reads each setting once into a control and clamps numbers into the
 * range of their NumericUpDown. It keeps the editable controls in readonly fields, and ApplyTo
 * later reads those same fields and writes every value back, replacing blanks with defaults.
 * Nothing is written to settings while the dialog is open, so a cancelled dialog leaves settings
 * untouched as long as ApplyTo is not called. The two settings-file buttons only raise events and
 * leave opening the folder or file to whoever subscribed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace c_shell
{
    /// <summary>
    /// Options dialog for c_shell.
    ///
    /// It edits the persisted app settings; the caller copies the values back with ApplyTo.
    /// </summary>
    public sealed class OptionsForm : Form
    {
        /// <summary>
        /// Editable controls are kept as fields so ApplyTo can read their final state after the
        /// dialog closes; each one is created exactly once in the constructor.
        /// </summary>
        private readonly TextBox defaultPortBox;
        private readonly CheckBox rememberLayoutBox;
        private readonly CheckBox startMaximizedBox;
        private readonly CheckBox savePasswordsBox;
        private readonly TextBox fontNameBox;
        private readonly NumericUpDown fontSizeBox;
        private readonly CheckBox wordWrapBox;
        private readonly CheckBox confirmDeleteBox;
        private readonly CheckBox askBeforeHostKeyBox;
        /// <summary>
        /// Preview label whose font RefreshSampleFont rebuilds from the font name and size boxes.
        /// </summary>
        private readonly Label sample;

        /// <summary>
        /// Connection and logging controls; the numeric boxes bound what ApplyTo can write, for
        /// example keep-alive to 10 through 300 seconds.
        /// </summary>
        private readonly CheckBox keepAliveBox;
        private readonly NumericUpDown keepAliveSecondsBox;
        private readonly CheckBox reconnectBox;
        private readonly NumericUpDown reconnectMaxAttemptsBox;
        private readonly CheckBox sessionLoggingBox;
        private readonly NumericUpDown terminalMaxBufferLinesBox;

        /// <summary>
        /// Raised by the Profile tab buttons with this form as sender. The dialog never opens
        /// anything itself, so with no subscriber those buttons do nothing.
        /// </summary>
        public event EventHandler OpenSettingsFolderRequested;
        public event EventHandler OpenSettingsFileRequested;

        public OptionsForm(AppSettings settings, string settingsPath)
        {
            // Checked first, because every control below reads its initial value from settings.
            if (settings == null) throw new ArgumentNullException("settings");

            Text = "c_shell Optionen";
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(600, 470);
            MinimumSize = new Size(600, 470);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            // Sets the window icon; failures inside are swallowed, so a missing icon never stops
            // the dialog from opening.
            AppIcon.ApplyTo(this);

            TabControl tabs = new TabControl();
            // The tab control ends at y 410, which leaves the strip below free for the OK and
            // Cancel buttons at y 424.
            tabs.SetBounds(14, 14, 572, 396);
            tabs.Appearance = TabAppearance.Normal;
            Controls.Add(tabs);

            TabPage allgemein = MakeOptionTab("Allgemein");
            TabPage terminal = MakeOptionTab("Terminal");
            TabPage profile = MakeOptionTab("Profile");
            tabs.TabPages.Add(allgemein);
            tabs.TabPages.Add(terminal);
            tabs.TabPages.Add(profile);

            allgemein.Controls.Add(MakeDialogLabel("Standard-Port", 18, 24, 130, 22, Theme.Text, false));
            defaultPortBox = new TextBox();
            defaultPortBox.SetBounds(160, 22, 80, 24);
            // The port is kept as text and is not validated here; a null or empty stored value
            // shows as 22.
            defaultPortBox.Text = SafeText(settings.DefaultPort, "22");
            allgemein.Controls.Add(defaultPortBox);

            rememberLayoutBox = MakeDialogCheckBox("Fensterposition, Größe und Profilspalte speichern", 18, 64, settings.RememberWindowLayout);
            allgemein.Controls.Add(rememberLayoutBox);

            startMaximizedBox = MakeDialogCheckBox("Beim nächsten Start maximiert öffnen", 18, 96, settings.StartMaximized);
            allgemein.Controls.Add(startMaximizedBox);

            savePasswordsBox = MakeDialogCheckBox("Passwörter verschlüsselt in settings.json speichern", 18, 128, settings.SavePasswords);
            // Shown in the warning colour because turning it on stores passwords in the settings
            // file.
            savePasswordsBox.ForeColor = Theme.Warning;
            allgemein.Controls.Add(savePasswordsBox);

            allgemein.Controls.Add(MakeDialogLabel("Hinweis: Speicherung erfolgt per Windows DPAPI und gilt nur für diesen Windows-Benutzer.", 18, 162, 500, 22, Theme.Muted, false));

            keepAliveBox = MakeDialogCheckBox("SSH KeepAlive aktivieren", 18, 204, settings.EnableKeepAlive);
            allgemein.Controls.Add(keepAliveBox);
            allgemein.Controls.Add(MakeDialogLabel("KeepAlive Sekunden", 44, 236, 130, 22, Theme.Text, false));
            keepAliveSecondsBox = new NumericUpDown();
            keepAliveSecondsBox.SetBounds(180, 234, 80, 24);
            // Minimum and Maximum are set before Value because NumericUpDown throws when Value
            // lies outside that range.
            keepAliveSecondsBox.Minimum = 10;
            keepAliveSecondsBox.Maximum = 300;
            // Zero or negative counts as unset and becomes 30; other values are clamped, so 5
            // shows as 10 and 500 as 300.
            keepAliveSecondsBox.Value = Math.Max(10, Math.Min(300, settings.KeepAliveSeconds <= 0 ? 30 : settings.KeepAliveSeconds));
            allgemein.Controls.Add(keepAliveSecondsBox);

            reconnectBox = MakeDialogCheckBox("Bei erkannter Trennung automatisch neu verbinden", 18, 270, settings.ReconnectOnConnectionLost);
            allgemein.Controls.Add(reconnectBox);
            allgemein.Controls.Add(MakeDialogLabel("Max. Reconnect-Versuche", 44, 302, 180, 22, Theme.Text, false));
            reconnectMaxAttemptsBox = new NumericUpDown();
            reconnectMaxAttemptsBox.SetBounds(230, 300, 70, 24);
            reconnectMaxAttemptsBox.Minimum = 1;
            reconnectMaxAttemptsBox.Maximum = 20;
            // NormalizeMaxAttempts supplies the start value, which must fall within 1 to 20 or the
            // assignment throws.
            reconnectMaxAttemptsBox.Value = ReconnectPolicy.NormalizeMaxAttempts(settings.ReconnectMaxAttempts);
            allgemein.Controls.Add(reconnectMaxAttemptsBox);

            sessionLoggingBox = MakeDialogCheckBox("Session-Ausgabe automatisch loggen", 18, 334, settings.EnableSessionLogging);
            allgemein.Controls.Add(sessionLoggingBox);
            allgemein.Controls.Add(MakeDialogLabel("Gesendete Tastatureingaben werden nicht protokolliert.", 44, 360, 500, 22, Theme.Muted, false));

            terminal.Controls.Add(MakeDialogLabel("Terminal-Schrift", 18, 24, 130, 22, Theme.Text, false));
            fontNameBox = new TextBox();
            fontNameBox.SetBounds(160, 22, 170, 24);
            fontNameBox.Text = SafeText(settings.TerminalFontName, "Consolas");
            terminal.Controls.Add(fontNameBox);

            terminal.Controls.Add(MakeDialogLabel("Größe", 18, 60, 130, 22, Theme.Text, false));
            fontSizeBox = new NumericUpDown();
            fontSizeBox.SetBounds(160, 58, 80, 24);
            fontSizeBox.Minimum = 8;
            fontSizeBox.Maximum = 28;
            // One decimal place with 0.5 steps allows sizes like 10.5; ApplyTo converts the
            // decimal back to float.
            fontSizeBox.DecimalPlaces = 1;
            fontSizeBox.Increment = 0.5M;
            // The stored float is clamped to 8 through 28 before the decimal cast, so a stored 40
            // shows as 28.
            fontSizeBox.Value = (decimal)Math.Max(8.0F, Math.Min(28.0F, settings.TerminalFontSize));
            terminal.Controls.Add(fontSizeBox);

            wordWrapBox = MakeDialogCheckBox("Zeilenumbruch im Terminal aktivieren", 18, 96, settings.TerminalWordWrap);
            terminal.Controls.Add(wordWrapBox);

            terminal.Controls.Add(MakeDialogLabel("Max. Terminal-Zeilen", 18, 132, 150, 22, Theme.Text, false));
            terminalMaxBufferLinesBox = new NumericUpDown();
            terminalMaxBufferLinesBox.SetBounds(180, 130, 100, 24);
            terminalMaxBufferLinesBox.Minimum = 1000;
            terminalMaxBufferLinesBox.Maximum = 200000;
            terminalMaxBufferLinesBox.Increment = 1000;
            // Same pattern as keep-alive: 0 or less gives 50000, 500 becomes 1000 and 300000
            // becomes 200000. Increment only drives the arrows, so typed values need not be
            // multiples of 1000.
            terminalMaxBufferLinesBox.Value = Math.Max(1000, Math.Min(200000, settings.TerminalMaxBufferLines <= 0 ? 50000 : settings.TerminalMaxBufferLines));
            terminal.Controls.Add(terminalMaxBufferLinesBox);

            sample = MakeDialogLabel("Vorschau: root@server:~$ ls -la", 18, 178, 520, 42, Theme.Accent, false);
            sample.BackColor = Theme.Terminal;
            sample.BorderStyle = BorderStyle.FixedSingle;
            sample.TextAlign = ContentAlignment.MiddleLeft;
            sample.Padding = new Padding(10, 0, 0, 0);
            terminal.Controls.Add(sample);
            // Called once here, after sample exists, so the preview starts in the stored font.
            RefreshSampleFont();

            // The handlers are attached only after the initial values are set; otherwise assigning
            // fontSizeBox.Value above would have called RefreshSampleFont before sample was
            // created.
            fontNameBox.TextChanged += delegate { RefreshSampleFont(); };
            fontSizeBox.ValueChanged += delegate { RefreshSampleFont(); };

            confirmDeleteBox = MakeDialogCheckBox("Vor dem Loeschen eines Profils nachfragen", 18, 24, settings.ConfirmProfileDelete);
            profile.Controls.Add(confirmDeleteBox);

            askBeforeHostKeyBox = MakeDialogCheckBox("Bei unbekannten SSH-Host-Keys nachfragen", 18, 56, settings.AskBeforeTrustingHostKey);
            profile.Controls.Add(askBeforeHostKeyBox);

            profile.Controls.Add(MakeDialogLabel("Settings-Datei", 18, 110, 130, 22, Theme.Text, false));
            // Read-only display of the path passed in. It is not kept in a field, so ApplyTo never
            // writes it.
            TextBox pathBox = new TextBox();
            pathBox.SetBounds(18, 136, 530, 24);
            pathBox.Text = settingsPath;
            pathBox.ReadOnly = true;
            pathBox.BackColor = Color.FromArgb(12, 16, 20);
            pathBox.ForeColor = Theme.Text;
            profile.Controls.Add(pathBox);

            Button openSettingsFolderButton = MakeDialogButton("Ordner öffnen", 18, 172, 120, 30, Color.FromArgb(60, 74, 88), Color.WhiteSmoke);
            // The buttons only forward to the events, and subscribers run while the dialog stays
            // open.
            openSettingsFolderButton.Click += delegate
            {
                OnOpenSettingsFolderRequested();
            };
            profile.Controls.Add(openSettingsFolderButton);

            Button openSettingsFileButton = MakeDialogButton("Datei öffnen", 148, 172, 110, 30, Color.FromArgb(60, 74, 88), Color.WhiteSmoke);
            openSettingsFileButton.Click += delegate
            {
                OnOpenSettingsFileRequested();
            };
            profile.Controls.Add(openSettingsFileButton);

            // A null profile list counts as zero; the label is a snapshot taken at construction
            // and is never refreshed.
            int profileCount = settings.Profiles == null ? 0 : settings.Profiles.Count;
            profile.Controls.Add(MakeDialogLabel("Gespeicherte Profile: " + profileCount, 18, 224, 250, 22, Theme.Muted, false));

            Button ok = MakeDialogButton("OK", 406, 424, 80, 30, Theme.Accent, Color.FromArgb(8, 20, 16));
            Button cancel = MakeDialogButton("Abbrechen", 496, 424, 90, 30, Color.FromArgb(80, 92, 102), Color.WhiteSmoke);
            // A button with a DialogResult closes a modal dialog with that result when clicked;
            // AcceptButton and CancelButton bind Enter and Escape to the same two buttons.
            ok.DialogResult = DialogResult.OK;
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Copies every control back into settings in one pass, with no validation beyond the
        /// control ranges. A blank port or font name falls back to 22 or Consolas, and other text
        /// is trimmed, so " 2222 " becomes "2222". Call it only after the dialog was accepted,
        /// because the controls still hold edits the user may have cancelled.
        /// </summary>
        public void ApplyTo(AppSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            settings.DefaultPort = string.IsNullOrWhiteSpace(defaultPortBox.Text) ? "22" : defaultPortBox.Text.Trim();
            settings.RememberWindowLayout = rememberLayoutBox.Checked;
            settings.StartMaximized = startMaximizedBox.Checked;
            settings.TerminalFontName = string.IsNullOrWhiteSpace(fontNameBox.Text) ? "Consolas" : fontNameBox.Text.Trim();
            // The box only allows 8 to 28 in 0.5 steps, so the float written back represents the
            // chosen size exactly.
            settings.TerminalFontSize = (float)fontSizeBox.Value;
            settings.TerminalWordWrap = wordWrapBox.Checked;
            settings.ConfirmProfileDelete = confirmDeleteBox.Checked;
            settings.AskBeforeTrustingHostKey = askBeforeHostKeyBox.Checked;
            settings.SavePasswords = savePasswordsBox.Checked;
            settings.EnableKeepAlive = keepAliveBox.Checked;
            settings.KeepAliveSeconds = (int)keepAliveSecondsBox.Value;
            settings.ReconnectOnConnectionLost = reconnectBox.Checked;
            settings.ReconnectMaxAttempts = (int)reconnectMaxAttemptsBox.Value;
            settings.EnableSessionLogging = sessionLoggingBox.Checked;
            settings.TerminalMaxBufferLines = (int)terminalMaxBufferLinesBox.Value;
        }

        /// <summary>
        /// Builds the preview font from the current name and size, treating a blank name as
        /// Consolas. If constructing the font throws, the preview falls back to Consolas at the
        /// same size, so the exception does not escape the TextChanged or ValueChanged handler.
        /// A replaced font belongs to the preview alone and is disposed.
        /// </summary>
        private void RefreshSampleFont()
        {
            Font previousFont = sample.Font;
            try
            {
                sample.Font = new Font(string.IsNullOrWhiteSpace(fontNameBox.Text) ? "Consolas" : fontNameBox.Text.Trim(), (float)fontSizeBox.Value, FontStyle.Regular);
            }
            catch
            {
                sample.Font = new Font("Consolas", (float)fontSizeBox.Value, FontStyle.Regular);
            }
            // The setter keeps the old font when the new one equals it; that one stays.
            if (sample.Font != previousFont) previousFont.Dispose();
        }

        private TabPage MakeOptionTab(string text)
        {
            return new TabPage(text) { BackColor = Theme.Panel, ForeColor = Theme.Text, Padding = new Padding(10) };
        }

        /// <summary>
        /// Every check box gets the same 520 by 24 size; only position, text and initial state
        /// vary.
        /// </summary>
        private CheckBox MakeDialogCheckBox(string text, int x, int y, bool isChecked)
        {
            CheckBox box = new CheckBox { Text = text };
            box.SetBounds(x, y, 520, 24);
            box.Checked = isChecked;
            box.ForeColor = Theme.Text;
            box.BackColor = Color.Transparent;
            return box;
        }

        /// <summary>
        /// bold switches between 11 pt bold and 9 pt regular Segoe UI; every call in this dialog
        /// passes false.
        /// </summary>
        private Label MakeDialogLabel(string text, int x, int y, int width, int height, Color color, bool bold)
        {
            Label label = new Label { Text = text };
            label.SetBounds(x, y, width, height);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = new Font("Segoe UI", bold ? 11.0F : 9.0F, bold ? FontStyle.Bold : FontStyle.Regular);
            return label;
        }

        /// <summary>
        /// Flat buttons take the theme border colour so their outline matches the dark panels.
        /// </summary>
        private Button MakeDialogButton(string text, int x, int y, int width, int height, Color back, Color fore)
        {
            Button button = new Button { Text = text };
            button.SetBounds(x, y, width, height);
            button.BackColor = back;
            button.ForeColor = fore;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Theme.Border;
            return button;
        }

        private void OnOpenSettingsFolderRequested()
        {
            // The delegate is copied to a local first, so a handler removed between the null check
            // and the call cannot lead to a null invocation.
            EventHandler handler = OpenSettingsFolderRequested;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private void OnOpenSettingsFileRequested()
        {
            // Same copy-then-check pattern as the folder event.
            EventHandler handler = OpenSettingsFileRequested;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private static string SafeText(string value, string fallback)
        {
            // Only null or empty takes the fallback; whitespace is shown as is, and ApplyTo later
            // maps blank values back to defaults.
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }
}
