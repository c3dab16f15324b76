/*
 * Main window and tray presence of the decoy-file monitor: it collects the file list and response
 * settings, arms and disarms a FileAccessMonitor built over a shared WfpFirewall, and shows
 * firewall, arming and audit-journal state in a colored banner and tray icon. Start-up runs in two
 * steps. The Load handler loads saved settings, applies command-line overrides, validates paths
 * and decides on auto-arm and hiding. The Shown handler then acts on the warning or hide request
 * that Load left behind. Monitor events and IPC restore requests may arrive off the UI thread and
 * are marshaled back with BeginInvoke before they touch controls, and every action that can change
 * firewall or audit state ends with RefreshSystemStatusBanner so the banner, buttons and tray menu
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DecoyBell
{
    /// <summary>
    /// Owns the firewall wrapper, the monitor, the three icons and the IPC server, and releases
    /// them in Dispose; all control access happens on the UI thread.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Single firewall instance shared with the monitor, so blocks the monitor applies and the
        /// restore and status calls made here go through the same object.
        /// </summary>
        private readonly WfpFirewall _wfp;
        /// <summary>
        /// Its FileAccessed and WatcherError events are subscribed in the constructor, before any
        /// arming can happen.
        /// </summary>
        private readonly FileAccessMonitor _monitor;
        private readonly StartupOptions _startup;
        private readonly Icon _iconIdle;
        private readonly Icon _iconArmed;
        private readonly Icon _iconBlocked;
        /// <summary>
        /// Stays null when the IPC server fails to start in OnFormLoad; Dispose checks for that.
        /// </summary>
        private DecoyBellIpcServer _ipcServer;

        /// <summary>
        /// Set only while an alert dialog is open modally, so an IPC restore can tell that dialog
        /// the network came back.
        /// </summary>
        private AlertForm _activeAlertForm;

        // Persisted / loaded settings
        private AppSettings _loadedSettings;
        /// <summary>
        /// True when loading saved settings threw; this keeps the window visible at start-up so the
        /// failure can be seen.
        /// </summary>
        private bool _settingsLoadFailed;
        /// <summary>
        /// Set by OnFormLoad and consumed once by OnFormShown, because the window is not on screen
        /// yet while Load runs.
        /// </summary>
        private bool _pendingMinimizeToTray;
        /// <summary>
        /// Built in OnFormLoad when auto-arm was skipped for invalid paths, shown once from
        /// OnFormShown and then cleared.
        /// </summary>
        private string _pendingStartupWarningMessage;

        // UI Components
        private Panel _bannerPanel;
        private Label _lblBannerTitle;
        private Label _lblBannerSub;

        private ListBox _lstFiles;
        private Button _btnAddFiles;
        private Button _btnRemoveFile;
        private Button _btnClearFiles;

        private ComboBox _cmbMode;
        private ComboBox _cmbScope;
        private TextBox _txtAllowlist;
        private CheckBox _chkRunAtSignIn;
        private CheckBox _chkAutoArmOnStartup;
        private CheckBox _chkStartMinimized;
        private Button _btnSaveSettings;
        private Label _lblStartupTaskStatus;

        private Button _btnArmDisarm;
        private Button _btnRestoreNetwork;
        private Button _btnRecoverAudit;
        private Button _btnMinimizeTray;

        private ListView _lvEvents;
        private Button _btnCopyEvents;
        private Button _btnClearEvents;

        private NotifyIcon _trayIcon;
        private ToolStripMenuItem _trayMenuOpen;
        private ToolStripMenuItem _trayMenuDisarm;
        private ToolStripMenuItem _trayMenuRestoreNetwork;
        private ToolStripMenuItem _trayMenuRecoverAudit;
        private ToolStripMenuItem _trayMenuExit;

        /// <summary>
        /// Set only by the tray Exit item; it skips the exit confirmation for an active session
        /// block, but disarming on close still runs.
        /// </summary>
        private bool _forceExit;

        public MainForm(StartupOptions startup)
        {
            // A null options object falls back to defaults, so the rest of the form reads _startup
            // without null checks.
            _startup = startup ?? new StartupOptions();
            _wfp = new WfpFirewall();
            // The monitor receives the same firewall object that the restore and status queries
            // here use.
            _monitor = new FileAccessMonitor(_wfp);
            _monitor.FileAccessed += OnMonitorFileAccessed;
            _monitor.WatcherError += OnMonitorWatcherError;

            // Icons are built before InitializeLayout and InitializeTray because both assign the
            // idle icon.
            _iconIdle = IconHelper.CreateShieldIcon(ShieldState.Idle);
            _iconArmed = IconHelper.CreateShieldIcon(ShieldState.Armed);
            _iconBlocked = IconHelper.CreateShieldIcon(ShieldState.Blocked);

            InitializeLayout();
            InitializeTray();

            // Load does the settings and auto-arm work, Shown handles the deferred warning or
            // hide, and FormClosing confirms the exit and disarms.
            Load += OnFormLoad;
            Shown += OnFormShown;
            FormClosing += OnFormClosing;
        }

        private void InitializeLayout()
        {
            Text = "DecoyBell (WFP Standalone)";
            Icon = _iconIdle;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9.0f);
            // The minimum size keeps the fixed-height rows above the log usable; only the log row
            // grows with the window.
            MinimumSize = new Size(800, 650);
            ClientSize = new Size(860, 690);

            // 1. Status Banner
            _bannerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(14, 8, 14, 8),
                BackColor = Color.FromArgb(46, 125, 50)
            };

            // Docked to the top of the banner, with the subtitle filling the space below it.
            _lblBannerTitle = new Label
            {
                Dock = DockStyle.Top,
                Height = 24,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                Text = "IDLE — Ready to monitor"
            };

            _lblBannerSub = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(232, 245, 233),
                Font = new Font("Segoe UI", 8.5f),
                Text = "Add local NTFS files, choose a WFP response mode, and click Arm Monitoring."
            };

            // The title is added after the subtitle so it docks first: WinForms docks controls in
            // reverse order of addition, giving the title the top 24 pixels and letting the
            // subtitle fill the rest.
            _bannerPanel.Controls.Add(_lblBannerSub);
            _bannerPanel.Controls.Add(_lblBannerTitle);

            // Main content panel
            var contentPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 1,
                RowCount = 5
            };

            // Four fixed-height rows hold the files, settings, startup and action sections, and
            // the last row takes all remaining height for the log, so resizing the window only
            // grows the log.
            contentPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 138)); // Files
            contentPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 126)); // Settings
            contentPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));  // Persistence
            contentPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));  // Actions
            contentPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));  // Log

            // 2. Files Group
            var grpFiles = new GroupBox
            {
                Text = "Monitored Files (fixed local NTFS drives, no symlinks/junctions)",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };

            var fileGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            fileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fixed 118-pixel column fits the 104-pixel buttons plus the panel's 6-pixel left
            // padding.
            fileGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));

            // Multi-select lets Remove delete several entries in one click.
            _lstFiles = new ListBox
            {
                Dock = DockStyle.Fill,
                HorizontalScrollbar = true,
                SelectionMode = SelectionMode.MultiExtended
            };

            var filePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(6, 0, 0, 0)
            };

            _btnAddFiles = new Button { Text = "Add Files...", Width = 104, Height = 28 };
            _btnAddFiles.Click += OnAddFilesClicked;

            _btnRemoveFile = new Button { Text = "Remove", Width = 104, Height = 28 };
            _btnRemoveFile.Click += OnRemoveFileClicked;

            _btnClearFiles = new Button { Text = "Clear All", Width = 104, Height = 28 };
            _btnClearFiles.Click += OnClearFilesClicked;

            filePanel.Controls.Add(_btnAddFiles);
            filePanel.Controls.Add(_btnRemoveFile);
            filePanel.Controls.Add(_btnClearFiles);

            fileGrid.Controls.Add(_lstFiles, 0, 0);
            fileGrid.Controls.Add(filePanel, 1, 0);
            grpFiles.Controls.Add(fileGrid);

            // 3. Settings Group
            var grpSettings = new GroupBox
            {
                Text = "Protection Settings",
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 6, 10, 6)
            };

            var settingsGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3
            };
            settingsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            settingsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
            settingsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));

            var lblMode = new Label { Text = "Response Mode:", TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            _cmbMode = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Item order must match the MonitorMode values, because the selected index is cast
            // straight to and from MonitorMode when arming, saving and loading settings.
            _cmbMode.Items.Add("WFP Persistent Block — blocks all network traffic; survives reboot until restored");
            _cmbMode.Items.Add("WFP Session Block — blocks all network traffic; auto-reverts on exit or reboot");
            _cmbMode.Items.Add("Alert Only — log and notify continuously without blocking network");
            _cmbMode.SelectedIndex = 0;

            var lblScope = new Label { Text = "Trigger Scope:", TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            _cmbScope = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Item order must match the TriggerScope values for the same reason: the selected
            // index is cast directly to and from TriggerScope.
            _cmbScope.Items.Add("Content & Modify (Recommended — ReadData, Write, Delete; skips metadata scans)");
            _cmbScope.Items.Add("All Access (Paranoid — any Event 4663 including ReadAttributes / Explorer icons)");
            _cmbScope.SelectedIndex = 0;

            var lblAllow = new Label { Text = "Allowlist Processes:", TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
            _txtAllowlist = new TextBox
            {
                Dock = DockStyle.Fill
            };
            var toolTip = new ToolTip();
            // The tooltip describes the format that ParseAllowlist splits on.
            toolTip.SetToolTip(_txtAllowlist, "Optional comma- or semicolon-separated executable names or full paths to ignore (e.g. MsMpEng.exe; SearchProtocolHost.exe).");

            settingsGrid.Controls.Add(lblMode, 0, 0);
            settingsGrid.Controls.Add(_cmbMode, 1, 0);
            settingsGrid.Controls.Add(lblScope, 0, 1);
            settingsGrid.Controls.Add(_cmbScope, 1, 1);
            settingsGrid.Controls.Add(lblAllow, 0, 2);
            settingsGrid.Controls.Add(_txtAllowlist, 1, 2);
            grpSettings.Controls.Add(settingsGrid);

            // 4. Persistence & Startup Group
            var grpPersistence = new GroupBox
            {
                Text = "Persistence && Windows Startup (stored in Admin-only %ProgramData%\\FileMon\\settings.json)",
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 4, 10, 4)
            };

            var persistenceGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2
            };
            persistenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            persistenceGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            persistenceGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            persistenceGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var chkPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0)
            };

            _chkRunAtSignIn = new CheckBox
            {
                Text = "Run elevated at Windows sign-in",
                AutoSize = true,
                Margin = new Padding(0, 3, 18, 0)
            };

            _chkAutoArmOnStartup = new CheckBox
            {
                Text = "Auto-arm on launch",
                AutoSize = true,
                Margin = new Padding(0, 3, 18, 0)
            };

            _chkStartMinimized = new CheckBox
            {
                Text = "Start minimized to tray",
                AutoSize = true,
                Margin = new Padding(0, 3, 0, 0)
            };

            chkPanel.Controls.Add(_chkRunAtSignIn);
            chkPanel.Controls.Add(_chkAutoArmOnStartup);
            chkPanel.Controls.Add(_chkStartMinimized);

            _btnSaveSettings = new Button
            {
                Text = "Save Settings",
                Dock = DockStyle.Fill,
                Margin = new Padding(6, 2, 0, 2)
            };
            _btnSaveSettings.Click += OnSaveSettingsClicked;

            _lblStartupTaskStatus = new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(69, 90, 100),
                Font = new Font("Segoe UI", 8.25f),
                Text = "Startup task: Not checked yet"
            };

            persistenceGrid.Controls.Add(chkPanel, 0, 0);
            persistenceGrid.Controls.Add(_btnSaveSettings, 1, 0);
            persistenceGrid.Controls.Add(_lblStartupTaskStatus, 0, 1);
            // The status label spans both columns so long task messages get the full width before
            // the ellipsis.
            persistenceGrid.SetColumnSpan(_lblStartupTaskStatus, 2);
            grpPersistence.Controls.Add(persistenceGrid);

            // 5. Actions Group
            var actionPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 6, 0, 6)
            };

            _btnArmDisarm = new Button
            {
                Text = "Arm Monitoring",
                Width = 160,
                Dock = DockStyle.Left,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                BackColor = Color.FromArgb(21, 101, 192),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnArmDisarm.Click += OnArmDisarmClicked;

            var pad1 = new Panel { Width = 10, Dock = DockStyle.Left };

            _btnRestoreNetwork = new Button
            {
                Text = "Restore Network",
                Width = 155,
                Dock = DockStyle.Left,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                BackColor = Color.FromArgb(46, 125, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnRestoreNetwork.Click += OnRestoreNetworkClicked;

            var pad2 = new Panel { Width = 10, Dock = DockStyle.Left };

            // Starts disabled; RefreshSystemStatusBanner enables it only while an audit journal is
            // pending and monitoring is not armed.
            _btnRecoverAudit = new Button
            {
                Text = "Recover Audit State",
                Width = 165,
                Dock = DockStyle.Left,
                Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
                BackColor = Color.FromArgb(230, 81, 0),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnRecoverAudit.Click += OnRecoverAuditClicked;

            _btnMinimizeTray = new Button
            {
                Text = "Hide to Tray",
                Width = 110,
                Dock = DockStyle.Right
            };
            _btnMinimizeTray.Click += OnMinimizeToTrayClicked;

            // Hide to Tray docks right. The left-docked controls are added in reverse, so Arm,
            // which is added last, docks first and ends up leftmost, followed by a spacer,
            // Restore, another spacer and Recover.
            actionPanel.Controls.Add(_btnMinimizeTray);
            actionPanel.Controls.Add(_btnRecoverAudit);
            actionPanel.Controls.Add(pad2);
            actionPanel.Controls.Add(_btnRestoreNetwork);
            actionPanel.Controls.Add(pad1);
            actionPanel.Controls.Add(_btnArmDisarm);

            // 6. Activity Log Group
            var grpEvents = new GroupBox
            {
                Text = "Activity && Alert Log",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };

            _lvEvents = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            // These five columns match the five fields AppendLog writes and the sub-item indexes
            // OnCopyEventsClicked reads.
            _lvEvents.Columns.Add("Time", 90);
            _lvEvents.Columns.Add("File / Source", 200);
            _lvEvents.Columns.Add("Application", 160);
            _lvEvents.Columns.Add("PID", 65);
            _lvEvents.Columns.Add("Access / Details", 280);

            // The footer docks to the bottom of the group, and its two buttons are placed by
            // absolute position inside it.
            var logFooter = new Panel { Dock = DockStyle.Bottom, Height = 32, Padding = new Padding(0, 4, 0, 0) };

            _btnCopyEvents = new Button { Text = "Copy Log", Width = 90, Height = 25, Left = 0, Top = 5 };
            _btnCopyEvents.Click += OnCopyEventsClicked;

            _btnClearEvents = new Button { Text = "Clear Log", Width = 90, Height = 25, Left = 98, Top = 5 };
            _btnClearEvents.Click += OnClearEventsClicked;

            logFooter.Controls.Add(_btnCopyEvents);
            logFooter.Controls.Add(_btnClearEvents);
            // The list is added before the footer, so the footer docks to the bottom first and the
            // list fills what is left.
            grpEvents.Controls.Add(_lvEvents);
            grpEvents.Controls.Add(logFooter);

            contentPanel.Controls.Add(grpFiles, 0, 0);
            contentPanel.Controls.Add(grpSettings, 0, 1);
            contentPanel.Controls.Add(grpPersistence, 0, 2);
            contentPanel.Controls.Add(actionPanel, 0, 3);
            contentPanel.Controls.Add(grpEvents, 0, 4);

            // The banner is added last so it docks at the top before the content panel fills the
            // rest of the window.
            Controls.Add(contentPanel);
            Controls.Add(_bannerPanel);
        }

        private void InitializeTray()
        {
            var trayMenu = new ContextMenuStrip();
            _trayMenuOpen = new ToolStripMenuItem("Open DecoyBell");
            // Open and the icon double-click both go through RestoreFromTray, which also handles a
            // minimized window.
            _trayMenuOpen.Click += (s, ev) => RestoreFromTray();

            _trayMenuDisarm = new ToolStripMenuItem("Disarm Monitoring");
            // Starts disabled; ArmMonitoring enables it and DisarmMonitoring disables it again.
            _trayMenuDisarm.Enabled = false;
            _trayMenuDisarm.Click += (s, ev) => DisarmMonitoring(true);

            _trayMenuRestoreNetwork = new ToolStripMenuItem("Restore Network");
            _trayMenuRestoreNetwork.Click += OnRestoreNetworkClicked;

            _trayMenuRecoverAudit = new ToolStripMenuItem("Recover Audit State");
            // Enabled and disabled together with the Recover button by RefreshSystemStatusBanner.
            _trayMenuRecoverAudit.Enabled = false;
            _trayMenuRecoverAudit.Click += OnRecoverAuditClicked;

            _trayMenuExit = new ToolStripMenuItem("Exit");
            _trayMenuExit.Click += (s, ev) =>
            {
                // The flag is set before Close so OnFormClosing skips its confirmation prompt for
                // this close.
                _forceExit = true;
                Close();
            };

            trayMenu.Items.Add(_trayMenuOpen);
            trayMenu.Items.Add(_trayMenuDisarm);
            trayMenu.Items.Add(_trayMenuRestoreNetwork);
            trayMenu.Items.Add(_trayMenuRecoverAudit);
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add(_trayMenuExit);

            // Made visible at construction, so the tray entry exists before any start-minimized
            // hide.
            _trayIcon = new NotifyIcon
            {
                Icon = _iconIdle,
                Text = "DecoyBell — Idle",
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, ev) => RestoreFromTray();
        }

        /// <summary>
        /// Applies saved settings first, then command-line overrides on top, then loads the
        /// start-up file list. It returns the paths that failed validation so the caller can block
        /// auto-arm. A null result from Load leaves the controls at their defaults without marking
        /// a failure.
        /// </summary>
        private List<string> LoadSettingsAndApplyStartupOptions()
        {
            _settingsLoadFailed = false;

            try
            {
                _loadedSettings = AppSettingsStore.Load();
                if (_loadedSettings != null)
                {
                    // The stored enum values become combo indexes directly, relying on the item
                    // order set in InitializeLayout.
                    _cmbMode.SelectedIndex = (int)_loadedSettings.GetMonitorMode();
                    _cmbScope.SelectedIndex = (int)_loadedSettings.GetTriggerScope();
                    _chkAutoArmOnStartup.Checked = _loadedSettings.AutoArmOnStartup;
                    _chkStartMinimized.Checked = _loadedSettings.StartMinimizedToTray;

                    // The saved allowlist is used only when the command line gave none, and an
                    // empty saved list leaves the box untouched.
                    if (!_startup.HasCliAllowlist && _loadedSettings.AllowlistProcesses.Count > 0)
                    {
                        _txtAllowlist.Text = string.Join("; ", _loadedSettings.AllowlistProcesses.ToArray());
                    }

                    AppendLog("Settings", "System", "-", string.Format("Loaded saved settings ({0} file(s)).", _loadedSettings.MonitoredFiles.Count));
                }
            }
            catch (Exception ex)
            {
                // Clearing the loaded settings makes later checks treat a failed load like having
                // no settings, while the flag keeps the window from starting hidden.
                _loadedSettings = null;
                _settingsLoadFailed = true;
                AppendLog("Settings Error", "Security", "-", "Could not load saved settings (using defaults): " + ex.Message);
            }

            // Overrides run after the saved values are applied, so the command line always wins
            // over the file.
            if (_startup.ModeOverride.HasValue)
            {
                _cmbMode.SelectedIndex = (int)_startup.ModeOverride.Value;
            }

            if (_startup.ScopeOverride.HasValue)
            {
                _cmbScope.SelectedIndex = (int)_startup.ScopeOverride.Value;
            }

            if (_startup.HasCliAllowlist)
            {
                _txtAllowlist.Text = string.Join("; ", _startup.Allowlist.ToArray());
            }

            var pendingValidationWarnings = new List<string>();
            // Command-line paths replace the saved list entirely rather than merging with it; with
            // neither source, no files are loaded.
            List<string> startupPaths = _startup.HasCliPaths
                ? _startup.Paths
                : (_loadedSettings == null ? null : _loadedSettings.MonitoredFiles);

            if (startupPaths != null)
            {
                foreach (string p in startupPaths)
                {
                    // Passing false logs invalid paths without dialogs while the form loads, and
                    // each rejected path is collected for the auto-arm decision.
                    if (!AddFilePathIfValid(p, false))
                    {
                        pendingValidationWarnings.Add(p);
                    }
                }
            }

            // Passing true makes the sign-in checkbox reflect the task as it is actually
            // registered.
            RefreshStartupTaskStatus(true);
            return pendingValidationWarnings;
        }

        /// <summary>
        /// Queries the task for this executable and writes a colored status line; with syncCheckbox
        /// set, the sign-in checkbox is also updated to match. The checks run in a fixed order and
        /// only the first problem is reported: not registered, then wrong account, then wrong
        /// executable, then disabled.
        /// </summary>
        private void RefreshStartupTaskStatus(bool syncCheckbox)
        {
            try
            {
                StartupTaskStatus status = StartupTaskManager.GetStatus(Application.ExecutablePath);
                if (syncCheckbox)
                {
                    // Checked only when the task is registered, enabled and owned by the current
                    // user; a task pointing at another executable still counts as checked, since
                    // saving updates it.
                    _chkRunAtSignIn.Checked = status.IsRegistered && status.IsEnabled && status.MatchesCurrentUser;
                }

                if (!status.IsRegistered)
                {
                    _lblStartupTaskStatus.ForeColor = Color.FromArgb(69, 90, 100);
                    _lblStartupTaskStatus.Text = "Startup task: Not registered";
                }
                else if (!status.MatchesCurrentUser)
                {
                    _lblStartupTaskStatus.ForeColor = Color.FromArgb(230, 81, 0);
                    _lblStartupTaskStatus.Text = string.Format(
                        "Startup task is registered for a different Windows account ({0}) — check 'Run elevated at Windows sign-in' and click Save Settings to reassign.",
                        status.RegisteredUserSid ?? "unknown");
                }
                else if (!status.MatchesCurrentExecutable)
                {
                    _lblStartupTaskStatus.ForeColor = Color.FromArgb(230, 81, 0);
                    _lblStartupTaskStatus.Text = string.Format(
                        "Startup task points to another path ({0}) — click Save Settings to update.",
                        status.RegisteredExecutablePath ?? "unknown");
                }
                else if (!status.IsEnabled)
                {
                    _lblStartupTaskStatus.ForeColor = Color.FromArgb(230, 81, 0);
                    _lblStartupTaskStatus.Text = "Startup task: Registered but disabled in Task Scheduler — click Save Settings to re-enable.";
                }
                else
                {
                    _lblStartupTaskStatus.ForeColor = Color.FromArgb(46, 125, 50);
                    _lblStartupTaskStatus.Text = @"Startup task: Registered (\FileMon\FileMon Startup — elevated logon task)";
                }
            }
            catch (Exception ex)
            {
                // A query exception is shown in the label instead of propagating, so start-up and
                // saving carry on, and the checkbox keeps its previous state.
                _lblStartupTaskStatus.ForeColor = Color.FromArgb(183, 28, 28);
                _lblStartupTaskStatus.Text = "Startup task status unavailable: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs once before the window appears: it starts IPC, loads settings, refreshes the banner
        /// and detects leftover state. It then decides on auto-arm and on starting minimized, and
        /// both decisions depend on every step before them.
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            try
            {
                // An IPC start failure is logged and tolerated, and _ipcServer then stays null.
                _ipcServer = new DecoyBellIpcServer(HandleIpcRestoreNetwork);
            }
            catch (Exception ex)
            {
                AppendLog("IPC Warning", "System", "-", "Could not start admin IPC server: " + ex.Message);
            }

            List<string> pendingStartupPathWarnings = LoadSettingsAndApplyStartupOptions();
            RefreshSystemStatusBanner();

            // Both leftover conditions are read once here and reused for logging, for the auto-arm
            // decision and for the minimize decision.
            bool hasPendingAudit = AuditStateStore.HasPendingState();
            WfpStatus wfpStatus = SafeGetWfpStatus();
            // A failed status query returns null and is treated as no active block.
            bool hasActiveWfpBlock = wfpStatus != null && wfpStatus.IsAnyBlockActive;

            if (hasPendingAudit)
            {
                AppendLog("Recovery", "System", "-", "Leftover audit rollback journal detected. Click 'Recover Audit State' to validate and restore it.");
            }

            if (hasActiveWfpBlock)
            {
                AppendLog("WFP", "Network", "-",
                    string.Format("Active DecoyBell WFP network block detected ({0} persistent, {1} dynamic filter(s)). Click 'Restore Network' to lift it.",
                        wfpStatus.PersistentFilterCount, wfpStatus.DynamicFilterCount));
            }

            // NoAutoArm overrides both the command-line AutoArm flag and the saved preference.
            bool shouldAutoArm = !_startup.NoAutoArm &&
                                 (_startup.AutoArm || (_loadedSettings != null && _loadedSettings.AutoArmOnStartup));

            bool startupArmSucceeded = false;

            // Any invalid configured path cancels auto-arm entirely rather than arming with the
            // files that remain. Only the first five paths go into the dialog text: with seven
            // failures the dialog shows the count 7 and five paths, while the log holds all seven.
            if (shouldAutoArm && pendingStartupPathWarnings.Count > 0)
            {
                string warning = string.Format("Auto-arm skipped because {0} configured file path(s) failed validation.", pendingStartupPathWarnings.Count);
                AppendLog("Startup", "System", "-", warning);
                var previewList = pendingStartupPathWarnings.GetRange(0, Math.Min(pendingStartupPathWarnings.Count, 5));
                _pendingStartupWarningMessage = warning + "\r\n\r\n" + string.Join("\r\n", previewList.ToArray()) +
                                                "\r\n\r\nThe event log lists every rejected path and its error. Review the selection before arming.";
            }
            else if (shouldAutoArm && !hasPendingAudit && !hasActiveWfpBlock)
            {
                // Reached only when no journal is pending and no block is active; those two cases
                // were logged above and need a manual action, so auto-arm skips them without a
                // dialog.
                if (_lstFiles.Items.Count > 0)
                {
                    // A non-interactive arm shows no dialogs and returns false at a pending
                    // journal.
                    startupArmSucceeded = ArmMonitoring(false);
                }
                else
                {
                    AppendLog("Startup", "System", "-", "Auto-arm skipped because no valid monitored files were available.");
                }
            }

            // Either the command-line override or the saved preference can ask for a start in the
            // tray.
            bool startMinimized = _startup.StartMinimizedOverride ||
                                  (_loadedSettings != null && _loadedSettings.StartMinimizedToTray);

            // The window is hidden only when nothing needs attention: settings loaded, no invalid
            // paths, no journal, no block, and auto-arm either not requested or successful. A
            // failed auto-arm, for example, keeps the window visible with the error in the log.
            if (startMinimized && !_settingsLoadFailed && pendingStartupPathWarnings.Count == 0 &&
                !hasPendingAudit && !hasActiveWfpBlock && (!shouldAutoArm || startupArmSucceeded))
            {
                _pendingMinimizeToTray = true;
            }
        }

        /// <summary>
        /// Acts on what OnFormLoad deferred. The warning takes precedence, and when it is present
        /// the method returns without hiding, so the window stays visible behind the dialog.
        /// </summary>
        private void OnFormShown(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_pendingStartupWarningMessage))
            {
                string warning = _pendingStartupWarningMessage;
                // Cleared before posting so the warning shows only once, even if Shown fires
                // again.
                _pendingStartupWarningMessage = null;
                // BeginInvoke queues the dialog until after the Shown handler returns, so it opens
                // over the visible window.
                BeginInvoke((Action)(() =>
                {
                    MessageBox.Show(this, warning, "DecoyBell - Auto-Arm Skipped", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }));

                return;
            }

            if (_pendingMinimizeToTray)
            {
                _pendingMinimizeToTray = false;
                // The hide is also posted, so it runs after the form has finished showing rather
                // than inside the Shown handler.
                BeginInvoke((Action)(() =>
                {
                    Hide();
                    if (_trayIcon != null)
                    {
                        _trayIcon.ShowBalloonTip(
                            2500,
                            "DecoyBell started in system tray",
                            _monitor.IsArmed ? "Monitoring is armed and active." : "Double-click the tray icon to open DecoyBell.",
                            ToolTipIcon.Info);
                    }
                }));
            }
        }

        /// <summary>
        /// Takes a snapshot of the controls as an AppSettings object. File entries are the already
        /// validated full paths from the list, and Mode and Scope are stored as combo indexes.
        /// </summary>
        private AppSettings CollectCurrentSettings()
        {
            var settings = new AppSettings();
            for (int i = 0; i < _lstFiles.Items.Count; i++)
            {
                settings.MonitoredFiles.Add(_lstFiles.Items[i].ToString());
            }

            settings.Mode = _cmbMode.SelectedIndex;
            settings.Scope = _cmbScope.SelectedIndex;
            settings.AllowlistProcesses = ParseAllowlist(_txtAllowlist.Text);
            settings.AutoArmOnStartup = _chkAutoArmOnStartup.Checked;
            settings.StartMinimizedToTray = _chkStartMinimized.Checked;
            return settings;
        }

        private void OnSaveSettingsClicked(object sender, EventArgs e)
        {
            SaveSettingsAndSyncStartup(true);
        }

        /// <summary>
        /// Syncs the sign-in task first, then writes the settings. With the box checked, a task
        /// failure returns false before anything is saved; with it cleared, a failure is only
        /// logged and the settings still save. A cleared box removes the task only when it belongs
        /// to the current user, so a task owned by another account stays in place.
        /// </summary>
        private bool SaveSettingsAndSyncStartup(bool showFeedback)
        {
            bool startupTaskChanged = false;
            string startupFeedback = string.Empty;

            try
            {
                StartupTaskStatus status = StartupTaskManager.GetStatus(Application.ExecutablePath);
                if (_chkRunAtSignIn.Checked)
                {
                    // Re-register when missing, disabled, pointing at another EXE, or assigned to another user.
                    if (!status.IsRegistered || !status.IsEnabled ||
                        !status.MatchesCurrentExecutable || !status.MatchesCurrentUser)
                    {
                        StartupTaskManager.RegisterOrUpdate(Application.ExecutablePath);
                        startupTaskChanged = true;
                        startupFeedback = " Elevated Windows sign-in task registered.";
                    }
                    else
                    {
                        // Nothing needs re-registering here; the path check may still throw, which
                        // reaches the catch with the box checked and aborts the save.
                        StartupTaskManager.ValidateStartupExecutablePath(Application.ExecutablePath);
                    }
                }
                else if (status.IsRegistered && status.MatchesCurrentUser)
                {
                    StartupTaskManager.Remove();
                    startupTaskChanged = true;
                    startupFeedback = " Windows sign-in task removed.";
                }
            }
            catch (Exception ex)
            {
                // A failed task write must not look like a successful 'Save Settings' to the user.
                if (_chkRunAtSignIn.Checked)
                {
                    // Passing true resets the checkbox to the real task state so it no longer
                    // claims a registration that failed.
                    RefreshStartupTaskStatus(true);
                    AppendLog("Startup Error", "TaskScheduler", "-", ex.Message);
                    MessageBox.Show(this,
                        "Could not update Windows sign-in startup task:\r\n\r\n" + ex.Message +
                        "\r\n\r\nTo remove an existing startup task, clear 'Run elevated at Windows sign-in' and save again.",
                        "DecoyBell - Startup Task Error",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // Clearing the checkbox is best-effort: settings still save.
                AppendLog("Startup Warning", "TaskScheduler", "-", "Task Scheduler check skipped while saving settings: " + ex.Message);
                startupFeedback = " (Warning: Task Scheduler was unavailable.)";
            }

            try
            {
                AppSettings settings = CollectCurrentSettings();
                AppSettingsStore.Save(settings);
                // The saved object becomes the loaded settings so later reads match the file on
                // disk.
                _loadedSettings = settings;

                // Passing false refreshes only the label and keeps the checkbox exactly as the
                // user set it.
                RefreshStartupTaskStatus(false);

                string message = "Settings saved to " + AppSettingsStore.FilePath + "." + startupFeedback;
                // The source column reads TaskScheduler only when the task was actually registered
                // or removed during this save.
                AppendLog("Settings", startupTaskChanged ? "TaskScheduler" : "System", "-", message);

                if (showFeedback)
                {
                    MessageBox.Show(this, message, "DecoyBell - Settings Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                return true;
            }
            catch (Exception ex)
            {
                AppendLog("Settings Error", "Security", "-", ex.Message);
                MessageBox.Show(this, "Could not save settings:\r\n\r\n" + ex.Message, "DecoyBell - Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Callback given to the IPC server. The restore itself runs on the caller's thread and its
        /// result goes back to the caller, while the log, banner and alert updates are posted to
        /// the UI thread.
        /// </summary>
        private NetworkRestoreResult HandleIpcRestoreNetwork()
        {
            NetworkRestoreResult result = ExecuteNetworkRestoreCore(_wfp);
            // UI work is skipped when the form is gone or has no handle yet, because BeginInvoke
            // needs a window handle.
            if (!IsDisposed && IsHandleCreated)
            {
                try
                {
                    BeginInvoke((Action)(() =>
                    {
                        AppendLog("CLI Restore", "IPC", "-", result.Message);
                        RefreshSystemStatusBanner();
                        // An open alert dialog is told only on success, so it can show that the
                        // network was restored from outside.
                        if (result.Success && _activeAlertForm != null && !_activeAlertForm.IsDisposed)
                        {
                            _activeAlertForm.MarkNetworkRestoredExternally(result.Message);
                        }
                    }));
                }
                catch
                {
                }
            }

            // The result is returned even when posting failed, for example when the handle was
            // destroyed between the check and the call.
            return result;
        }

        private void OnAddFilesClicked(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Select files to monitor";
                dlg.Filter = "All files (*.*)|*.*";
                dlg.Multiselect = true;
                dlg.CheckFileExists = true;
                // Shortcut files resolve to their targets, so validation sees the real file.
                dlg.DereferenceLinks = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    for (int i = 0; i < dlg.FileNames.Length; i++)
                    {
                        // Each selected file is validated on its own; a failure shows its own
                        // dialog and the remaining files are still added.
                        AddFilePathIfValid(dlg.FileNames[i], true);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the validated full path unless it is already listed. Returns true for both added
        /// and duplicate paths, and false only when validation throws; the error is then logged
        /// with the path as given and shown in a dialog when asked.
        /// </summary>
        private bool AddFilePathIfValid(string path, bool showErrorDialog)
        {
            try
            {
                FileInfo validatedFile = FileAccessMonitor.ValidateMonitoredFile(path);

                for (int i = 0; i < _lstFiles.Items.Count; i++)
                {
                    // Compares canonical full names ignoring case, so two spellings of one path,
                    // such as different letter case, produce only one entry.
                    if (string.Equals(_lstFiles.Items[i].ToString(), validatedFile.FullName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                _lstFiles.Items.Add(validatedFile.FullName);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("Validation", path, "-", ex.Message);
                if (showErrorDialog)
                {
                    MessageBox.Show(this, ex.Message, "DecoyBell - Invalid File", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                return false;
            }
        }

        private void OnRemoveFileClicked(object sender, EventArgs e)
        {
            // Walks the selected indexes from last to first so each removal leaves the lower
            // indexes valid. With items 1 and 3 selected, 3 goes first and then 1; removing 1
            // first would shift the old item 3 to index 2.
            for (int i = _lstFiles.SelectedIndices.Count - 1; i >= 0; i--)
            {
                _lstFiles.Items.RemoveAt(_lstFiles.SelectedIndices[i]);
            }
        }

        private void OnClearFilesClicked(object sender, EventArgs e)
        {
            _lstFiles.Items.Clear();
        }

        private void OnArmDisarmClicked(object sender, EventArgs e)
        {
            // The single button toggles between the two states, following the monitor's IsArmed
            // flag.
            if (_monitor.IsArmed)
            {
                DisarmMonitoring(true);
            }
            else
            {
                ArmMonitoring(true);
            }
        }

        /// <summary>
        /// Arms with the listed files and the current choices, and returns true only when the
        /// monitor armed. Non-interactive calls show no dialogs and give up at a pending journal.
        /// Interactive calls offer recovery first and continue only if it succeeds.
        /// </summary>
        private bool ArmMonitoring(bool interactive)
        {
            if (_lstFiles.Items.Count == 0)
            {
                if (interactive)
                {
                    MessageBox.Show(this, "Add at least one file to monitor first.", "DecoyBell", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }

            if (AuditStateStore.HasPendingState())
            {
                if (!interactive)
                {
                    return false;
                }

                DialogResult recoveryPrompt = MessageBox.Show(
                    this,
                    "Leftover audit rollback state from a previous session was found.\r\n\r\nValidate and restore previous audit state before arming?",
                    "DecoyBell - Previous State Found",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (recoveryPrompt != DialogResult.Yes)
                {
                    return false;
                }

                // RecoverOrphanedAuditState also returns true when no journal was found or after
                // the user archived unresolved entries, so arming proceeds in those cases.
                if (!RecoverOrphanedAuditState())
                {
                    return false;
                }
            }

            // Settings are auto-saved only for an interactive arm without command-line overrides,
            // so one-off options given at launch are not written to the settings file. A save
            // failure is logged and arming continues.
            if (interactive && !_startup.HasCliOverrides)
            {
                try
                {
                    AppSettings settings = CollectCurrentSettings();
                    AppSettingsStore.Save(settings);
                    _loadedSettings = settings;
                }
                catch (Exception ex)
                {
                    AppendLog("Settings Warning", "System", "-", "Could not auto-save settings: " + ex.Message);
                }
            }

            var filePaths = new List<string>();
            for (int i = 0; i < _lstFiles.Items.Count; i++)
            {
                filePaths.Add(_lstFiles.Items[i].ToString());
            }

            // These casts depend on the combo item order matching the enum values.
            MonitorMode selectedMode = (MonitorMode)_cmbMode.SelectedIndex;
            TriggerScope selectedScope = (TriggerScope)_cmbScope.SelectedIndex;
            List<string> allowlist = ParseAllowlist(_txtAllowlist.Text);

            try
            {
                // Arm may throw. The controls lock and the button flips only after it returns, so
                // a failure leaves the form unlocked and editable.
                int registeredAliases = _monitor.Arm(filePaths, selectedMode, selectedScope, allowlist);

                SetControlsLocked(true);
                _btnArmDisarm.Text = "Disarm Monitoring";
                _btnArmDisarm.BackColor = Color.FromArgb(198, 40, 40);
                _trayMenuDisarm.Enabled = true;

                // The source column shows the file count next to the alias count that Arm
                // returned.
                AppendLog("Armed", string.Format("{0} file(s) ({1} path alias(es))", filePaths.Count, registeredAliases),
                    "-", string.Format("Mode: {0} | Scope: {1}", selectedMode, selectedScope));

                RefreshSystemStatusBanner();
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("Arm Error", "System", "-", ex.Message);
                if (interactive)
                {
                    MessageBox.Show(this, "Could not arm DecoyBell:\r\n\r\n" + ex.Message, "DecoyBell - Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                RefreshSystemStatusBanner();
                return false;
            }
        }

        /// <summary>
        /// Does nothing when not armed. Otherwise it disarms, unlocks the controls even when the
        /// rollback was partial, logs each warning, and reports a partial rollback together with
        /// the journal path. The dialog appears only when asked for, so automatic callers stay
        /// quiet.
        /// </summary>
        private void DisarmMonitoring(bool showRollbackFailureDialog)
        {
            if (!_monitor.IsArmed)
            {
                return;
            }

            AuditRollbackResult rollback = _monitor.Disarm();

            SetControlsLocked(false);
            _btnArmDisarm.Text = "Arm Monitoring";
            _btnArmDisarm.BackColor = Color.FromArgb(21, 101, 192);
            _trayMenuDisarm.Enabled = false;

            for (int i = 0; i < rollback.Warnings.Count; i++)
            {
                AppendLog("Rollback Error", "Audit", "-", rollback.Warnings[i]);
            }

            if (rollback.Success)
            {
                AppendLog("Disarmed", "System", "-", "Audit rules and policy restored cleanly.");
            }
            else
            {
                string summary = string.Format(
                    "Audit rollback was incomplete ({0} file(s) remaining, audit policy remaining: {1}). Failed entries were retained in {2} for retry via 'Recover Audit State'.",
                    rollback.FilesRemaining, rollback.AuditPolicyRemaining ? "Yes" : "No", AuditStateStore.FilePath);

                AppendLog("Incomplete", "Audit", "-", summary);

                if (showRollbackFailureDialog)
                {
                    MessageBox.Show(this, summary + "\r\n\r\n" + string.Join("\r\n", rollback.Warnings.ToArray()),
                        "DecoyBell - Incomplete Audit Rollback", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            RefreshSystemStatusBanner();
        }

        private void OnRestoreNetworkClicked(object sender, EventArgs e)
        {
            RestoreNetworkOnly(true);
        }

        /// <summary>
        /// Shared by the button and the alert dialog; only the button passes true and gets the
        /// result dialog.
        /// </summary>
        private NetworkRestoreResult RestoreNetworkOnly(bool showFeedback)
        {
            NetworkRestoreResult result = ExecuteNetworkRestoreCore(_wfp);
            AppendLog(result.Success ? "Network Restore" : "Restore Error", "WFP", "-", result.Message);

            RefreshSystemStatusBanner();

            if (showFeedback)
            {
                MessageBox.Show(this, result.Message,
                    result.Success ? "DecoyBell - Network Restored" : "DecoyBell - Restore Error",
                    MessageBoxButtons.OK,
                    result.Success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
            }

            return result;
        }

        /// <summary>
        /// Removes all blocks, then queries the firewall again and judges success by what is still
        /// active rather than by the removal call. If removal reported true but a dynamic filter
        /// held by another process remains, Success is false. Any exception becomes a failed result
        /// with RemovedAny left at its default.
        /// </summary>
        internal static NetworkRestoreResult ExecuteNetworkRestoreCore(WfpFirewall wfp)
        {
            var result = new NetworkRestoreResult();

            try
            {
                bool removedAny = wfp.RemoveAllBlocks();
                WfpStatus status = wfp.GetStatus();

                if (status.IsAnyBlockActive)
                {
                    result.Success = false;
                    result.RemovedAny = removedAny;
                    // True when dynamic filters exist but this process does not own the session
                    // holding them, so removal from here cannot lift them.
                    result.DynamicBlockRemainingInOtherProcess = status.DynamicFiltersPresent && !status.DynamicSessionOwnedByCurrentProcess;
                    result.Message = string.Format(
                        "WFP filters are still active after restore ({0} persistent, {1} dynamic).",
                        status.PersistentFilterCount, status.DynamicFilterCount);
                }
                else
                {
                    result.Success = true;
                    result.RemovedAny = removedAny;
                    result.Message = removedAny
                        ? "WFP network block filters removed. Network access is restored."
                        : "No active DecoyBell WFP network block filters were present.";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        private void OnRecoverAuditClicked(object sender, EventArgs e)
        {
            RecoverOrphanedAuditState();
        }

        /// <summary>
        /// Restores a leftover journal and refuses while armed. It returns true when there was
        /// nothing to restore, when the restore fully succeeded, or when the user agreed to archive
        /// unresolved file entries, and false otherwise. Exceptions, including a refused restore,
        /// are shown to the user and return false.
        /// </summary>
        private bool RecoverOrphanedAuditState()
        {
            if (_monitor.IsArmed)
            {
                MessageBox.Show(this, "Disarm active monitoring before running audit recovery.", "DecoyBell", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            try
            {
                AuditRollbackResult rollback = FileAccessMonitor.RestorePersistedAuditState();

                for (int i = 0; i < rollback.Warnings.Count; i++)
                {
                    AppendLog("Rollback Error", "Audit", "-", rollback.Warnings[i]);
                }

                RefreshSystemStatusBanner();

                // Finding no journal counts as success so that an interactive arm can continue.
                if (!rollback.HadPendingState)
                {
                    string noStateMessage = "No leftover audit rollback journal was found.";
                    AppendLog("Audit Recovery", "System", "-", noStateMessage);
                    MessageBox.Show(this, noStateMessage, "DecoyBell - Audit Recovery", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }

                if (rollback.Success)
                {
                    string successMessage = string.Format("Audit recovery succeeded ({0} file ACL(s) restored{1}).",
                        rollback.FilesRestored, rollback.AuditPolicyRestored ? ", File System audit policy restored" : string.Empty);
                    AppendLog("Audit Recovery", "System", "-", successMessage);
                    MessageBox.Show(this, successMessage, "DecoyBell - Audit Recovery Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return true;
                }

                string summary = string.Format(
                    "Audit recovery was incomplete ({0} file(s) remaining, audit policy remaining: {1}).\r\n\r\n{2}",
                    rollback.FilesRemaining, rollback.AuditPolicyRemaining ? "Yes" : "No",
                    string.Join("\r\n", rollback.Warnings.ToArray()));

                // Line breaks are flattened so the summary fits in one log row.
                AppendLog("Incomplete", "Audit Recovery", "-", summary.Replace("\r\n", " "));

                // When the unresolved entries cannot be archived, the journal stays pending and
                // arming remains blocked.
                if (!rollback.CanArchiveUnresolvedFiles)
                {
                    MessageBox.Show(this, summary + "\r\n\r\nThe journal is still pending.", "DecoyBell - Incomplete Audit Recovery",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // The default button is No, so pressing Enter keeps the journal pending.
                DialogResult archivePrompt = MessageBox.Show(
                    this,
                    summary + "\r\n\r\nArchive the unresolved file entries and allow monitoring to resume? The archive preserves the original audit settings for manual review.",
                    "DecoyBell - Archive Unresolved File Audit Entries",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);

                if (archivePrompt != DialogResult.Yes)
                {
                    return false;
                }

                string archivePath = AuditStateStore.ArchiveUnresolvedFiles();
                AppendLog("Archived", "Audit Recovery", "-", archivePath);
                // The banner is refreshed again after archiving so the Recover controls follow the
                // new journal state.
                RefreshSystemStatusBanner();

                MessageBox.Show(this,
                    "Monitoring can be armed again. The unresolved file audit entries are archived for manual review at\r\n\r\n" + archivePath,
                    "DecoyBell - Audit Entries Archived",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("Audit Error", "Security", "-", ex.Message);
                RefreshSystemStatusBanner();
                MessageBox.Show(this, "Audit recovery refused or failed:\r\n\r\n" + ex.Message, "DecoyBell - Audit Recovery Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// May be raised off the UI thread; it then re-posts itself through BeginInvoke with the
        /// same event and returns. Every event is logged, and the PID column shows the decimal and
        /// hex forms, so 4660 appears as 4660 (0x1234).
        /// </summary>
        private void OnMonitorFileAccessed(FileAccessEvent accessEvent)
        {
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<FileAccessEvent>(OnMonitorFileAccessed), accessEvent);
                return;
            }

            AppendLog(accessEvent.CanonicalFilePath, accessEvent.ProcessName,
                string.Format("{0} (0x{0:X})", accessEvent.ProcessId),
                string.Format("{0} — {1}", accessEvent.AccessRightsText, accessEvent.StatusMessage));

            if (accessEvent.NetworkBlockAttempted)
            {
                // When the monitor attempted a network block, monitoring is disarmed first so its
                // audit state rolls back before the modal alert, and the window is brought up to
                // own the dialog.
                DisarmMonitoring(false);
                RefreshSystemStatusBanner();
                RestoreFromTray();

                // The alert gets a delegate that runs the same restore as the button, but without
                // the feedback dialog.
                using (var alert = new AlertForm(accessEvent, delegate { return RestoreNetworkOnly(false); }))
                {
                    try
                    {
                        // Recorded for the dialog's lifetime so an IPC restore can update it; the
                        // finally block clears it even if ShowDialog throws.
                        _activeAlertForm = alert;
                        alert.ShowDialog(this);
                    }
                    finally
                    {
                        _activeAlertForm = null;
                    }
                }

                RefreshSystemStatusBanner();
            }
            else
            {
                // Without a block attempt, a balloon appears only while the window is hidden,
                // since the log row already shows the event otherwise.
                if (!Visible && _trayIcon != null)
                {
                    _trayIcon.ShowBalloonTip(
                        5000,
                        "DecoyBell - Monitored File Accessed",
                        string.Format("{0}\r\nBy: {1} (PID {2})\r\nRights: {3}", Path.GetFileName(accessEvent.CanonicalFilePath), Path.GetFileName(accessEvent.ProcessName), accessEvent.ProcessId, accessEvent.AccessRightsText),
                        ToolTipIcon.Warning);
                }
            }
        }

        /// <summary>
        /// A watcher failure disarms monitoring, which runs the audit rollback, and brings the
        /// window forward to report the error; it uses the same thread marshaling as file events.
        /// </summary>
        private void OnMonitorWatcherError(Exception ex)
        {
            if (IsDisposed) return;

            if (InvokeRequired)
            {
                BeginInvoke(new Action<Exception>(OnMonitorWatcherError), ex);
                return;
            }

            AppendLog("Watcher Error", "EventLog", "-", ex.Message);
            DisarmMonitoring(false);
            RestoreFromTray();

            MessageBox.Show(this,
                "Security Event Log watcher stopped with an error:\r\n\r\n" + ex.Message,
                "DecoyBell - Watcher Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        /// <summary>
        /// Recomputes the banner, icons and button states from live firewall status, the arming
        /// state and the journal. The order of priority is active block, then armed, then pending
        /// journal, then idle, so an armed monitor with an active block shows as isolated. Restore
        /// Network is disabled only in the armed-without-block state.
        /// </summary>
        private void RefreshSystemStatusBanner()
        {
            WfpStatus status = SafeGetWfpStatus();
            // A pending journal is only considered while disarmed, so Recover stays disabled
            // throughout an armed session.
            bool hasPendingAudit = !_monitor.IsArmed && AuditStateStore.HasPendingState();

            _btnRecoverAudit.Enabled = hasPendingAudit;
            if (_trayMenuRecoverAudit != null)
            {
                _trayMenuRecoverAudit.Enabled = hasPendingAudit;
            }

            if (status != null && status.IsAnyBlockActive)
            {
                _bannerPanel.BackColor = Color.FromArgb(183, 28, 28);
                _lblBannerTitle.Text = "NETWORK ISOLATED — WFP Block Filters Active";
                // When persistent filters are present, their message wins even if dynamic filters
                // also exist.
                _lblBannerSub.Text = status.PersistentFiltersPresent
                    ? string.Format("Persistent WFP block active ({0} filter(s)). Click 'Restore Network' or run DecoyBell.exe --restore.", status.PersistentFilterCount)
                    : string.Format("Dynamic session WFP block active ({0} filter(s)). Click 'Restore Network', run DecoyBell.exe --restore, or exit DecoyBell.", status.DynamicFilterCount);

                SetWindowAndTrayIcon(_iconBlocked, "DecoyBell — NETWORK BLOCKED");
                _btnRestoreNetwork.Enabled = true;
            }
            else if (_monitor.IsArmed)
            {
                _bannerPanel.BackColor = Color.FromArgb(21, 101, 192);
                _lblBannerTitle.Text = string.Format("ARMED — Monitoring {0} file(s) ({1})", _lstFiles.Items.Count, _monitor.CurrentMode);
                _lblBannerSub.Text = "Listening to Security Event 4663. Click 'Disarm Monitoring' to stop cleanly.";

                SetWindowAndTrayIcon(_iconArmed, "DecoyBell — Armed");
                _btnRestoreNetwork.Enabled = false;
            }
            else if (hasPendingAudit)
            {
                _bannerPanel.BackColor = Color.FromArgb(230, 81, 0);
                _lblBannerTitle.Text = "RECOVERY NEEDED — Leftover Audit State Detected";
                _lblBannerSub.Text = "Unrestored file audit ACLs or audit policy remain in the journal. Click 'Recover Audit State' to retry restoration.";

                SetWindowAndTrayIcon(_iconIdle, "DecoyBell — Audit Recovery Needed");
                _btnRestoreNetwork.Enabled = true;
            }
            else
            {
                _bannerPanel.BackColor = Color.FromArgb(46, 125, 50);
                _lblBannerTitle.Text = "IDLE — Ready to monitor";
                _lblBannerSub.Text = "Add local NTFS files, choose a WFP response mode, and click Arm Monitoring.";

                SetWindowAndTrayIcon(_iconIdle, "DecoyBell — Idle");
                _btnRestoreNetwork.Enabled = true;
            }
        }

        private void SetWindowAndTrayIcon(Icon icon, string trayTooltip)
        {
            Icon = icon;
            if (_trayIcon != null)
            {
                _trayIcon.Icon = icon;
                // NotifyIcon.Text must stay under 64 characters on .NET Framework or the setter
                // throws, so longer tooltips are cut to 63.
                _trayIcon.Text = trayTooltip.Length > 63 ? trayTooltip.Substring(0, 63) : trayTooltip;
            }
        }

        /// <summary>
        /// Wraps the status query so callers get null instead of an exception; each failure is
        /// logged when it happens.
        /// </summary>
        private WfpStatus SafeGetWfpStatus()
        {
            try
            {
                return _wfp.GetStatus();
            }
            catch (Exception ex)
            {
                AppendLog("WFP Query", "System", "-", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Locks the file list and settings while armed so the shown choices match what was armed;
        /// the Arm, Restore and Recover buttons are not affected here.
        /// </summary>
        private void SetControlsLocked(bool locked)
        {
            _lstFiles.Enabled = !locked;
            _btnAddFiles.Enabled = !locked;
            _btnRemoveFile.Enabled = !locked;
            _btnClearFiles.Enabled = !locked;
            _cmbMode.Enabled = !locked;
            _cmbScope.Enabled = !locked;
            _txtAllowlist.Enabled = !locked;
            _chkRunAtSignIn.Enabled = !locked;
            _chkAutoArmOnStartup.Enabled = !locked;
            _chkStartMinimized.Enabled = !locked;
            _btnSaveSettings.Enabled = !locked;
        }

        /// <summary>
        /// Newest entries come first: each one is inserted at index 0 with a millisecond timestamp.
        /// Nulls become empty strings so all five sub-items always exist for copying.
        /// </summary>
        private void AppendLog(string fileOrSource, string application, string pid, string details)
        {
            var item = new ListViewItem(DateTime.Now.ToString("HH:mm:ss.fff"));
            item.SubItems.Add(fileOrSource ?? string.Empty);
            item.SubItems.Add(application ?? string.Empty);
            item.SubItems.Add(pid ?? string.Empty);
            item.SubItems.Add(details ?? string.Empty);
            _lvEvents.Items.Insert(0, item);
        }

        /// <summary>
        /// Splits on the separators, trims each piece and drops empty ones. For example, "a.exe;
        /// b.exe,,\r\n c.exe" becomes a.exe, b.exe and c.exe, and a null or blank input gives an
        /// empty list.
        /// </summary>
        internal static List<string> ParseAllowlist(string raw)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return list;

            // Line breaks count as separators too, which covers multi-line pasted text.
            char[] separators = new char[] { ';', ',', '\r', '\n' };
            string[] parts = raw.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    list.Add(trimmed);
                }
            }
            return list;
        }

        /// <summary>
        /// Only the window is hidden; the monitor keeps running and the balloon says whether it is
        /// still armed.
        /// </summary>
        private void OnMinimizeToTrayClicked(object sender, EventArgs e)
        {
            Hide();
            if (_trayIcon != null)
            {
                _trayIcon.ShowBalloonTip(2500, "DecoyBell is running in the tray",
                    _monitor.IsArmed ? "Monitoring remains active in the background." : "Double-click the tray icon to reopen.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Shows the window, undoes a minimize and brings it to the front, whether it was hidden or
        /// only minimized.
        /// </summary>
        private void RestoreFromTray()
        {
            Show();
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            Activate();
        }

        private void OnCopyEventsClicked(object sender, EventArgs e)
        {
            // Clipboard.SetText throws on an empty string, so an empty log copies nothing.
            if (_lvEvents.Items.Count == 0) return;

            var sb = new StringBuilder();
            for (int i = 0; i < _lvEvents.Items.Count; i++)
            {
                ListViewItem item = _lvEvents.Items[i];
                // Rows are copied tab-separated in display order, which puts the newest entry
                // first.
                sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\r\n",
                    item.SubItems[0].Text,
                    item.SubItems[1].Text,
                    item.SubItems[2].Text,
                    item.SubItems[3].Text,
                    item.SubItems[4].Text);
            }
            Clipboard.SetText(sb.ToString());
        }

        private void OnClearEventsClicked(object sender, EventArgs e)
        {
            _lvEvents.Items.Clear();
        }

        /// <summary>
        /// Asks for confirmation only when the user closes the window, the tray Exit was not used,
        /// and this process owns a dynamic session block. A persistent block, or a close from a
        /// Windows shutdown, goes ahead without asking. An armed monitor is disarmed without
        /// dialogs so the rollback runs before the form is disposed.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            WfpStatus status = SafeGetWfpStatus();
            if (!_forceExit && status != null && status.DynamicSessionOwnedByCurrentProcess)
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    DialogResult result = MessageBox.Show(this,
                        "A dynamic WFP session network block is currently active.\r\n\r\n" +
                        "Exiting DecoyBell will automatically lift the session block and restore network access. Exit anyway?",
                        "DecoyBell - Confirm Exit",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (result != DialogResult.Yes)
                    {
                        e.Cancel = true;
                        return;
                    }
                }
            }

            if (_monitor.IsArmed)
            {
                DisarmMonitoring(false);
            }
        }

        /// <summary>
        /// Stops the IPC server first so no restore request arrives while the rest is torn down.
        /// The tray icon is hidden before it is disposed so it does not linger in the notification
        /// area. The monitor is then disposed before the firewall it was given, and the icons last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_ipcServer != null)
                {
                    _ipcServer.Dispose();
                    _ipcServer = null;
                }

                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
                _monitor.Dispose();
                _wfp.Dispose();
                _iconIdle.Dispose();
                _iconArmed.Dispose();
                _iconBlocked.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
