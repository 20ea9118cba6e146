/*
 * Opens SSH, SFTP and SCP clients from a connection profile and persists the application settings
 * as JSON. SshSessionService turns a ConnectionProfile into an SSH.NET ConnectionInfo, attaches
 * keep-alive and a mandatory host-key callback, and connects on a background task, so the caller's
 * thread is never blocked. SettingsService loads the settings by deserializing them and then
 * running AppSettings.Normalize, which clamps the values and migrates older SettingsVersion
 * numbers. It saves them through a temporary file that replaces the live one and keeps a .bak
 * copy. TerminalSizeCalculator turns the terminal box's pixel size into columns and rows for the
 * shell stream, and the two Dark classes paint menus and tool strips in Theme colours.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Renci.SshNet;
using Renci.SshNet.Common;
namespace c_shell
{
    /// <summary>
    /// Stateless helpers. Every client they create goes through ConfigureClient, so none can
    /// connect without a host-key callback.
    /// </summary>
    public static class SshSessionService
    {
        /// <summary>
        /// Convenience overload for a plain password login. The keep-alive argument is false here,
        /// so the 30-second interval is never applied.
        /// </summary>
        public static async Task<SshClient> ConnectAsync(string host, int port, string user, string password, TimeSpan timeout, Func<string, string, bool> hostKeyValidator)
        {
            return await ConnectAsync(new ConnectionProfile
            {
                Host = host,
                Port = port.ToString(),
                User = user,
                Password = password,
                AuthMethod = "password"
            }, timeout, hostKeyValidator, false, 30);
        }
        /// <summary>
        /// The client comes back connected and owned by the caller, who must dispose it. If
        /// anything fails, the client is disposed here and the exception goes to the caller.
        /// </summary>
        public static async Task<SshClient> ConnectAsync(ConnectionProfile profile, TimeSpan timeout, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            ConnectionInfo connectionInfo = CreateConnectionInfo(profile, timeout);

            SshClient client = new SshClient(connectionInfo);
            ConfigureClient(client, hostKeyValidator, enableKeepAlive, keepAliveSeconds);

            try
            {
                Exception connectError = null;
                // Connect blocks, so it runs on a pool thread. Its exception is captured in
                // connectError and rethrown after the await so that the catch below disposes the
                // client.
                await Task.Run(delegate()
                {
                    try
                    {
                        client.Connect();
                    }
                    catch (Exception ex)
                    {
                        connectError = ex;
                    }
                });

                if (connectError != null)
                {
                    throw connectError;
                }

                // A Connect call that returned without throwing is still checked, so the caller
                // never receives a client that is not connected.
                if (!client.IsConnected)
                {
                    throw new InvalidOperationException("SSH.NET meldet keine aktive Verbindung.");
                }

                return client;
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Builds the connection info without opening a network connection. Missing strings become
        /// empty, and the auth method is matched case-insensitively. For example, "KEY",
        /// "PrivateKey" and "private-key" all choose key login, while anything else, including an
        /// empty value, falls back to a password login.
        /// </summary>
        public static ConnectionInfo CreateConnectionInfo(ConnectionProfile profile, TimeSpan timeout)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }

            string host = Safe(profile.Host);
            string user = Safe(profile.User);
            int port = ParsePort(profile.Port);
            string authMethod = Safe(profile.AuthMethod).ToLowerInvariant();

            List<AuthenticationMethod> authenticationMethods = new List<AuthenticationMethod>();

            if (authMethod == "key" || authMethod == "privatekey" || authMethod == "private-key")
            {
                string keyPath = Safe(profile.PrivateKeyPath);
                // Key login checks for a path and an existing file before SSH.NET parses the key,
                // so a missing path or file gets its own message.
                if (string.IsNullOrWhiteSpace(keyPath))
                {
                    throw new InvalidOperationException("Private-Key-Login ist aktiv, aber es ist keine Key-Datei eingetragen.");
                }

                if (!File.Exists(keyPath))
                {
                    throw new FileNotFoundException("Private-Key-Datei wurde nicht gefunden.", keyPath);
                }

                string passphrase = Safe(profile.PrivateKeyPassphrase);
                // An empty passphrase uses the constructor without one. Null and "" are treated
                // the same because of Safe.
                PrivateKeyFile keyFile = string.IsNullOrEmpty(passphrase)
                    ? new PrivateKeyFile(keyPath)
                    : new PrivateKeyFile(keyPath, passphrase);

                authenticationMethods.Add(new PrivateKeyAuthenticationMethod(user, keyFile));
            }
            else
            {
                authenticationMethods.Add(new PasswordAuthenticationMethod(user, Safe(profile.Password)));
            }

            ConnectionInfo connectionInfo = new ConnectionInfo(
                host,
                port,
                user,
                authenticationMethods.ToArray());

            // The same timeout is used for the ConnectionInfo of every client type built from it.
            connectionInfo.Timeout = timeout;
            return connectionInfo;
        }

        /// <summary>
        /// Returns an unconnected client. The caller must call Connect and dispose it. The same
        /// applies to CreateScpClient.
        /// </summary>
        public static SftpClient CreateSftpClient(ConnectionProfile profile, TimeSpan timeout, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            SftpClient client = new SftpClient(CreateConnectionInfo(profile, timeout));
            ConfigureClient(client, hostKeyValidator, enableKeepAlive, keepAliveSeconds);
            return client;
        }

        public static ScpClient CreateScpClient(ConnectionProfile profile, TimeSpan timeout, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            ScpClient client = new ScpClient(CreateConnectionInfo(profile, timeout));
            ConfigureClient(client, hostKeyValidator, enableKeepAlive, keepAliveSeconds);
            return client;
        }

        /// <summary>
        /// Shared setup for SSH, SFTP and SCP clients. It sets the keep-alive first and then
        /// requires a validator.
        /// </summary>
        private static void ConfigureClient(BaseClient client, Func<string, string, bool> hostKeyValidator, bool enableKeepAlive, int keepAliveSeconds)
        {
            if (client == null)
            {
                return;
            }

            if (enableKeepAlive)
            {
                // Clamps the interval to the range 10 to 300 seconds. For example, 5 becomes 10
                // and 600 becomes 300. The same range is enforced by AppSettings.Normalize.
                client.KeepAliveInterval = TimeSpan.FromSeconds(Math.Max(10, Math.Min(300, keepAliveSeconds)));
            }

            if (hostKeyValidator == null)
            {
                throw new InvalidOperationException("Host-Key-Pruefung fehlt. Verbindung aus Sicherheitsgruenden abgebrochen.");
            }

            // The handler runs during key exchange inside Connect, so the validator is not called
            // on the caller's thread. Whatever it returns becomes CanTrust, which SSH.NET uses to
            // decide whether the connection may continue.
            client.HostKeyReceived += (sender, e) =>
            {
                string hostKeyName = string.IsNullOrWhiteSpace(e.HostKeyName) ? "unbekannt" : e.HostKeyName;
                // The SHA-256 form is preferred. Only when SSH.NET supplies none does the code
                // fall back to the colon-separated MD5 hex with an "MD5:" prefix.
                string fingerprint = FormatSha256Fingerprint(e.FingerPrintSHA256);
                if (string.IsNullOrWhiteSpace(fingerprint))
                {
                    fingerprint = "MD5:" + FormatFingerprint(e.FingerPrint);
                }

                e.CanTrust = hostKeyValidator(hostKeyName, fingerprint);
            };
        }

        /// <summary>
        /// Adds the "SHA256:" prefix once and trims the value, so both the bare and the prefixed
        /// forms end up in the same shape. Blank input gives an empty string, which makes the
        /// caller use MD5 instead.
        /// </summary>
        public static string FormatSha256Fingerprint(string fingerprintSha256)
        {
            if (string.IsNullOrWhiteSpace(fingerprintSha256))
            {
                return string.Empty;
            }

            fingerprintSha256 = fingerprintSha256.Trim();
            if (!fingerprintSha256.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
            {
                return "SHA256:" + fingerprintSha256;
            }

            return fingerprintSha256;
        }

        /// <summary>
        /// Turns BitConverter's upper-case, dash-separated hex into lower case with colons. For
        /// example, the bytes 0xAB and 0x01 give "AB-01", which becomes "ab:01".
        /// </summary>
        public static string FormatFingerprint(byte[] fingerprint)
        {
            if (fingerprint == null || fingerprint.Length == 0)
            {
                return "";
            }

            return BitConverter.ToString(fingerprint).Replace('-', ':').ToLowerInvariant();
        }

        /// <summary>
        /// Each dimension is raised to at least 1 before the cast to uint. Without this, a column
        /// count of -5 would wrap to 4294967291.
        /// </summary>
        public static ShellStream CreateShellStream(SshClient client, string terminalName, int columns, int rows, int pixelWidth, int pixelHeight, int bufferSize)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }

            return client.CreateShellStream(
                terminalName,
                (uint)Math.Max(columns, 1),
                (uint)Math.Max(rows, 1),
                (uint)Math.Max(pixelWidth, 1),
                (uint)Math.Max(pixelHeight, 1),
                bufferSize);
        }

        /// <summary>
        /// Returns null when the port accepted a TCP connection, and otherwise a message for the
        /// user. It never throws. A timeout is detected when the delay task finishes first in
        /// Task.WhenAny.
        /// </summary>
        public static async Task<string> TestTcpPortAsync(string host, int port, int timeoutMs)
        {
            using (TcpClient tcpClient = new TcpClient())
            {
                try
                {
                    Task connectTask = tcpClient.ConnectAsync(host, port);
                    var completedTask = await Task.WhenAny(connectTask, Task.Delay(timeoutMs));
                    // On a timeout the using block disposes the TcpClient, which ends the connect
                    // attempt that is still pending.
                    if (completedTask != connectTask)
                    {
                        return "TCP-Test fehlgeschlagen: " + host + ":" + port + " ist nicht erreichbar. SSH-Dienst, IP, Port oder Firewall pruefen.";
                    }

                    // Awaiting the finished task surfaces a refused or failed connect as an
                    // exception, which the catch blocks turn into a message.
                    await connectTask;
                    return null;
                }
                catch (SocketException ex)
                {
                    return "TCP-Test fehlgeschlagen: " + ex.Message + ". SSH-Dienst, IP, Port oder Firewall pruefen.";
                }
                catch (Exception ex)
                {
                    return "TCP-Test fehlgeschlagen: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// int.TryParse accepts surrounding whitespace, so " 2222" gives 2222. Text that is not a
        /// number, 0, negative values and anything above 65535 all fall back to 22.
        /// </summary>
        private static int ParsePort(string value)
        {
            int port;
            if (!int.TryParse(value, out port) || port <= 0 || port > 65535)
            {
                return 22;
            }

            return port;
        }

        private static string Safe(string value)
        {
            return value ?? string.Empty;
        }
    }

    /// <summary>
    /// Works out the terminal's size in characters for CreateShellStream.
    /// </summary>
    public static class TerminalSizeCalculator
    {
        /// <summary>
        /// The width of "M" is measured typographically and rounded up, and the row height is the
        /// font's line height. For example, a 960×600 pixel client area with 8-pixel characters and
        /// 15-pixel lines gives 120 columns and 40 rows. The result is at least 20×8. A null box or
        /// any exception gives 120×40.
        /// </summary>
        public static Size Calculate(RichTextBox terminalBox)
        {
            int columns = 120;
            int rows = 40;

            if (terminalBox == null)
            {
                return new Size(columns, rows);
            }

            try
            {
                using (Graphics graphics = terminalBox.CreateGraphics())
                {
                    SizeF letterSize = graphics.MeasureString("M", terminalBox.Font, 1000, StringFormat.GenericTypographic);
                    int charWidth = Math.Max(1, (int)Math.Ceiling(letterSize.Width));
                    int lineHeight = Math.Max(1, terminalBox.Font.Height);

                    columns = Math.Max(20, terminalBox.ClientSize.Width / charWidth);
                    rows = Math.Max(8, terminalBox.ClientSize.Height / lineHeight);
                }
            }
            catch
            {
                columns = 120;
                rows = 40;
            }

            return new Size(columns, rows);
        }
    }
    /// <summary>
    /// Reads and writes one settings file. The Last* properties describe only the most recent Load
    /// call and are reset each time it runs.
    /// </summary>
    public sealed class SettingsService
    {
        private readonly string settingsFolder;
        private readonly string settingsPath;

        public bool LastLoadHadError { get; private set; }
        public string LastLoadErrorMessage { get; private set; }
        public string LastCorruptSettingsPath { get; private set; }

        public SettingsService(string settingsFolder, string settingsPath)
        {
            this.settingsFolder = settingsFolder;
            this.settingsPath = settingsPath;
        }

        /// <summary>
        /// Never throws. A missing file or a null deserialization result gives fresh defaults. Any
        /// other failure, including a read error, records the message, copies the damaged file
        /// aside and also returns defaults.
        /// </summary>
        public AppSettings Load()
        {
            LastLoadHadError = false;
            LastLoadErrorMessage = string.Empty;
            LastCorruptSettingsPath = string.Empty;

            try
            {
                if (!File.Exists(settingsPath))
                {
                    // The defaults returned here do not go through Normalize. They already carry
                    // the current SettingsVersion.
                    return AppSettings.CreateDefault();
                }

                string json = File.ReadAllText(settingsPath, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Properties that are missing from the JSON keep the CLR defaults, so a file
                // without SettingsVersion reads as 0 and Normalize runs every migration step on
                // it.
                AppSettings settings = serializer.Deserialize<AppSettings>(json);
                if (settings == null)
                {
                    return AppSettings.CreateDefault();
                }

                settings.Normalize();
                return settings;
            }
            catch (Exception ex)
            {
                LastLoadHadError = true;
                LastLoadErrorMessage = ex.Message;
                LastCorruptSettingsPath = PreserveCorruptSettings(ex);
                return AppSettings.CreateDefault();
            }
        }

        /// <summary>
        /// Normalizes the settings in place before writing them, so the caller's object is changed
        /// too. The data is written to "&lt;path&gt;.tmp" first, and only then is the live file
        /// swapped.
        /// </summary>
        public void Save(AppSettings appSettings)
        {
            if (appSettings == null)
            {
                throw new ArgumentNullException("appSettings");
            }

            if (!Directory.Exists(settingsFolder))
            {
                Directory.CreateDirectory(settingsFolder);
            }

            appSettings.Normalize();

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            string json = PrettyJson(serializer.Serialize(appSettings));
            string tempPath = settingsPath + ".tmp";
            string backupPath = settingsPath + ".bak";

            // FileMode.Create truncates any .tmp file left from an earlier run. Flush(true) pushes
            // the bytes to disk before the swap, so the replacement never uses a partly written
            // file.
            using (FileStream stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(json);
                writer.Flush();
                stream.Flush(true);
            }

            if (File.Exists(settingsPath))
            {
                // Any old .bak is deleted before File.Replace creates the new one from the current
                // live file.
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }

                // File.Replace needs an existing destination, so the first save, when there is no
                // live file yet, uses File.Move instead.
                File.Replace(tempPath, settingsPath, backupPath, true);
            }
            else
            {
                File.Move(tempPath, settingsPath);
            }
        }

        /// <summary>
        /// Copies the unreadable file to settings.corrupt_&lt;timestamp&gt;.json and writes the
        /// full exception text to a .txt file of the same name. It returns the path of the copy, or
        /// an empty string if there was nothing to copy or copying failed. Two failures within the
        /// same second overwrite each other.
        /// </summary>
        private string PreserveCorruptSettings(Exception ex)
        {
            try
            {
                if (!File.Exists(settingsPath))
                {
                    return string.Empty;
                }

                if (!Directory.Exists(settingsFolder))
                {
                    Directory.CreateDirectory(settingsFolder);
                }

                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string corruptPath = Path.Combine(settingsFolder, "settings.corrupt_" + stamp + ".json");
                File.Copy(settingsPath, corruptPath, true);

                string reportPath = Path.Combine(settingsFolder, "settings.corrupt_" + stamp + ".txt");
                File.WriteAllText(reportPath, ex.ToString(), Encoding.UTF8);

                return corruptPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Indents the single-line output of JavaScriptSerializer by two spaces per level. It keeps
        /// track of whether it is inside a string, and of backslash escapes, so braces, commas,
        /// colons and whitespace inside values are copied unchanged.
        /// </summary>
        private static string PrettyJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return "{}";
            }

            StringBuilder result = new StringBuilder();
            int indent = 0;
            bool inString = false;
            bool escape = false;

            // Example: {"a":[1,2]} becomes the lines {, "a": [, 1,, 2, ] and }, indented by 0, 2,
            // 4, 4, 2 and 0 spaces.
            for (int i = 0; i < json.Length; i++)
            {
                char current = json[i];

                if (escape)
                {
                    result.Append(current);
                    escape = false;
                    continue;
                }

                // A backslash and the character after it are copied as a pair, so an escaped quote
                // does not end the string.
                if (current == '\\')
                {
                    result.Append(current);
                    escape = true;
                    continue;
                }

                if (current == '"')
                {
                    result.Append(current);
                    inString = !inString;
                    continue;
                }

                if (inString)
                {
                    result.Append(current);
                    continue;
                }

                if (current == '{' || current == '[')
                {
                    result.Append(current);
                    result.AppendLine();
                    indent++;
                    result.Append(new string(' ', indent * 2));
                    continue;
                }

                if (current == '}' || current == ']')
                {
                    result.AppendLine();
                    // The indent is clamped at zero, so an unmatched closing bracket cannot
                    // produce a negative space count.
                    indent = Math.Max(0, indent - 1);
                    result.Append(new string(' ', indent * 2));
                    result.Append(current);
                    continue;
                }

                if (current == ',')
                {
                    result.Append(current);
                    result.AppendLine();
                    result.Append(new string(' ', indent * 2));
                    continue;
                }

                if (current == ':')
                {
                    result.Append(": ");
                    continue;
                }

                // Whitespace outside strings is dropped, because the method adds all layout
                // itself.
                if (!char.IsWhiteSpace(current))
                {
                    result.Append(current);
                }
            }

            return result.ToString();
        }
    }
/// <summary>
/// Colour table for the professional renderer. The drop-down, image margin, selected, pressed and
/// border colours all map to Theme values, so no system gradient shows through.
/// </summary>
internal sealed class DarkToolStripColorTable : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
    public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
    public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
    public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
    public override Color MenuBorder { get { return Theme.Border; } }
    public override Color MenuItemBorder { get { return Theme.Accent; } }
    public override Color MenuItemSelected { get { return Theme.Panel2; } }
    public override Color MenuItemSelectedGradientBegin { get { return Theme.Panel2; } }
    public override Color MenuItemSelectedGradientEnd { get { return Theme.Panel2; } }
    public override Color MenuItemPressedGradientBegin { get { return Theme.Panel3; } }
    public override Color MenuItemPressedGradientMiddle { get { return Theme.Panel3; } }
    public override Color MenuItemPressedGradientEnd { get { return Theme.Panel3; } }
    public override Color ToolStripBorder { get { return Theme.Border; } }
    public override Color ToolStripGradientBegin { get { return Theme.Window; } }
    public override Color ToolStripGradientMiddle { get { return Theme.Window; } }
    public override Color ToolStripGradientEnd { get { return Theme.Window; } }
    public override Color SeparatorDark { get { return Theme.Border; } }
    public override Color SeparatorLight { get { return Theme.SeparatorLight; } }
    public override Color ButtonSelectedGradientBegin { get { return Theme.Panel2; } }
    public override Color ButtonSelectedGradientMiddle { get { return Theme.Panel2; } }
    public override Color ButtonSelectedGradientEnd { get { return Theme.Panel2; } }
    public override Color ButtonPressedGradientBegin { get { return Theme.Panel3; } }
    public override Color ButtonPressedGradientMiddle { get { return Theme.Panel3; } }
    public override Color ButtonPressedGradientEnd { get { return Theme.Panel3; } }
    public override Color ButtonSelectedBorder { get { return Theme.Accent; } }
    public override Color ButtonPressedBorder { get { return Theme.Accent; } }
}

/// <summary>
/// Paints the menus flat. RoundedEdges is turned off, and backgrounds, item highlights, text and
/// separators are drawn here instead of with the base gradients.
/// </summary>
internal sealed class DarkToolStripRenderer : ToolStripProfessionalRenderer
{
    public DarkToolStripRenderer() : base(new DarkToolStripColorTable()) { RoundedEdges = false; }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        // Drop-down lists use the panel colour and the top-level strip uses the menu colour.
        using (SolidBrush brush = new SolidBrush(e.ToolStrip is ToolStripDropDown ? Theme.Panel : Theme.MenuBack))
            e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        Rectangle r = new Rectangle(Point.Empty, e.Item.Size);
        using (SolidBrush brush = new SolidBrush(e.Item.Selected ? Theme.SelectedBack : (e.ToolStrip is ToolStripDropDown ? Theme.Panel : Theme.MenuBack)))
            e.Graphics.FillRectangle(brush, r);
        // The outline rectangle is shrunk by one pixel because DrawRectangle draws one pixel
        // beyond the width and height. Without this, the right and bottom edges would be clipped.
        if (e.Item.Selected) using (Pen pen = new Pen(Theme.Accent)) { r.Width -= 1; r.Height -= 1; e.Graphics.DrawRectangle(pen, r); }
    }
    /// <summary>
    /// Only the text colour changes. The base renderer still draws the text.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = e.Item.Enabled ? Theme.MenuText : Theme.DisabledText; base.OnRenderItemText(e); }
    /// <summary>
    /// A single line at half the item's height, inset by 4 pixels on each side.
    /// </summary>
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) { int y = e.Item.Height / 2; using (Pen pen = new Pen(Theme.Border)) e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y); }
}
/// <summary>
/// Settings object that JavaScriptSerializer reads and writes. It needs public settable properties
/// and a parameterless constructor. Normalize is the single place where ranges and migrations are
/// applied.
/// </summary>
public class AppSettings
    {
        public int SettingsVersion { get; set; }
        public int WindowX { get; set; }
        public int WindowY { get; set; }
        public int WindowWidth { get; set; }
        public int WindowHeight { get; set; }
        public bool WindowMaximized { get; set; }
        public bool StartMaximized { get; set; }
        public int SplitterDistance { get; set; }
        public string DefaultPort { get; set; }
        public string LastHost { get; set; }
        public string LastPort { get; set; }
        public string LastUser { get; set; }
        public string LastPassword { get; set; }
        public string LastAuthMethod { get; set; }
        public string LastPrivateKeyPath { get; set; }
        public string LastPrivateKeyPassphrase { get; set; }
        public string TerminalFontName { get; set; }
        public float TerminalFontSize { get; set; }
        public bool SavePasswords { get; set; }
        public bool ConfirmProfileDelete { get; set; }
        public bool RememberWindowLayout { get; set; }
        public bool TerminalWordWrap { get; set; }
        public bool EnableKeepAlive { get; set; }
        public int KeepAliveSeconds { get; set; }
        public bool ReconnectOnConnectionLost { get; set; }
        public int ReconnectMaxAttempts { get; set; }
        public bool EnableSessionLogging { get; set; }
        public bool AskBeforeTrustingHostKey { get; set; }
        public bool DefaultProfilesCreated { get; set; }
        public int TerminalMaxBufferLines { get; set; }
        public List<TrustedHostKey> TrustedHostKeys { get; set; }
        public List<ConnectionProfile> Profiles { get; set; }

        /// <summary>
        /// Defaults are stamped with SettingsVersion 8, the same number Normalize writes, so none
        /// of the migration blocks resets them.
        /// </summary>
        public static AppSettings CreateDefault()
        {
            return new AppSettings
            {
                SettingsVersion = 8,
                WindowX = -1,
                WindowY = -1,
                WindowWidth = 1280,
                WindowHeight = 800,
                WindowMaximized = false,
                StartMaximized = false,
                SplitterDistance = 280,
                DefaultPort = "22",
                LastHost = "192.168.1.10",
                LastPort = "22",
                LastUser = "root",
                LastPassword = "",
                LastAuthMethod = "password",
                LastPrivateKeyPath = "",
                LastPrivateKeyPassphrase = "",
                TerminalFontName = "Consolas",
                TerminalFontSize = 10.5f,
                SavePasswords = false,
                ConfirmProfileDelete = true,
                RememberWindowLayout = true,
                TerminalWordWrap = false,
                EnableKeepAlive = true,
                KeepAliveSeconds = 30,
                ReconnectOnConnectionLost = false,
                ReconnectMaxAttempts = 5,
                EnableSessionLogging = false,
                AskBeforeTrustingHostKey = true,
                DefaultProfilesCreated = false,
                TerminalMaxBufferLines = 50000,
                TrustedHostKeys = new List<TrustedHostKey>(),
                Profiles = new List<ConnectionProfile>()
            };
        }

        /// <summary>
        /// Replaces values outside their range with defaults, then runs the migration blocks for
        /// older versions and stamps version 8. Because the steps build on each other, a file at
        /// version 4 runs the blocks for versions below 5, 6, 7 and 8.
        /// </summary>
        public void Normalize()
        {
            if (WindowWidth < 900)
            {
                WindowWidth = 1280;
            }

            if (WindowHeight < 600)
            {
                WindowHeight = 800;
            }

            // The default of 280 from CreateDefault is below this lower limit, so a default object
            // that passes through Normalize, as every Save does, ends up with 310.
            if (SplitterDistance < 285)
            {
                SplitterDistance = 310;
            }

            if (string.IsNullOrWhiteSpace(DefaultPort))
            {
                DefaultPort = "22";
            }

            if (string.IsNullOrWhiteSpace(LastPort))
            {
                LastPort = DefaultPort;
            }

            if (string.IsNullOrWhiteSpace(TerminalFontName))
            {
                TerminalFontName = "Consolas";
            }

            if (TerminalFontSize < 8f || TerminalFontSize > 28f)
            {
                TerminalFontSize = 10.5f;
            }

            // This keeps the same range of 10 to 300 seconds that ConfigureClient applies to the
            // keep-alive interval.
            if (KeepAliveSeconds < 10 || KeepAliveSeconds > 300)
            {
                KeepAliveSeconds = 30;
            }

            if (ReconnectMaxAttempts < 1 || ReconnectMaxAttempts > 20)
            {
                ReconnectMaxAttempts = 5;
            }

            if (Profiles == null)
            {
                Profiles = new List<ConnectionProfile>();
            }

            if (TrustedHostKeys == null)
            {
                TrustedHostKeys = new List<TrustedHostKey>();
            }

            if (string.IsNullOrWhiteSpace(LastAuthMethod))
            {
                LastAuthMethod = "password";
            }

            if (TerminalMaxBufferLines < 1000 || TerminalMaxBufferLines > 200000)
            {
                TerminalMaxBufferLines = 50000;
            }

            // When SavePasswords is off, the stored password and passphrase are cleared here, so
            // Save never writes them.
            if (!SavePasswords)
            {
                LastPassword = "";
                LastPrivateKeyPassphrase = "";
            }

            // Version 0 also covers a file without a SettingsVersion field. Such a file gets these
            // booleans reset, because their missing values would otherwise all be read as false.
            if (SettingsVersion <= 0)
            {
                ConfirmProfileDelete = true;
                RememberWindowLayout = true;
                TerminalWordWrap = false;
                StartMaximized = false;
            }

            if (SettingsVersion < 5)
            {
                EnableKeepAlive = true;
                KeepAliveSeconds = 30;
                ReconnectOnConnectionLost = false;
                ReconnectMaxAttempts = 5;
            }

            if (SettingsVersion < 6)
            {
                EnableSessionLogging = false;
            }

            if (SettingsVersion < 7)
            {
                AskBeforeTrustingHostKey = true;
                if (TrustedHostKeys == null)
                {
                    TrustedHostKeys = new List<TrustedHostKey>();
                }
                TerminalMaxBufferLines = 50000;
                LastAuthMethod = string.IsNullOrWhiteSpace(LastAuthMethod) ? "password" : LastAuthMethod;
            }

            // Runs once for files below version 8 and overwrites any stored ReconnectMaxAttempts
            // with 5. The stamp written afterwards stops this from happening again.
            if (SettingsVersion < 8)
            {
                ReconnectMaxAttempts = 5;
            }

            SettingsVersion = 8;
        }
    }

    /// <summary>
    /// A saved connection. Port and AuthMethod stay text, and CreateConnectionInfo parses them,
    /// falling back to 22 and to password login.
    /// </summary>
    public class ConnectionProfile
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string AuthMethod { get; set; }
        public string PrivateKeyPath { get; set; }
        public string PrivateKeyPassphrase { get; set; }

        /// <summary>
        /// Display text of the form user@host:port, with placeholders for blank parts. For example,
        /// a null User, Host "srv" and an empty Port give "user@srv:22". Name is not used.
        /// </summary>
        public override string ToString()
        {
            string safeUser = string.IsNullOrWhiteSpace(User) ? "user" : User;
            string safeHost = string.IsNullOrWhiteSpace(Host) ? "host" : Host;
            string safePort = string.IsNullOrWhiteSpace(Port) ? "22" : Port;
            return safeUser + "@" + safeHost + ":" + safePort;
        }
    }

    /// <summary>
    /// A plain serializable record kept in AppSettings.TrustedHostKeys and saved along with the
    /// rest of the settings.
    /// </summary>
    public class TrustedHostKey
    {
        public string Host { get; set; }
        public string Port { get; set; }
        public string Fingerprint { get; set; }
        public string Algorithm { get; set; }
        public DateTime CreatedUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
    }

}
