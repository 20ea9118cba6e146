/*
 * The jobs that live in the main window, run through the real MainForm and its controls under the
 * Xvfb display, with the settings folder in a temp folder and the test OpenSSH server behind the
 * quick-connect fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace c_shell.Tests
{
    /// <summary>
    /// The "ssh" collection hands every test here the same SshServer fixture, so its host key,
    /// client key, password user and port are created once. The assembly-wide
    /// DisableTestParallelization then runs the tests one after another, and none of them see
    /// another's server changes or dialog list halfway through.
    /// </summary>
    [Collection("ssh")]
    public class MainFormTests
    {
        /// <summary>
        /// Shared by all tests in the collection, so a test that changes it with SetPassword or
        /// DropSessions must leave it working for the next one, as the auto-reconnect test does in
        /// its finally block.
        /// </summary>
        private readonly SshServer server;

        /// <summary>
        /// xUnit passes the collection fixture in through this constructor for each test instance.
        /// </summary>
        public MainFormTests(SshServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// No seed is written, so the fresh temp settings folder holds no file when the form
        /// starts. The test expects the form to save defaults with the three example profiles in
        /// this exact order, list them, and print the welcome text along with the settings file
        /// path.
        /// </summary>
        [Fact]
        public void Start_CreatesDefaultSettingsWithThreeProfilesAndShowsWelcomeText()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                // Reads the file back from disk, not from the form, so this proves the defaults
                // were actually saved.
                AppSettings saved = Ui.Settings().Load();
                Assert.True(saved.DefaultProfilesCreated);
                Assert.Equal(new[] { "Raspberry Pi", "Server Local", "Raspberry Pi User" }, saved.Profiles.Select(p => p.Name));
                Assert.Equal(3, Ui.Get<ListBox>(form, "profileList").Items.Count);
                Assert.Contains("c_shell 0.1 Preview", Ui.Terminal(form));
                Assert.Contains(Path.Combine(Ui.SettingsFolder, "settings.json"), Ui.Terminal(form));
            });
        }

        /// <summary>
        /// The remote printf wraps "rot" in color escapes, so the terminal shows "rot-ok" only
        /// after the escapes are taken out. No ESC character (U+001B) may remain anywhere in the
        /// terminal text.
        /// </summary>
        [Fact]
        public void PasswordLogin_RunsLiveShellAndShowsOutputWithoutAnsiSequences()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(Ui.ServerSettings(server));
                await Ui.Connect(form, server.Password);
                // The C# literal "\\033" reaches the shell as backslash-033, and the remote printf
                // turns that into ESC. Once connected, Line sends each character through KeyPress
                // to the shell, then presses Enter.
                Ui.Line(form, "printf '\\033[1;31mrot\\033[0m-%s\\n' ok");
                await Ui.Until(() => Ui.Terminal(form).Contains("rot-ok"), "shell output");
                Assert.DoesNotContain("\u001b", Ui.Terminal(form));
                Assert.Equal("Verbunden", Ui.Get<ToolStripStatusLabel>(form, "statusConnection").Text);
            });
        }

        /// <summary>
        /// Logs in as the account running the tests, because the server's AuthorizedKeysFile is the
        /// client key's public half. The passphrase goes into the same password field that a
        /// password login uses.
        /// </summary>
        [Fact]
        public void KeyLogin_WithPrivateKeyFileAndPassphrase()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = Ui.ServerSettings(server);
                settings.LastUser = Environment.UserName;
                settings.LastAuthMethod = "key";
                settings.LastPrivateKeyPath = server.ClientKey;
                MainForm form = await Ui.Open(settings);
                await Ui.Connect(form, SshServer.KeyPassphrase);
                Assert.Contains("Login als " + Environment.UserName + " (Private Key)", Ui.Terminal(form));
            });
        }

        /// <summary>
        /// Four host-key cases run in one form, in this order, because each builds on the trust
        /// state left by the one before. Case one: an unknown key is asked about and then stored.
        /// Case two: a known key passes silently. Case three: a changed key is blocked with a
        /// warning. Case four: with asking turned off, an unknown key is refused.
        /// </summary>
        [Fact]
        public void HostKey_UnknownAskedAndStored_KnownPasses_ChangedBlocked_UnknownRefusedWithoutAsking()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = Ui.ServerSettings(server);
                settings.TrustedHostKeys.Clear();
                MainForm form = await Ui.Open(settings);
                // Only a Yes on the trust prompt stores the key. With no Reply set, Ui would just
                // close the dialog, which counts as No.
                Ui.Reply = delegate (Form dialog) { Ui.Click(dialog, "Yes"); };
                await Ui.Connect(form, server.Password);
                // Exactly one dialog so far, the trust question, and the single saved fingerprint
                // is the server's own.
                Assert.Equal(new[] { "c_shell Host-Key bestaetigen" }, Ui.Dialogs);
                Assert.Equal(server.Fingerprint, Ui.Settings().Load().TrustedHostKeys.Single().Fingerprint);

                // With the key now stored, reconnecting must not show a second dialog, so the list
                // stays at one entry.
                Ui.Menu(form, "Trennen");
                await Ui.Connect(form, server.Password);
                Assert.Single(Ui.Dialogs);

                // Edits the form's in-memory settings object rather than the file, so the next
                // connect checks against the altered fingerprint without a restart.
                AppSettings live = Ui.Get<AppSettings>(form, "appSettings");
                Ui.Menu(form, "Trennen");
                Ui.Reply = null;
                live.TrustedHostKeys[0].Fingerprint = "SHA256:anderer-Schluessel";
                Ui.Menu(form, "Verbinden");
                // Waits on connectInProgress, not on connected, because a refused attempt never
                // sets connected. The wait ends when the attempt has finished.
                await Ui.Until(() => !Ui.Get<bool>(form, "connectInProgress"), "refused");
                Assert.Equal("c_shell Host-Key Warnung", Ui.Dialogs.Last());

                // With no stored keys and AskBeforeTrustingHostKey off, the connect must fail
                // under the "c_shell Host-Key" caption. No key may be added to the list.
                live.TrustedHostKeys.Clear();
                live.AskBeforeTrustingHostKey = false;
                Ui.Menu(form, "Verbinden");
                await Ui.Until(() => !Ui.Get<bool>(form, "connectInProgress"), "refused");
                Assert.Equal("c_shell Host-Key", Ui.Dialogs.Last());
                Assert.False(Ui.Get<bool>(form, "connected"));
                Assert.Empty(live.TrustedHostKeys);
            });
        }

        /// <summary>
        /// Records the column count sent at connect, then enlarges the window and expects a new
        /// count. The remote stty must then report the form's latest rows and columns; for example,
        /// 40 rows and 120 columns print "40 120".
        /// </summary>
        [Fact]
        public void TerminalSize_IsSentAtStartAndOnResize()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(Ui.ServerSettings(server));
                await Ui.Connect(form, server.Password);
                int columns = Ui.Get<int>(form, "lastTerminalColumns");
                form.Size = new System.Drawing.Size(1100, 700);
                // Gives the resize 300 ms to be laid out and sent before the column count is read
                // again.
                await Task.Delay(300);
                Assert.NotEqual(columns, Ui.Get<int>(form, "lastTerminalColumns"));
                Ui.Line(form, "stty size");
                // stty size prints rows first and then columns, separated by one space, so the
                // expected text is built in that order.
                string expected = Ui.Get<int>(form, "lastTerminalRows") + " " + Ui.Get<int>(form, "lastTerminalColumns");
                await Ui.Until(() => Ui.Terminal(form).Contains(expected), "stty size " + expected);
            });
        }

        /// <summary>
        /// After Trennen, connected and sshClient must already be cleared with no await in between.
        /// Neu verbinden must connect again from the same values, and the disconnect button must
        /// end the session just as the menu does.
        /// </summary>
        [Fact]
        public void Disconnect_AndManualReconnect()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(Ui.ServerSettings(server));
                await Ui.Connect(form, server.Password);
                Ui.Menu(form, "Trennen");
                Assert.False(Ui.Get<bool>(form, "connected"));
                Assert.Null(Ui.Get<object>(form, "sshClient"));
                Assert.Contains("Verbindung getrennt.", Ui.Terminal(form));

                Ui.Menu(form, "Neu verbinden");
                await Ui.Until(() => Ui.Get<bool>(form, "connected"), "reconnected");
                Assert.Contains("Reconnect wird gestartet", Ui.Terminal(form));
                Ui.Get<Button>(form, "disconnectButton").PerformClick();
                Assert.False(Ui.Get<bool>(form, "connected"));
            });
        }

        /// <summary>
        /// SlowRelay holds each accepted connection for 3 seconds before forwarding it to the
        /// server. The disconnect click therefore lands while the SSH handshake is still waiting on
        /// the relay.
        /// </summary>
        [Fact]
        public void Disconnect_DuringSlowConnect_StopsTheAttempt()
        {
            using (SlowRelay relay = new SlowRelay(server.Port, TimeSpan.FromSeconds(3)))
            {
                Ui.Run(async delegate
                {
                    AppSettings settings = Ui.ServerSettings(server);
                    settings.LastPort = relay.Port.ToString();
                    // Trust is stored per host and port. The client only sees the relay's port, so
                    // the server's key is trusted for that port as well.
                    server.Trust(settings, relay.Port);
                    MainForm form = await Ui.Open(settings);
                    Ui.Get<TextBox>(form, "passwordBox").Text = server.Password;
                    Ui.Get<Button>(form, "connectButton").PerformClick();
                    await Ui.Until(() => Ui.Terminal(form).Contains("Starte SSH-Handshake"), "handshake started");
                    Ui.Get<Button>(form, "disconnectButton").PerformClick();
                    // Five seconds outlasts the 3-second relay delay. A handshake that kept
                    // running after the click would have finished by now and printed
                    // "erfolgreich".
                    await Task.Delay(5000);
                    Assert.False(Ui.Get<bool>(form, "connected"));
                    Assert.Null(Ui.Get<object>(form, "sshClient"));
                    Assert.DoesNotContain("erfolgreich", Ui.Terminal(form));
                    // Both the status bar and the session label must be back in their idle text,
                    // not left showing a connecting state.
                    Assert.Equal("Nicht verbunden", Ui.Get<ToolStripStatusLabel>(form, "statusConnection").Text);
                    Assert.Equal("Nicht verbunden - bereit für SSH.", Ui.Get<Label>(form, "sessionLabel").Text);
                });
            }
        }

        /// <summary>
        /// First checks that a dropped session is reconnected automatically. Then, with the
        /// password changed, it checks that reconnecting stops and reports an authentication
        /// failure.
        /// </summary>
        [Fact]
        public void AutoReconnect_AfterLostConnection_StopsOnAuthenticationFailure()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = Ui.ServerSettings(server);
                settings.ReconnectOnConnectionLost = true;
                MainForm form = await Ui.Open(settings);
                await Ui.Connect(form, server.Password);
                // Shortens the keep-alive monitor to 300 ms so the lost connection is noticed well
                // within the 30-second wait.
                Ui.Get<System.Windows.Forms.Timer>(form, "keepAliveMonitorTimer").Interval = 300;
                // Kills the server-side sshd processes of the password user, which the client sees
                // as a lost connection.
                server.DropSessions();
                await Ui.Until(() => Ui.Terminal(form).Contains("Auto-Reconnect erfolgreich."), "auto-reconnect");
                Assert.True(Ui.Get<bool>(form, "connected"));
                try
                {
                    // With the password changed before the second drop, every reconnect attempt
                    // fails authentication. The finally block restores the fixture's password so
                    // later tests in the collection can still log in.
                    server.SetPassword("geaendert-" + server.Password);
                    server.DropSessions();
                    await Ui.Until(() => Ui.Terminal(form).Contains("Auto-Reconnect gestoppt: Authentifizierungsfehler"), "stop on auth failure");
                    Assert.False(Ui.Get<bool>(form, "connected"));
                }
                finally { server.SetPassword(server.Password); }
            });
        }

        /// <summary>
        /// While not connected, typed characters stay in the command box and each line is handled
        /// locally. "ls" is refused rather than run on the local machine, "exit" reports that there
        /// is no connection, and the history lists the earlier commands.
        /// </summary>
        [Fact]
        public void LocalCommands_AndHistory_WhileNotConnected()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(Ui.ServerSettings(server));
                foreach (string command in new[] { "help", "about", "settings", "ls", "exit", "history" })
                {
                    Ui.Line(form, command);
                }
                string text = Ui.Terminal(form);
                Assert.Contains("Befehle: help, clear, about, connect, exit, settings, history", text);
                Assert.Contains("c_shell - eigener Shell Client", text);
                Assert.Contains("Settings-Datei: " + Path.Combine(Ui.SettingsFolder, "settings.json"), text);
                Assert.Contains("Noch nicht verbunden. Befehl wird nicht lokal ausgeführt: ls", text);
                Assert.Contains("Keine aktive Verbindung.", text);
                // "exit" was the fifth of the six lines typed, so the history shows it numbered 5
                // with two leading spaces.
                Assert.Contains("  5: exit", text);

                TextBox box = Ui.Get<TextBox>(form, "commandBox");
                // From an empty box, the first Up shows "history" and the second shows "exit". Two
                // Down presses step back past the newest entry to an empty box.
                Ui.Key(form, Keys.Up);
                Ui.Key(form, Keys.Up);
                Assert.Equal("exit", box.Text);
                Ui.Key(form, Keys.Down);
                Ui.Key(form, Keys.Down);
                Assert.Equal("", box.Text);

                // "clear" must leave the terminal completely empty. "connect" then uses the quick
                // fields plus the password typed into the box.
                Ui.Line(form, "clear");
                Assert.Equal("", Ui.Terminal(form));
                Ui.Get<TextBox>(form, "passwordBox").Text = server.Password;
                Ui.Line(form, "connect");
                await Ui.Until(() => Ui.Get<bool>(form, "connected"), "connected");
            });
        }

        /// <summary>
        /// The profile dialog is driven entirely by Reply. A new key profile is saved, connected by
        /// double-click, edited, and then deleted through both the Delete key and the menu, with
        /// confirmations answered No and then Yes.
        /// </summary>
        [Fact]
        public void Profiles_NewConnectByDoubleClickEditAndDeleteWithConfirmation()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = Ui.ServerSettings(server);
                settings.SavePasswords = true;
                MainForm form = await Ui.Open(settings);
                // Only the private key logs in Environment.UserName, so index 1 of authMethodBox
                // has to be key authentication for the later double-click connect to succeed.
                Ui.Reply = delegate (Form dialog)
                {
                    Ui.Get<TextBox>(dialog, "hostBox").Text = "127.0.0.1";
                    Ui.Get<TextBox>(dialog, "portBox").Text = server.Port.ToString();
                    Ui.Get<TextBox>(dialog, "userBox").Text = Environment.UserName;
                    Ui.Get<ComboBox>(dialog, "authMethodBox").SelectedIndex = 1;
                    Ui.Get<TextBox>(dialog, "privateKeyPathBox").Text = server.ClientKey;
                    Ui.Get<TextBox>(dialog, "privateKeyPassphraseBox").Text = SshServer.KeyPassphrase;
                    Ui.Click(dialog, "Speichern");
                };
                Ui.Menu(form, "Neues Profil");
                ConnectionProfile saved = Ui.Settings().Load().Profiles.Single();
                // No name is typed, and the saved profile is expected to be named user@host. With
                // SavePasswords on, the passphrase is stored with the "dpapi:" prefix, not as
                // plain text.
                Assert.Equal(Environment.UserName + "@127.0.0.1", saved.Name);
                Assert.StartsWith("dpapi:", saved.PrivateKeyPassphrase);

                ListBox list = Ui.Get<ListBox>(form, "profileList");
                list.SelectedIndex = 0;
                // Calls the list's protected OnDoubleClick through reflection, as a real
                // double-click would. This connects the selected profile.
                Ui.Call(list, "OnDoubleClick", EventArgs.Empty);
                await Ui.Until(() => Ui.Get<bool>(form, "connected"), "connected by double-click");
                Ui.Menu(form, "Trennen");

                Ui.Reply = delegate (Form dialog)
                {
                    // Only the port is changed. Both the saved profile and the quick port field
                    // must then show 2200.
                    Ui.Get<TextBox>(dialog, "portBox").Text = "2200";
                    Ui.Click(dialog, "Speichern");
                };
                Ui.Menu(form, "Profil bearbeiten/speichern");
                Assert.Equal("2200", Ui.Settings().Load().Profiles.Single().Port);
                Assert.Equal("2200", Ui.Get<TextBox>(form, "portBox").Text);

                Ui.Reply = delegate (Form dialog) { Ui.Click(dialog, "No"); };
                // Builds a WM_KEYDOWN message (0x100) for Delete aimed at the given control's
                // handle, so ProcessCmdKey can tell which control has focus. In a text field the
                // key is left to the field and returns false. On the profile list it is taken and
                // returns true.
                Func<Control, bool> delete = c => (bool)Ui.Call(form, "ProcessCmdKey", Message.Create(c.Handle, 0x100, new IntPtr((int)Keys.Delete), IntPtr.Zero), Keys.Delete);
                int asked = Ui.Dialogs.Count;
                Assert.False(delete(Ui.Get<TextBox>(form, "hostBox")));
                Assert.True(delete(list));
                // The Delete on the list opened exactly one confirmation, answered No. The menu's
                // delete, also answered No, must likewise keep the profile.
                Assert.Equal(asked + 1, Ui.Dialogs.Count);
                Ui.Menu(form, "Profil löschen");
                Assert.Single(Ui.Settings().Load().Profiles);
                // Answering Yes removes the profile both from the saved file and from the visible
                // list.
                Ui.Reply = delegate (Form dialog) { Ui.Click(dialog, "Yes"); };
                Ui.Menu(form, "Profil löschen");
                Assert.Empty(Ui.Settings().Load().Profiles);
                Assert.Empty(list.Items);
            });
        }

        /// <summary>
        /// Neue Session must empty host and user, reset the port to 22, and leave no profile
        /// selected.
        /// </summary>
        [Fact]
        public void NewSession_ClearsTheQuickFields()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                Ui.Menu(form, "Neue Session");
                Assert.Equal("", Ui.Get<TextBox>(form, "hostBox").Text);
                Assert.Equal("", Ui.Get<TextBox>(form, "userBox").Text);
                Assert.Equal("22", Ui.Get<TextBox>(form, "portBox").Text);
                Assert.Equal(-1, Ui.Get<ListBox>(form, "profileList").SelectedIndex);
            });
        }

        /// <summary>
        /// Calls the form's private transfer methods through reflection and awaits each returned
        /// Task. No shell session is opened first, so the transfers must work from the quick fields
        /// and the typed password alone.
        /// </summary>
        [Fact]
        public void Transfers_SftpAndScpBothWays_DownloadAsksBeforeOverwriting()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(Ui.ServerSettings(server));
                Ui.Get<TextBox>(form, "passwordBox").Text = server.Password;
                string dir = Ui.TempDir();
                string sftpSource = Path.Combine(dir, "sftp.txt");
                string scpSource = Path.Combine(dir, "scp.txt");
                string target = Path.Combine(dir, "ziel.txt");
                File.WriteAllText(sftpSource, "per SFTP");
                File.WriteAllText(scpSource, "per SCP");

                await (Task)Ui.Call(form, "RunSftpUploadAsync", sftpSource, "./sftp.txt");
                await (Task)Ui.Call(form, "RunScpUploadAsync", scpSource, "./scp.txt");
                // Fetching the SFTP upload by SCP checks that both protocols read and write the
                // same remote file.
                await (Task)Ui.Call(form, "RunScpDownloadAsync", "./sftp.txt", target);
                Assert.Equal("per SFTP", File.ReadAllText(target));

                // ziel.txt now exists, so the SFTP download asks before overwriting. No keeps the
                // old content and Yes replaces it.
                Ui.Reply = delegate (Form dialog) { Ui.Click(dialog, "No"); };
                await (Task)Ui.Call(form, "RunSftpDownloadAsync", "./scp.txt", target);
                Assert.Equal("per SFTP", File.ReadAllText(target));
                Ui.Reply = delegate (Form dialog) { Ui.Click(dialog, "Yes"); };
                await (Task)Ui.Call(form, "RunSftpDownloadAsync", "./scp.txt", target);
                Assert.Equal("per SCP", File.ReadAllText(target));
                // Exactly two overwrite prompts appear, one per SFTP download. The earlier SCP
                // download went to a file that did not yet exist and asked nothing.
                Assert.Equal(new[] { "c_shell Download", "c_shell Download" }, Ui.Dialogs);
                Assert.DoesNotContain("fehlgeschlagen", Ui.Terminal(form));
                // Only ziel.txt itself matches the pattern, so no extra file sharing its name is
                // left beside the target.
                Assert.Single(Directory.GetFiles(dir, "ziel.txt*"));
            });
        }

        /// <summary>
        /// Sets several options at once, including a blank port and a padded font name. It then
        /// checks each value in the saved file and that "Ordner öffnen" adds no dialog of its own.
        /// </summary>
        [Fact]
        public void Options_SavesEverySettingAndOpensTheSettingsFolder()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                Ui.Reply = delegate (Form dialog)
                {
                    // Reply is called for every modal form. This guard leaves any other form
                    // alone, and the final check shows that only the options dialog appeared.
                    if (!(dialog is OptionsForm)) return;
                    // A blank port is expected to be saved as "22". The font name is expected to
                    // be saved without its surrounding spaces.
                    Ui.Get<TextBox>(dialog, "defaultPortBox").Text = " ";
                    Ui.Get<TextBox>(dialog, "fontNameBox").Text = " DejaVu Sans Mono ";
                    Ui.Get<NumericUpDown>(dialog, "keepAliveSecondsBox").Value = 60;
                    Ui.Get<NumericUpDown>(dialog, "reconnectMaxAttemptsBox").Value = 9;
                    Ui.Get<CheckBox>(dialog, "confirmDeleteBox").Checked = false;
                    Ui.Get<CheckBox>(dialog, "sessionLoggingBox").Checked = true;
                    Ui.Click(dialog, "Ordner öffnen");
                    Ui.Click(dialog, "OK");
                };
                Ui.Menu(form, "Optionen");
                AppSettings saved = Ui.Settings().Load();
                Assert.Equal("22", saved.DefaultPort);
                Assert.Equal("DejaVu Sans Mono", saved.TerminalFontName);
                Assert.Equal(60, saved.KeepAliveSeconds);
                Assert.Equal(9, saved.ReconnectMaxAttempts);
                Assert.False(saved.ConfirmProfileDelete);
                Assert.True(saved.EnableSessionLogging);
                Assert.Equal(new[] { "c_shell Optionen" }, Ui.Dialogs);
                Assert.Contains("Einstellungen gespeichert.", Ui.Terminal(form));
            });
        }

        /// <summary>
        /// Plain-text secrets are seeded with SavePasswords on. At start, both must be rewritten as
        /// "dpapi:" values that decrypt to the originals, and the form reports the count of 2. The
        /// password box is expected to show the profile's "alt".
        /// </summary>
        [Fact]
        public void Passwords_PlainSecretsMigratedAtStart_ClearedWhenStorageTurnedOff()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = AppSettings.CreateDefault();
                settings.SavePasswords = true;
                settings.LastPassword = "klartext";
                settings.DefaultProfilesCreated = true;
                settings.Profiles.Add(new ConnectionProfile { Name = "p", Host = "h", User = "u", Password = "alt" });
                MainForm form = await Ui.Open(settings);
                AppSettings saved = Ui.Settings().Load();
                Assert.StartsWith("dpapi:", saved.LastPassword);
                Assert.Equal("klartext", PasswordProtector.Unprotect(saved.LastPassword));
                Assert.Equal("alt", PasswordProtector.Unprotect(saved.Profiles[0].Password));
                Assert.Contains("2 alte Klartext-Secret-Werte wurden per Windows DPAPI migriert.", Ui.Terminal(form));
                Assert.Equal("alt", Ui.Get<TextBox>(form, "passwordBox").Text);

                // Turning SavePasswords off in the options must blank every stored secret, both
                // LastPassword and the profile passwords.
                Ui.Reply = delegate (Form dialog)
                {
                    Ui.Get<CheckBox>(dialog, "savePasswordsBox").Checked = false;
                    Ui.Click(dialog, "OK");
                };
                Ui.Menu(form, "Optionen");
                saved = Ui.Settings().Load();
                Assert.Equal("", saved.LastPassword);
                Assert.Equal("", saved.Profiles[0].Password);
            });
        }

        /// <summary>
        /// Logging is switched on while connected. The log file must sit under the settings
        /// folder's logs, name the target as user@host:port, hold the shell output, and end with
        /// the closing marker once logging stops.
        /// </summary>
        [Fact]
        public void SessionLog_ToggledInTheMenuWhileConnected_HoldsTheShellOutput()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(Ui.ServerSettings(server));
                await Ui.Connect(form, server.Password);
                Ui.Menu(form, "Session-Logging aktivieren");
                SessionLogger logger = Ui.Get<SessionLogger>(form, "sessionLogger");
                Assert.True(logger.IsActive);
                // $((40+2)) is expanded by the remote shell, so "log-42" appears only in real
                // output, never in the echoed command text.
                Ui.Line(form, "echo log-$((40+2))");
                await Ui.Until(() => Ui.Terminal(form).Contains("log-42"), "shell output");
                Ui.Menu(form, "Session-Logging deaktivieren");
                Assert.False(logger.IsActive);
                Assert.StartsWith(Path.Combine(Ui.SettingsFolder, "logs"), logger.LogFilePath);
                string log = File.ReadAllText(logger.LogFilePath);
                Assert.Contains("Target: " + SshServer.PasswordUser + "@127.0.0.1:" + server.Port, log);
                Assert.Contains("log-42", log);
                Assert.EndsWith("===== Ende =====" + Environment.NewLine, log);
            });
        }

        /// <summary>
        /// Each toggle's caption names the action, and each click saves immediately. KeepAlive
        /// starts enabled and Auto-Reconnect starts disabled, which is why the "deaktivieren" and
        /// "aktivieren" items are clicked first.
        /// </summary>
        [Fact]
        public void KeepAliveAndAutoReconnectToggles_AreSaved()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                Ui.Menu(form, "KeepAlive deaktivieren");
                Ui.Menu(form, "Auto-Reconnect aktivieren");
                AppSettings saved = Ui.Settings().Load();
                Assert.False(saved.EnableKeepAlive);
                Assert.True(saved.ReconnectOnConnectionLost);
                Ui.Menu(form, "KeepAlive aktivieren");
                Ui.Menu(form, "Auto-Reconnect deaktivieren");
                saved = Ui.Settings().Load();
                Assert.True(saved.EnableKeepAlive);
                Assert.False(saved.ReconnectOnConnectionLost);
            });
        }

        [Fact]
        public void View_ClearWelcomeFontSizeLayoutResetAndHistoryCap()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                RichTextBox terminal = Ui.Get<RichTextBox>(form, "terminalBox");
                Ui.Menu(form, "Terminal leeren");
                Assert.Equal("", terminal.Text);
                Ui.Menu(form, "Starttext anzeigen");
                Assert.StartsWith("c_shell 0.1 Preview", terminal.Text);

                // One + gives 11.5 and two - give 9.5. That means the size moves by 1 per step
                // from 10.5, and the new size is saved and applied to the terminal font.
                Ui.Menu(form, "Terminal-Schrift +");
                Assert.Equal(11.5f, Ui.Settings().Load().TerminalFontSize);
                Assert.Equal(11.5f, terminal.Font.Size);
                Ui.Menu(form, "Terminal-Schrift -");
                Ui.Menu(form, "Terminal-Schrift -");
                Assert.Equal(9.5f, Ui.Settings().Load().TerminalFontSize);

                form.Size = new System.Drawing.Size(1100, 700);
                // Resetting the layout after the window was resized must restore 1280 by 800 with
                // the splitter at 310. This holds both in the saved file and on the window itself.
                Ui.Menu(form, "Layout zurücksetzen");
                AppSettings saved = Ui.Settings().Load();
                Assert.Equal(new[] { 1280, 800, 310 }, new[] { saved.WindowWidth, saved.WindowHeight, saved.SplitterDistance });
                Assert.Equal(new System.Drawing.Size(1280, 800), form.Size);

                // With the cap lowered to 1000 and 1200 lines appended, at most 1001 lines may
                // remain. The newest line "Zeile 1199" must survive, so trimming removes the
                // oldest lines.
                Ui.Get<AppSettings>(form, "appSettings").TerminalMaxBufferLines = 1000;
                for (int i = 0; i < 1200; i++) Ui.Call(form, "AppendTerminalLine", "Zeile " + i);
                Assert.True(terminal.Lines.Length <= 1001);
                Assert.Contains("Zeile 1199", terminal.Text);
            });
        }

        /// <summary>
        /// settings.json is deleted after start, so "Settings speichern" has to write it again. The
        /// logs folder must exist once it has been opened, and the two message boxes must appear in
        /// this order.
        /// </summary>
        [Fact]
        public void SettingsMenu_SaveShowPathAndOpenLogsFolder()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                File.Delete(Path.Combine(Ui.SettingsFolder, "settings.json"));
                Ui.Menu(form, "Settings speichern");
                Assert.True(File.Exists(Path.Combine(Ui.SettingsFolder, "settings.json")));
                Ui.Menu(form, "Settings-Pfad anzeigen");
                Ui.Menu(form, "Logs-Ordner öffnen");
                Assert.True(Directory.Exists(Path.Combine(Ui.SettingsFolder, "logs")));
                Assert.Equal(new[] { "c_shell", "c_shell settings.json" }, Ui.Dialogs);
                Assert.Equal("Logs-Ordner geöffnet", Ui.Get<ToolStripStatusLabel>(form, "statusHint").Text);
            });
        }

        /// <summary>
        /// Reads the About dialog's single TextBox before clicking OK, because the dialog is
        /// disposed afterwards.
        /// </summary>
        [Fact]
        public void About_ShowsProgramInfo()
        {
            Ui.Run(async delegate
            {
                MainForm form = await Ui.Open(null);
                string info = null;
                Ui.Reply = delegate (Form dialog)
                {
                    info = dialog.Controls.OfType<TextBox>().Single().Text;
                    Ui.Click(dialog, "OK");
                };
                Ui.Menu(form, "Info");
                Assert.Equal(new[] { "Info über c_shell" }, Ui.Dialogs);
                Assert.Contains("Programm:       c_shell", info);
            });
        }

        /// <summary>
        /// The seeded size and splitter must be applied at start. After a move, a resize and a
        /// close, a second start without a seed must show the new position and size.
        /// </summary>
        [Fact]
        public void WindowLayout_IsRememberedAcrossRestarts()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = AppSettings.CreateDefault();
                settings.WindowX = 60;
                settings.WindowY = 50;
                settings.WindowWidth = 1100;
                settings.WindowHeight = 700;
                settings.SplitterDistance = 300;
                MainForm form = await Ui.Open(settings);
                Assert.Equal(new System.Drawing.Size(1100, 700), form.Size);
                Assert.Equal(300, Ui.Get<SplitContainer>(form, "mainSplit").SplitterDistance);
                form.Size = new System.Drawing.Size(1200, 760);
                form.Location = new System.Drawing.Point(80, 70);
                // Closing is where the layout gets saved. Open(null) writes nothing, so the second
                // form reads what the first one saved.
                form.Close();

                form = await Ui.Open(null);
                Assert.Equal(new System.Drawing.Size(1200, 760), form.Size);
                Assert.Equal(new System.Drawing.Point(80, 70), form.Location);
            });
        }

        /// <summary>
        /// An unreadable settings.json must bring one warning dialog and a settings.corrupt_*.json
        /// copy with the original content. A .txt file of the same name must sit beside it, and the
        /// form must carry on with defaults including the three example profiles.
        /// </summary>
        [Fact]
        public void DamagedSettings_AreCopiedAsideWithAWarningAndDefaultsUsed()
        {
            Ui.Run(async delegate
            {
                Directory.CreateDirectory(Ui.SettingsFolder);
                File.WriteAllText(Path.Combine(Ui.SettingsFolder, "settings.json"), "{ kaputt");
                MainForm form = await Ui.Open(null);
                Assert.Equal(new[] { "c_shell Settings" }, Ui.Dialogs);
                string copy = Directory.GetFiles(Ui.SettingsFolder, "settings.corrupt_*.json").Single();
                Assert.Equal("{ kaputt", File.ReadAllText(copy));
                Assert.True(File.Exists(Path.ChangeExtension(copy, ".txt")));
                Assert.Contains("Warnung: settings.json konnte nicht geladen werden.", Ui.Terminal(form));
                Assert.Equal(3, Ui.Get<ListBox>(form, "profileList").Items.Count);
            });
        }

        /// <summary>
        /// LastHost is blank in the seed and the host is only typed into the field. Quitting while
        /// connected must dispose the form, disconnect, save the typed host, and keep the typed
        /// password out of the file.
        /// </summary>
        [Fact]
        public void Quit_DisconnectsAndSavesTheQuickConnectValues()
        {
            Ui.Run(async delegate
            {
                AppSettings settings = Ui.ServerSettings(server);
                settings.LastHost = "";
                MainForm form = await Ui.Open(settings);
                Ui.Get<TextBox>(form, "hostBox").Text = "127.0.0.1";
                await Ui.Connect(form, server.Password);
                Ui.Menu(form, "Beenden");
                Assert.True(form.IsDisposed);
                Assert.False(Ui.Get<bool>(form, "connected"));
                Assert.Null(Ui.Get<object>(form, "sshClient"));
                AppSettings saved = Ui.Settings().Load();
                Assert.Equal("127.0.0.1", saved.LastHost);
                Assert.Equal("", saved.LastPassword);
            });
        }
    }
}
