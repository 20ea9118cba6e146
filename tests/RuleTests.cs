/*
 * The rules and error paths the jobs rest on: connection and transfer failures against the test
 * OpenSSH server, then the settings, secret, host-key, reconnect, key and terminal rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Renci.SshNet.Common;
using Xunit;

namespace c_shell.Tests
{
    /// <summary>
    /// Joining the "ssh" collection lets xUnit inject the shared SshServer fixture and keeps these
    /// tests from running in parallel with other classes in that collection.
    /// </summary>
    [Collection("ssh")]
    public class ConnectionRuleTests
    {
        private readonly SshServer server;

        public ConnectionRuleTests(SshServer server)
        {
            this.server = server;
        }

        [Fact]
        public async Task Connect_FailsOnWrongSecretRefusedHostKeyMissingValidatorAndClosedPort()
        {
            TimeSpan timeout = TimeSpan.FromSeconds(20);
            // Four setups each expect a distinct exception type: a password other than
            // server.Password gives SshAuthenticationException, a validator that returns false
            // gives SshConnectionException, and a null validator gives InvalidOperationException.
            await Assert.ThrowsAsync<SshAuthenticationException>(() => SshSessionService.ConnectAsync("127.0.0.1", server.Port, SshServer.PasswordUser, "falsch", timeout, server.Validate));
            await Assert.ThrowsAsync<SshConnectionException>(() => SshSessionService.ConnectAsync("127.0.0.1", server.Port, SshServer.PasswordUser, server.Password, timeout, (a, f) => false));
            await Assert.ThrowsAsync<InvalidOperationException>(() => SshSessionService.ConnectAsync("127.0.0.1", server.Port, SshServer.PasswordUser, server.Password, timeout, null));

            // The key file itself exists here, so the failure below comes from the passphrase
            // alone; ThrowsAnyAsync accepts any SshException subtype.
            ConnectionProfile key = new ConnectionProfile { Host = "127.0.0.1", Port = server.Port.ToString(), User = Environment.UserName, AuthMethod = "PrivateKey", PrivateKeyPath = server.ClientKey, PrivateKeyPassphrase = "falsch" };
            await Assert.ThrowsAnyAsync<SshException>(() => SshSessionService.ConnectAsync(key, timeout, server.Validate, false, 30));
            // With a key path that does not exist, the call fails with FileNotFoundException
            // rather than an SSH error.
            key.PrivateKeyPath = Path.Combine(server.Dir, "fehlt");
            await Assert.ThrowsAsync<FileNotFoundException>(() => SshSessionService.ConnectAsync(key, timeout, server.Validate, false, 30));

            // On a port with no listener, TestTcpPortAsync does not throw; it returns a message
            // that begins with this prefix.
            Assert.StartsWith("TCP-Test fehlgeschlagen", await SshSessionService.TestTcpPortAsync("127.0.0.1", SshServer.FreePort(), 2000));
        }

        [Fact]
        public async Task FailedDownload_LeavesTheLocalFileUnchangedAndNoTempFile()
        {
            // The target is filled with known text first, so the test can prove a failed download
            // neither overwrites it nor leaves a partial or temporary file beside it.
            string dir = Ui.TempDir();
            string target = Path.Combine(dir, "ziel.txt");
            File.WriteAllText(target, "bleibt");
            await Assert.ThrowsAnyAsync<SshException>(() => FileTransferService.SftpDownloadAsync(server.PasswordProfile(), "./gibt-es-nicht.txt", target, server.Validate, false, 30));
            Assert.Equal("bleibt", File.ReadAllText(target));
            // Comparing the whole file list, not only the content, catches any leftover side file
            // in the folder.
            Assert.Equal(new[] { target }, Directory.GetFiles(dir));
        }

        [Fact]
        public void Transfers_RejectMissingLocalFileAndMissingValidatorBeforeConnecting()
        {
            string missing = Path.Combine(Ui.TempDir(), "fehlt.txt");
            // The returned tasks are not awaited, so Record.Exception only sees exceptions thrown
            // synchronously. The test therefore expects both checks to throw before any task or
            // connection exists.
            Assert.IsType<FileNotFoundException>(Record.Exception(() => { FileTransferService.SftpUploadAsync(server.PasswordProfile(), missing, "./x", server.Validate, false, 30); }));
            Assert.IsType<InvalidOperationException>(Record.Exception(() => { FileTransferService.ScpDownloadAsync(server.PasswordProfile(), "./x", missing, null, false, 30); }));
        }
    }

    public class SettingsRuleTests
    {
        /// <summary>
        /// Each call writes the JSON into a fresh temporary folder, so every Load sees only that
        /// text and no saved state from earlier tests.
        /// </summary>
        private static AppSettings LoadJson(string json)
        {
            string dir = Ui.TempDir();
            File.WriteAllText(Path.Combine(dir, "settings.json"), json);
            return new SettingsService(dir, Path.Combine(dir, "settings.json")).Load();
        }

        [Fact]
        public void Load_ReplacesOutOfRangeValuesAndDropsSecretsWhenNotSaved()
        {
            // Each value here is out of range and the expected defaults show the replacements:
            // width 100 becomes 1280, splitter 280 becomes 310, keep-alive 5 becomes 30, font 40
            // becomes 10.5, 30 reconnect attempts become 5 and a 10-line buffer becomes 50000. A
            // blank LastPort takes DefaultPort, and with SavePasswords false the stored password
            // is cleared.
            AppSettings settings = LoadJson("{\"SettingsVersion\":8,\"WindowWidth\":100,\"SplitterDistance\":280,\"KeepAliveSeconds\":5,\"TerminalFontSize\":40,\"ReconnectMaxAttempts\":30,\"TerminalMaxBufferLines\":10,\"LastPort\":\"\",\"DefaultPort\":\"2222\",\"SavePasswords\":false,\"LastPassword\":\"x\"}");
            Assert.Equal(1280, settings.WindowWidth);
            Assert.Equal(310, settings.SplitterDistance);
            Assert.Equal(30, settings.KeepAliveSeconds);
            Assert.Equal(10.5f, settings.TerminalFontSize);
            Assert.Equal(5, settings.ReconnectMaxAttempts);
            Assert.Equal(50000, settings.TerminalMaxBufferLines);
            Assert.Equal("2222", settings.LastPort);
            Assert.Equal("", settings.LastPassword);
            Assert.NotNull(settings.Profiles);
        }

        [Fact]
        public void Load_MigratesOlderVersions()
        {
            // A version 4 file gets keep-alive, reconnect, attempt count, logging and host-key
            // prompt reset to defaults, while ConfirmProfileDelete keeps its false value, and the
            // version is raised to 8.
            AppSettings v4 = LoadJson("{\"SettingsVersion\":4,\"EnableKeepAlive\":false,\"ReconnectOnConnectionLost\":true,\"ReconnectMaxAttempts\":9,\"EnableSessionLogging\":true,\"AskBeforeTrustingHostKey\":false,\"ConfirmProfileDelete\":false}");
            Assert.True(v4.EnableKeepAlive);
            Assert.False(v4.ReconnectOnConnectionLost);
            Assert.Equal(5, v4.ReconnectMaxAttempts);
            Assert.False(v4.EnableSessionLogging);
            Assert.True(v4.AskBeforeTrustingHostKey);
            Assert.False(v4.ConfirmProfileDelete);
            Assert.Equal(8, v4.SettingsVersion);

            // A file with no SettingsVersion gets both flags forced back to true.
            AppSettings unversioned = LoadJson("{\"ConfirmProfileDelete\":false,\"RememberWindowLayout\":false}");
            Assert.True(unversioned.ConfirmProfileDelete);
            Assert.True(unversioned.RememberWindowLayout);

            // At the current version, values that are in range are kept as written.
            AppSettings v8 = LoadJson("{\"SettingsVersion\":8,\"ReconnectMaxAttempts\":9,\"EnableSessionLogging\":true}");
            Assert.Equal(9, v8.ReconnectMaxAttempts);
            Assert.True(v8.EnableSessionLogging);
        }

        [Fact]
        public void Save_KeepsThePreviousFileAsBackup()
        {
            // The "sub" folder does not exist yet. A missing file loads as defaults and is not
            // counted as a load error.
            string dir = Ui.TempDir();
            string path = Path.Combine(dir, "sub", "settings.json");
            SettingsService service = new SettingsService(Path.Combine(dir, "sub"), path);
            Assert.Equal("192.168.1.10", service.Load().LastHost);
            Assert.False(service.LastLoadHadError);
            AppSettings settings = AppSettings.CreateDefault();
            settings.LastHost = "erst";
            // The second save must move the first file's content into ".bak". After both saves, no
            // ".tmp" file may remain.
            service.Save(settings);
            settings.LastHost = "dann";
            service.Save(settings);
            Assert.Equal("dann", service.Load().LastHost);
            Assert.Contains("\"LastHost\": \"erst\"", File.ReadAllText(path + ".bak"));
            Assert.False(File.Exists(path + ".tmp"));
        }

        [Fact]
        public void MigrateLegacySecrets_CountsOnlyPlainValuesAndOnlyWhenSaving()
        {
            // Four secrets are set: one plain, one already protected, one empty and one plain
            // profile passphrase.
            AppSettings settings = AppSettings.CreateDefault();
            settings.LastPassword = "plain";
            settings.LastPrivateKeyPassphrase = PasswordProtector.Protect("schon");
            settings.Profiles.Add(new ConnectionProfile { Password = "", PrivateKeyPassphrase = "pp" });
            // While SavePasswords is false, nothing is converted and the call returns 0.
            Assert.Equal(0, ProfileService.MigrateLegacySecrets(settings));
            Assert.Equal("plain", settings.LastPassword);

            settings.SavePasswords = true;
            // Only the two plain non-empty values count. The protected value still unprotects to
            // its original text, and a repeated call finds nothing left and returns 0.
            Assert.Equal(2, ProfileService.MigrateLegacySecrets(settings));
            Assert.Equal("plain", PasswordProtector.Unprotect(settings.LastPassword));
            Assert.Equal("schon", PasswordProtector.Unprotect(settings.LastPrivateKeyPassphrase));
            Assert.Equal("pp", PasswordProtector.Unprotect(settings.Profiles[0].PrivateKeyPassphrase));
            Assert.Equal(0, ProfileService.MigrateLegacySecrets(settings));
        }

        [Fact]
        public void PasswordProtector_ProtectsOnceAndFailsSoftOnForeignData()
        {
            // The text includes non-ASCII characters to check that they survive the round trip.
            string stored = PasswordProtector.Protect("Grüße€");
            Assert.StartsWith("dpapi:", stored);
            // Protecting a value that already carries the prefix returns it unchanged, so it is
            // never wrapped twice.
            Assert.Equal(stored, PasswordProtector.Protect(stored));
            Assert.Equal("Grüße€", PasswordProtector.Unprotect(stored));
            // Text without the prefix is returned as it stands. Prefixed text that cannot be
            // decoded, whether bad base64 or bytes that are not protected data, yields "" instead
            // of throwing. The upper-case "DPAPI:" case shows that the prefix match ignores case.
            Assert.Equal("alt", PasswordProtector.Unprotect("alt"));
            Assert.Equal("", PasswordProtector.Unprotect("DPAPI:kein-base64"));
            Assert.Equal("", PasswordProtector.Unprotect("dpapi:" + Convert.ToBase64String(new byte[] { 1, 2, 3 })));
        }

        [Fact]
        public void Profiles_MatchByUserHostAndPortIgnoringCase_BlankPortIs22()
        {
            AppSettings settings = AppSettings.CreateDefault();
            // The stored profile has a blank port, so it matches a lookup for port 22 but not for
            // 2222. User and host match regardless of case, but a leading space in the looked-up
            // host is not trimmed and fails to match.
            settings.Profiles.Add(new ConnectionProfile { Name = "a", User = "Root", Host = "Server", Port = "" });
            Assert.Equal("a", ProfileService.FindProfile(settings, "root", "server", "22").Name);
            Assert.Null(ProfileService.FindProfile(settings, "root", "server", "2222"));
            Assert.Null(ProfileService.FindProfile(settings, "root", " server", "22"));
        }
    }

    public class TrustAndTerminalRuleTests
    {
        [Fact]
        public void Fingerprints_Md5IgnoresCaseAndSpace_Sha256IsExact()
        {
            // Colon-separated fingerprints match after trimming and ignoring case. SHA256
            // fingerprints are trimmed but compared case-sensitively, because base64 case carries
            // meaning. An empty value never matches.
            Assert.True(HostKeyTrustService.FingerprintsMatch("aa:bb", " AA:BB "));
            Assert.True(HostKeyTrustService.FingerprintsMatch("SHA256:Ab", " SHA256:Ab"));
            Assert.False(HostKeyTrustService.FingerprintsMatch("SHA256:Ab", "SHA256:aB"));
            Assert.False(HostKeyTrustService.FingerprintsMatch("", "aa:bb"));
        }

        [Fact]
        public void TrustHostKey_ReplacesTheEntryOfTheSameHostPortAndAlgorithm()
        {
            AppSettings settings = new AppSettings();
            // The host is trimmed and compared case-insensitively, a blank port counts as "22",
            // and a null algorithm and "unbekannt" land on the same entry. So the second call
            // updates the first object in place and stores the trimmed fingerprint.
            TrustedHostKey first = HostKeyTrustService.TrustHostKey(settings, " MyHost ", "", null, "SHA256:alt");
            TrustedHostKey second = HostKeyTrustService.TrustHostKey(settings, "myhost", "22", "unbekannt", " SHA256:neu ");
            Assert.Same(first, second);
            Assert.Equal("SHA256:neu", settings.TrustedHostKeys.Single().Fingerprint);
            // A different algorithm for the same host and port adds a second entry. Port "022"
            // finds nothing, so ports are compared as text, not as numbers.
            HostKeyTrustService.TrustHostKey(settings, "myhost", "22", "ssh-ed25519", "SHA256:ed");
            Assert.Equal(2, settings.TrustedHostKeys.Count);
            Assert.Null(HostKeyTrustService.FindTrustedHostKey(settings, "myhost", "022", "ssh-ed25519"));
        }

        [Fact]
        public void ReconnectPolicy_LimitsAttemptsAndGrowsTheDelay()
        {
            // Attempts are normalized as 0 to the default 5, while 1 and 20 are kept and 21 is
            // capped at 20. Delays are 2 s for attempts 0 and 1, then 5, 10, 30 and 60, and 60
            // from attempt 5 on.
            Assert.Equal(new[] { 5, 1, 20, 20 }, new[] { 0, 1, 20, 21 }.Select(ReconnectPolicy.NormalizeMaxAttempts));
            Assert.Equal(new[] { 2, 2, 5, 10, 30, 60, 60 }, new[] { 0, 1, 2, 3, 4, 5, 7 }.Select(ReconnectPolicy.GetDelaySeconds));
        }

        [Fact]
        public void SpecialKeys_MapToTerminalSequences()
        {
            // Each key press is wrapped in a KeyEventArgs so the mapper sees the same input a form
            // would pass it.
            Func<Keys, TerminalInput> map = key => TerminalInputMapper.MapSpecialKey(new KeyEventArgs(key));
            Assert.Equal("\u0003", map(Keys.Control | Keys.C).Data);
            // Ctrl+C both sends the interrupt byte and asks for the command box to be cleared,
            // whereas Backspace sends DEL (0x7F) and leaves the box alone.
            Assert.True(map(Keys.Control | Keys.C).ClearCommandBox);
            Assert.Equal("\u0004", map(Keys.Control | Keys.D).Data);
            Assert.Equal("\u000C", map(Keys.Control | Keys.L).Data);
            Assert.Equal("\r", map(Keys.Return).Data);
            Assert.Equal("\u007F", map(Keys.Back).Data);
            Assert.False(map(Keys.Back).ClearCommandBox);
            // Shift+Tab sends a plain tab.
            Assert.Equal("\t", map(Keys.Shift | Keys.Tab).Data);
            Assert.Equal("\u001B", map(Keys.Escape).Data);
            Assert.Equal(new[] { "\u001B[A", "\u001B[B", "\u001B[C", "\u001B[D", "\u001B[H", "\u001B[F", "\u001B[3~", "\u001B[5~", "\u001B[6~" },
                new[] { Keys.Up, Keys.Down, Keys.Right, Keys.Left, Keys.Home, Keys.End, Keys.Delete, Keys.PageUp, Keys.PageDown }.Select(k => map(k).Data));
            // Keys without a mapping, including a plain letter, return null.
            Assert.Null(map(Keys.F5));
            Assert.Null(map(Keys.C));
        }

        [Fact]
        public void Ansi_ClearsOnClearScreenOnly_AppliesBackspaceAndDropsOtherSequences()
        {
            // The clear callback counts screen clears, and the backspace callback removes the last
            // character of the builder it is given.
            int clears = 0;
            Action clear = () => clears++;
            Action<StringBuilder> backspace = b => { if (b.Length > 0) b.Length--; };
            // Colour codes, the title sequence ending in BEL, erase-line and the tab are dropped,
            // and "\r\n" becomes Environment.NewLine, giving "ab", a newline and "c".
            Assert.Equal("ab" + Environment.NewLine + "c", TerminalAnsiProcessor.Normalize("a\u001B[1;31mb\r\n\u001B]0;Titel\u0007c\u001B[K\t", clear, backspace));
            Assert.Equal(0, clears);
            // Erase-below forms do not clear, "\b" removes the "y" through the callback, and a
            // lone trailing ESC is dropped.
            Assert.Equal("x", TerminalAnsiProcessor.Normalize("\u001B[J\u001B[0Jxy\b\u001B", clear, backspace));
            Assert.Equal(0, clears);
            // There are five sequences but only four clears: 2J, 3J, ESC c and form feed clear,
            // while cursor-home does not.
            TerminalAnsiProcessor.Normalize("\u001B[H\u001B[2J\u001B[3J\u001Bc\f", clear, backspace);
            Assert.Equal(4, clears);
            // A clear also discards text already collected in the same call, so only the part
            // after it is returned.
            Assert.Equal("danach", TerminalAnsiProcessor.Normalize("vorher\u001B[2Jdanach", clear, backspace));
            Assert.Equal("zwei", TerminalAnsiProcessor.Normalize("eins\fzwei", clear, backspace));
            // An unfinished sequence at the end of the input produces no output.
            Assert.Equal("", TerminalAnsiProcessor.Normalize("\u001B[31", clear, backspace));
        }

        [Fact]
        public void SessionLogger_StaysOffWithoutFolderAndMakesSafeFileNames()
        {
            using (SessionLogger logger = new SessionLogger())
            {
                // A whitespace-only folder leaves the logger inactive, and WriteLine then does
                // nothing.
                logger.Start(" ", "host", 22, "user");
                Assert.False(logger.IsActive);
                logger.WriteLine("nichts");
                string dir = Ui.TempDir();
                logger.Start(dir, "a/b c", 2222, "");
                Assert.True(logger.IsActive);
                // The slash and the space in the host become underscores in the file name.
                Assert.EndsWith("_session@a_b_c_2222.log", logger.LogFilePath);
                string first = logger.LogFilePath;
                // Starting again closes the first log, which must end with the end marker.
                logger.Start(dir, "zweiter", 22, "u");
                Assert.Contains("===== Ende =====", File.ReadAllText(first));
            }
        }

        [Fact]
        public void BufferLimiterAndSizeCalculator_FallBackOnUnusableValues()
        {
            Ui.Run(delegate
            {
                RichTextBox box = new RichTextBox();
                box.Text = string.Join("\n", Enumerable.Range(0, 1200));
                // A limit of 999 leaves all 1200 lines in place, so this value falls back to no
                // trimming.
                TerminalBufferLimiter.TrimToMaxLines(box, 999);
                Assert.Equal(1200, box.Lines.Length);
                // A null control yields 120 by 40, and a 10 by 10 box yields 20 by 8 instead of a
                // size derived from its pixels.
                Assert.Equal(new System.Drawing.Size(120, 40), TerminalSizeCalculator.Calculate(null));
                box.Size = new System.Drawing.Size(10, 10);
                Assert.Equal(new System.Drawing.Size(20, 8), TerminalSizeCalculator.Calculate(box));
                return Task.FromResult(0);
            });
        }
    }
}
