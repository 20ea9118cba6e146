/*
 * Runs the whole SSH terminal window. It builds every control in code and loads settings through
 * SettingsService. It turns the quick-connect fields or a saved profile into a ConnectionProfile,
 * which ConnectSshAsync uses to probe the TCP port, open an SSH.NET client and start a live xterm
 * shell. Shell output arrives through ShellStreamReader events, is marshalled to the UI thread, is
 * cleaned by TerminalAnsiProcessor and is appended to a read-only RichTextBox, while keystrokes
 * are written straight to the ShellStream. The flags connected, connectInProgress and
 * reconnectInProgress are the shared state that gates commands, the keep-alive timer and the
 * reconnect loop. Most actions end by copying UI state into appSettings and saving it, so the
 * settings file keeps profiles, trusted host keys and layout.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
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
    /// Manages at most one SSH session at a time through the single sshClient and shellStream pair.
    /// Every connect, reconnect and disconnect path updates the same three state flags and then
    /// calls UpdateCommandAvailability, so buttons and menu items always reflect that state.
    /// </summary>
    public class MainForm : Form
    {
        private MenuStrip menuStrip;
        private ToolStrip toolStrip;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusConnection;
        private ToolStripStatusLabel statusTerminal;
        private ToolStripStatusLabel statusHint;
        /// <summary>
        /// Toggle items whose caption flips between the enable and disable wording.
        /// UpdateKeepAliveMenuText and UpdateLoggingMenuText rewrite their captions from
        /// appSettings after every change.
        /// </summary>
        private ToolStripMenuItem keepAliveToggleMenuItem;
        private ToolStripMenuItem reconnectToggleMenuItem;
        private ToolStripMenuItem loggingToggleMenuItem;
        /// <summary>
        /// Kept as fields, together with the transfer items and tool buttons, so that
        /// UpdateCommandAvailability can enable or disable them as the connection state changes.
        /// </summary>
        private ToolStripMenuItem connectMenuItem;
        private ToolStripMenuItem disconnectMenuItem;
        private ToolStripMenuItem reconnectMenuItem;
        private ToolStripMenuItem sftpUploadMenuItem;
        private ToolStripMenuItem sftpDownloadMenuItem;
        private ToolStripMenuItem scpUploadMenuItem;
        private ToolStripMenuItem scpDownloadMenuItem;
        private ToolStripButton connectToolButton;
        private ToolStripButton disconnectToolButton;
        private ToolStripButton reconnectToolButton;
        private ToolStripButton clearToolButton;
        private ToolStripButton saveProfileToolButton;
        private ToolStripButton optionsToolButton;
        private TableLayoutPanel rootLayout;
        private Panel quickPanel;
        private SplitContainer mainSplit;
        private ListBox profileList;
        private RichTextBox terminalBox;
        private TextBox commandBox;

        private TextBox hostBox;
        private TextBox portBox;
        private TextBox userBox;
        private TextBox passwordBox;
        /// <summary>
        /// Index 0 means password login and index 1 means private-key login. The rest of the form
        /// tests SelectedIndex == 1 instead of reading the item text, so the order of the two items
        /// must not change.
        /// </summary>
        private ComboBox authMethodBox;
        /// <summary>
        /// Shows "Pass" or "Passphrase" depending on the auth mode, because the single passwordBox
        /// edits either the password or the key passphrase.
        /// </summary>
        private Label quickSecretLabel;
        /// <summary>
        /// Plaintext secrets behind the quick-connect panel. passwordBox displays either
        /// quickPassword or quickPrivateKeyPassphrase, and OnQuickSecretTextChanged writes edits
        /// back into whichever one matches the current mode. They reach appSettings only through
        /// PasswordProtector.Protect in RememberLastQuickConnect, and only when SavePasswords is
        /// on.
        /// </summary>
        string quickPrivateKeyPath = string.Empty;
        string quickPrivateKeyPassphrase = string.Empty;
        string quickPassword = string.Empty;
        private Button connectButton;
        private Button disconnectButton;
        private Button keyButton;
        private Label sessionLabel;
        private Label settingsNoteLabel;
        private Label terminalModeLabel;

        /// <summary>
        /// connected becomes true only after the shell stream exists and its reader is running.
        /// connectInProgress covers the span from validation to success or failure, and
        /// reconnectInProgress covers a manual or automatic reconnect. Keystrokes go to the shell
        /// only while connected is true and the stream is writable.
        /// </summary>
        private bool connected;
        private bool connectInProgress;
        private SshClient sshClient;
        private Renci.SshNet.ShellStream shellStream;
        /// <summary>
        /// Reader that pumps shellStream output into events. It is replaced on every connect and
        /// detached before the stream is disposed.
        /// </summary>
        private ShellStreamReader shellReader;
        /// <summary>
        /// A WinForms timer, so its Tick runs on the UI thread and can touch controls and the state
        /// flags directly. It polls every 15 seconds and is stopped first during form closing.
        /// </summary>
        private System.Windows.Forms.Timer keepAliveMonitorTimer;
        /// <summary>
        /// Unprotected copy of the profile used by the last successful connect. Reconnects prefer
        /// it over the current field contents, so editing the fields during a session does not
        /// change where a reconnect goes.
        /// </summary>
        private ConnectionProfile activeConnectionProfile;
        private bool reconnectInProgress;
        /// <summary>
        /// True while a selected profile is being copied into the fields. RememberLastQuickConnect
        /// returns early during that window, so half-loaded field values are never recorded as the
        /// last quick connect.
        /// </summary>
        private bool loadingProfile;
        /// <summary>
        /// Set when SSH.NET throws an authentication exception. AutoReconnectAsync reads it after
        /// each attempt and stops retrying, because repeating a rejected login cannot succeed.
        /// </summary>
        private bool lastConnectFailedDueToAuthentication;
        /// <summary>
        /// Number of stored secrets migrated while the constructor ran. NotifyStartupWarnings
        /// reports it once the window is shown.
        /// </summary>
        private int legacySecretMigrationCount;
        /// <summary>
        /// Local command history, capped at 200 entries with the oldest dropped first. An index
        /// equal to Count means the cursor is past the newest entry and the input box is empty.
        /// </summary>
        private readonly List<string> commandHistory = new List<string>();
        private int commandHistoryIndex = -1;
        /// <summary>
        /// Exists only while AutoReconnectAsync runs; its finally block disposes it and sets it to
        /// null. CancelPendingReconnect cancels it to stop the delay loop.
        /// </summary>
        private CancellationTokenSource reconnectCancellationSource;
        /// <summary>
        /// Receives both locally written lines and shell output while it is active, so a log
        /// contains the session as it was shown on screen.
        /// </summary>
        private readonly SessionLogger sessionLogger = new SessionLogger();

        /// <summary>
        /// Default size of 120x40 characters and 1200x800 pixels, used until
        /// UpdateTerminalSizeStatus measures the RichTextBox. The same four values feed
        /// CreateShellStream and ChangeWindowSize.
        /// </summary>
        private int lastTerminalColumns = 120;
        private int lastTerminalRows = 40;
        private int lastTerminalPixelWidth = 1200;
        private int lastTerminalPixelHeight = 800;

        /// <summary>
        /// All three paths are derived once in the constructor from the roaming ApplicationData
        /// folder: a c_shell folder, settings.json inside it, and a logs subfolder.
        /// </summary>
        private readonly string settingsFolder;
        private readonly string settingsPath;
        private readonly string logsFolder;
        private readonly SettingsService settingsService;
        private AppSettings appSettings;

        /// <summary>
        /// Container created by InitializeComponent and disposed in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Win32 SendMessage import, used only to force the RichTextBox scroll position after text
        /// is appended.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// WM_VSCROLL is the Win32 vertical-scroll message, and SB_BOTTOM asks the control to
        /// scroll to its last line.
        /// </summary>
        private const int WM_VSCROLL = 0x115;
        private const int SB_BOTTOM = 7;

        /// <summary>
        /// Builds the form in a fixed order. Settings are loaded and secrets migrated before any
        /// control exists. The controls are created next, and only then are the settings copied
        /// into them, because ApplySettingsToUi writes into hostBox, portBox and the other fields.
        /// </summary>
        public MainForm()
        {
            this.settingsFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "c_shell");
            this.settingsPath = System.IO.Path.Combine(this.settingsFolder, "settings.json");
            this.logsFolder = System.IO.Path.Combine(this.settingsFolder, "logs");
            this.settingsService = new SettingsService(this.settingsFolder, this.settingsPath);
            this.appSettings = LoadSettingsFromDisk();
            // Migration runs on the freshly loaded settings. It returns how many values it
            // changed, which decides whether an immediate save is needed.
            this.legacySecretMigrationCount = ProfileService.MigrateLegacySecrets(this.appSettings);
            // The save is skipped when the last load reported an error, so settings that did not
            // come from the file are not written back at startup.
            if (this.legacySecretMigrationCount > 0 && !this.settingsService.LastLoadHadError)
            {
                // A failed save at startup is ignored. Later calls to SaveSettingsToDisk retry and
                // report errors in a message box.
                try { this.settingsService.Save(this.appSettings); }
                catch { }
            }

            this.InitializeComponent();
            AppIcon.ApplyTo(this);
            BuildUserInterface();
            ApplySettingsToUi();
            // FillProfilesFromSettings selects the first profile. That fires OnProfileSelected,
            // whose values replace the last quick-connect values that ApplySettingsToUi has just
            // put into the fields.
            FillProfilesFromSettings();
            WriteWelcomeText();
        }

        /// <summary>
        /// Sets the window defaults and splits the client area into five stacked rows: menu (25
        /// px), toolbar (34 px), quick-connect panel (78 px), main area taking the remaining
        /// height, and status bar (24 px). Each Build method places its control into one of those
        /// rows.
        /// </summary>
        private void BuildUserInterface()
        {
            Text = "c_shell - Shell Client";
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1050, 680);
            Size = new Size(1280, 800);
            BackColor = Theme.Window;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            rootLayout = new TableLayoutPanel();
            rootLayout.Dock = DockStyle.Fill;
            rootLayout.BackColor = Theme.Window;
            rootLayout.ColumnCount = 1;
            rootLayout.RowCount = 5;
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 25));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            // The layout panel must be added before the Build calls, because each of them adds its
            // control into a specific row of rootLayout.
            Controls.Add(rootLayout);

            BuildMenuStrip();
            BuildToolStrip();
            BuildQuickConnectPanel();
            BuildMainArea();
            BuildStatusStrip();

            // Work that needs real sizes is deferred to Shown. ApplySafeSplitterDistance returns
            // immediately while the split container is 0 pixels wide. Startup warnings are shown
            // last, once the window is visible, so their message box has a visible owner.
            Shown += delegate(object s, EventArgs e)
            {
                ApplySafeSplitterDistance();
                UpdateTerminalSizeStatus();
                // Either flag maximizes the window. StartMaximized is an option, and
                // WindowMaximized records how the window was closed.
                if (appSettings.StartMaximized || appSettings.WindowMaximized)
                {
                    WindowState = FormWindowState.Maximized;
                }
                commandBox.Focus();
                NotifyStartupWarnings();
            };
            // Records size and position while the user drags, but not the maximized state.
            // RememberWindowSettings(true) records that state only when the form closes.
            ResizeEnd += delegate(object s, EventArgs e) { RememberWindowSettings(false); };
            Move += delegate(object s, EventArgs e)
            {
                // Move also fires while the window is minimized or being maximized. Only
                // Normal-state positions are remembered, so the restore bounds are not
                // overwritten.
                if (WindowState == FormWindowState.Normal) RememberWindowSettings(false);
            };
            FormClosing += OnFormClosing;

            // Started immediately, but every tick returns at once unless a session is connected
            // and no connect or reconnect is running.
            keepAliveMonitorTimer = new System.Windows.Forms.Timer();
            keepAliveMonitorTimer.Interval = 15000;
            keepAliveMonitorTimer.Tick += OnKeepAliveMonitorTick;
            keepAliveMonitorTimer.Start();
        }

        /// <summary>
        /// Builds six dark-themed menus. Several entries call the same handler as a toolbar button,
        /// so both routes behave identically. The items that depend on connection state are stored
        /// in fields.
        /// </summary>
        private void BuildMenuStrip()
        {
            menuStrip = new MenuStrip();
            menuStrip.Dock = DockStyle.Fill;
            menuStrip.BackColor = Theme.MenuBack;
            menuStrip.ForeColor = Color.WhiteSmoke;
            menuStrip.RenderMode = ToolStripRenderMode.Professional;
            menuStrip.Renderer = new DarkToolStripRenderer();
            menuStrip.Padding = new Padding(4, 2, 0, 2);

            ToolStripMenuItem fileMenu = new ToolStripMenuItem("Datei");
            fileMenu.DropDownItems.Add(MakeMenuItem("Neue Session", Keys.Control | Keys.N, OnNewSessionClick));
            fileMenu.DropDownItems.Add(MakeMenuItem("Terminal leeren", Keys.Control | Keys.L, OnClearTerminalClick));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            // This is the only save that passes showMessage true, so the user gets a confirmation
            // that names the file path.
            fileMenu.DropDownItems.Add(MakeMenuItem("Settings speichern", Keys.Control | Keys.Shift | Keys.S, delegate(object s, EventArgs e) { SaveSettingsToDisk(true); }));
            fileMenu.DropDownItems.Add(MakeMenuItem("Settings-Datei öffnen", Keys.None, OnOpenSettingsFileClick));
            fileMenu.DropDownItems.Add(MakeMenuItem("Settings-Ordner öffnen", Keys.None, OnOpenSettingsFolderClick));
            fileMenu.DropDownItems.Add(MakeMenuItem("Logs-Ordner öffnen", Keys.None, OnOpenLogsFolderClick));
            fileMenu.DropDownItems.Add(MakeMenuItem("AppData-Ordner öffnen", Keys.None, OnOpenAppDataFolderClick));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(MakeMenuItem("Beenden", Keys.Alt | Keys.F4, delegate(object s, EventArgs e) { Close(); }));

            ToolStripMenuItem connectionMenu = new ToolStripMenuItem("Verbindung");
            // F5, F6 and F7 are menu shortcuts. While a shell is connected, ProcessCmdKey first
            // offers every key to the terminal mapper, and a key it maps never reaches these
            // shortcuts.
            connectMenuItem = MakeMenuItem("Verbinden", Keys.F5, OnConnectClick);
            disconnectMenuItem = MakeMenuItem("Trennen", Keys.F6, OnDisconnectClick);
            reconnectMenuItem = MakeMenuItem("Neu verbinden", Keys.F7, OnReconnectClick);
            connectionMenu.DropDownItems.Add(connectMenuItem);
            connectionMenu.DropDownItems.Add(disconnectMenuItem);
            connectionMenu.DropDownItems.Add(reconnectMenuItem);
            connectionMenu.DropDownItems.Add(new ToolStripSeparator());
            connectionMenu.DropDownItems.Add(MakeMenuItem("Neues Profil", Keys.Control | Keys.Shift | Keys.N, OnNewProfileClick));
            connectionMenu.DropDownItems.Add(MakeMenuItem("Profil bearbeiten/speichern", Keys.Control | Keys.S, OnSaveProfileClick));
            connectionMenu.DropDownItems.Add(MakeMenuItem("Profil löschen", Keys.Delete, OnDeleteProfileClick));
            connectionMenu.DropDownItems.Add(new ToolStripSeparator());
            connectionMenu.DropDownItems.Add(MakeMenuItem("Private-Key-Datei wählen", Keys.None, OnChoosePrivateKeyClick));

            ToolStripMenuItem transferMenu = new ToolStripMenuItem("Transfer");
            sftpUploadMenuItem = MakeMenuItem("SFTP Upload...", Keys.None, OnSftpUploadClick);
            sftpDownloadMenuItem = MakeMenuItem("SFTP Download...", Keys.None, OnSftpDownloadClick);
            scpUploadMenuItem = MakeMenuItem("SCP Upload...", Keys.None, OnScpUploadClick);
            scpDownloadMenuItem = MakeMenuItem("SCP Download...", Keys.None, OnScpDownloadClick);
            transferMenu.DropDownItems.Add(sftpUploadMenuItem);
            transferMenu.DropDownItems.Add(sftpDownloadMenuItem);
            transferMenu.DropDownItems.Add(new ToolStripSeparator());
            transferMenu.DropDownItems.Add(scpUploadMenuItem);
            transferMenu.DropDownItems.Add(scpDownloadMenuItem);

            ToolStripMenuItem viewMenu = new ToolStripMenuItem("Ansicht");
            viewMenu.DropDownItems.Add(MakeMenuItem("Terminal fokussieren", Keys.Control | Keys.T, delegate(object s, EventArgs e) { commandBox.Focus(); }));
            // The same clear handler and shortcut as in the Datei menu, so both entries behave
            // identically.
            viewMenu.DropDownItems.Add(MakeMenuItem("Terminal leeren", Keys.Control | Keys.L, OnClearTerminalClick));
            viewMenu.DropDownItems.Add(MakeMenuItem("Starttext anzeigen", Keys.None, delegate(object s, EventArgs e) { WriteWelcomeText(); }));
            viewMenu.DropDownItems.Add(new ToolStripSeparator());
            viewMenu.DropDownItems.Add(MakeMenuItem("Terminal-Schrift +", Keys.Control | Keys.Oemplus, delegate(object s, EventArgs e) { ChangeTerminalFontSize(1); }));
            viewMenu.DropDownItems.Add(MakeMenuItem("Terminal-Schrift -", Keys.Control | Keys.OemMinus, delegate(object s, EventArgs e) { ChangeTerminalFontSize(-1); }));
            viewMenu.DropDownItems.Add(MakeMenuItem("Layout zurücksetzen", Keys.None, OnResetLayoutClick));

            ToolStripMenuItem settingsMenu = new ToolStripMenuItem("Einstellungen");
            settingsMenu.DropDownItems.Add(MakeMenuItem("Optionen", Keys.Control | Keys.O, OnSettingsClick));
            settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            loggingToggleMenuItem = MakeMenuItem("Session-Logging aktivieren", Keys.None, OnToggleLoggingClick);
            settingsMenu.DropDownItems.Add(loggingToggleMenuItem);
            settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            keepAliveToggleMenuItem = MakeMenuItem("KeepAlive aktivieren", Keys.None, OnToggleKeepAliveClick);
            settingsMenu.DropDownItems.Add(keepAliveToggleMenuItem);
            reconnectToggleMenuItem = MakeMenuItem("Auto-Reconnect aktivieren", Keys.None, OnToggleAutoReconnectClick);
            settingsMenu.DropDownItems.Add(reconnectToggleMenuItem);
            settingsMenu.DropDownItems.Add(new ToolStripSeparator());
            settingsMenu.DropDownItems.Add(MakeMenuItem("Settings-Datei öffnen", Keys.None, OnOpenSettingsFileClick));
            settingsMenu.DropDownItems.Add(MakeMenuItem("Settings-Pfad anzeigen", Keys.None, OnShowSettingsPathClick));
            settingsMenu.DropDownItems.Add(MakeMenuItem("Settings-Ordner öffnen", Keys.None, OnOpenSettingsFolderClick));
            settingsMenu.DropDownItems.Add(MakeMenuItem("Profile/Settings-Ordner öffnen", Keys.None, OnOpenSettingsFolderClick));
            settingsMenu.DropDownItems.Add(MakeMenuItem("Logs-Ordner öffnen", Keys.None, OnOpenLogsFolderClick));

            ToolStripMenuItem helpMenu = new ToolStripMenuItem("Hilfe");
            helpMenu.DropDownItems.Add(MakeMenuItem("Info", Keys.F1, OnAboutClick));

            menuStrip.Items.Add(fileMenu);
            menuStrip.Items.Add(connectionMenu);
            menuStrip.Items.Add(transferMenu);
            menuStrip.Items.Add(viewMenu);
            menuStrip.Items.Add(settingsMenu);
            menuStrip.Items.Add(helpMenu);
            // Styled after all items are added, so the recursive pass reaches every nested
            // dropdown and separator.
            StyleMenuTree(menuStrip.Items);
            MainMenuStrip = menuStrip;
            rootLayout.Controls.Add(menuStrip, 0, 0);
            // Runs before the toolbar and quick panel exist. SetEnabled ignores null targets, and
            // ApplySettingsToUi runs the update again once every control is built.
            UpdateCommandAvailability();
        }

        /// <summary>
        /// Creates a dark-themed item. The shortcut text is hidden when shortcutKeys is Keys.None,
        /// so items without a hotkey show no empty column.
        /// </summary>
        private ToolStripMenuItem MakeMenuItem(string text, Keys shortcutKeys, EventHandler handler)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text);
            item.ForeColor = Color.WhiteSmoke;
            item.BackColor = Theme.MenuBack;
            item.ShortcutKeys = shortcutKeys;
            item.ShowShortcutKeys = shortcutKeys != Keys.None;
            item.Click += handler;
            return item;
        }

        /// <summary>
        /// Walks the item tree recursively. Each ToolStripMenuItem also gets a dark dropdown and
        /// renderer, and its children are styled the same way.
        /// </summary>
        private void StyleMenuTree(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.ForeColor = Color.WhiteSmoke;
                item.BackColor = Theme.MenuBack;
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (menuItem != null)
                {
                    menuItem.DropDown.BackColor = Theme.Panel;
                    menuItem.DropDown.ForeColor = Color.WhiteSmoke;
                    menuItem.DropDown.RenderMode = ToolStripRenderMode.Professional;
                    menuItem.DropDown.Renderer = new DarkToolStripRenderer();
                    StyleMenuTree(menuItem.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Text-only buttons with fixed widths, so the bar does not reflow when captions change.
        /// </summary>
        private void BuildToolStrip()
        {
            toolStrip = new ToolStrip();
            toolStrip.Dock = DockStyle.Fill;
            toolStrip.BackColor = Color.FromArgb(33, 38, 44);
            toolStrip.ForeColor = Color.WhiteSmoke;
            toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            toolStrip.Padding = new Padding(8, 4, 8, 4);
            toolStrip.ImageScalingSize = new Size(16, 16);
            toolStrip.RenderMode = ToolStripRenderMode.Professional;
            toolStrip.Renderer = new DarkToolStripRenderer();

            connectToolButton = MakeToolButton("Verbinden", OnConnectClick);
            disconnectToolButton = MakeToolButton("Trennen", OnDisconnectClick);
            reconnectToolButton = MakeToolButton("Reconnect", OnReconnectClick);
            clearToolButton = MakeToolButton("Clear", OnClearTerminalClick);
            saveProfileToolButton = MakeToolButton("Profil bearbeiten", OnSaveProfileClick);
            optionsToolButton = MakeToolButton("Optionen", OnSettingsClick);

            toolStrip.Items.Add(connectToolButton);
            toolStrip.Items.Add(disconnectToolButton);
            toolStrip.Items.Add(reconnectToolButton);
            toolStrip.Items.Add(new ToolStripSeparator());
            toolStrip.Items.Add(clearToolButton);
            toolStrip.Items.Add(saveProfileToolButton);
            toolStrip.Items.Add(optionsToolButton);
            toolStrip.Items.Add(new ToolStripSeparator());

            // Right-aligned, so it sits at the far end of the bar and does not shift the buttons.
            ToolStripLabel titleLabel = new ToolStripLabel("c_shell 0.1 Preview");
            titleLabel.ForeColor = Theme.Warning;
            titleLabel.Alignment = ToolStripItemAlignment.Right;
            toolStrip.Items.Add(titleLabel);
            rootLayout.Controls.Add(toolStrip, 0, 1);
        }

        private ToolStripButton MakeToolButton(string text, EventHandler handler)
        {
            ToolStripButton button = new ToolStripButton(text);
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            button.ForeColor = Color.WhiteSmoke;
            button.AutoSize = false;
            // Longer captions get wider buttons. "Profil bearbeiten" has 17 characters and gets
            // 112 px, while "Verbinden" and "Reconnect" have exactly 9 and get 90 px.
            button.Width = text.Length > 9 ? 112 : 90;
            button.TextAlign = ContentAlignment.MiddleCenter;
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// Places the quick-connect controls at absolute pixel positions in two rows: auth
        /// selection at the top, and host, port, user, secret and the buttons at y = 38.
        /// </summary>
        private void BuildQuickConnectPanel()
        {
            quickPanel = new Panel();
            quickPanel.Dock = DockStyle.Fill;
            quickPanel.BackColor = Theme.Panel;
            quickPanel.Padding = new Padding(12, 8, 12, 8);
            rootLayout.Controls.Add(quickPanel, 0, 2);

            Label title = MakeLabel("Quick Connect", 12, 8, 140, 18, Theme.Accent, true);
            quickPanel.Controls.Add(title);

            quickPanel.Controls.Add(MakeLabel("Auth", 160, 8, 38, 18, Theme.Muted, false));
            authMethodBox = new ComboBox();
            authMethodBox.SetBounds(200, 5, 112, 24);
            authMethodBox.DropDownStyle = ComboBoxStyle.DropDownList;
            authMethodBox.BackColor = Color.FromArgb(12, 16, 20);
            authMethodBox.ForeColor = Color.WhiteSmoke;
            authMethodBox.Items.Add("Passwort");
            authMethodBox.Items.Add("Private Key");
            // Set before the SelectedIndexChanged handler is attached, so UpdateQuickAuthUi does
            // not run while passwordBox does not exist yet.
            authMethodBox.SelectedIndex = 0;
            authMethodBox.SelectedIndexChanged += delegate(object sender, EventArgs e) { UpdateQuickAuthUi(); };
            quickPanel.Controls.Add(authMethodBox);

            keyButton = MakeButton("Key...", 322, 3, 70, 26, Color.FromArgb(60, 74, 88), Color.WhiteSmoke);
            keyButton.Click += OnChoosePrivateKeyClick;
            quickPanel.Controls.Add(keyButton);

            int y = 38;
            quickPanel.Controls.Add(MakeLabel("Host", 14, y + 4, 38, 18, Theme.Muted, false));
            hostBox = MakeTextBox("192.168.1.10", 54, y, 185, false);
            // Host and user edits refresh command availability, because the transfer menu items
            // need both fields to be non-empty.
            hostBox.TextChanged += delegate(object sender, EventArgs e) { UpdateCommandAvailability(); };
            quickPanel.Controls.Add(hostBox);

            quickPanel.Controls.Add(MakeLabel("Port", 252, y + 4, 38, 18, Theme.Muted, false));
            portBox = MakeTextBox("22", 292, y, 58, false);
            portBox.TextChanged += delegate(object sender, EventArgs e) { UpdateCommandAvailability(); };
            quickPanel.Controls.Add(portBox);

            quickPanel.Controls.Add(MakeLabel("User", 370, y + 4, 38, 18, Theme.Muted, false));
            userBox = MakeTextBox("root", 412, y, 135, false);
            userBox.TextChanged += delegate(object sender, EventArgs e) { UpdateCommandAvailability(); };
            quickPanel.Controls.Add(userBox);

            quickSecretLabel = MakeLabel("Pass", 565, y + 4, 75, 18, Theme.Muted, false);
            quickPanel.Controls.Add(quickSecretLabel);
            passwordBox = MakeTextBox("", 646, y, 160, true);
            // Edits are routed by OnQuickSecretTextChanged into the password or the passphrase,
            // depending on the selected auth mode.
            passwordBox.TextChanged += OnQuickSecretTextChanged;
            quickPanel.Controls.Add(passwordBox);

            connectButton = MakeButton("Verbinden", 830, y - 2, 110, 30, Theme.Accent, Color.FromArgb(8, 20, 16));
            connectButton.Click += OnConnectClick;
            quickPanel.Controls.Add(connectButton);

            disconnectButton = MakeButton("Trennen", 950, y - 2, 100, 30, Color.FromArgb(80, 92, 102), Color.WhiteSmoke);
            disconnectButton.Click += OnDisconnectClick;
            // Starts disabled. UpdateCommandAvailability enables it once a connect or reconnect is
            // running or a session is up.
            disconnectButton.Enabled = false;
            quickPanel.Controls.Add(disconnectButton);

            sessionLabel = MakeLabel("Nicht verbunden - bereit für SSH.", 1075, y + 5, 480, 18, Theme.Warning, false);
            // Anchored to the right as well, so the status text stretches with the panel instead
            // of being clipped at its initial width.
            sessionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            quickPanel.Controls.Add(sessionLabel);
        }

        /// <summary>
        /// The left profile panel is fixed, so resizing the window only grows or shrinks the
        /// terminal side. Both minimum sizes start at 1 because the real width is unknown here;
        /// ApplySafeSplitterDistance sets the real limits later.
        /// </summary>
        private void BuildMainArea()
        {
            mainSplit = new SplitContainer();
            mainSplit.Dock = DockStyle.Fill;
            mainSplit.Orientation = Orientation.Vertical;
            mainSplit.FixedPanel = FixedPanel.Panel1;
            mainSplit.Panel1MinSize = 1;
            mainSplit.Panel2MinSize = 1;
            mainSplit.SplitterWidth = 7;
            mainSplit.BackColor = Color.FromArgb(12, 15, 18);
            // Every splitter drag is written into appSettings through RememberWindowSettings.
            mainSplit.SplitterMoved += delegate(object sender, SplitterEventArgs e) { RememberWindowSettings(false); };
            rootLayout.Controls.Add(mainSplit, 0, 3);

            BuildLeftProfilePanel();
            BuildTerminalPanel();
        }

        /// <summary>
        /// Applies the stored splitter position within limits derived from the current width. The
        /// profile list gets at least 285 px when the terminal can still keep 520 px. A narrower
        /// window instead caps the list at a quarter of the width, with a floor of 120 px. For a
        /// width of 1200 and a splitter 7 px wide, maxLeft is 673, so the default of 310 is kept
        /// and the minimums become 285 and 520. For a width of 700, maxLeft is 173, so the split
        /// becomes max(120, min(310, 175)) = 175.
        /// </summary>
        private void ApplySafeSplitterDistance()
        {
            if (mainSplit == null) return;
            int width = mainSplit.ClientSize.Width;
            if (width <= 0) return;
            try
            {
                // The minimums are reset to 1 first, because assigning a SplitterDistance that
                // conflicts with the previous minimums would throw.
                mainSplit.Panel1MinSize = 1;
                mainSplit.Panel2MinSize = 1;
                int desired = appSettings.SplitterDistance > 0 ? appSettings.SplitterDistance : 310;
                // Stored values below 285 are treated as unusable and replaced by 310.
                // RememberWindowSettings applies the same 285 threshold before it saves a
                // position.
                if (desired < 285) desired = 310;
                int maxLeft = width - 520 - mainSplit.SplitterWidth;
                int split;
                if (maxLeft >= 285)
                {
                    split = Math.Min(desired, maxLeft);
                    split = Math.Max(285, split);
                }
                else
                {
                    split = Math.Max(120, Math.Min(desired, width / 4));
                }
                // Final clamp that keeps the splitter inside the control. With a width of 1200 and
                // a splitter width of 7, the distance may be at most 1192.
                int safeMax = Math.Max(1, width - mainSplit.SplitterWidth - 1);
                split = Math.Max(1, Math.Min(split, safeMax));
                mainSplit.SplitterDistance = split;
                int safeRightWidth = Math.Max(1, width - mainSplit.SplitterDistance - mainSplit.SplitterWidth);
                // The minimums are raised only after the distance is set, and never above the
                // current panel sizes, so the assignment cannot conflict with them.
                mainSplit.Panel1MinSize = Math.Min(285, Math.Max(1, mainSplit.SplitterDistance));
                mainSplit.Panel2MinSize = Math.Min(520, safeRightWidth);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the profile column: a title, a subtitle, the profile list, and a bottom row with
        /// New, Save and Delete plus the settings path.
        /// </summary>
        private void BuildLeftProfilePanel()
        {
            Panel left = new Panel();
            left.Dock = DockStyle.Fill;
            left.BackColor = Theme.Panel2;
            left.Padding = new Padding(10);
            mainSplit.Panel1.Controls.Add(left);

            Label title = new Label();
            title.Text = "Profile";
            title.Dock = DockStyle.Top;
            title.Height = 30;
            title.ForeColor = Theme.Accent;
            title.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
            left.Controls.Add(title);

            Label subTitle = new Label();
            subTitle.Text = "Gespeicherte Server";
            subTitle.Dock = DockStyle.Top;
            subTitle.Height = 22;
            subTitle.ForeColor = Theme.Muted;
            subTitle.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            left.Controls.Add(subTitle);
            // BringToFront sets the z-order, which WinForms uses to decide the docking order of
            // the top-docked labels.
            subTitle.BringToFront();
            title.BringToFront();

            Panel buttonRow = new Panel();
            buttonRow.Dock = DockStyle.Bottom;
            buttonRow.Height = 92;
            buttonRow.BackColor = Theme.Panel2;
            left.Controls.Add(buttonRow);

            profileList = new ListBox();
            profileList.Dock = DockStyle.Fill;
            profileList.BackColor = Theme.Window;
            profileList.ForeColor = Theme.Text;
            profileList.BorderStyle = BorderStyle.FixedSingle;
            profileList.Font = new Font("Consolas", 10F, FontStyle.Regular);
            profileList.SelectedIndexChanged += OnProfileSelected;
            // A double-click first selects the item, which loads it into the fields, so the
            // connect then uses that profile's values.
            profileList.DoubleClick += OnConnectClick;
            left.Controls.Add(profileList);
            // The fill-docked list is brought to the front, so it is laid out last and takes only
            // the space the labels and the button row leave.
            profileList.BringToFront();

            Button newButton = MakeButton("Neu", 0, 10, 72, 27, Color.FromArgb(60, 74, 88), Color.WhiteSmoke);
            newButton.Click += OnNewProfileClick;
            buttonRow.Controls.Add(newButton);

            Button saveButton = MakeButton("Speichern", 82, 10, 86, 27, Color.FromArgb(60, 74, 88), Color.WhiteSmoke);
            saveButton.Click += OnSaveProfileClick;
            buttonRow.Controls.Add(saveButton);

            Button deleteButton = MakeButton("Loeschen", 178, 10, 78, 27, Theme.Danger, Color.WhiteSmoke);
            deleteButton.Click += OnDeleteProfileClick;
            buttonRow.Controls.Add(deleteButton);

            // Shows the settings path as a hint; the label is built once and not updated
            // afterwards.
            settingsNoteLabel = MakeLabel("Settings: " + this.settingsPath, 0, 50, 260, 34, Theme.Muted, false);
            buttonRow.Controls.Add(settingsNoteLabel);
        }

        /// <summary>
        /// Builds the terminal column as a three-row table: a header with the mode label, the
        /// output box, and the single-line command input with a "&gt;" prompt.
        /// </summary>
        private void BuildTerminalPanel()
        {
            Panel right = new Panel();
            right.Dock = DockStyle.Fill;
            right.BackColor = Color.FromArgb(12, 15, 18);
            right.Padding = new Padding(10);
            mainSplit.Panel2.Controls.Add(right);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.BackColor = Color.FromArgb(12, 15, 18);
            layout.ColumnCount = 1;
            layout.RowCount = 3;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            right.Controls.Add(layout);

            Panel header = new Panel();
            header.Dock = DockStyle.Fill;
            header.BackColor = Theme.Panel3;
            layout.Controls.Add(header, 0, 0);

            Label title = new Label();
            title.Text = "Terminal";
            title.Dock = DockStyle.Left;
            title.Width = 120;
            title.TextAlign = ContentAlignment.MiddleLeft;
            title.Padding = new Padding(8, 0, 0, 0);
            title.ForeColor = Theme.Accent;
            title.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            header.Controls.Add(title);

            terminalModeLabel = new Label();
            terminalModeLabel.Text = "Bereit";
            terminalModeLabel.Dock = DockStyle.Right;
            terminalModeLabel.Width = 220;
            terminalModeLabel.TextAlign = ContentAlignment.MiddleRight;
            terminalModeLabel.Padding = new Padding(0, 0, 8, 0);
            terminalModeLabel.ForeColor = Theme.Muted;
            header.Controls.Add(terminalModeLabel);

            Panel outputPanel = new Panel();
            outputPanel.Dock = DockStyle.Fill;
            outputPanel.BackColor = Color.FromArgb(12, 15, 18);
            outputPanel.Padding = new Padding(0, 0, 0, 8);
            layout.Controls.Add(outputPanel, 0, 1);

            terminalBox = new RichTextBox();
            terminalBox.Dock = DockStyle.Fill;
            terminalBox.BackColor = Theme.Terminal;
            terminalBox.ForeColor = Theme.Text;
            terminalBox.BorderStyle = BorderStyle.FixedSingle;
            terminalBox.Font = new Font("Consolas", 10.5F, FontStyle.Regular);
            // Read-only, because all input goes through commandBox. Text is appended only by
            // AppendTerminalLine and AppendTerminalText.
            terminalBox.ReadOnly = true;
            terminalBox.HideSelection = false;
            terminalBox.DetectUrls = false;
            // Wrapping starts off, and ApplyTerminalFont later applies the TerminalWordWrap
            // setting.
            terminalBox.WordWrap = false;
            terminalBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            // A resize recomputes the character grid and, while connected, sends the new size to
            // the server.
            terminalBox.Resize += OnTerminalBoxResize;
            outputPanel.Controls.Add(terminalBox);

            Panel inputPanel = new Panel();
            inputPanel.Dock = DockStyle.Fill;
            inputPanel.Padding = new Padding(0, 8, 0, 0);
            inputPanel.BackColor = Color.FromArgb(12, 15, 18);
            layout.Controls.Add(inputPanel, 0, 2);

            Label prompt = new Label();
            prompt.Text = ">";
            prompt.Dock = DockStyle.Left;
            prompt.Width = 24;
            prompt.TextAlign = ContentAlignment.MiddleCenter;
            prompt.ForeColor = Theme.Accent;
            prompt.Font = new Font("Consolas", 12F, FontStyle.Bold);
            inputPanel.Controls.Add(prompt);

            commandBox = new TextBox();
            commandBox.Dock = DockStyle.Fill;
            commandBox.BackColor = Color.FromArgb(8, 12, 15);
            commandBox.ForeColor = Color.White;
            commandBox.BorderStyle = BorderStyle.FixedSingle;
            commandBox.Font = new Font("Consolas", 11F, FontStyle.Regular);
            // KeyDown handles Enter, history and special keys. KeyPress handles printable
            // characters, which go straight to the shell while connected.
            commandBox.KeyDown += OnCommandBoxKeyDown;
            commandBox.KeyPress += OnCommandBoxKeyPress;
            inputPanel.Controls.Add(commandBox);
            commandBox.BringToFront();
        }

        /// <summary>
        /// The status bar has three labels. statusHint springs to fill the rest of the bar and is
        /// right-aligned, so short messages appear at the far end.
        /// </summary>
        private void BuildStatusStrip()
        {
            statusStrip = new StatusStrip();
            statusStrip.Dock = DockStyle.Fill;
            statusStrip.BackColor = Theme.MenuBack;
            statusStrip.ForeColor = Color.Gainsboro;

            statusConnection = new ToolStripStatusLabel("Nicht verbunden");
            statusTerminal = new ToolStripStatusLabel("Terminal: SSH/Shell");
            statusHint = new ToolStripStatusLabel("Bereit");
            statusHint.Spring = true;
            statusHint.TextAlign = ContentAlignment.MiddleRight;

            statusStrip.Items.Add(statusConnection);
            statusStrip.Items.Add(new ToolStripStatusLabel("|"));
            statusStrip.Items.Add(statusTerminal);
            statusStrip.Items.Add(statusHint);
            rootLayout.Controls.Add(statusStrip, 0, 4);
        }

        /// <summary>
        /// Creates a transparent-background label at fixed bounds with its own Segoe UI font, so it
        /// does not inherit the parent's font.
        /// </summary>
        private Label MakeLabel(string text, int x, int y, int width, int height, Color color, bool bold)
        {
            Label label = new Label();
            label.Text = text;
            label.SetBounds(x, y, width, height);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = new Font("Segoe UI", 9F, bold ? FontStyle.Bold : FontStyle.Regular);
            return label;
        }

        /// <summary>
        /// All text boxes are 24 px high. The password flag only masks the text.
        /// </summary>
        private TextBox MakeTextBox(string text, int x, int y, int width, bool password)
        {
            TextBox box = new TextBox();
            box.SetBounds(x, y, width, 24);
            box.Text = text;
            box.BackColor = Color.FromArgb(12, 16, 20);
            box.ForeColor = Color.WhiteSmoke;
            box.BorderStyle = BorderStyle.FixedSingle;
            box.UseSystemPasswordChar = password;
            return box;
        }

        /// <summary>
        /// Flat button with a theme border. The hover colour is a lighter version of its own
        /// background.
        /// </summary>
        private Button MakeButton(string text, int x, int y, int width, int height, Color back, Color fore)
        {
            Button button = new Button();
            button.Text = text;
            button.SetBounds(x, y, width, height);
            button.BackColor = back;
            button.ForeColor = fore;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderColor = Theme.Border;
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(back);
            return button;
        }

        /// <summary>
        /// Copies appSettings into the window and the quick-connect fields. It must run after
        /// BuildUserInterface, because it writes into the controls created there.
        /// </summary>
        private void ApplySettingsToUi()
        {
            // Falls back to the built-in defaults, so the rest of the method can read appSettings
            // without null checks.
            if (appSettings == null)
            {
                appSettings = AppSettings.CreateDefault();
            }
            // Stored sizes below 900x600 are ignored and the size set in BuildUserInterface stays.
            if (appSettings.WindowWidth >= 900 && appSettings.WindowHeight >= 600)
            {
                Size = new Size(appSettings.WindowWidth, appSettings.WindowHeight);
            }
            // Negative stored coordinates are ignored. A stored position is used only if the
            // window rectangle overlaps the working area of at least one connected screen, so the
            // window cannot reopen off-screen after a monitor is removed.
            if (appSettings.WindowX >= 0 && appSettings.WindowY >= 0)
            {
                Rectangle bounds = new Rectangle(appSettings.WindowX, appSettings.WindowY, Width, Height);
                bool visible = false;
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (screen.WorkingArea.IntersectsWith(bounds)) visible = true;
                }
                if (visible)
                {
                    StartPosition = FormStartPosition.Manual;
                    Location = new Point(appSettings.WindowX, appSettings.WindowY);
                }
            }

            hostBox.Text = SafeText(appSettings.LastHost, "192.168.1.10");
            portBox.Text = SafeText(appSettings.LastPort, SafeText(appSettings.DefaultPort, "22"));
            userBox.Text = SafeText(appSettings.LastUser, "root");
            // Secrets are unprotected only when SavePasswords is on; otherwise the quick fields
            // start empty.
            quickPassword = appSettings.SavePasswords ? PasswordProtector.Unprotect(appSettings.LastPassword) : string.Empty;
            quickPrivateKeyPath = SafeText(appSettings.LastPrivateKeyPath, string.Empty);
            quickPrivateKeyPassphrase = appSettings.SavePasswords ? PasswordProtector.Unprotect(appSettings.LastPrivateKeyPassphrase) : string.Empty;
            if (authMethodBox != null)
            {
                // Changing the index may fire UpdateQuickAuthUi, which fills passwordBox from the
                // quick fields. That is why those fields are assigned first.
                authMethodBox.SelectedIndex = IsKeyAuth(appSettings.LastAuthMethod) ? 1 : 0;
            }
            // Set explicitly as well, because SelectedIndexChanged does not fire when the index is
            // already correct.
            passwordBox.Text = IsKeyAuth(appSettings.LastAuthMethod) ? quickPrivateKeyPassphrase : quickPassword;
            ApplyTerminalFont();
            UpdateTerminalModeLabel();
            UpdateKeepAliveMenuText();
            UpdateLoggingMenuText();
            UpdateCommandAvailability();
        }

        /// <summary>
        /// Applies the configured font to the terminal and the input box. A size outside 8 to 28
        /// points falls back to 10.5, and the input box never goes below 9 points.
        /// </summary>
        private void ApplyTerminalFont()
        {
            if (terminalBox == null || commandBox == null) return;
            string fontName = SafeText(appSettings.TerminalFontName, "Consolas");
            float size = appSettings.TerminalFontSize;
            if (size < 8f || size > 28f) size = 10.5f;

            // Font creation or assignment can throw, for example for a font name the system
            // rejects, so the catch block restores the Consolas defaults.
            try
            {
                terminalBox.Font = new Font(fontName, size, FontStyle.Regular);
                commandBox.Font = new Font(fontName, Math.Max(9f, size), FontStyle.Regular);
                terminalBox.WordWrap = appSettings.TerminalWordWrap;
            }
            catch
            {
                terminalBox.Font = new Font("Consolas", 10.5F, FontStyle.Regular);
                commandBox.Font = new Font("Consolas", 11F, FontStyle.Regular);
                terminalBox.WordWrap = appSettings.TerminalWordWrap;
            }
        }

        /// <summary>
        /// Rebuilds the profile list from appSettings, seeding example profiles the first time.
        /// Selecting the first entry at the end fires OnProfileSelected and loads it into the
        /// fields.
        /// </summary>
        private void FillProfilesFromSettings()
        {
            profileList.Items.Clear();
            if (appSettings.Profiles == null)
            {
                appSettings.Profiles = new System.Collections.Generic.List<ConnectionProfile>();
            }

            // DefaultProfilesCreated prevents reseeding, so after the user deletes every profile
            // the list stays empty.
            if (appSettings.Profiles.Count == 0 && !appSettings.DefaultProfilesCreated)
            {
                appSettings.Profiles.Add(new ConnectionProfile { Name = "Raspberry Pi", Host = "192.168.1.10", Port = "22", User = "root" });
                appSettings.Profiles.Add(new ConnectionProfile { Name = "Server Local", Host = "server.local", Port = "22", User = "admin" });
                appSettings.Profiles.Add(new ConnectionProfile { Name = "Raspberry Pi User", Host = "raspberrypi", Port = "22", User = "pi" });
                appSettings.DefaultProfilesCreated = true;
                // Saved at once, so the seeded profiles and the flag persist even if the app is
                // closed without any other save.
                SaveSettingsToDisk(false);
            }

            foreach (ConnectionProfile profile in appSettings.Profiles)
            {
                // The ConnectionProfile objects themselves are list items, so the list shows their
                // ToString and handlers can cast SelectedItem back.
                profileList.Items.Add(profile);
            }

            if (profileList.Items.Count > 0) profileList.SelectedIndex = 0;
        }

        /// <summary>
        /// Clears the terminal and prints the help text, including the settings and logs paths and
        /// the local commands that RunLocalCommandAsync understands.
        /// </summary>
        private void WriteWelcomeText()
        {
            terminalBox.Clear();
            AppendTerminalLine("c_shell 0.1 Preview", Theme.Accent);
            AppendTerminalLine("-------------------", Theme.Muted);
            AppendTerminalLine("SSH-Client mit Live-Shell, Profilen, Key-Login, Transfer und Logging.", Theme.Text);
            AppendTerminalLine("Settings-Datei:", Theme.Warning);
            AppendTerminalLine("  " + this.settingsPath, Theme.Muted);
            AppendTerminalLine("Logs-Ordner:", Theme.Warning);
            AppendTerminalLine("  " + this.logsFolder, Theme.Muted);
            AppendTerminalLine("", Theme.Text);
            AppendTerminalLine("Lokale Befehle im nicht verbundenen Zustand:", Theme.Warning);
            AppendTerminalLine("  help      zeigt Befehle", Theme.Text);
            AppendTerminalLine("  clear     leert das Terminal", Theme.Text);
            AppendTerminalLine("  about     Programm-Info", Theme.Text);
            AppendTerminalLine("  connect   verbindet per SSH", Theme.Text);
            AppendTerminalLine("  exit      trennt SSH/Shell", Theme.Text);
            AppendTerminalLine("  settings  zeigt Settings-Pfad   history   zeigt Befehlshistorie", Theme.Text);
            AppendTerminalLine("", Theme.Text);
            AppendTerminalLine("Bereit.", Theme.Accent);
            commandBox.Focus();
        }

        private void AppendTerminalLine(string text)
        {
            AppendTerminalLine(text, Theme.Text);
        }

        /// <summary>
        /// Appends a whole line in one colour. While logging is active the line is also written to
        /// the log as received text. The selection is moved to the end first so that the colour
        /// applies only to the new text, and the colour is then reset to the default foreground.
        /// Every append trims the buffer and scrolls to the bottom.
        /// </summary>
        private void AppendTerminalLine(string text, Color color)
        {
            if (sessionLogger != null && sessionLogger.IsActive)
            {
                sessionLogger.WriteReceived((text == null ? string.Empty : text) + Environment.NewLine);
            }
            terminalBox.SelectionStart = terminalBox.TextLength;
            terminalBox.SelectionLength = 0;
            terminalBox.SelectionColor = color;
            terminalBox.AppendText(text + Environment.NewLine);
            terminalBox.SelectionColor = terminalBox.ForeColor;
            EnforceTerminalBufferLimit();
            ScrollTerminalToBottom();
        }

        /// <summary>
        /// While a shell is writable, every key goes through the special-key mapper and local
        /// handling is skipped. Otherwise Enter runs a local command, and Up and Down walk the
        /// history.
        /// </summary>
        private async void OnCommandBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (connected && shellStream != null && shellStream.CanWrite)
            {
                HandleConnectedSpecialKey(e);
                return;
            }

            if (e.KeyCode == Keys.Enter)
            {
                // SuppressKeyPress stops the Enter character from also reaching KeyPress and the
                // text box.
                e.SuppressKeyPress = true;
                string command = commandBox.Text.Trim();
                commandBox.Clear();
                if (!string.IsNullOrWhiteSpace(command))
                {
                    // Blank input is not stored, but the history index still resets to Count, so
                    // the next Up starts from the newest entry.
                    commandHistory.Add(command);
                    if (commandHistory.Count > 200) commandHistory.RemoveAt(0);
                }
                commandHistoryIndex = commandHistory.Count;
                // Awaited, because the local "connect" command runs a full connection attempt.
                await RunLocalCommandAsync(command);
            }
            else if (e.KeyCode == Keys.Up)
            {
                e.SuppressKeyPress = true;
                ShowPreviousHistoryCommand();
            }
            else if (e.KeyCode == Keys.Down)
            {
                e.SuppressKeyPress = true;
                ShowNextHistoryCommand();
            }
        }

        /// <summary>
        /// Sends every printable character to the shell as soon as it is typed and clears the box.
        /// While connected the input box therefore stays empty, and what is shown comes from the
        /// remote echo.
        /// </summary>
        private void OnCommandBoxKeyPress(object sender, KeyPressEventArgs e)
        {
            if (!connected || shellStream == null || !shellStream.CanWrite) return;
            char ch = e.KeyChar;
            // Enter, line feed, tab and backspace are swallowed here. Whatever they send comes
            // from the special-key path in KeyDown or ProcessCmdKey, not from this handler.
            if (ch == '\r' || ch == '\n' || ch == '\t' || ch == '\b') { e.Handled = true; return; }
            if (!char.IsControl(ch)) { e.Handled = true; SendToShell(ch.ToString(), "Taste gesendet"); commandBox.Clear(); }
        }

        /// <summary>
        /// Returns true only if TerminalInputMapper recognised the key. In that case the key press
        /// is suppressed and the mapped data is sent with the mapper's status text.
        /// </summary>
        private bool HandleConnectedSpecialKey(KeyEventArgs e)
        {
            TerminalInput input = TerminalInputMapper.MapSpecialKey(e);
            if (input == null) return false;
            e.SuppressKeyPress = true;
            if (input.ClearCommandBox) commandBox.Clear();
            SendToShell(input.Data, input.StatusText);
            return true;
        }

        /// <summary>
        /// Writes and flushes immediately, so single keystrokes are not held back in a buffer. A
        /// write failure is reported and tears the session down with DisconnectSsh(false).
        /// </summary>
        private void SendToShell(string data, string statusText)
        {
            if (!connected || shellStream == null || !shellStream.CanWrite) return;
            try { shellStream.Write(data); shellStream.Flush(); statusHint.Text = statusText; }
            catch (Exception ex)
            {
                AppendTerminalLine("Senden an SSH-Shell fehlgeschlagen: " + ex.Message, Theme.Warning); DisconnectSsh(false);
            }
        }

        /// <summary>
        /// Runs before the menu shortcuts are processed. While connected, any key the mapper
        /// recognises goes to the shell and base.ProcessCmdKey is skipped, so a key the mapper
        /// claims cannot also trigger a menu command.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (connected && shellStream != null && shellStream.CanWrite)
            {
                KeyEventArgs keyEventArgs = new KeyEventArgs(keyData);
                if (HandleConnectedSpecialKey(keyEventArgs)) return true;
            }
            // Delete in an editable text box deletes a character there; the "Profil löschen"
            // shortcut applies only outside such a box.
            TextBoxBase editBox = Control.FromHandle(msg.HWnd) as TextBoxBase;
            if (keyData == Keys.Delete && editBox != null && !editBox.ReadOnly) return false;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Moves one entry back and clamps at the oldest. With the history [a, b, c] and the index
        /// at 3, Up shows c at index 2, then b, then a, and stays on a.
        /// </summary>
        private void ShowPreviousHistoryCommand()
        {
            if (commandHistory.Count == 0) return;
            // An index outside 0..Count is reset to Count first, so the first Up always shows the
            // newest entry.
            if (commandHistoryIndex < 0 || commandHistoryIndex > commandHistory.Count) commandHistoryIndex = commandHistory.Count;
            commandHistoryIndex = Math.Max(0, commandHistoryIndex - 1);
            commandBox.Text = commandHistory[commandHistoryIndex];
            commandBox.SelectionStart = commandBox.TextLength;
        }

        /// <summary>
        /// Moves one entry forward. Going past the newest entry clears the box and leaves the index
        /// at Count. With the index at 2 in [a, b, c], Down moves to 3 and empties the box.
        /// </summary>
        private void ShowNextHistoryCommand()
        {
            if (commandHistory.Count == 0) return;
            if (commandHistoryIndex < 0) commandHistoryIndex = 0;
            commandHistoryIndex++;
            if (commandHistoryIndex >= commandHistory.Count)
            {
                commandHistoryIndex = commandHistory.Count;
                commandBox.Clear();
                return;
            }
            commandBox.Text = commandHistory[commandHistoryIndex];
            commandBox.SelectionStart = commandBox.TextLength;
        }

        /// <summary>
        /// Handles a line entered in the input box. When a live shell is writable, "exit" or
        /// "disconnect" closes it and any other text is sent with a trailing newline. Otherwise the
        /// line is echoed and matched case-insensitively against the local commands, and any other
        /// text is only reported as not executed.
        /// </summary>
        private async Task RunLocalCommandAsync(string command)
        {
            string lower = command.ToLowerInvariant();

            if (connected && shellStream != null && shellStream.CanWrite)
            {
                if (lower == "exit" || lower == "disconnect")
                {
                    AppendTerminalLine("> trenne SSH-Shell ...", Theme.Warning);
                    DisconnectSsh(true);
                    return;
                }
                try
                {
                    shellStream.Write(command + "\n");
                    shellStream.Flush();
                    statusHint.Text = "An Shell gesendet";
                }
                catch (Exception ex)
                {
                    AppendTerminalLine("Senden an SSH-Shell fehlgeschlagen: " + ex.Message, Theme.Warning);
                    DisconnectSsh(false);
                }
                return;
            }

            AppendTerminalLine("> " + command, Color.White);
            // Empty input is echoed and then returns early, so the status text keeps the previous
            // command.
            if (lower.Length == 0) return;

            if (lower == "help")
            {
                AppendTerminalLine("Befehle: help, clear, about, connect, exit, settings, history", Theme.Warning);
                AppendTerminalLine("Wenn verbunden, wird die Eingabe direkt an die SSH-Shell gesendet.", Theme.Muted);
            }
            else if (lower == "clear") terminalBox.Clear();
            else if (lower == "about")
            {
                AppendTerminalLine("c_shell - eigener Shell Client von Example Dev.", Theme.Accent);
                AppendTerminalLine("Technik: C# WinForms + SSH.NET + ShellStream + Profile + Terminal-Ansicht.", Theme.Text);
            }
            else if (lower == "connect") await ConnectSshAsync();
            else if (lower == "exit" || lower == "disconnect") DisconnectSsh(true);
            else if (lower == "settings")
            {
                AppendTerminalLine("Settings-Datei: " + settingsPath, Theme.Warning);
            }
            else if (lower == "history")
            {
                if (commandHistory.Count == 0)
                {
                    AppendTerminalLine("Keine Befehle in der Historie.", Theme.Muted);
                }
                else
                {
                    AppendTerminalLine("Befehlshistorie:", Theme.Warning);
                    for (int i = 0; i < commandHistory.Count; i++)
                    {
                        AppendTerminalLine("  " + (i + 1).ToString() + ": " + commandHistory[i], Theme.Text);
                    }
                }
            }
            else AppendTerminalLine("Noch nicht verbunden. Befehl wird nicht lokal ausgeführt: " + command, Theme.Muted);

            statusHint.Text = "Letzter Befehl: " + command;
        }

        /// <summary>
        /// Cancels a pending auto-reconnect without a message before connecting, so the reconnect
        /// loop and the manual attempt do not compete for the same session state.
        /// </summary>
        private async void OnConnectClick(object sender, EventArgs e)
        {
            CancelPendingReconnect(false);
            await ConnectSshAsync();
        }

        /// <summary>
        /// Cancels any reconnect loop with a message first, so the loop cannot reconnect right
        /// after the user disconnected.
        /// </summary>
        private void OnDisconnectClick(object sender, EventArgs e) { CancelPendingReconnect(true); DisconnectSsh(true); }

        private async Task ConnectSshAsync()
        {
            await ConnectSshAsync(null);
        }

        /// <summary>
        /// Validates the target, probes the TCP port with a 5-second limit, connects with a
        /// 20-second timeout and the host-key validator, then opens a 4096-byte-buffer xterm shell
        /// at the last measured size. On success it records a plain copy of the profile, starts
        /// logging and saves the quick-connect values. Every failure path goes through
        /// FinishFailedConnect and disposes any client it created.
        /// </summary>
        private async Task ConnectSshAsync(ConnectionProfile reconnectProfile)
        {
            // Both guards protect the single client field: a second attempt while one is running
            // or connected would replace sshClient.
            if (connectInProgress) { AppendTerminalLine("Verbindung läuft bereits ...", Theme.Muted); return; }
            if (connected) { AppendTerminalLine("Bereits verbunden.", Theme.Muted); return; }

            // A reconnect profile is cloned with its secrets unprotected; otherwise the profile is
            // built fresh from the current fields.
            ConnectionProfile connectProfile = reconnectProfile == null ? BuildConnectionProfileFromUi() : ClonePlainProfile(reconnectProfile);
            string host = SafeText(connectProfile.Host, string.Empty).Trim();
            string portText = SafeText(connectProfile.Port, "22").Trim();
            string user = SafeText(connectProfile.User, string.Empty).Trim();
            string authMethod = SafeText(connectProfile.AuthMethod, "password").ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(host)) { AppendTerminalLine("Fehler: Host fehlt.", Theme.Warning); hostBox.Focus(); return; }
            int port;
            // The port must parse and lie in 1..65535. "0", "70000" and "abc" are all rejected
            // here.
            if (!int.TryParse(portText, out port) || port <= 0 || port > 65535) { AppendTerminalLine("Fehler: Port ist ungültig.", Theme.Warning); portBox.Focus(); return; }
            if (string.IsNullOrWhiteSpace(user)) { AppendTerminalLine("Fehler: Benutzername fehlt.", Theme.Warning); userBox.Focus(); return; }
            // A key login without a key file opens the file chooser. The attempt continues only if
            // a file was chosen, and it then uses the chooser's path and the current passphrase.
            if (IsKeyAuth(authMethod) && string.IsNullOrWhiteSpace(connectProfile.PrivateKeyPath))
            {
                AppendTerminalLine("Fehler: Private-Key-Login ist aktiv, aber keine Key-Datei ist eingetragen.", Theme.Warning);
                OnChoosePrivateKeyClick(this, EventArgs.Empty);
                if (string.IsNullOrWhiteSpace(quickPrivateKeyPath)) return;
                connectProfile.PrivateKeyPath = quickPrivateKeyPath;
                connectProfile.PrivateKeyPassphrase = quickPrivateKeyPassphrase;
            }
            if (IsKeyAuth(authMethod) && !File.Exists(connectProfile.PrivateKeyPath))
            {
                AppendTerminalLine("Fehler: Private-Key-Datei wurde nicht gefunden: " + connectProfile.PrivateKeyPath, Theme.Warning);
                return;
            }

            // Cleared before the attempt, so AutoReconnectAsync only ever sees the result of the
            // latest attempt.
            lastConnectFailedDueToAuthentication = false;

            connectInProgress = true;
            UpdateCommandAvailability();
            // reconnectInProgress only changes the wording here; the connection work is the same.
            statusConnection.Text = reconnectInProgress ? "Verbinde erneut ..." : "Verbinde ...";
            statusTerminal.Text = host + ":" + port + " als " + user;
            sessionLabel.Text = "SSH/Shell läuft ...";
            sessionLabel.ForeColor = Theme.Warning;
            terminalModeLabel.Text = "SSH/Shell";
            statusHint.Text = "SSH-Verbindung wird aufgebaut";

            AppendTerminalLine((reconnectInProgress ? "Reconnect: " : "") + "Verbinde per SSH mit " + host + ":" + port + " ...", Theme.Warning);
            AppendTerminalLine("Login als " + user + " (" + (IsKeyAuth(authMethod) ? "Private Key" : "Passwort") + ") ...", Theme.Warning);

            SshClient newClient = null;
            try
            {
                AppendTerminalLine("Prüfe TCP-Port " + port + " ...", Theme.Muted);
                string tcpCheck = await TestTcpPortAsync(host, port, 5000);
                // DisconnectSsh clears connectInProgress, so a Trennen during an await ends the
                // attempt here and leaves the window as DisconnectSsh left it.
                if (!connectInProgress) return;
                // A non-empty result from the TCP probe is the error text. The attempt stops
                // before any SSH client is created.
                if (!string.IsNullOrEmpty(tcpCheck)) { FinishFailedConnect(tcpCheck); return; }

                AppendTerminalLine("TCP-Port erreichbar. Starte SSH-Handshake ...", Theme.Muted);
                newClient = await SshSessionService.ConnectAsync(connectProfile, TimeSpan.FromSeconds(20), CreateHostKeyValidator(host, port), appSettings.EnableKeepAlive, appSettings.KeepAliveSeconds);
                if (!connectInProgress) { newClient.Dispose(); return; }
                // Assigned only after ConnectAsync returns, so a failed handshake never leaves a
                // half-built client in the field.
                sshClient = newClient;
                // Stored as another clone, so later edits to connectProfile cannot change what a
                // reconnect uses.
                activeConnectionProfile = ClonePlainProfile(connectProfile);
                AppendTerminalLine("SSH-Verbindung erfolgreich hergestellt." + (appSettings.EnableKeepAlive ? " KeepAlive aktiv." : ""), Theme.Accent);
                AppendTerminalLine("Öffne Live-Shell ...", Theme.Warning);
                // Remeasures right before the shell opens, so the server gets the current terminal
                // size rather than a default.
                UpdateTerminalSizeStatus();
                shellStream = SshSessionService.CreateShellStream(sshClient, "xterm", lastTerminalColumns, lastTerminalRows, lastTerminalPixelWidth, lastTerminalPixelHeight, 4096);
                // The reader starts before connected is set; output that arrives early is still
                // appended, because the append path does not check connected.
                StartShellReader();

                connected = true;
                lastConnectFailedDueToAuthentication = false;
                reconnectInProgress = false;
                connectInProgress = false;
                statusConnection.Text = "Verbunden";
                statusTerminal.Text = host + ":" + port + " als " + user;
                sessionLabel.Text = "SSH verbunden - Live-Shell aktiv.";
                sessionLabel.ForeColor = Theme.Accent;
                terminalModeLabel.Text = "Live-Shell";
                statusHint.Text = "SSH Shell aktiv";
                StartSessionLoggingIfEnabled(connectProfile, host, port, user);
                UpdateCommandAvailability();
                UpdateTerminalSizeStatus();
                RememberLastQuickConnect();
                // Saved only after success, so the stored last host and user point to a target
                // that actually worked.
                SaveSettingsToDisk(false);
                AppendTerminalLine("Live-Shell gestartet. Befehle unten eingeben.", Theme.Accent);
                commandBox.Focus();
            }
            catch (SshAuthenticationException authEx)
            {
                // Marks the failure as an authentication failure, so AutoReconnectAsync stops
                // retrying.
                lastConnectFailedDueToAuthentication = true;
                if (newClient != null) newClient.Dispose();
                FinishFailedConnect("Authentifizierung fehlgeschlagen: " + authEx.Message);
            }
            catch (SshConnectionException connEx)
            {
                if (newClient != null) newClient.Dispose();
                FinishFailedConnect("SSH-Verbindungsfehler: " + connEx.Message);
            }
            catch (Exception ex)
            {
                if (newClient != null) newClient.Dispose();
                FinishFailedConnect("Verbindung fehlgeschlagen: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the fields into a profile with plaintext secrets. Only the secret for the current
        /// mode is set, and it is also copied back into the matching quick field. A blank port
        /// falls back to DefaultPort and then to "22".
        /// </summary>
        private ConnectionProfile BuildConnectionProfileFromUi()
        {
            ConnectionProfile profile = new ConnectionProfile();
            profile.Host = hostBox.Text.Trim();
            profile.Port = string.IsNullOrWhiteSpace(portBox.Text) ? SafeText(appSettings.DefaultPort, "22") : portBox.Text.Trim();
            profile.User = userBox.Text.Trim();
            bool keyMode = authMethodBox != null && authMethodBox.SelectedIndex == 1;
            profile.AuthMethod = keyMode ? "key" : "password";
            if (keyMode)
            {
                quickPrivateKeyPassphrase = passwordBox.Text;
                profile.PrivateKeyPath = quickPrivateKeyPath;
                profile.PrivateKeyPassphrase = quickPrivateKeyPassphrase;
            }
            else
            {
                quickPassword = passwordBox.Text;
                profile.Password = quickPassword;
            }
            return profile;
        }

        /// <summary>
        /// Copies a profile and passes both secrets through PasswordProtector.Unprotect, producing
        /// the plain form that connects and transfers use. A null source gives null.
        /// </summary>
        private ConnectionProfile ClonePlainProfile(ConnectionProfile source)
        {
            if (source == null) return null;
            return new ConnectionProfile
            {
                Name = source.Name,
                Host = source.Host,
                Port = source.Port,
                User = source.User,
                AuthMethod = SafeText(source.AuthMethod, "password"),
                Password = PasswordProtector.Unprotect(source.Password),
                PrivateKeyPath = source.PrivateKeyPath,
                PrivateKeyPassphrase = PasswordProtector.Unprotect(source.PrivateKeyPassphrase)
            };
        }

        /// <summary>
        /// Case-insensitive check that accepts "key", "privatekey" and "private-key". null,
        /// "password" and any other value count as password login.
        /// </summary>
        private static bool IsKeyAuth(string value)
        {
            string normalized = value == null ? string.Empty : value.ToLowerInvariant();
            return normalized == "key" || normalized == "privatekey" || normalized == "private-key";
        }

        /// <summary>
        /// Relabels the secret field for the new auth mode and loads the secret stored for that
        /// mode. The box always stays masked, even for the passphrase.
        /// </summary>
        private void UpdateQuickAuthUi()
        {
            if (passwordBox == null || authMethodBox == null) return;
            bool keyMode = authMethodBox.SelectedIndex == 1;
            if (quickSecretLabel != null) quickSecretLabel.Text = keyMode ? "Passphrase" : "Pass";
            passwordBox.UseSystemPasswordChar = true;
            // The handler is detached while the text is replaced, so loading the stored secret is
            // not handled as a user edit of the field.
            passwordBox.TextChanged -= OnQuickSecretTextChanged;
            passwordBox.Text = keyMode ? quickPrivateKeyPassphrase : quickPassword;
            passwordBox.TextChanged += OnQuickSecretTextChanged;
            statusHint.Text = keyMode
                ? (string.IsNullOrWhiteSpace(quickPrivateKeyPath) ? "Private-Key-Login: bitte Key-Datei wählen" : "Private-Key-Login: " + Path.GetFileName(quickPrivateKeyPath))
                : "Passwort-Login aktiv";
            UpdateCommandAvailability();
        }

        /// <summary>
        /// Routes each edit of passwordBox into the secret of the current auth mode.
        /// </summary>
        private void OnQuickSecretTextChanged(object sender, EventArgs e)
        {
            if (authMethodBox != null && authMethodBox.SelectedIndex == 1) quickPrivateKeyPassphrase = passwordBox.Text;
            else quickPassword = passwordBox.Text;
        }

        /// <summary>
        /// Lets the user pick a key file. On OK it stores the path and switches to key mode, which
        /// fires UpdateQuickAuthUi, and moves the focus to the passphrase field. Cancelling changes
        /// nothing.
        /// </summary>
        private void OnChoosePrivateKeyClick(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Private-Key-Datei auswählen";
                dialog.Filter = "Private-Key-Dateien|id_rsa;id_ed25519;*.pem;*.ppk;*.*|Alle Dateien|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    quickPrivateKeyPath = dialog.FileName;
                    if (authMethodBox != null) authMethodBox.SelectedIndex = 1;
                    statusHint.Text = "Private-Key gewählt: " + Path.GetFileName(quickPrivateKeyPath);
                    AppendTerminalLine("Private-Key gewählt: " + quickPrivateKeyPath, Theme.Muted);
                    UpdateCommandAvailability();
                    passwordBox.Focus();
                }
            }
        }

        private async void OnReconnectClick(object sender, EventArgs e)
        {
            await ReconnectAsync(true);
        }

        /// <summary>
        /// A manual reconnect disconnects and connects once, and the user sees the result. The
        /// automatic path hands over to the retry loop instead. Both use the profile of the last
        /// successful connection when there is one, otherwise the current fields.
        /// </summary>
        private async Task ReconnectAsync(bool manual)
        {
            // Does nothing while any connect or reconnect is running.
            if (connectInProgress || reconnectInProgress) return;
            ConnectionProfile profile = activeConnectionProfile == null ? BuildConnectionProfileFromUi() : ClonePlainProfile(activeConnectionProfile);
            if (profile == null) return;

            if (manual)
            {
                CancelPendingReconnect(false);
                // Set before DisconnectSsh, so the "Verbinde erneut" wording and the disabled
                // buttons apply for the whole manual reconnect.
                reconnectInProgress = true;
                try
                {
                    if (connected || sshClient != null) DisconnectSsh(false);
                    AppendTerminalLine("Reconnect wird gestartet ...", Theme.Warning);
                    await ConnectSshAsync(profile);
                }
                finally
                {
                    // Always cleared, even if ConnectSshAsync throws, so the reconnect commands
                    // are enabled again afterwards.
                    reconnectInProgress = false;
                    UpdateCommandAvailability();
                }
                return;
            }

            await AutoReconnectAsync(profile);
        }

        /// <summary>
        /// Retries ConnectSshAsync up to the normalized maximum, waiting
        /// ReconnectPolicy.GetDelaySeconds(attempt) seconds before each try. It stops early on
        /// success, on an authentication failure, or when the token is cancelled. Because
        /// reconnectInProgress stays set for the whole loop, the keep-alive tick and other
        /// reconnect requests stay inactive.
        /// </summary>
        private async Task AutoReconnectAsync(ConnectionProfile profile)
        {
            if (profile == null || reconnectInProgress) return;
            reconnectInProgress = true;
            reconnectCancellationSource = new CancellationTokenSource();
            CancellationToken token = reconnectCancellationSource.Token;

            try
            {
                // Tears down the dead client first, so ConnectSshAsync does not stop on its
                // "already connected" guard.
                if (connected || sshClient != null) DisconnectSsh(false);
                int maxAttempts = ReconnectPolicy.NormalizeMaxAttempts(appSettings.ReconnectMaxAttempts);
                AppendTerminalLine("Verbindung verloren. Auto-Reconnect ist aktiv.", Theme.Warning);
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    if (token.IsCancellationRequested) break;
                    int delaySeconds = ReconnectPolicy.GetDelaySeconds(attempt);
                    statusHint.Text = "Reconnect Versuch " + attempt + "/" + maxAttempts + " in " + delaySeconds + "s";
                    AppendTerminalLine("Reconnect Versuch " + attempt + "/" + maxAttempts + " in " + delaySeconds + " Sekunden ...", Theme.Warning);
                    // Cancelling the token ends the wait immediately through
                    // TaskCanceledException, which ends the loop.
                    try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), token); }
                    catch (TaskCanceledException) { break; }
                    // Checked again after the delay, because cancellation can arrive between the
                    // wait and the connect.
                    if (token.IsCancellationRequested) break;
                    await ConnectSshAsync(profile);
                    if (connected)
                    {
                        AppendTerminalLine("Auto-Reconnect erfolgreich.", Theme.Accent);
                        return;
                    }
                    // Retrying a rejected login is pointless, so an authentication failure ends
                    // the loop.
                    if (lastConnectFailedDueToAuthentication)
                    {
                        AppendTerminalLine("Auto-Reconnect gestoppt: Authentifizierungsfehler. Passwort/Key pruefen.", Theme.Warning);
                        break;
                    }
                }
                // No final message when the loop was cancelled, because CancelPendingReconnect has
                // already written one when asked to.
                if (!token.IsCancellationRequested && !connected)
                {
                    AppendTerminalLine("Auto-Reconnect beendet. Keine Verbindung hergestellt.", Theme.Warning);
                    statusHint.Text = "Auto-Reconnect beendet";
                }
            }
            finally
            {
                reconnectInProgress = false;
                // The source is disposed and nulled, so a later CancelPendingReconnect call does
                // nothing.
                if (reconnectCancellationSource != null) { reconnectCancellationSource.Dispose(); reconnectCancellationSource = null; }
                UpdateCommandAvailability();
            }
        }

        /// <summary>
        /// Signals the reconnect token and clears reconnectInProgress immediately. The loop itself
        /// notices the cancellation at its next check.
        /// </summary>
        private void CancelPendingReconnect(bool writeMessage)
        {
            if (reconnectCancellationSource != null)
            {
                // Cancel may throw if the source was disposed concurrently; that case is ignored.
                try { reconnectCancellationSource.Cancel(); }
                catch { }
            }
            if (reconnectInProgress && writeMessage) AppendTerminalLine("Reconnect abgebrochen.", Theme.Warning);
            reconnectInProgress = false;
            UpdateCommandAvailability();
        }

        /// <summary>
        /// Detects a connection that dropped without an error on a write. It is ignored unless a
        /// session is marked connected and no connect or reconnect is running. A dropped client
        /// then triggers the retry loop or a plain disconnect, depending on
        /// ReconnectOnConnectionLost.
        /// </summary>
        private async void OnKeepAliveMonitorTick(object sender, EventArgs e)
        {
            if (!connected || connectInProgress || reconnectInProgress) return;
            if (sshClient == null || !sshClient.IsConnected)
            {
                AppendTerminalLine("SSH-Verbindung scheint getrennt zu sein.", Theme.Warning);
                if (appSettings.ReconnectOnConnectionLost)
                {
                    ConnectionProfile profile = activeConnectionProfile == null ? BuildConnectionProfileFromUi() : ClonePlainProfile(activeConnectionProfile);
                    await AutoReconnectAsync(profile);
                }
                else DisconnectSsh(false);
            }
        }

        /// <summary>
        /// Replaces any existing reader, so only one reader ever feeds the terminal. Handlers are
        /// attached before Start, so no early output event is missed.
        /// </summary>
        private void StartShellReader()
        {
            StopShellReader(false);
            if (shellStream == null) return;
            shellReader = new ShellStreamReader(shellStream);
            shellReader.TextReceived += OnShellReaderTextReceived;
            shellReader.ErrorReceived += OnShellReaderErrorReceived;
            shellReader.Start();
        }

        /// <summary>
        /// Reader events may run off the UI thread, so both handlers go through the Safe append
        /// methods.
        /// </summary>
        private void OnShellReaderTextReceived(string text)
        {
            if (!string.IsNullOrEmpty(text)) AppendTerminalTextSafe(text, Theme.Text);
        }

        private void OnShellReaderErrorReceived(string message)
        {
            // The leading newline puts the error message on its own line even if shell output
            // ended mid-line.
            if (!string.IsNullOrEmpty(message)) AppendTerminalLineSafe("\n" + message, Theme.Warning);
        }

        /// <summary>
        /// Detaches the handlers before disposing, so no late event reaches the form. waitBriefly
        /// adds a 40 ms pause, which DisconnectSsh requests before it disposes the stream. Any
        /// exception still leaves the field null.
        /// </summary>
        private void StopShellReader(bool waitBriefly)
        {
            try
            {
                if (shellReader != null)
                {
                    shellReader.TextReceived -= OnShellReaderTextReceived;
                    shellReader.ErrorReceived -= OnShellReaderErrorReceived;
                    shellReader.Dispose();
                    shellReader = null;
                    if (waitBriefly) Thread.Sleep(40);
                }
            }
            catch { shellReader = null; }
        }

        /// <summary>
        /// Appends raw shell text from any thread. Off the UI thread it posts the work with
        /// BeginInvoke, so the reader thread is not blocked. Exceptions from BeginInvoke, such as
        /// while the window handle is gone, are ignored.
        /// </summary>
        private void AppendTerminalTextSafe(string text, Color color)
        {
            if (terminalBox == null || terminalBox.IsDisposed) return;
            if (terminalBox.InvokeRequired)
            {
                try { terminalBox.BeginInvoke((Action)(delegate { AppendTerminalText(text, color); })); }
                catch { }
                return;
            }
            AppendTerminalText(text, color);
        }

        /// <summary>
        /// The same marshalling as AppendTerminalTextSafe, but for whole lines.
        /// </summary>
        private void AppendTerminalLineSafe(string text, Color color)
        {
            if (terminalBox == null || terminalBox.IsDisposed) return;
            if (terminalBox.InvokeRequired)
            {
                try { terminalBox.BeginInvoke((Action)(delegate { AppendTerminalLine(text, color); })); }
                catch { }
                return;
            }
            AppendTerminalLine(text, color);
        }

        /// <summary>
        /// Normalizes the chunk first, which can clear the terminal or apply backspaces through the
        /// callbacks, and then logs and appends whatever text remains. A chunk that normalizes to
        /// nothing, such as one made only of control sequences, only scrolls.
        /// </summary>
        private void AppendTerminalText(string text, Color color)
        {
            if (string.IsNullOrEmpty(text)) return;
            string cleanText = NormalizeShellText(text);
            if (sessionLogger != null && sessionLogger.IsActive && !string.IsNullOrEmpty(cleanText)) sessionLogger.WriteReceived(cleanText);
            if (string.IsNullOrEmpty(cleanText)) { ScrollTerminalToBottom(); return; }
            terminalBox.SelectionStart = terminalBox.TextLength;
            terminalBox.SelectionLength = 0;
            terminalBox.SelectionColor = color;
            terminalBox.AppendText(cleanText);
            terminalBox.SelectionColor = terminalBox.ForeColor;
            EnforceTerminalBufferLimit();
            ScrollTerminalToBottom();
        }

        /// <summary>
        /// Keeps the RichTextBox from growing without bound. The fallback of 50000 lines applies
        /// only when settings are missing.
        /// </summary>
        private void EnforceTerminalBufferLimit()
        {
            int maxLines = appSettings == null ? 50000 : appSettings.TerminalMaxBufferLines;
            TerminalBufferLimiter.TrimToMaxLines(terminalBox, maxLines);
        }

        /// <summary>
        /// Moves the caret to the end, then sends WM_VSCROLL with SB_BOTTOM to force the scroll bar
        /// to the last line. The message is skipped before the handle exists, so this call does not
        /// force handle creation.
        /// </summary>
        private void ScrollTerminalToBottom()
        {
            if (terminalBox == null || terminalBox.IsDisposed) return;
            terminalBox.SelectionStart = terminalBox.TextLength;
            terminalBox.SelectionLength = 0;
            terminalBox.ScrollToCaret();
            if (terminalBox.IsHandleCreated) SendMessage(terminalBox.Handle, WM_VSCROLL, new IntPtr(SB_BOTTOM), IntPtr.Zero);
        }

        /// <summary>
        /// TerminalAnsiProcessor gets two callbacks, one for a remote clear-screen and one for a
        /// backspace that reaches past the text being built.
        /// </summary>
        private string NormalizeShellText(string text)
        {
            return TerminalAnsiProcessor.Normalize(
                text,
                ClearTerminalFromRemote,
                ApplyTerminalBackspace
            );
        }

        private void ClearTerminalFromRemote()
        {
            if (terminalBox == null || terminalBox.IsDisposed) return;
            terminalBox.Clear();
        }

        /// <summary>
        /// Handles one backspace from the shell. If the chunk being built still has characters, its
        /// last one is removed, so a pending "ab" becomes "a". Otherwise the last character already
        /// shown in the terminal is deleted, and the previous selection is restored within the new
        /// text length.
        /// </summary>
        private void ApplyTerminalBackspace(StringBuilder pendingText)
        {
            if (pendingText.Length > 0)
            {
                pendingText.Length -= 1;
                return;
            }
            if (terminalBox == null || terminalBox.IsDisposed || terminalBox.TextLength <= 0) return;
            int oldStart = terminalBox.SelectionStart;
            int oldLength = terminalBox.SelectionLength;
            terminalBox.SelectionStart = terminalBox.TextLength - 1;
            terminalBox.SelectionLength = 1;
            terminalBox.SelectedText = string.Empty;
            terminalBox.SelectionStart = Math.Min(oldStart, terminalBox.TextLength);
            terminalBox.SelectionLength = Math.Min(oldLength, Math.Max(0, terminalBox.TextLength - terminalBox.SelectionStart));
        }

        /// <summary>
        /// Remeasures and, while connected, tells the server the new terminal size.
        /// </summary>
        private void OnTerminalBoxResize(object sender, EventArgs e) { UpdateTerminalSizeStatus(); SendTerminalWindowChangeIfConnected(); }

        /// <summary>
        /// Stores the character grid from TerminalSizeCalculator and the client pixel size, clamped
        /// to at least 1 pixel. These values feed both shell creation and window-change messages.
        /// </summary>
        private void UpdateTerminalSizeStatus()
        {
            if (terminalBox == null) return;
            Size terminalSize = CalculateTerminalSize();
            lastTerminalColumns = terminalSize.Width;
            lastTerminalRows = terminalSize.Height;
            lastTerminalPixelWidth = Math.Max(terminalBox.ClientSize.Width, 1);
            lastTerminalPixelHeight = Math.Max(terminalBox.ClientSize.Height, 1);
            if (statusTerminal != null)
            {
                if (connected) statusTerminal.Text = "Terminal: " + lastTerminalColumns + "x" + lastTerminalRows + " SSH";
                else statusTerminal.Text = "Terminal: " + lastTerminalColumns + "x" + lastTerminalRows;
            }
        }

        private Size CalculateTerminalSize()
        {
            return TerminalSizeCalculator.Calculate(terminalBox);
        }

        /// <summary>
        /// Sends the last measured size as an SSH window change. Failures are ignored, because the
        /// shell keeps working at the old size.
        /// </summary>
        private void SendTerminalWindowChangeIfConnected()
        {
            if (!connected || shellStream == null) return;
            try
            {
                shellStream.ChangeWindowSize((uint)lastTerminalColumns, (uint)lastTerminalRows, (uint)lastTerminalPixelWidth, (uint)lastTerminalPixelHeight);
                statusHint.Text = "Terminalgröße: " + lastTerminalColumns + "x" + lastTerminalRows;
            }
            catch { }
        }

        private Task<string> TestTcpPortAsync(string host, int port, int timeoutMs)
        {
            return SshSessionService.TestTcpPortAsync(host, port, timeoutMs);
        }

        /// <summary>
        /// Resets the state after a failed attempt and reports the message. It clears sshClient
        /// because the callers have already disposed the failed client. An attempt that
        /// DisconnectSsh has already ended is not reported.
        /// </summary>
        private void FinishFailedConnect(string message)
        {
            if (!connectInProgress) return;
            sshClient = null;
            connected = false;
            connectInProgress = false;
            UpdateCommandAvailability();
            statusConnection.Text = "Nicht verbunden";
            statusTerminal.Text = "Terminal: SSH/Shell";
            sessionLabel.Text = "Nicht verbunden - SSH fehlgeschlagen.";
            sessionLabel.ForeColor = Theme.Warning;
            terminalModeLabel.Text = "Bereit";
            statusHint.Text = "SSH Login fehlgeschlagen";
            AppendTerminalLine(message, Theme.Warning);
            commandBox.Focus();
        }

        /// <summary>
        /// Does nothing except an optional notice when there is no session. Otherwise it stops the
        /// reader, disposes the stream, disconnects and disposes the client, and resets the state.
        /// Errors during teardown are only reported, so the reset always happens.
        /// </summary>
        private void DisconnectSsh(bool writeMessage)
        {
            if (!connected && !connectInProgress && sshClient == null)
            {
                if (writeMessage) AppendTerminalLine("Keine aktive Verbindung.", Theme.Muted);
                return;
            }
            try
            {
                // The reader is stopped before the stream is disposed, so it does not read from a
                // disposed stream.
                StopShellReader(true);
                if (shellStream != null) { shellStream.Dispose(); shellStream = null; }
                if (sshClient != null) { if (sshClient.IsConnected) sshClient.Disconnect(); sshClient.Dispose(); }
            }
            catch (Exception ex) { AppendTerminalLine("Hinweis beim Trennen: " + ex.Message, Theme.Muted); }

            // The fields are cleared again after the try block, so they are null even if teardown
            // threw partway through.
            shellStream = null; sshClient = null; connected = false;
            connectInProgress = false; UpdateCommandAvailability();
            statusConnection.Text = "Nicht verbunden";
            statusTerminal.Text = "Terminal: SSH/Shell";
            sessionLabel.Text = "Nicht verbunden - bereit für SSH.";
            sessionLabel.ForeColor = Theme.Warning;
            terminalModeLabel.Text = "Bereit";
            statusHint.Text = "Bereit";
            UpdateTerminalModeLabel(); UpdateTerminalSizeStatus();
            if (writeMessage) AppendTerminalLine("Verbindung getrennt.", Theme.Warning);
            // Logging stops last, so the "Verbindung getrennt" line still reaches the log.
            StopSessionLogging();
        }

        private void OnClearTerminalClick(object sender, EventArgs e) { terminalBox.Clear(); commandBox.Focus(); }

        /// <summary>
        /// Empties the quick-connect fields and secrets and sets password mode. The secrets are
        /// cleared before the index change, so UpdateQuickAuthUi loads empty values.
        /// </summary>
        private void OnNewSessionClick(object sender, EventArgs e)
        {
            profileList.ClearSelected(); hostBox.Text = ""; userBox.Text = ""; passwordBox.Text = "";
            quickPassword = string.Empty; quickPrivateKeyPath = string.Empty; quickPrivateKeyPassphrase = string.Empty;
            if (authMethodBox != null) authMethodBox.SelectedIndex = 0;
            portBox.Text = SafeText(appSettings.DefaultPort, "22");
            AppendTerminalLine("Neue Session vorbereitet.", Theme.Muted); hostBox.Focus();
        }

        /// <summary>
        /// Opens an empty profile editor. On OK, SaveProfileFromEditor inserts the profile or
        /// updates the existing one with the same user, host and port.
        /// </summary>
        private void OnNewProfileClick(object sender, EventArgs e)
        {
            using (ProfileEditorForm editor = new ProfileEditorForm(null, appSettings.SavePasswords))
            {
                if (editor.ShowDialog(this) != DialogResult.OK || editor.Profile == null) return;
                SaveProfileFromEditor(editor.Profile);
            }
        }

        /// <summary>
        /// Edits the selected profile, or, when none is selected, a profile prefilled from the
        /// quick-connect fields. Secrets in the prefilled profile are protected, and only if
        /// SavePasswords is on. After OK, an edit that changed user, host or port removes the old
        /// entry first, so the list does not keep both identities.
        /// </summary>
        private void OnSaveProfileClick(object sender, EventArgs e)
        {
            ConnectionProfile selected = profileList.SelectedItem as ConnectionProfile;
            ConnectionProfile initial;
            if (selected == null)
            {
                bool keyMode = authMethodBox != null && authMethodBox.SelectedIndex == 1;
                // Captures the box text into the current mode's secret first, so the prefilled
                // profile carries what is currently typed.
                if (keyMode) quickPrivateKeyPassphrase = passwordBox.Text; else quickPassword = passwordBox.Text;
                initial = new ConnectionProfile();
                // The suggested name is "user@host" only when both fields are filled; otherwise
                // the name is left empty.
                initial.Name = string.IsNullOrWhiteSpace(userBox.Text) || string.IsNullOrWhiteSpace(hostBox.Text) ? string.Empty : userBox.Text.Trim() + "@" + hostBox.Text.Trim();
                initial.Host = hostBox.Text.Trim();
                initial.Port = string.IsNullOrWhiteSpace(portBox.Text) ? SafeText(appSettings.DefaultPort, "22") : portBox.Text.Trim();
                initial.User = userBox.Text.Trim();
                initial.AuthMethod = keyMode ? "key" : "password";
                initial.Password = !keyMode && appSettings.SavePasswords ? PasswordProtector.Protect(quickPassword) : string.Empty;
                initial.PrivateKeyPath = keyMode ? quickPrivateKeyPath : string.Empty;
                initial.PrivateKeyPassphrase = keyMode && appSettings.SavePasswords ? PasswordProtector.Protect(quickPrivateKeyPassphrase) : string.Empty;
            }
            else
            {
                // A field-by-field copy, so cancelling the editor leaves the listed profile
                // untouched. Its secrets stay in their stored, protected form.
                initial = new ConnectionProfile
                {
                    Name = selected.Name,
                    Host = selected.Host,
                    Port = selected.Port,
                    User = selected.User,
                    Password = selected.Password,
                    AuthMethod = selected.AuthMethod,
                    PrivateKeyPath = selected.PrivateKeyPath,
                    PrivateKeyPassphrase = selected.PrivateKeyPassphrase
                };
            }
            using (ProfileEditorForm editor = new ProfileEditorForm(initial, appSettings.SavePasswords))
            {
                if (editor.ShowDialog(this) != DialogResult.OK || editor.Profile == null) return;
                // If the saved host/user/port changed in the profile editor, remove the old entry as well.
                ConnectionProfile oldSelected = profileList.SelectedItem as ConnectionProfile;
                if (oldSelected != null && !ProfileService.SameProfile(editor.Profile, oldSelected.User, oldSelected.Host, oldSelected.Port))
                {
                    // Iterates backwards, so RemoveAt does not shift entries that have not been
                    // checked yet. Every entry matching the old identity is removed.
                    for (int i = appSettings.Profiles.Count - 1; i >= 0; i--)
                    {
                        if (ProfileService.SameProfile(appSettings.Profiles[i], oldSelected.User, oldSelected.Host, oldSelected.Port)) appSettings.Profiles.RemoveAt(i);
                    }
                }
                SaveProfileFromEditor(editor.Profile);
            }
        }

        /// <summary>
        /// Inserts or updates the profile by user, host and port, dropping secrets when
        /// SavePasswords is off. It then mirrors the profile into the quick fields, reloads the
        /// list, reselects the profile and saves.
        /// </summary>
        private void SaveProfileFromEditor(ConnectionProfile profile)
        {
            if (profile == null) return;
            if (appSettings.Profiles == null) appSettings.Profiles = new System.Collections.Generic.List<ConnectionProfile>();

            ConnectionProfile existing = ProfileService.FindProfile(appSettings, profile.User, profile.Host, profile.Port);
            if (existing != null)
            {
                // The existing object is updated in place rather than replaced, so references held
                // by the list stay valid until the list is rebuilt.
                existing.Name = profile.Name;
                existing.Host = profile.Host;
                existing.Port = profile.Port;
                existing.User = profile.User;
                existing.Password = appSettings.SavePasswords ? profile.Password : string.Empty;
                existing.AuthMethod = SafeText(profile.AuthMethod, "password");
                existing.PrivateKeyPath = profile.PrivateKeyPath;
                existing.PrivateKeyPassphrase = appSettings.SavePasswords ? profile.PrivateKeyPassphrase : string.Empty;
                AppendTerminalLine("Profil aktualisiert: " + existing.ToString(), Theme.Accent);
            }
            else
            {
                profile.Password = appSettings.SavePasswords ? profile.Password : string.Empty;
                profile.PrivateKeyPassphrase = appSettings.SavePasswords ? profile.PrivateKeyPassphrase : string.Empty;
                appSettings.Profiles.Add(profile);
                AppendTerminalLine("Profil gespeichert: " + profile.ToString(), Theme.Accent);
            }

            userBox.Text = SafeText(profile.User, string.Empty);
            hostBox.Text = SafeText(profile.Host, string.Empty);
            portBox.Text = SafeText(profile.Port, SafeText(appSettings.DefaultPort, "22"));
            // Profile secrets are kept in protected form and unprotected only here, when they are
            // copied into the plaintext quick fields.
            quickPassword = appSettings.SavePasswords ? PasswordProtector.Unprotect(profile.Password) : string.Empty;
            quickPrivateKeyPath = SafeText(profile.PrivateKeyPath, string.Empty);
            quickPrivateKeyPassphrase = appSettings.SavePasswords ? PasswordProtector.Unprotect(profile.PrivateKeyPassphrase) : string.Empty;
            passwordBox.Text = IsKeyAuth(profile.AuthMethod) ? quickPrivateKeyPassphrase : quickPassword;
            if (authMethodBox != null) authMethodBox.SelectedIndex = IsKeyAuth(profile.AuthMethod) ? 1 : 0;
            // Refilling selects the first profile and loads it into the fields. SelectProfile then
            // switches the selection back to the saved profile, so the fields end up showing it.
            FillProfilesFromSettings();
            SelectProfile(profile.User, profile.Host, profile.Port);
            RememberLastQuickConnect();
            SaveSettingsToDisk(false);
        }

        /// <summary>
        /// Removes every entry that matches the selected profile's user, host and port, backwards
        /// for the same index reason as in OnSaveProfileClick. A confirmation is asked only when
        /// ConfirmProfileDelete is on, and No is the default button.
        /// </summary>
        private void OnDeleteProfileClick(object sender, EventArgs e)
        {
            ConnectionProfile selected = profileList.SelectedItem as ConnectionProfile;
            if (selected == null)
            {
                MessageBox.Show(this, "Bitte zuerst ein Profil links auswählen.", "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (appSettings.ConfirmProfileDelete && MessageBox.Show(this, "Profil wirklich löschen?\n\n" + selected.ToString(), "c_shell", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            for (int i = appSettings.Profiles.Count - 1; i >= 0; i--)
            {
                if (ProfileService.SameProfile(appSettings.Profiles[i], selected.User, selected.Host, selected.Port)) appSettings.Profiles.RemoveAt(i);
            }
            FillProfilesFromSettings(); SaveSettingsToDisk(false); AppendTerminalLine("Profil gelöscht: " + selected.ToString(), Theme.Warning);
        }

        /// <summary>
        /// Copies the selected profile into the quick-connect fields, with the secrets unprotected
        /// only when SavePasswords is on. loadingProfile is raised for the duration and reset in
        /// finally, even if something throws.
        /// </summary>
        private void OnProfileSelected(object sender, EventArgs e)
        {
            if (profileList.SelectedItem == null) return;
            ConnectionProfile selected = profileList.SelectedItem as ConnectionProfile;
            if (selected == null) return;
            loadingProfile = true;
            try
            {
                userBox.Text = SafeText(selected.User, string.Empty);
                hostBox.Text = SafeText(selected.Host, string.Empty);
                portBox.Text = SafeText(selected.Port, SafeText(appSettings.DefaultPort, "22"));
                quickPassword = appSettings.SavePasswords ? PasswordProtector.Unprotect(selected.Password) : string.Empty;
                quickPrivateKeyPath = SafeText(selected.PrivateKeyPath, string.Empty);
                quickPrivateKeyPassphrase = appSettings.SavePasswords ? PasswordProtector.Unprotect(selected.PrivateKeyPassphrase) : string.Empty;
                // The secrets are set before the index, so UpdateQuickAuthUi, if the index
                // changes, shows this profile's secret. The explicit assignment below covers the
                // case where the index stays the same.
                if (authMethodBox != null) authMethodBox.SelectedIndex = IsKeyAuth(selected.AuthMethod) ? 1 : 0;
                passwordBox.Text = IsKeyAuth(selected.AuthMethod) ? quickPrivateKeyPassphrase : quickPassword;
                statusHint.Text = "Profil geladen: " + selected.ToString();
            }
            finally { loadingProfile = false; }
        }

        /// <summary>
        /// Builds the callback SSH.NET calls with the server's algorithm and fingerprint. The host
        /// is trimmed and lower-cased once when the validator is built. The check needs message
        /// boxes, so a call from another thread is run on the UI thread with Invoke, which blocks
        /// the connecting thread until the user answers.
        /// </summary>
        private Func<string, string, bool> CreateHostKeyValidator(string host, int port)
        {
            string normalizedHost = SafeText(host, string.Empty).Trim().ToLowerInvariant();
            string normalizedPort = port.ToString();

            return delegate(string algorithm, string fingerprint)
            {
                if (this.InvokeRequired)
                {
                    return (bool)this.Invoke(new Func<bool>(delegate
                    {
                        return ValidateHostKeyOnUiThread(normalizedHost, normalizedPort, algorithm, fingerprint);
                    }));
                }
                return ValidateHostKeyOnUiThread(normalizedHost, normalizedPort, algorithm, fingerprint);
            };
        }

        /// <summary>
        /// Decides whether to accept a host key. A stored key with a matching fingerprint is
        /// accepted and its last-seen time saved. A stored key with a different fingerprint is
        /// always refused with an error. An unknown key is refused when asking is disabled;
        /// otherwise the user is asked, with No as the default, and a Yes stores and saves the key.
        /// </summary>
        private bool ValidateHostKeyOnUiThread(string host, string port, string algorithm, string fingerprint)
        {
            string normalizedHost = HostKeyTrustService.NormalizeHost(host);
            string normalizedPort = HostKeyTrustService.NormalizePort(port);
            string normalizedAlgorithm = HostKeyTrustService.NormalizeAlgorithm(algorithm);
            string normalizedFingerprint = HostKeyTrustService.NormalizeFingerprint(fingerprint);
            // Lookup is by host, port and algorithm, so a server can have one trusted key per
            // algorithm.
            TrustedHostKey trusted = HostKeyTrustService.FindTrustedHostKey(appSettings, normalizedHost, normalizedPort, normalizedAlgorithm);

            if (trusted != null)
            {
                if (HostKeyTrustService.FingerprintsMatch(trusted.Fingerprint, normalizedFingerprint))
                {
                    trusted.LastSeenUtc = DateTime.UtcNow;
                    SaveSettingsToDisk(false);
                    return true;
                }

                string message = "WARNUNG: Der Host-Key hat sich geaendert!\n\n" +
                                 "Host: " + normalizedHost + ":" + normalizedPort + "\n" +
                                 "Algorithmus: " + normalizedAlgorithm + "\n\n" +
                                 "Gespeichert:\n" + HostKeyTrustService.ToDisplayFingerprint(trusted.Fingerprint) + "\n\n" +
                                 "Aktuell:\n" + HostKeyTrustService.ToDisplayFingerprint(normalizedFingerprint) + "\n\n" +
                                 "Die Verbindung wird blockiert. Wenn die Aenderung erwartet ist, loesche den gespeicherten Host-Key aus settings.json und verbinde erneut.";
                MessageBox.Show(this, message, "c_shell Host-Key Warnung", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // A changed fingerprint is never accepted from here. The message tells the user to
                // remove the stored key from settings.json first.
                return false;
            }

            if (!appSettings.AskBeforeTrustingHostKey)
            {
                MessageBox.Show(this, "Unbekannter Host-Key wurde abgelehnt, weil Nachfragen deaktiviert ist.\n\nHost: " + normalizedHost + ":" + normalizedPort, "c_shell Host-Key", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            string trustMessage = "Unbekannter SSH-Host-Key. Diesem Host vertrauen?\n\n" +
                                  "Host: " + normalizedHost + ":" + normalizedPort + "\n" +
                                  "Algorithmus: " + normalizedAlgorithm + "\n" +
                                  "Fingerprint:\n" + HostKeyTrustService.ToDisplayFingerprint(normalizedFingerprint) + "\n\n" +
                                  "Nur mit Ja bestaetigen, wenn dieser Fingerprint vertrauenswuerdig ist.";
            if (MessageBox.Show(this, trustMessage, "c_shell Host-Key bestaetigen", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return false;
            }

            HostKeyTrustService.TrustHostKey(appSettings, normalizedHost, normalizedPort, normalizedAlgorithm, normalizedFingerprint);
            SaveSettingsToDisk(false);
            return true;
        }

        /// <summary>
        /// Returns true when the target path is blank or does not exist. Otherwise the user must
        /// confirm overwriting, with No as the default.
        /// </summary>
        private bool ConfirmOverwriteLocalFile(string localPath)
        {
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) return true;
            string message = "Lokale Datei existiert bereits und wird erst nach erfolgreichem Download ersetzt:\n\n" + localPath + "\n\nUeberschreiben?";
            return MessageBox.Show(this, message, "c_shell Download", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        /// <summary>
        /// Checks the current fields before any transfer dialog opens: host, user, port in
        /// 1..65535, and either an existing key file or a password. An empty password only triggers
        /// a question, because the server may still accept the login.
        /// </summary>
        private bool ValidateTransferProfile()
        {
            ConnectionProfile profile = BuildConnectionProfileFromUi();
            string host = SafeText(profile.Host, string.Empty).Trim();
            string user = SafeText(profile.User, string.Empty).Trim();
            string portText = SafeText(profile.Port, "22").Trim();

            if (string.IsNullOrWhiteSpace(host))
            {
                MessageBox.Show(this, "Bitte zuerst einen Host eintragen oder ein Profil wählen.", "c_shell Transfer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                hostBox.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(user))
            {
                MessageBox.Show(this, "Bitte zuerst einen Benutzer eintragen oder ein Profil wählen.", "c_shell Transfer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                userBox.Focus();
                return false;
            }
            int port;
            if (!int.TryParse(portText, out port) || port <= 0 || port > 65535)
            {
                MessageBox.Show(this, "Der SSH-Port ist ungültig.", "c_shell Transfer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                portBox.Focus();
                return false;
            }
            if (IsKeyAuth(profile.AuthMethod))
            {
                if (string.IsNullOrWhiteSpace(profile.PrivateKeyPath))
                {
                    MessageBox.Show(this, "Private-Key-Login ist aktiv, aber es ist keine Key-Datei eingetragen.", "c_shell Transfer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                if (!File.Exists(profile.PrivateKeyPath))
                {
                    MessageBox.Show(this, "Die Private-Key-Datei wurde nicht gefunden:\n\n" + profile.PrivateKeyPath, "c_shell Transfer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            else if (string.IsNullOrEmpty(profile.Password))
            {
                if (MessageBox.Show(this, "Für diesen Transfer ist kein Passwort eingetragen. Trotzdem versuchen?", "c_shell Transfer", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Transfers use the quick-connect fields, not the live session. Each one opens its own
        /// connection through FileTransferService with the same host-key check and keep-alive
        /// settings.
        /// </summary>
        private async void OnSftpUploadClick(object sender, EventArgs e)
        {
            if (!ValidateTransferProfile()) return;
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                openDialog.Title = "Lokale Datei für SFTP Upload wählen";
                if (openDialog.ShowDialog(this) != DialogResult.OK) return;
                // The default remote target is the file name in the login's current directory, for
                // example "./report.txt".
                string defaultRemote = "./" + Path.GetFileName(openDialog.FileName);
                using (InputPromptForm prompt = new InputPromptForm("SFTP Upload", "Remote-Zielpfad:", defaultRemote))
                {
                    if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.InputValue)) return;
                    await RunSftpUploadAsync(openDialog.FileName, prompt.InputValue.Trim());
                }
            }
        }

        private async void OnSftpDownloadClick(object sender, EventArgs e)
        {
            if (!ValidateTransferProfile()) return;
            using (InputPromptForm prompt = new InputPromptForm("SFTP Download", "Remote-Quelldatei:", "./datei.txt"))
            {
                if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.InputValue)) return;
                using (SaveFileDialog saveDialog = new SaveFileDialog())
                {
                    saveDialog.Title = "Lokales Ziel für SFTP Download wählen";
                    // Backslashes are turned into slashes before the name is taken, so
                    // "./logs\app.txt" suggests "app.txt" as the local name.
                    saveDialog.FileName = Path.GetFileName(prompt.InputValue.Replace('\\', '/'));
                    if (saveDialog.ShowDialog(this) != DialogResult.OK) return;
                    await RunSftpDownloadAsync(prompt.InputValue.Trim(), saveDialog.FileName);
                }
            }
        }

        private async void OnScpUploadClick(object sender, EventArgs e)
        {
            if (!ValidateTransferProfile()) return;
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                openDialog.Title = "Lokale Datei für SCP Upload wählen";
                if (openDialog.ShowDialog(this) != DialogResult.OK) return;
                string defaultRemote = "./" + Path.GetFileName(openDialog.FileName);
                using (InputPromptForm prompt = new InputPromptForm("SCP Upload", "Remote-Zielpfad:", defaultRemote))
                {
                    if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.InputValue)) return;
                    await RunScpUploadAsync(openDialog.FileName, prompt.InputValue.Trim());
                }
            }
        }

        private async void OnScpDownloadClick(object sender, EventArgs e)
        {
            if (!ValidateTransferProfile()) return;
            using (InputPromptForm prompt = new InputPromptForm("SCP Download", "Remote-Quelldatei:", "./datei.txt"))
            {
                if (prompt.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(prompt.InputValue)) return;
                using (SaveFileDialog saveDialog = new SaveFileDialog())
                {
                    saveDialog.Title = "Lokales Ziel für SCP Download wählen";
                    saveDialog.FileName = Path.GetFileName(prompt.InputValue.Replace('\\', '/'));
                    if (saveDialog.ShowDialog(this) != DialogResult.OK) return;
                    await RunScpDownloadAsync(prompt.InputValue.Trim(), saveDialog.FileName);
                }
            }
        }

        /// <summary>
        /// Reports start and result in the terminal. Any exception from the transfer is shown as a
        /// warning line instead of escaping the async void click handler.
        /// </summary>
        private async Task RunSftpUploadAsync(string localPath, string remotePath)
        {
            ConnectionProfile profile = BuildConnectionProfileFromUi();
            AppendTerminalLine("SFTP Upload: " + localPath + " -> " + remotePath, Theme.Warning);
            try
            {
                // The validator gets the parsed port, falling back to 22, so trust lookups use the
                // same key as the transfer.
                await FileTransferService.SftpUploadAsync(profile, localPath, remotePath, CreateHostKeyValidator(SafeText(profile.Host, string.Empty), ParsePortOrDefault(profile.Port)), appSettings.EnableKeepAlive, appSettings.KeepAliveSeconds);
                AppendTerminalLine("SFTP Upload abgeschlossen.", Theme.Accent);
            }
            catch (Exception ex) { AppendTerminalLine("SFTP Upload fehlgeschlagen: " + ex.Message, Theme.Warning); }
        }

        private async Task RunSftpDownloadAsync(string remotePath, string localPath)
        {
            // The overwrite question comes before any connection is opened, so answering No costs
            // no network work.
            if (!ConfirmOverwriteLocalFile(localPath)) return;
            ConnectionProfile profile = BuildConnectionProfileFromUi();
            AppendTerminalLine("SFTP Download: " + remotePath + " -> " + localPath, Theme.Warning);
            try
            {
                await FileTransferService.SftpDownloadAsync(profile, remotePath, localPath, CreateHostKeyValidator(SafeText(profile.Host, string.Empty), ParsePortOrDefault(profile.Port)), appSettings.EnableKeepAlive, appSettings.KeepAliveSeconds);
                AppendTerminalLine("SFTP Download abgeschlossen.", Theme.Accent);
            }
            catch (Exception ex) { AppendTerminalLine("SFTP Download fehlgeschlagen: " + ex.Message, Theme.Warning); }
        }

        private async Task RunScpUploadAsync(string localPath, string remotePath)
        {
            ConnectionProfile profile = BuildConnectionProfileFromUi();
            AppendTerminalLine("SCP Upload: " + localPath + " -> " + remotePath, Theme.Warning);
            try
            {
                await FileTransferService.ScpUploadAsync(profile, localPath, remotePath, CreateHostKeyValidator(SafeText(profile.Host, string.Empty), ParsePortOrDefault(profile.Port)), appSettings.EnableKeepAlive, appSettings.KeepAliveSeconds);
                AppendTerminalLine("SCP Upload abgeschlossen.", Theme.Accent);
            }
            catch (Exception ex) { AppendTerminalLine("SCP Upload fehlgeschlagen: " + ex.Message, Theme.Warning); }
        }

        private async Task RunScpDownloadAsync(string remotePath, string localPath)
        {
            if (!ConfirmOverwriteLocalFile(localPath)) return;
            ConnectionProfile profile = BuildConnectionProfileFromUi();
            AppendTerminalLine("SCP Download: " + remotePath + " -> " + localPath, Theme.Warning);
            try
            {
                await FileTransferService.ScpDownloadAsync(profile, remotePath, localPath, CreateHostKeyValidator(SafeText(profile.Host, string.Empty), ParsePortOrDefault(profile.Port)), appSettings.EnableKeepAlive, appSettings.KeepAliveSeconds);
                AppendTerminalLine("SCP Download abgeschlossen.", Theme.Accent);
            }
            catch (Exception ex) { AppendTerminalLine("SCP Download fehlgeschlagen: " + ex.Message, Theme.Warning); }
        }

        /// <summary>
        /// Applies the options dialog to appSettings only on OK. Turning SavePasswords off clears
        /// the stored secrets at once. The font, menu captions, button states and the quick-connect
        /// record are then refreshed, and the settings are saved.
        /// </summary>
        private void OnSettingsClick(object sender, EventArgs e)
        {
            bool previousSavePasswords = appSettings.SavePasswords;
            using (OptionsForm dialog = new OptionsForm(appSettings, this.settingsPath))
            {
                dialog.OpenSettingsFolderRequested += OnOpenSettingsFolderClick;
                dialog.OpenSettingsFileRequested += OnOpenSettingsFileClick;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                dialog.ApplyTo(appSettings);
                if (!appSettings.SavePasswords && previousSavePasswords) ProfileService.ClearStoredPasswords(appSettings);
                ApplyTerminalFont();
                UpdateKeepAliveMenuText();
                UpdateLoggingMenuText();
                UpdateCommandAvailability();
                RememberLastQuickConnect();
                SaveSettingsToDisk(false);
                AppendTerminalLine("Einstellungen gespeichert.", Theme.Accent);
            }
        }

        /// <summary>
        /// Changes the stored setting only. The running session keeps the keep-alive it was created
        /// with, because it is passed to ConnectAsync when the session opens.
        /// </summary>
        private void OnToggleKeepAliveClick(object sender, EventArgs e)
        {
            appSettings.EnableKeepAlive = !appSettings.EnableKeepAlive;
            UpdateKeepAliveMenuText();
            SaveSettingsToDisk(false);
            AppendTerminalLine(appSettings.EnableKeepAlive ? "SSH KeepAlive aktiviert." : "SSH KeepAlive deaktiviert.", Theme.Accent);
        }

        private void OnToggleAutoReconnectClick(object sender, EventArgs e)
        {
            appSettings.ReconnectOnConnectionLost = !appSettings.ReconnectOnConnectionLost;
            // UpdateKeepAliveMenuText also rewrites the auto-reconnect caption, which is why the
            // keep-alive method is called here.
            UpdateKeepAliveMenuText();
            SaveSettingsToDisk(false);
            AppendTerminalLine(appSettings.ReconnectOnConnectionLost ? "Auto-Reconnect aktiviert." : "Auto-Reconnect deaktiviert.", Theme.Accent);
        }

        /// <summary>
        /// Turning logging off stops the current log immediately. Turning it on during a live
        /// session starts a log for the active profile's host, port and user.
        /// </summary>
        private void OnToggleLoggingClick(object sender, EventArgs e)
        {
            appSettings.EnableSessionLogging = !appSettings.EnableSessionLogging;
            UpdateLoggingMenuText();
            SaveSettingsToDisk(false);
            AppendTerminalLine(appSettings.EnableSessionLogging ? "Session-Logging aktiviert." : "Session-Logging deaktiviert.", Theme.Accent);
            if (!appSettings.EnableSessionLogging) StopSessionLogging();
            else if (connected && activeConnectionProfile != null) StartSessionLoggingIfEnabled(activeConnectionProfile, SafeText(activeConnectionProfile.Host, string.Empty), ParsePortOrDefault(activeConnectionProfile.Port), SafeText(activeConnectionProfile.User, string.Empty));
        }

        private void UpdateLoggingMenuText()
        {
            if (loggingToggleMenuItem != null)
                loggingToggleMenuItem.Text = appSettings.EnableSessionLogging ? "Session-Logging deaktivieren" : "Session-Logging aktivieren";
        }

        private void UpdateKeepAliveMenuText()
        {
            if (keepAliveToggleMenuItem != null)
                keepAliveToggleMenuItem.Text = appSettings.EnableKeepAlive ? "KeepAlive deaktivieren" : "KeepAlive aktivieren";
            if (reconnectToggleMenuItem != null)
                reconnectToggleMenuItem.Text = appSettings.ReconnectOnConnectionLost ? "Auto-Reconnect deaktivieren" : "Auto-Reconnect aktivieren";
        }

        /// <summary>
        /// Saves the current state and makes sure the file exists before asking the shell to open
        /// it, so the editor never shows stale or missing settings.
        /// </summary>
        private void OnOpenSettingsFileClick(object sender, EventArgs e)
        {
            try
            {
                RememberLastQuickConnect();
                SaveSettingsToDisk(false);
                if (!File.Exists(this.settingsPath)) this.settingsService.Save(appSettings);
                ApplicationFolderService.OpenFile(this.settingsPath);
                statusHint.Text = "Settings-Datei geöffnet";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Settings-Datei konnte nicht geöffnet werden:\n\n" + ex.Message, "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnShowSettingsPathClick(object sender, EventArgs e) { MessageBox.Show(this, this.settingsPath, "c_shell settings.json", MessageBoxButtons.OK, MessageBoxIcon.Information); }

        private void OnOpenSettingsFolderClick(object sender, EventArgs e)
        {
            try
            {
                ApplicationFolderService.OpenFolder(this.settingsFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Settings-Ordner konnte nicht geöffnet werden:\n\n" + ex.Message, "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnOpenLogsFolderClick(object sender, EventArgs e)
        {
            try
            {
                ApplicationFolderService.OpenFolder(this.logsFolder);
                statusHint.Text = "Logs-Ordner geöffnet";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Logs-Ordner konnte nicht geöffnet werden:\n\n" + ex.Message, "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnOpenAppDataFolderClick(object sender, EventArgs e)
        {
            try
            {
                ApplicationFolderService.OpenFolder(this.settingsFolder);
                statusHint.Text = "c_shell AppData-Ordner geöffnet";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "c_shell AppData-Ordner konnte nicht geöffnet werden:\n\n" + ex.Message, "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Restores the default size of 1280x800 and a splitter at 310, clears both maximize flags,
        /// and saves.
        /// </summary>
        private void OnResetLayoutClick(object sender, EventArgs e)
        {
            appSettings.WindowWidth = 1280;
            appSettings.WindowHeight = 800;
            appSettings.WindowMaximized = false;
            appSettings.StartMaximized = false;
            appSettings.SplitterDistance = 310;
            Size = new Size(appSettings.WindowWidth, appSettings.WindowHeight);
            WindowState = FormWindowState.Normal;
            ApplySafeSplitterDistance();
            SaveSettingsToDisk(false);
            AppendTerminalLine("Layout zurückgesetzt.", Theme.Accent);
        }

        private void OnAboutClick(object sender, EventArgs e)
        {
            using (AboutForm dialog = new AboutForm(this.settingsPath))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Steps the stored size by delta and clamps it to 8..28. A size of 27.5 plus 1 becomes 28,
        /// so repeated presses stop at the bounds.
        /// </summary>
        private void ChangeTerminalFontSize(int delta)
        {
            float current = appSettings.TerminalFontSize;
            float next = current + delta;
            if (next < 8f) next = 8f;
            if (next > 28f) next = 28f;
            appSettings.TerminalFontSize = next;
            ApplyTerminalFont();
            SaveSettingsToDisk(false);
            AppendTerminalLine("Terminal-Schriftgröße: " + next.ToString("0.0"), Theme.Muted);
        }

        /// <summary>
        /// Starts a log only when logging is enabled and none is running, so a session never writes
        /// two logs at once. A failure to start is reported and the session continues without
        /// logging.
        /// </summary>
        private void StartSessionLoggingIfEnabled(ConnectionProfile profile, string host, int port, string user)
        {
            if (!appSettings.EnableSessionLogging || sessionLogger == null || sessionLogger.IsActive) return;
            try
            {
                sessionLogger.Start(this.logsFolder, host, port, user);
                AppendTerminalLine("Session-Logging aktiv: " + sessionLogger.LogFilePath, Theme.Muted);
                statusHint.Text = "Logging aktiv";
            }
            catch (Exception ex)
            {
                AppendTerminalLine("Session-Logging konnte nicht gestartet werden: " + ex.Message, Theme.Warning);
            }
        }

        /// <summary>
        /// Stops the log and shows its file name. The path is read before Stop, in case stopping
        /// clears it.
        /// </summary>
        private void StopSessionLogging()
        {
            if (sessionLogger == null || !sessionLogger.IsActive) return;
            string path = sessionLogger.LogFilePath;
            sessionLogger.Stop();
            if (!string.IsNullOrEmpty(path)) statusHint.Text = "Log gespeichert: " + Path.GetFileName(path);
        }

        /// <summary>
        /// Derives every enabled state from the three state flags and the fields. Connect is
        /// available only when idle. Disconnect is available while connected, connecting or
        /// reconnecting, so a retry loop can be cancelled. Transfers need no attempt in progress
        /// plus a non-empty host and user. The key button works only in key mode while idle.
        /// </summary>
        private void UpdateCommandAvailability()
        {
            bool quickEditable = !connected && !connectInProgress && !reconnectInProgress;
            bool disconnectAvailable = connected || connectInProgress || reconnectInProgress;
            bool reconnectAvailable = !connectInProgress && !reconnectInProgress;
            bool hasProfileSource = !connectInProgress && !reconnectInProgress && !string.IsNullOrWhiteSpace(hostBox == null ? "" : hostBox.Text) && !string.IsNullOrWhiteSpace(userBox == null ? "" : userBox.Text);
            bool keyMode = authMethodBox != null && authMethodBox.SelectedIndex == 1;

            SetEnabled(connectButton, quickEditable);
            SetEnabled(disconnectButton, disconnectAvailable);
            SetEnabled(keyButton, keyMode && quickEditable);
            SetEnabled(connectToolButton, quickEditable);
            SetEnabled(disconnectToolButton, disconnectAvailable);
            SetEnabled(reconnectToolButton, reconnectAvailable);
            SetEnabled(connectMenuItem, quickEditable);
            SetEnabled(disconnectMenuItem, disconnectAvailable);
            SetEnabled(reconnectMenuItem, reconnectAvailable);
            SetEnabled(sftpUploadMenuItem, hasProfileSource);
            SetEnabled(sftpDownloadMenuItem, hasProfileSource);
            SetEnabled(scpUploadMenuItem, hasProfileSource);
            SetEnabled(scpDownloadMenuItem, hasProfileSource);
            SetEnabled(saveProfileToolButton, !connectInProgress);
            SetEnabled(optionsToolButton, !connectInProgress);
        }

        private static void SetEnabled(Control control, bool enabled)
        {
            if (control != null) control.Enabled = enabled;
        }

        private static void SetEnabled(ToolStripItem item, bool enabled)
        {
            if (item != null) item.Enabled = enabled;
        }

        /// <summary>
        /// Returns the port, or 22 for text that does not parse or lies outside 1..65535, for
        /// example "abc" or "70000".
        /// </summary>
        private static int ParsePortOrDefault(string value)
        {
            int port;
            if (!int.TryParse(value, out port) || port <= 0 || port > 65535) return 22;
            return port;
        }

        private void UpdateTerminalModeLabel()
        {
            if (terminalModeLabel != null)
            {
                terminalModeLabel.Text = connected ? "Live-Shell aktiv" : "Bereit";
                terminalModeLabel.ForeColor = connected ? Theme.Accent : Theme.Muted;
            }
        }

        /// <summary>
        /// Reports a settings file that failed to load, with its backup path and error, and the
        /// number of migrated secrets. It runs from Shown, so the message box has a visible owner.
        /// </summary>
        private void NotifyStartupWarnings()
        {
            if (settingsService != null && settingsService.LastLoadHadError)
            {
                string backup = string.IsNullOrWhiteSpace(settingsService.LastCorruptSettingsPath) ? "unbekannt" : settingsService.LastCorruptSettingsPath;
                AppendTerminalLine("Warnung: settings.json konnte nicht geladen werden. Eine Sicherung wurde angelegt:", Theme.Warning);
                AppendTerminalLine("  " + backup, Theme.Muted);
                AppendTerminalLine("Fehler: " + settingsService.LastLoadErrorMessage, Theme.Muted);
                MessageBox.Show(this, "settings.json konnte nicht geladen werden. c_shell startet mit Standardwerten.\n\nSicherung:\n" + backup + "\n\nFehler:\n" + settingsService.LastLoadErrorMessage, "c_shell Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            if (legacySecretMigrationCount > 0)
            {
                AppendTerminalLine(legacySecretMigrationCount + " alte Klartext-Secret-Werte wurden per Windows DPAPI migriert.", Theme.Warning);
            }
        }

        /// <summary>
        /// Stops the keep-alive timer first, so no tick can start a reconnect during shutdown. It
        /// then cancels reconnects, closes the session and the log, and saves the quick-connect
        /// values and the window layout.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (keepAliveMonitorTimer != null) { keepAliveMonitorTimer.Stop(); keepAliveMonitorTimer.Dispose(); keepAliveMonitorTimer = null; }
            CancelPendingReconnect(false);
            DisconnectSsh(false);
            StopSessionLogging();
            RememberLastQuickConnect();
            RememberWindowSettings(true);
            SaveSettingsToDisk(false);
        }

        /// <summary>
        /// Records the quick-connect fields as the last-used values. Secrets are stored through
        /// PasswordProtector.Protect only when SavePasswords is on, and the key path is kept only
        /// in key mode. It does nothing while a profile is being loaded.
        /// </summary>
        private void RememberLastQuickConnect()
        {
            if (appSettings == null || loadingProfile) return;
            appSettings.LastHost = hostBox.Text.Trim();
            appSettings.LastPort = string.IsNullOrWhiteSpace(portBox.Text) ? SafeText(appSettings.DefaultPort, "22") : portBox.Text.Trim();
            appSettings.LastUser = userBox.Text.Trim();
            bool keyMode = authMethodBox != null && authMethodBox.SelectedIndex == 1;
            // Syncs the box text into the matching quick secret first, in case it changed without
            // the text-changed handler running.
            if (keyMode) quickPrivateKeyPassphrase = passwordBox.Text; else quickPassword = passwordBox.Text;
            appSettings.LastAuthMethod = keyMode ? "key" : "password";
            appSettings.LastPassword = !keyMode && appSettings.SavePasswords ? PasswordProtector.Protect(quickPassword) : string.Empty;
            appSettings.LastPrivateKeyPath = keyMode ? quickPrivateKeyPath : string.Empty;
            appSettings.LastPrivateKeyPassphrase = keyMode && appSettings.SavePasswords ? PasswordProtector.Protect(quickPrivateKeyPassphrase) : string.Empty;
        }

        /// <summary>
        /// Position and size are recorded only in the Normal state, so maximized bounds do not
        /// replace the restore bounds. The maximized flag is written only when includeState is
        /// true, which happens at form closing. Splitter positions below 285 are not saved,
        /// matching the threshold in ApplySafeSplitterDistance.
        /// </summary>
        private void RememberWindowSettings(bool includeState)
        {
            if (appSettings == null || !appSettings.RememberWindowLayout) return;
            if (includeState) appSettings.WindowMaximized = WindowState == FormWindowState.Maximized;
            if (WindowState == FormWindowState.Normal)
            {
                appSettings.WindowX = Location.X;
                appSettings.WindowY = Location.Y;
                appSettings.WindowWidth = Size.Width;
                appSettings.WindowHeight = Size.Height;
            }
            if (mainSplit != null && mainSplit.SplitterDistance > 0 && mainSplit.SplitterDistance >= 285)
            {
                appSettings.SplitterDistance = mainSplit.SplitterDistance;
            }
        }

        private AppSettings LoadSettingsFromDisk()
        {
            return this.settingsService.Load();
        }

        /// <summary>
        /// Enforces the password policy on every save: with SavePasswords off, stored secrets are
        /// cleared; with it on, leftover old-format secrets are migrated. Write errors are always
        /// shown in a message box, and a success message appears only on request.
        /// </summary>
        private void SaveSettingsToDisk(bool showMessage)
        {
            try
            {
                if (!appSettings.SavePasswords)
                {
                    ProfileService.ClearStoredPasswords(appSettings);
                }
                else
                {
                    int migrated = ProfileService.MigrateLegacySecrets(appSettings);
                    if (migrated > 0) statusHint.Text = migrated + " alte Secret-Werte migriert";
                }
                this.settingsService.Save(appSettings);
                statusHint.Text = "Settings gespeichert";
                if (showMessage) MessageBox.Show(this, "Settings gespeichert:\n\n" + this.settingsPath, "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "Settings konnten nicht gespeichert werden:\n\n" + ex.Message, "c_shell", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Selects the first list entry matching user, host and port. Setting SelectedIndex fires
        /// OnProfileSelected, which loads that entry into the fields.
        /// </summary>
        private void SelectProfile(string user, string host, string port)
        {
            for (int i = 0; i < profileList.Items.Count; i++)
            {
                if (ProfileService.SameProfile(profileList.Items[i] as ConnectionProfile, user, host, port)) { profileList.SelectedIndex = i; return; }
            }
        }

        /// <summary>
        /// Returns the fallback only for null or empty strings. Whitespace-only text is returned as
        /// it is, which is why callers add Trim where it matters.
        /// </summary>
        private string SafeText(string value, string fallback)
        {
            if (!string.IsNullOrEmpty(value)) return value;
            return fallback;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the form a client size of 1250x780 that BuildUserInterface later replaces with its
        /// own size.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1250, 780);
            this.Name = "MainForm";
            this.Text = "c_shell";
        }
    }
}
