/*
 * Test helpers. Ui runs every form test on one STA thread with its own message loop, points the
 * settings folder at a new temp folder, and answers the modal dialogs the program opens. SshServer
 * starts Debian's OpenSSH server on 127.0.0.1 and a free port for the connection tests, and
 * SlowRelay passes a connection on to it only after a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace c_shell.Tests
{
    internal static class Ui
    {
        private static readonly Control invoker = StartThread();

        /// <summary>
        /// Captions of the modal dialogs seen so far. Reply decides how each is answered; with no
        /// reply a dialog is closed, which counts as Cancel or No.
        /// </summary>
        public static readonly List<string> Dialogs = new List<string>();
        public static Action<Form> Reply;
        private static readonly HashSet<Form> answered = new HashSet<Form>();
        private static Exception replyError;

        private static Control StartThread()
        {
            Control control = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(delegate ()
            {
                control = new Control();
                control.CreateControl();
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { AnswerDialogs(); };
                timer.Start();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return control;
        }

        private static void AnswerDialogs()
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (!form.Modal || !form.Visible || !answered.Add(form)) continue;
                Dialogs.Add(form.Text);
                try { if (Reply != null) Reply(form); else form.Close(); }
                catch (Exception ex) { replyError = ex; form.Close(); }
            }
        }

        /// <summary>
        /// Runs an async test body on the UI thread, so the forms' awaits resume there, with a
        /// fresh settings folder under XDG_CONFIG_HOME, which Mono reads for ApplicationData.
        /// </summary>
        public static void Run(Func<Task> body)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempDir());
            Dialogs.Clear();
            Reply = null;
            replyError = null;
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            invoker.BeginInvoke((Action)(async delegate
            {
                try
                {
                    await body();
                    if (replyError != null) throw replyError;
                    done.SetResult(true);
                }
                catch (Exception ex) { done.SetException(ex); }
                finally
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
                }
            }));
            if (!done.Task.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("Form test hung.");
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "c_shell_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string SettingsFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "c_shell"); }
        }

        public static SettingsService Settings()
        {
            return new SettingsService(SettingsFolder, Path.Combine(SettingsFolder, "settings.json"));
        }

        /// <summary>
        /// Writes the settings a test starts with, then opens the main window as Main does.
        /// </summary>
        public static async Task<MainForm> Open(AppSettings seed)
        {
            if (seed != null) Settings().Save(seed);
            MainForm form = new MainForm();
            form.Show();
            await Task.Delay(300);
            return form;
        }

        public static async Task Until(Func<bool> condition, string what, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("Waited in vain for: " + what);
                await Task.Delay(100);
            }
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length);
            return info.Invoke(target, args);
        }

        public static string Terminal(MainForm form)
        {
            return Get<RichTextBox>(form, "terminalBox").Text;
        }

        public static void Menu(MainForm form, string text)
        {
            ToolStripMenuItem item = Items(form.MainMenuStrip.Items).First(i => i.Text == text);
            Assert.True(item.Enabled, text + " is disabled");
            item.PerformClick();
        }

        private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
            {
                yield return item;
                foreach (ToolStripMenuItem child in Items(item.DropDownItems)) yield return child;
            }
        }

        /// <summary>
        /// Types a line into the command box and presses Enter. Printable characters go through
        /// KeyPress, which sends them to a live shell; while not connected they stay in the box.
        /// </summary>
        public static void Line(MainForm form, string text)
        {
            TextBox box = Get<TextBox>(form, "commandBox");
            foreach (char c in text)
            {
                Call(box, "OnKeyPress", new KeyPressEventArgs(c));
                if (Get<bool>(form, "connected")) continue;
                box.SelectionStart = box.TextLength;
                box.SelectedText = c.ToString();
            }
            Key(form, Keys.Enter);
        }

        /// <summary>
        /// A key press: offered to ProcessCmdKey first, then, if not taken, to the command box's
        /// KeyDown, which is what a key that is not a shortcut reaches.
        /// </summary>
        public static void Key(MainForm form, Keys key)
        {
            object[] args = new object[] { new Message(), key };
            if ((bool)Call(form, "ProcessCmdKey", args)) return;
            Call(Get<TextBox>(form, "commandBox"), "OnKeyDown", new KeyEventArgs(key));
        }

        public static void Click(Form dialog, string text)
        {
            All(dialog).OfType<Button>().First(b => b.Text == text).PerformClick();
        }

        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>
        /// Settings for the connection tests: the quick fields point at the test server as the
        /// password user, its host key is trusted, and no example profiles are seeded.
        /// </summary>
        public static AppSettings ServerSettings(SshServer server)
        {
            AppSettings settings = AppSettings.CreateDefault();
            settings.LastHost = "127.0.0.1";
            settings.LastPort = server.Port.ToString();
            settings.LastUser = SshServer.PasswordUser;
            settings.DefaultProfilesCreated = true;
            server.Trust(settings, server.Port);
            return settings;
        }

        /// <summary>
        /// Types the password or key passphrase into the quick field and clicks Verbinden.
        /// </summary>
        public static async Task Connect(MainForm form, string secret)
        {
            Get<TextBox>(form, "passwordBox").Text = secret;
            Get<Button>(form, "connectButton").PerformClick();
            await Until(() => Get<bool>(form, "connected"), "connected");
        }
    }

    /// <summary>
    /// Debian's sshd in the foreground on 127.0.0.1 with its own host key. The client key (with a
    /// passphrase) logs in as the user running the tests; a second user gets a fresh password for
    /// the password logins, which needs root, as in CI.
    /// </summary>
    public sealed class SshServer : IDisposable
    {
        public const string PasswordUser = "cshelltest";
        public const string KeyPassphrase = "test-passphrase";
        public readonly string Dir = Ui.TempDir();
        public readonly int Port;
        public readonly string Password = Guid.NewGuid().ToString("N");
        public readonly string Fingerprint;
        private readonly Process sshd;

        public SshServer()
        {
            Directory.CreateDirectory("/run/sshd");
            Run("ssh-keygen", "-q -t ed25519 -N \"\" -f " + HostKey);
            Run("ssh-keygen", "-q -t ed25519 -N " + KeyPassphrase + " -f " + ClientKey);
            Fingerprint = Run("ssh-keygen", "-l -E sha256 -f " + HostKey + ".pub").Split(' ')[1];
            Run("sh", "-c \"id " + PasswordUser + " >/dev/null 2>&1 || useradd -m -s /bin/sh " + PasswordUser + "\"");
            SetPassword(Password);

            Port = FreePort();
            string config = Path.Combine(Dir, "sshd_config");
            File.WriteAllText(config, "Port " + Port + "\nListenAddress 127.0.0.1\nHostKey " + HostKey +
                "\nPidFile " + Path.Combine(Dir, "sshd.pid") + "\nStrictModes no\nAuthorizedKeysFile " + ClientKey +
                ".pub\nPasswordAuthentication yes\nUsePAM no\nSubsystem sftp internal-sftp\n");
            sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", "-D -e -f " + config) { UseShellExecute = false, RedirectStandardError = true });
            sshd.ErrorDataReceived += delegate { };
            sshd.BeginErrorReadLine();
            for (int i = 0; i < 100 && SshSessionService.TestTcpPortAsync("127.0.0.1", Port, 500).Result != null; i++) Thread.Sleep(100);
        }

        /// <summary>
        /// A port on 127.0.0.1 that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string HostKey { get { return Path.Combine(Dir, "host_key"); } }
        public string ClientKey { get { return Path.Combine(Dir, "client_key"); } }

        public void SetPassword(string password)
        {
            Run("sh", "-c \"echo " + PasswordUser + ":" + password + " | chpasswd\"");
        }

        /// <summary>
        /// Ends every session of the password user on the server side, as a lost connection does.
        /// </summary>
        public void DropSessions()
        {
            Run("sh", "-c \"pkill -f '[s]shd: " + PasswordUser + "' || true\"");
        }

        public void Trust(AppSettings settings, int port)
        {
            HostKeyTrustService.TrustHostKey(settings, "127.0.0.1", port.ToString(), "ssh-ed25519", Fingerprint);
        }

        public ConnectionProfile PasswordProfile()
        {
            return new ConnectionProfile { Host = "127.0.0.1", Port = Port.ToString(), User = PasswordUser, Password = Password, AuthMethod = "password" };
        }

        public bool Validate(string algorithm, string fingerprint)
        {
            return HostKeyTrustService.FingerprintsMatch(Fingerprint, fingerprint);
        }

        public static string Run(string file, string args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            try { sshd.Kill(); } catch { }
        }
    }

    [CollectionDefinition("ssh")]
    public sealed class SshCollection : ICollectionFixture<SshServer> { }

    /// <summary>
    /// Accepts on 127.0.0.1 and passes each connection on to the target only after a delay, as a
    /// slow server would.
    /// </summary>
    public sealed class SlowRelay : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly int Port;

        public SlowRelay(int targetPort, TimeSpan delay)
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(async delegate
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                    Task pass = Task.Run(async delegate
                    {
                        await Task.Delay(delay);
                        using (client)
                        using (TcpClient target = new TcpClient("127.0.0.1", targetPort))
                        {
                            await Task.WhenAny(client.GetStream().CopyToAsync(target.GetStream()), target.GetStream().CopyToAsync(client.GetStream()));
                        }
                    });
                }
            });
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
