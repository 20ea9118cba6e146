/*
 * Builds two modal dialogs in code, placing every control at fixed pixel positions.
 * ProfileEditorForm fills its fields from an optional existing profile and decrypts the stored
 * secrets through PasswordProtector. It keeps the enabled fields in step with the chosen login
 * method. On Save it validates the input and exposes a freshly built ConnectionProfile through
 * Profile, with DialogResult OK. InputPromptForm shows one labelled text box and hands its text
 * back through InputValue.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace c_shell
{
    /// <summary>
    /// Callers show it modally and read Profile only when ShowDialog returns OK. The profile passed
    /// in is only read, never changed; saving always builds a new instance.
    /// </summary>
    public sealed class ProfileEditorForm : Form
    {
        private readonly TextBox nameBox;
        private readonly TextBox hostBox;
        private readonly TextBox portBox;
        private readonly TextBox userBox;
        private readonly ComboBox authMethodBox;
        private readonly TextBox passwordBox;
        private readonly TextBox privateKeyPathBox;
        private readonly TextBox privateKeyPassphraseBox;
        private readonly CheckBox showPasswordBox;
        private readonly Label passwordHint;
        /// <summary>
        /// Fixed for the dialog's lifetime. It decides both the hint text and whether OnOkClick
        /// keeps the password or passphrase at all.
        /// </summary>
        private readonly bool allowPasswordStorage;

        /// <summary>
        /// Stays null until OnOkClick passes validation, so a cancelled dialog leaves it null.
        /// </summary>
        public ConnectionProfile Profile { get; private set; }

        /// <summary>
        /// A null sourceProfile means a new profile, which gets the title "Neues Profil" and a port
        /// preset of 22.
        /// </summary>
        public ProfileEditorForm(ConnectionProfile sourceProfile, bool allowPasswordStorage)
        {
            this.allowPasswordStorage = allowPasswordStorage;
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = sourceProfile == null ? "Neues Profil" : "Profil bearbeiten";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(560, 475);
            MinimumSize = new Size(560, 475);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            AppIcon.ApplyTo(this);

            Controls.Add(MakeLabel("Profil", 18, 18, 440, 28, Theme.Accent, 13F, true));
            Controls.Add(MakeLabel("Name", 22, 62, 120, 22, Theme.Text, 9F, false));
            nameBox = MakeTextBox(150, 60, 360, false);
            Controls.Add(nameBox);

            Controls.Add(MakeLabel("Host", 22, 98, 120, 22, Theme.Text, 9F, false));
            hostBox = MakeTextBox(150, 96, 230, false);
            Controls.Add(hostBox);
            Controls.Add(MakeLabel("Port", 395, 98, 45, 22, Theme.Text, 9F, false));
            portBox = MakeTextBox(445, 96, 65, false);
            Controls.Add(portBox);

            Controls.Add(MakeLabel("Benutzer", 22, 134, 120, 22, Theme.Text, 9F, false));
            userBox = MakeTextBox(150, 132, 230, false);
            Controls.Add(userBox);

            Controls.Add(MakeLabel("Login-Art", 22, 170, 120, 22, Theme.Text, 9F, false));
            authMethodBox = new ComboBox();
            authMethodBox.SetBounds(150, 168, 160, 24);
            authMethodBox.DropDownStyle = ComboBoxStyle.DropDownList;
            authMethodBox.BackColor = Color.FromArgb(12, 16, 20);
            authMethodBox.ForeColor = Theme.Text;
            authMethodBox.Items.Add("Passwort");
            authMethodBox.Items.Add("Private Key");
            // Selected before the handler is attached, because UpdateAuthModeUi touches
            // passwordBox and the other boxes, which do not exist yet at this point.
            authMethodBox.SelectedIndex = 0;
            authMethodBox.SelectedIndexChanged += delegate { UpdateAuthModeUi(); };
            Controls.Add(authMethodBox);

            Controls.Add(MakeLabel("Passwort", 22, 206, 120, 22, Theme.Text, 9F, false));
            passwordBox = MakeTextBox(150, 204, 230, true);
            Controls.Add(passwordBox);

            showPasswordBox = new CheckBox();
            showPasswordBox.Text = "anzeigen";
            showPasswordBox.SetBounds(395, 205, 110, 24);
            showPasswordBox.ForeColor = Theme.Text;
            showPasswordBox.BackColor = Color.Transparent;
            // One toggle unmasks both secret fields. The delegate reads privateKeyPassphraseBox
            // only when the box is clicked, and by then the constructor below has created it.
            showPasswordBox.CheckedChanged += delegate
            {
                passwordBox.UseSystemPasswordChar = !showPasswordBox.Checked;
                privateKeyPassphraseBox.UseSystemPasswordChar = !showPasswordBox.Checked;
            };
            Controls.Add(showPasswordBox);

            Controls.Add(MakeLabel("Private Key", 22, 242, 120, 22, Theme.Text, 9F, false));
            privateKeyPathBox = MakeTextBox(150, 240, 270, false);
            Controls.Add(privateKeyPathBox);

            Button browseBtn = MakeButton("...", 430, 239, 36, 27, Color.FromArgb(60, 74, 88), Color.WhiteSmoke);
            browseBtn.Click += OnBrowseKeyClick;
            Controls.Add(browseBtn);

            Controls.Add(MakeLabel("Key-Passphrase", 22, 278, 120, 22, Theme.Text, 9F, false));
            privateKeyPassphraseBox = MakeTextBox(150, 276, 230, true);
            Controls.Add(privateKeyPassphraseBox);

            passwordHint = MakeLabel("", 150, 314, 380, 64, Theme.Muted, 8.5F, false);
            Controls.Add(passwordHint);

            Button okBtn = MakeButton("Speichern", 352, 425, 88, 30, Theme.Accent, Color.FromArgb(8, 20, 16));
            Button cancelBtn = MakeButton("Abbrechen", 450, 425, 90, 30, Color.FromArgb(80, 92, 102), Color.WhiteSmoke);
            okBtn.Click += OnOkClick;
            // Cancel closes the dialog through its DialogResult. okBtn has none, so OnOkClick can
            // keep the dialog open when validation fails.
            cancelBtn.DialogResult = DialogResult.Cancel;
            Controls.Add(okBtn);
            Controls.Add(cancelBtn);

            // Enter runs Save with its validation, and Escape cancels.
            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            if (sourceProfile != null)
            {
                // A blank stored name falls back to the profile's ToString() text.
                nameBox.Text = SafeText(sourceProfile.Name, sourceProfile.ToString());
                hostBox.Text = SafeText(sourceProfile.Host, "");
                portBox.Text = SafeText(sourceProfile.Port, "22");
                userBox.Text = SafeText(sourceProfile.User, "");
                // Stored secrets are turned back into plain text for editing; saving protects them
                // again.
                passwordBox.Text = PasswordProtector.Unprotect(sourceProfile.Password);
                privateKeyPathBox.Text = SafeText(sourceProfile.PrivateKeyPath, "");
                privateKeyPassphraseBox.Text = PasswordProtector.Unprotect(sourceProfile.PrivateKeyPassphrase);
                authMethodBox.SelectedIndex = IsKeyAuth(sourceProfile.AuthMethod) ? 1 : 0;
            }
            else
            {
                portBox.Text = "22";
            }

            // Needed for new profiles and password profiles, because for them SelectedIndex stays
            // 0 and SelectedIndexChanged never fires after the handler was attached.
            UpdateAuthModeUi();
            hostBox.Focus();
        }

        /// <summary>
        /// Index 1 is "Private Key" and 0 is "Passwort", matching the order the items were added.
        /// Disabled boxes keep their text; OnOkClick decides which values survive.
        /// </summary>
        private void UpdateAuthModeUi()
        {
            bool keyMode = authMethodBox.SelectedIndex == 1;
            passwordBox.Enabled = !keyMode;
            privateKeyPathBox.Enabled = keyMode;
            privateKeyPassphraseBox.Enabled = keyMode;
            passwordHint.Text = keyMode
                ? "Private-Key-Login nutzt die Key-Datei. Die Passphrase wird nur gespeichert, wenn Passwort-Speicherung aktiv ist."
                : (allowPasswordStorage
                    ? "Passwort wird mit Windows DPAPI für diesen Windows-Benutzer verschlüsselt gespeichert."
                    : "Passwort-Speicherung ist in den Optionen deaktiviert. Das Passwort wird nicht im Profil gespeichert.");
            // The warning colour appears only in password mode with storage off, the one case
            // where a typed password is dropped on save.
            passwordHint.ForeColor = keyMode || allowPasswordStorage ? Theme.Muted : Theme.Warning;
        }

        private void OnBrowseKeyClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Private-Key-Datei auswählen";
                // The first entry lists typical key names and patterns plus *.*, so key files with
                // other names remain selectable.
                dialog.Filter = "Private-Key-Dateien|id_rsa;id_ed25519;*.pem;*.ppk;*.*|Alle Dateien|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    privateKeyPathBox.Text = dialog.FileName;
                    // Switching to index 1 raises SelectedIndexChanged, so the key fields become
                    // enabled and the hint updates without further calls.
                    authMethodBox.SelectedIndex = 1;
                }
            }
        }

        /// <summary>
        /// Checks run in the order host, user, key path. The first failure shows a warning, focuses
        /// the offending box and returns without closing.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(hostBox.Text))
            {
                MessageBox.Show(this, "Bitte einen Host eintragen.", "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                hostBox.Focus();
                return;
            }
            if (string.IsNullOrWhiteSpace(userBox.Text))
            {
                MessageBox.Show(this, "Bitte einen Benutzer eintragen.", "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                userBox.Focus();
                return;
            }

            bool keyMode = authMethodBox.SelectedIndex == 1;
            // A key path is required only in key mode. Password mode accepts an empty password.
            if (keyMode && string.IsNullOrWhiteSpace(privateKeyPathBox.Text))
            {
                MessageBox.Show(this, "Bitte eine Private-Key-Datei auswählen.", "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                privateKeyPathBox.Focus();
                return;
            }

            string host = hostBox.Text.Trim();
            // The port stays trimmed text and is not parsed as a number. A blank box becomes "22".
            string port = string.IsNullOrWhiteSpace(portBox.Text) ? "22" : portBox.Text.Trim();
            string user = userBox.Text.Trim();
            // For example, with a blank name, user " admin " and host "srv1", the name becomes
            // "admin@srv1" after trimming.
            string name = string.IsNullOrWhiteSpace(nameBox.Text) ? user + "@" + host : nameBox.Text.Trim();

            Profile = new ConnectionProfile();
            Profile.Name = name;
            Profile.Host = host;
            Profile.Port = port;
            Profile.User = user;
            // Fields of the unused method are cleared: password mode stores no key path or
            // passphrase, and key mode stores no password. With storage off, both secrets become
            // empty strings even if typed, while the key path is kept.
            Profile.AuthMethod = keyMode ? "key" : "password";
            Profile.Password = !keyMode && allowPasswordStorage ? PasswordProtector.Protect(passwordBox.Text) : string.Empty;
            Profile.PrivateKeyPath = keyMode ? privateKeyPathBox.Text.Trim() : string.Empty;
            Profile.PrivateKeyPassphrase = keyMode && allowPasswordStorage ? PasswordProtector.Protect(privateKeyPassphraseBox.Text) : string.Empty;

            // Setting DialogResult and then closing ends ShowDialog with OK for the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Matching ignores case. "Key", "PrivateKey" and "private-key" select key mode, while
        /// null, empty or any other value falls to password mode at index 0.
        /// </summary>
        private static bool IsKeyAuth(string value)
        {
            string normalized = value == null ? "" : value.ToLowerInvariant();
            return normalized == "key" || normalized == "privatekey" || normalized == "private-key";
        }

        private static TextBox MakeTextBox(int x, int y, int width, bool password)
        {
            TextBox box = new TextBox();
            box.SetBounds(x, y, width, 24);
            box.BackColor = Color.FromArgb(12, 16, 20);
            box.ForeColor = Theme.Text;
            box.BorderStyle = BorderStyle.FixedSingle;
            // When password is true the text is masked with the system character; the "anzeigen"
            // checkbox flips this later.
            box.UseSystemPasswordChar = password;
            return box;
        }

        private static Label MakeLabel(string text, int x, int y, int width, int height, Color color, float size, bool bold)
        {
            Label label = new Label { Text = text };
            label.SetBounds(x, y, width, height);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            return label;
        }

        private static Button MakeButton(string text, int x, int y, int width, int height, Color back, Color fore)
        {
            Button button = new Button { Text = text };
            button.SetBounds(x, y, width, height);
            button.BackColor = back;
            button.ForeColor = fore;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Theme.Border;
            return button;
        }

        /// <summary>
        /// Only null or empty triggers the fallback. A whitespace-only value is kept as is, so a
        /// stored port of " " stays " ".
        /// </summary>
        private static string SafeText(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }
    }

    /// <summary>
    /// Performs no validation. OK closes the dialog purely through its DialogResult.
    /// </summary>
    public sealed class InputPromptForm : Form
    {
        private readonly TextBox valueBox;

        /// <summary>
        /// Returns the raw text, untrimmed and possibly empty. Callers should read it after
        /// ShowDialog returns OK.
        /// </summary>
        public string InputValue
        {
            get { return valueBox.Text; }
        }

        public InputPromptForm(string title, string label, string defaultValue)
        {
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(560, 150);
            MinimumSize = new Size(560, 150);
            BackColor = Theme.Panel;
            ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            AppIcon.ApplyTo(this);

            Label lbl = new Label();
            lbl.Text = label;
            lbl.SetBounds(16, 18, 520, 24);
            lbl.ForeColor = Theme.Text;
            lbl.BackColor = Color.Transparent;
            Controls.Add(lbl);

            valueBox = new TextBox();
            valueBox.SetBounds(16, 50, 520, 24);
            // A null default shows an empty box.
            valueBox.Text = defaultValue ?? string.Empty;
            valueBox.BackColor = Color.FromArgb(12, 16, 20);
            valueBox.ForeColor = Theme.Text;
            valueBox.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(valueBox);

            Button okBtn = new Button();
            okBtn.Text = "OK";
            okBtn.SetBounds(356, 102, 80, 30);
            okBtn.BackColor = Theme.Accent;
            okBtn.ForeColor = Color.FromArgb(8, 20, 16);
            okBtn.FlatStyle = FlatStyle.Flat;
            okBtn.DialogResult = DialogResult.OK;
            Controls.Add(okBtn);

            Button cancelBtn = new Button();
            cancelBtn.Text = "Abbrechen";
            cancelBtn.SetBounds(446, 102, 90, 30);
            cancelBtn.BackColor = Color.FromArgb(80, 92, 102);
            cancelBtn.ForeColor = Color.WhiteSmoke;
            cancelBtn.FlatStyle = FlatStyle.Flat;
            cancelBtn.DialogResult = DialogResult.Cancel;
            Controls.Add(cancelBtn);

            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            // The preset text is selected first, so typing replaces it instead of appending.
            valueBox.SelectAll();
            valueBox.Focus();
        }
    }
}
