/*
 * Lets a user view and edit the SvcSentinel JSON configuration in a tabbed form. LoadConfig parses
 * the file into _json, PopulateForm copies its settings section into text boxes, numeric fields
 * and three grids, and OnSaveClick rebuilds that section from the controls and writes the whole
 * document back. Change events are wired after loading and set a dirty flag that shows Save and
 * triggers a save prompt on close. Pause and Resume clicks act at once through PauseManager and
 * never reach the saved file. Tabs built in code show license state, notifications and, when an
 * updates object is passed in, an About page, reaching the service at the Infrastructure tab's
 * address.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLMEVIO.Tools;
using SOLMEVIO.Tools.LicensingUI;
using SOLMEVIO.Tools.WinFormsKit;
using System.Diagnostics;
using SvcSentinel;
using SvcSentinel.Shared;
using SvcSentinel_UI.Notifications;
using SvcSentinel_UI.Updates;

namespace SvcSentinel_UI.Forms
{
    internal partial class ConfigEditorForm : Form
    {
        #region Constructor & state

        /// <summary>
        /// Polls the service status every 5000 ms (five seconds); it is started in SetUpBottomBar
        /// and disposed from a Disposed handler there.
        /// </summary>
        private readonly System.Windows.Forms.Timer _statusTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        /// <summary>
        /// Shows the full load or save message when the status label is cut short with an ellipsis.
        /// </summary>
        private readonly ToolTip _statusTip = new ToolTip();

        /// <summary>
        /// The whole parsed file, kept so that top-level keys outside SvcSentinel_Settings survive
        /// a save. It stays null when the file is missing or fails to parse, and OnSaveClick then
        /// starts from an empty object.
        /// </summary>
        private JObject? _json;
        /// <summary>
        /// Set by MarkDirty and cleared only by a successful save. OnFormClosing reads it both
        /// before and after its own save attempt.
        /// </summary>
        private bool _isDirty;

        // Licensing: the license UI renders the license state that SvcSentinel
        // owns, fetched from the service over HTTP.
        private static readonly HttpClient _licenseHttp = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(60),
        };

        /// <summary>
        /// Created in AddLicenseTab and refreshed by RefreshLicenseAsync, which returns early while
        /// this or the panel is null.
        /// </summary>
        private ServiceLicenseAdapter? _licenseAdapter;
        private LicensePanel? _licensePanel;

        /// <summary>
        /// Built with a client that reads the service IP and port from the Infrastructure controls
        /// on each request.
        /// </summary>
        private NotificationsPanel? _notificationsPanel;

        /// <summary>
        /// Null when the form is opened standalone; in that case there is no banner, no About tab
        /// and no Changed subscription.
        /// </summary>
        private SvcSentinelUpdates? _updates;
        private UpdateBanner? _banner;
        private AboutPanel? _about;
        private TabPage? _aboutPage;

        /// <summary>
        /// Windows service name passed to ServiceController when the bottom bar reports the status
        /// of a local service.
        /// </summary>
        private const string ServiceName = "SvcSentinel";

        /// <summary>
        /// With no updates argument the form runs standalone, and AddUpdates returns without adding
        /// the banner or the About tab.
        /// </summary>
        public ConfigEditorForm(SvcSentinelUpdates? updates = null)
        {
            ScreenFit.Init(this);
            InitializeComponent();
            SetUpBottomBar();
            // Loading runs before WireChangeEvents, so the control values set by PopulateForm do
            // not count as user edits and the form opens clean.
            LoadConfig();
            // The first status is shown at once; after this the timer started in SetUpBottomBar
            // refreshes it every five seconds.
            UpdateServiceStatus();
            WireChangeEvents();
            AddLicenseTab();
            AddNotificationsTab();
            AddUpdates(updates);
            // Attached only after every tab exists, including the License, Notifications and About
            // tabs that are added in code.
            ThemeManager.Attach(this);
        }

        #endregion Constructor & state

        #region Change tracking

        /// <summary>
        /// Every edit path funnels through here. The Save button starts hidden in the designer and
        /// only appears once something has changed.
        /// </summary>
        private void MarkDirty()
        {
            _isDirty = true;
            _buttonSave.Visible = true;
        }

        private void WireChangeEvents()
        {
            _textBoxSvcIp.TextChanged += (_, _) => MarkDirty();
            _numericSvcPort.ValueChanged += (_, _) => MarkDirty();
            _textBoxIfaceIp.TextChanged += (_, _) => MarkDirty();
            _numericIfacePort.ValueChanged += (_, _) => MarkDirty();
            // Edits in the Pause column are skipped because that button's text changes in
            // ToggleServicePause, and pausing is applied at once rather than saved.
            _gridServices.CellValueChanged += (_, e) => { if (_gridServices.Columns[e.ColumnIndex].Name != "colSvcPause") MarkDirty(); };
            // Same exclusion as the services grid: the app Pause label changes without being a
            // config edit.
            _gridApps.CellValueChanged += (_, e) => { if (_gridApps.Columns[e.ColumnIndex].Name != "colAppPause") MarkDirty(); };
            _checkBoxEmailEnabled.CheckedChanged += (_, _) => MarkDirty();
            _textBoxSmtpServer.TextChanged += (_, _) => MarkDirty();
            _numericSmtpPort.ValueChanged += (_, _) => MarkDirty();
            _checkBoxUseSsl.CheckedChanged += (_, _) => MarkDirty();
            _textBoxSmtpUser.TextChanged += (_, _) => MarkDirty();
            _textBoxSmtpPassword.TextChanged += (_, _) => MarkDirty();
            _textBoxFromAddress.TextChanged += (_, _) => MarkDirty();
            _textBoxFromName.TextChanged += (_, _) => MarkDirty();
            _gridRecipients.CellValueChanged += (_, _) => MarkDirty();
        }

        /// <summary>
        /// Yes saves first; No closes and discards the edits; Cancel keeps the form open.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_isDirty)
            {
                DialogResult answer = MessageBox.Show(
                    "You have unsaved changes. Save before closing?",
                    "Unsaved Changes",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning);
                if (answer == DialogResult.Cancel)
                {
                    e.Cancel = true;
                }
                else if (answer == DialogResult.Yes)
                {
                    // OnSaveClick catches its own exceptions and only clears _isDirty on success,
                    // so the flag is the only signal that the save worked.
                    OnSaveClick(this, EventArgs.Empty);
                    // A failed save leaves the form dirty: stay open.
                    if (_isDirty) e.Cancel = true;
                }
            }
            // The base call always runs, passing on a Cancel that was set above.
            base.OnFormClosing(e);
        }

        #endregion Change tracking

        #region Load

        /// <summary>
        /// Three outcomes. A missing file fills the form with built-in defaults and leaves _json
        /// null. A readable file fills it from SvcSentinel_Settings. An exception leaves the
        /// controls wherever they were when it was thrown, with the message shown in red in the
        /// status bar.
        /// </summary>
        private void LoadConfig()
        {
            if (!File.Exists(Settings.ConfigFilePath))
            {
                SetStatus("Config not found — a new file will be created on Save:  " + Settings.ConfigFilePath, false);
                // A null config makes every lookup in PopulateForm fall back, so the form shows
                // defaults such as ports 56003 and 56004 and SMTP port 587.
                PopulateForm(null);
                return;
            }

            try
            {
                _json = JObject.Parse(File.ReadAllText(Settings.ConfigFilePath));
                // If SvcSentinel_Settings is absent or not an object, the cast yields null and the
                // form shows defaults, just as it does for a missing file.
                PopulateForm(_json["SvcSentinel_Settings"] as JObject);
                SetStatus(Settings.ConfigFilePath, false);
            }
            catch (Exception ex)
            {
                SetStatus("Parse error: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Each value uses null-conditional lookups with a fallback, so any missing section or key
        /// gives its default. A port outside 1–65535 makes the NumericUpDown Value setter throw,
        /// which LoadConfig reports as a parse error.
        /// </summary>
        private void PopulateForm(JObject? cfg)
        {
            JObject? infra = cfg?["Infrastructure"] as JObject;
            // The keys are read exactly as spelled here, including the SvsSentinelInterface
            // prefix, and OnSaveClick writes the same spellings back.
            _textBoxSvcIp.Text = infra?["SvcSentinel_IP"]?.ToString() ?? "127.0.0.1";
            _numericSvcPort.Value = infra?["SvcSentinel_Port"]?.ToObject<int>() ?? 56003;
            _textBoxIfaceIp.Text = infra?["SvsSentinelInterface_IP"]?.ToString() ?? "127.0.0.1";
            _numericIfacePort.Value = infra?["SvsSentinelInterface_Port"]?.ToObject<int>() ?? 56004;

            // Each Fill method clears its grid first, so calling PopulateForm again replaces the
            // rows rather than adding to them.
            FillServicesGrid(cfg?["MonitoredServices"] as JArray);
            FillAppsGrid(cfg?["MonitoredApplications"] as JArray);

            JObject? smtp = cfg?["SmtpSettings"] as JObject;
            _checkBoxEmailEnabled.Checked = smtp?["Enabled"]?.ToObject<bool>() ?? false;
            _textBoxSmtpServer.Text = smtp?["SmtpServer"]?.ToString() ?? string.Empty;
            _numericSmtpPort.Value = smtp?["SmtpPort"]?.ToObject<int>() ?? 587;
            _checkBoxUseSsl.Checked = smtp?["UseSsl"]?.ToObject<bool>() ?? true;
            _textBoxSmtpUser.Text = smtp?["Username"]?.ToString() ?? string.Empty;
            _textBoxSmtpPassword.Text = smtp?["Password"]?.ToString() ?? string.Empty;
            _textBoxFromAddress.Text = smtp?["FromAddress"]?.ToString() ?? string.Empty;
            _textBoxFromName.Text = smtp?["FromDisplayName"]?.ToString() ?? string.Empty;
            FillRecipientsGrid(smtp?["ToAddresses"] as JArray);
        }

        /// <summary>
        /// The values are added in the designer's column order: Browse, DisplayName, Name, Active,
        /// Notify, Interval, AutoRestart, RestartTime, LastRestart, Pause. Delete takes its
        /// "Remove" text from the column.
        /// </summary>
        private void FillServicesGrid(JArray? items)
        {
            _gridServices.Rows.Clear();
            if (items is null) return;

            foreach (JToken item in items)
            {
                JToken? last = item["LastAutoRestart"];
                string lastRestart = "Never";
                // A missing, JSON-null or unparseable LastAutoRestart shows "Never"; otherwise it
                // is formatted as yyyy-MM-dd HH:mm for display only.
                if (last is not null && last.Type != JTokenType.Null && DateTime.TryParse(last.ToString(), out DateTime lastAt))
                    lastRestart = lastAt.ToString("yyyy-MM-dd HH:mm");

                // Old HH:mm values are turned into cron here, so "07:30" becomes "30 7 * * *"; a
                // value with a space passes through unchanged.
                string cron = LegacyTimeToCron(item["RestartTime"]?.ToString() ?? string.Empty);
                string name = item["Name"]?.ToString() ?? string.Empty;

                // The leading empty string fills the Browse cell, whose button shows the column
                // text "...".
                int rowIndex = _gridServices.Rows.Add(
                    string.Empty,
                    item["DisplayName"]?.ToString() ?? string.Empty,
                    name,
                    item["MonitoringActive"]?.ToObject<bool>() ?? true,
                    item["NotifyOnRestart"]?.ToObject<bool>() ?? false,
                    item["CheckInterval_sec"]?.ToObject<int>() ?? 30,
                    item["AutoRestart"]?.ToObject<bool>() ?? false,
                    ToCronDisplay(cron),
                    lastRestart,
                    PauseManager.IsServicePaused(name) ? "Resume" : "Pause");

                // The cell shows the readable schedule; the expression itself rides in the Tag.
                _gridServices.Rows[rowIndex].Cells["colSvcRestartTime"].Tag = cron;
            }
        }

        /// <summary>
        /// Blank entries are dropped on load, and the address is the token's string form, so each
        /// array element is expected to be a plain string.
        /// </summary>
        private void FillRecipientsGrid(JArray? items)
        {
            _gridRecipients.Rows.Clear();
            if (items is null) return;

            foreach (JToken item in items)
            {
                string address = item.ToString();
                if (!string.IsNullOrWhiteSpace(address))
                    _gridRecipients.Rows.Add(address);
            }
        }

        /// <summary>
        /// The empty string fills the Browse cell; the Pause label reflects PauseManager's state at
        /// load time, not anything in the file.
        /// </summary>
        private void FillAppsGrid(JArray? items)
        {
            _gridApps.Rows.Clear();
            if (items is null) return;

            foreach (JToken item in items)
            {
                string name = item["Name"]?.ToString() ?? string.Empty;
                _gridApps.Rows.Add(
                    name,
                    item["MonitoringActive"]?.ToObject<bool>() ?? true,
                    item["NotifyOnStop"]?.ToObject<bool>() ?? false,
                    item["CheckInterval_sec"]?.ToObject<int>() ?? 30,
                    item["Path"]?.ToString() ?? string.Empty,
                    string.Empty,
                    PauseManager.IsApplicationPaused(name) ? "Resume" : "Pause");
            }
        }

        #endregion Load

        #region Save

        /// <summary>
        /// Reached from the Save button and from OnFormClosing. Any exception is reported in the
        /// status bar and in a message box, and leaves _isDirty set so closing is cancelled.
        /// </summary>
        private void OnSaveClick(object? sender, EventArgs e)
        {
            // Commit any cell still in edit mode.
            _buttonSave.Focus();
            // EndEdit commits a cell still being typed into; without it the last edit would be
            // missing from the rows read below.
            _gridServices.EndEdit();
            _gridApps.EndEdit();
            _gridRecipients.EndEdit();

            try
            {
                // The rows are converted before SvcSentinel_Settings is replaced, because
                // ServicesToJArray reads the old section to carry LastAutoRestart over.
                JArray services = ServicesToJArray();
                JArray apps = AppsToJArray();

                _json ??= new JObject();
                JObject? previous = _json["SvcSentinel_Settings"] as JObject;

                // The section is rebuilt from scratch. Only LicenseKey, LicenseEmail and
                // Notifications are copied from the previous section, so any other key under
                // SvcSentinel_Settings is not written back.
                JObject settings = new JObject
                {
                    ["LicenseKey"] = previous?["LicenseKey"]?.ToString() ?? string.Empty,
                    ["LicenseEmail"] = previous?["LicenseEmail"]?.ToString() ?? string.Empty,
                };
                // With no previous Notifications block, a new one is written with Enabled set to
                // true.
                settings["Notifications"] = previous?["Notifications"]?.DeepClone()
                    ?? new JObject { ["Enabled"] = true };
                settings["Infrastructure"] = new JObject
                {
                    ["SvcSentinel_IP"] = _textBoxSvcIp.Text.Trim(),
                    ["SvcSentinel_Port"] = (int)_numericSvcPort.Value,
                    ["SvsSentinelInterface_IP"] = _textBoxIfaceIp.Text.Trim(),
                    ["SvsSentinelInterface_Port"] = (int)_numericIfacePort.Value,
                };
                settings["SmtpSettings"] = new JObject
                {
                    ["Enabled"] = _checkBoxEmailEnabled.Checked,
                    ["SmtpServer"] = _textBoxSmtpServer.Text.Trim(),
                    ["SmtpPort"] = (int)_numericSmtpPort.Value,
                    ["UseSsl"] = _checkBoxUseSsl.Checked,
                    ["Username"] = _textBoxSmtpUser.Text.Trim(),
                    ["Password"] = _textBoxSmtpPassword.Text,
                    ["FromAddress"] = _textBoxFromAddress.Text.Trim(),
                    ["FromDisplayName"] = _textBoxFromName.Text.Trim(),
                    ["ToAddresses"] = RecipientsToJArray(),
                };
                settings["MonitoredServices"] = services;
                settings["MonitoredApplications"] = apps;
                _json["SvcSentinel_Settings"] = settings;

                // The config folder is created if needed, so the first save works when LoadConfig
                // found no file.
                Directory.CreateDirectory(Settings.ConfigsPath);
                File.WriteAllText(Settings.ConfigFilePath, _json.ToString(Formatting.Indented));

                _isDirty = false;
                _buttonSave.Visible = false;
                SetStatus($"Saved — {services.Count} service(s), {apps.Count} application(s)", false);
            }
            catch (Exception ex)
            {
                SetStatus("Save failed: " + ex.Message, true);
                MessageBox.Show("Save failed:\n" + ex.Message, "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rows with a blank service name are skipped. Unchecked or empty check cells fall back to
        /// true for Active and false for Notify and AutoRestart, and a non-numeric interval becomes
        /// 30.
        /// </summary>
        private JArray ServicesToJArray()
        {
            // LastAutoRestart is written by the service, not the grid: carry it over from the loaded file.
            JArray? existing = _json?["SvcSentinel_Settings"]?["MonitoredServices"] as JArray;
            JArray result = new JArray();

            foreach (DataGridViewRow row in _gridServices.Rows)
            {
                string name = row.Cells["colSvcName"].Value?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name)) continue;

                // The match is on the exact trimmed Name; with duplicate names the first entry in
                // the loaded file supplies the timestamp, and a service new to the file gets JSON
                // null.
                JToken? previous = existing?.FirstOrDefault(s => s["Name"]?.ToString() == name);
                JToken lastRestart = previous?["LastAutoRestart"] ?? JValue.CreateNull();

                result.Add(new JObject
                {
                    ["Name"] = name,
                    ["DisplayName"] = row.Cells["colSvcDisplayName"].Value?.ToString()?.Trim() ?? string.Empty,
                    ["MonitoringActive"] = (row.Cells["colSvcActive"].Value as bool?) ?? true,
                    ["NotifyOnRestart"] = (row.Cells["colSvcNotify"].Value as bool?) ?? false,
                    ["CheckInterval_sec"] = int.TryParse(row.Cells["colSvcInterval"].Value?.ToString(), out int interval) ? interval : 30,
                    ["AutoRestart"] = (row.Cells["colSvcAutoRestart"].Value as bool?) ?? false,
                    ["RestartTime"] = row.Cells["colSvcRestartTime"].Tag?.ToString()
                        ?? LegacyTimeToCron(row.Cells["colSvcRestartTime"].Value?.ToString() ?? string.Empty),
                    ["LastAutoRestart"] = lastRestart,
                });
            }
            return result;
        }

        /// <summary>
        /// A row is kept if either the name or the path is filled. A blank name is derived from the
        /// path, so C:\Tools\agent.exe saves as "agent".
        /// </summary>
        private JArray AppsToJArray()
        {
            JArray result = new JArray();

            foreach (DataGridViewRow row in _gridApps.Rows)
            {
                string name = row.Cells["colAppName"].Value?.ToString()?.Trim() ?? string.Empty;
                string path = row.Cells["colAppPath"].Value?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(path)) continue;

                if (string.IsNullOrWhiteSpace(name))
                    name = Path.GetFileNameWithoutExtension(path);

                result.Add(new JObject
                {
                    ["Name"] = name,
                    ["MonitoringActive"] = (row.Cells["colAppActive"].Value as bool?) ?? true,
                    ["NotifyOnStop"] = (row.Cells["colAppNotify"].Value as bool?) ?? false,
                    ["CheckInterval_sec"] = int.TryParse(row.Cells["colAppInterval"].Value?.ToString(), out int interval) ? interval : 30,
                    ["Path"] = path,
                });
            }
            return result;
        }

        /// <summary>
        /// Trimmed, non-blank addresses are written as a plain string array, in the same form
        /// FillRecipientsGrid reads on load.
        /// </summary>
        private JArray RecipientsToJArray()
        {
            JArray result = new JArray();
            foreach (DataGridViewRow row in _gridRecipients.Rows)
            {
                string address = row.Cells["colEmailAddress"].Value?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(address))
                    result.Add(address);
            }
            return result;
        }

        #endregion Save

        #region Grids

        private void OnAddServiceClick(object? sender, EventArgs e)
        {
            // Values follow the column order used in FillServicesGrid: Active true, Notify false,
            // interval 30, AutoRestart false, no schedule, last restart "Never". Name cells stay
            // blank until the picker fills them.
            _gridServices.Rows.Add(string.Empty, string.Empty, string.Empty, true, false, 30, false, string.Empty, "Never", "Pause");
            MarkDirty();
        }

        private void OnAddAppClick(object? sender, EventArgs e)
        {
            // Same defaults as a service row: active, no notify, interval 30, blank name and path,
            // Pause label.
            _gridApps.Rows.Add(string.Empty, true, false, 30, string.Empty, string.Empty, "Pause");
            MarkDirty();
        }

        /// <summary>
        /// The two name columns can only be filled by PickService through the Browse button; the
        /// schedule and last-restart columns are already read-only in the designer.
        /// </summary>
        private void OnServicesGridCellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
        {
            // Names come from the service picker only.
            string column = _gridServices.Columns[e.ColumnIndex].Name;
            if (column == "colSvcDisplayName" || column == "colSvcName")
                e.Cancel = true;
        }

        private void OnServicesGridCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with RowIndex -1 and are ignored.
            if (e.RowIndex < 0) return;

            if (e.ColumnIndex == _gridServices.Columns["colSvcDelete"]?.Index)
            {
                // Returns right after removal because the row index no longer refers to the
                // clicked row.
                _gridServices.Rows.RemoveAt(e.RowIndex);
                MarkDirty();
                return;
            }
            if (e.ColumnIndex == _gridServices.Columns["colSvcBrowse"]?.Index)
                PickService(e.RowIndex);
            // The schedule column is read-only, so a click on it, rather than typing, opens the
            // cron dialog.
            if (e.ColumnIndex == _gridServices.Columns["colSvcRestartTime"]?.Index)
                PickRestartTime(e.RowIndex, e.ColumnIndex);
            if (e.ColumnIndex == _gridServices.Columns["colSvcPause"]?.Index)
                ToggleServicePause(e.RowIndex);
        }

        /// <summary>
        /// Same dispatch as the services grid: header clicks are ignored and Remove returns early
        /// after deleting the row.
        /// </summary>
        private void OnAppsGridCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            if (e.ColumnIndex == _gridApps.Columns["colAppDelete"]?.Index)
            {
                _gridApps.Rows.RemoveAt(e.RowIndex);
                MarkDirty();
                return;
            }
            if (e.ColumnIndex == _gridApps.Columns["colAppBrowse"]?.Index)
                BrowseForApp(e.RowIndex);
            if (e.ColumnIndex == _gridApps.Columns["colAppPause"]?.Index)
                ToggleAppPause(e.RowIndex);
        }

        /// <summary>
        /// The current name is passed so the picker can start from it; cancelling leaves the row
        /// untouched.
        /// </summary>
        private void PickService(int rowIndex)
        {
            string? current = _gridServices.Rows[rowIndex].Cells["colSvcName"].Value?.ToString();
            using var picker = new ServicePickerForm(current);
            if (picker.ShowDialog(this) != DialogResult.OK) return;

            _gridServices.Rows[rowIndex].Cells["colSvcDisplayName"].Value = picker.SelectedDisplayName;
            _gridServices.Rows[rowIndex].Cells["colSvcName"].Value = picker.SelectedServiceName;
            MarkDirty();
        }

        /// <summary>
        /// The dialog opens in the current path's folder when that folder exists and preselects the
        /// file when it exists; a blank or stale path just opens the default location.
        /// </summary>
        private void BrowseForApp(int rowIndex)
        {
            using var dialog = new OpenFileDialog
            {
                Title = "Select Application Executable",
                Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*",
                FilterIndex = 1,
            };

            string current = _gridApps.Rows[rowIndex].Cells["colAppPath"].Value?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(current))
            {
                string? folder = Path.GetDirectoryName(current);
                if (Directory.Exists(folder)) dialog.InitialDirectory = folder;
                if (File.Exists(current)) dialog.FileName = Path.GetFileName(current);
            }

            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            _gridApps.Rows[rowIndex].Cells["colAppPath"].Value = dialog.FileName;
            DataGridViewCell nameCell = _gridApps.Rows[rowIndex].Cells["colAppName"];
            // An existing name is kept, and only a blank one is filled from the chosen file.
            if (string.IsNullOrWhiteSpace(nameCell.Value?.ToString()))
                nameCell.Value = Path.GetFileNameWithoutExtension(dialog.FileName);
            MarkDirty();
        }

        /// <summary>
        /// Pausing takes effect through PauseManager at once and is not saved to the config; a row
        /// with no service name does nothing.
        /// </summary>
        private void ToggleServicePause(int rowIndex)
        {
            string? name = _gridServices.Rows[rowIndex].Cells["colSvcName"].Value?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return;

            DataGridViewCell cell = _gridServices.Rows[rowIndex].Cells["colSvcPause"];
            // The label is driven by PauseManager's current state, so it corrects itself even if
            // it was stale.
            if (PauseManager.IsServicePaused(name))
            {
                PauseManager.ResumeService(name);
                cell.Value = "Pause";
                return;
            }
            PauseManager.PauseService(name);
            cell.Value = "Resume";
        }

        /// <summary>
        /// Same behaviour as ToggleServicePause, keyed by the application name in the row.
        /// </summary>
        private void ToggleAppPause(int rowIndex)
        {
            string? name = _gridApps.Rows[rowIndex].Cells["colAppName"].Value?.ToString();
            if (string.IsNullOrWhiteSpace(name)) return;

            DataGridViewCell cell = _gridApps.Rows[rowIndex].Cells["colAppPause"];
            if (PauseManager.IsApplicationPaused(name))
            {
                PauseManager.ResumeApplication(name);
                cell.Value = "Pause";
                return;
            }
            PauseManager.PauseApplication(name);
            cell.Value = "Resume";
        }

        #endregion Grids

        #region Restart schedule

        /// <summary>
        /// The dialog starts from the cron text in the cell's Tag. Choosing OK stores the new
        /// expression in the Tag and a readable form in the cell, and turns AutoRestart on when the
        /// expression is non-empty and off when it is cleared.
        /// </summary>
        private void PickRestartTime(int rowIndex, int colIndex)
        {
            DataGridViewCell cell = _gridServices.Rows[rowIndex].Cells[colIndex];
            string current = cell.Tag?.ToString() ?? string.Empty;

            // Open the dialog just below the cell, kept inside the working area.
            Rectangle cellRect = _gridServices.GetCellDisplayRectangle(colIndex, rowIndex, true);
            Point below = _gridServices.PointToScreen(new Point(cellRect.Left, cellRect.Bottom));
            Rectangle workArea = Screen.FromControl(this).WorkingArea;
            // Each coordinate is clamped, so with below.X = 1500 and a working-area Right of 1920
            // the dialog opens at X = min(1500, 1920 - 796) = 1124.
            Point location = new Point(
                Math.Min(below.X, workArea.Right - 796),
                Math.Min(below.Y, workArea.Bottom - 629));

            using var dialog = new CronScheduleForm(current) { Location = location };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;

            cell.Tag = dialog.SelectedExpression;
            cell.Value = ToCronDisplay(dialog.SelectedExpression);
            _gridServices.Rows[rowIndex].Cells["colSvcAutoRestart"].Value = !string.IsNullOrEmpty(dialog.SelectedExpression);
            MarkDirty();
        }

        /// <summary>
        /// Older configs store a plain time of day ("HH:mm"); turn it into a daily cron expression.
        /// Anything already containing a space is taken to be a cron expression.
        /// </summary>
        private static string LegacyTimeToCron(string restartTime)
        {
            // Blank input yields an empty schedule, which is also what unparseable text yields at
            // the end.
            if (string.IsNullOrWhiteSpace(restartTime)) return string.Empty;
            if (restartTime.Contains(' ')) return restartTime;
            // Only hours and minutes are kept, giving minute-then-hour order: 23:05 becomes "5 23
            // * * *".
            if (TimeSpan.TryParse(restartTime, out TimeSpan time))
                return $"{time.Minutes} {time.Hours} * * *";
            return string.Empty;
        }

        /// <summary>
        /// Turns a cron expression into the readable text shown in the grid. The field count picks
        /// the format, and any translation failure returns the raw expression.
        /// </summary>
        private static string ToCronDisplay(string cronExpr)
        {
            if (string.IsNullOrWhiteSpace(cronExpr)) return string.Empty;
            try
            {
                string[] parts = cronExpr.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Example: "30 7 * * *" has 5 fields and is read as Standard; 6 fields include
                // seconds; any other count is treated as seconds plus year.
                CronExpressionFormat format = parts.Length switch
                {
                    5 => CronExpressionFormat.Standard,
                    6 => CronExpressionFormat.IncludeSeconds,
                    _ => CronExpressionFormat.IncludeSecondsAndYear,
                };
                return new CronTranslator().Translate(cronExpr, format);
            }
            catch
            {
                return cronExpr;
            }
        }

        #endregion Restart schedule

        #region Email

        /// <summary>
        /// Tests the settings currently on screen, so nothing needs to be saved first. Three checks
        /// run in order: enabled, server and From address present, at least one recipient.
        /// </summary>
        private async void OnTestEmailClick(object? sender, EventArgs e)
        {
            SmtpSettings smtp = new SmtpSettings
            {
                Enabled = _checkBoxEmailEnabled.Checked,
                SmtpServer = _textBoxSmtpServer.Text.Trim(),
                SmtpPort = (int)_numericSmtpPort.Value,
                UseSsl = _checkBoxUseSsl.Checked,
                Username = _textBoxSmtpUser.Text.Trim(),
                Password = _textBoxSmtpPassword.Text,
                FromAddress = _textBoxFromAddress.Text.Trim(),
                FromDisplayName = _textBoxFromName.Text.Trim(),
                ToAddresses = RecipientsFromGrid(),
            };

            if (!smtp.Enabled)
            {
                MessageBox.Show("Email notifications are disabled. Enable them first.", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(smtp.SmtpServer) || string.IsNullOrWhiteSpace(smtp.FromAddress))
            {
                MessageBox.Show("SMTP Server and From Address are required.", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (smtp.ToAddresses.Count == 0)
            {
                MessageBox.Show("Add at least one recipient before testing.", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button is disabled while the send is awaited, so it cannot be clicked again
            // mid-send; finally restores it whether sending succeeds, fails or throws.
            _buttonTestEmail.Enabled = false;
            _buttonTestEmail.Text = "Sending…";
            try
            {
                bool sent = await EmailHelper.SendEmailAsync(
                    "SvcSentinel — Test Email",
                    $"This is a test message from SvcSentinel sent at {DateTime.Now:yyyy-MM-dd HH:mm:ss}.\n\nIf you received this, your SMTP configuration is working correctly.",
                    smtp,
                    null);
                if (sent)
                {
                    MessageBox.Show("Test email sent successfully.", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                MessageBox.Show("Send failed. Check SMTP settings and the application log.", "Test Email", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _buttonTestEmail.Enabled = true;
                _buttonTestEmail.Text = "Send Test Email";
            }
        }

        /// <summary>
        /// Uses the same trimmed, non-blank filter as RecipientsToJArray, but returns a list for
        /// SmtpSettings.ToAddresses.
        /// </summary>
        private List<string> RecipientsFromGrid()
        {
            List<string> result = new List<string>();
            foreach (DataGridViewRow row in _gridRecipients.Rows)
            {
                string address = row.Cells["colEmailAddress"].Value?.ToString()?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(address))
                    result.Add(address);
            }
            return result;
        }

        private void OnAddRecipientClick(object? sender, EventArgs e)
        {
            // A blank row is added for the user to type into; if left blank, it is dropped on
            // save.
            _gridRecipients.Rows.Add(string.Empty);
            MarkDirty();
        }

        private void OnRecipientsGridCellClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            if (e.ColumnIndex == _gridRecipients.Columns["colEmailDelete"]?.Index)
            {
                _gridRecipients.Rows.RemoveAt(e.RowIndex);
                MarkDirty();
            }
        }

        #endregion Email

        #region Licensing

        private string ServiceBaseUrl => $"http://{_textBoxSvcIp.Text.Trim()}:{(int)_numericSvcPort.Value}";

        private void AddLicenseTab()
        {
            // Receives a function rather than a URL string, so the adapter always uses the address
            // currently entered on the Infrastructure tab.
            _licenseAdapter = LicenseScreen.CreateAdapter(_licenseHttp, () => ServiceBaseUrl);

            _licensePanel = new LicensePanel(_licenseAdapter) { Dock = DockStyle.Fill };

            TabPage licensePage = new TabPage("License")
            {
                Name = "tabPageLicense",
                Padding = Padding.Empty,
                UseVisualStyleBackColor = true,
            };
            licensePage.Controls.Add(_licensePanel);
            _tabControl.TabPages.Add(licensePage);

            // Re-read the state whenever the tab is shown.
            _tabControl.SelectedIndexChanged += async (_, _) =>
            {
                if (_tabControl.SelectedTab == licensePage)
                    await RefreshLicenseAsync();
            };
        }

        /// <summary>
        /// The license state is loaded once the form is first shown, without waiting for the
        /// License tab to be selected.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await RefreshLicenseAsync();
        }

        private async Task RefreshLicenseAsync()
        {
            if (_licenseAdapter is null || _licensePanel is null) return;
            await _licenseAdapter.UpdateAsync();
            // The form may have closed while the update was awaited, so the panel is only
            // refreshed if it still exists.
            if (!_licensePanel.IsDisposed) _licensePanel.RefreshState();
        }

        #endregion Licensing

        #region Notifications
        private void AddNotificationsTab()
        {
            // Shares the static HttpClient with the license adapter and reads the IP and port on
            // each request; the IP text is passed untrimmed here.
            NotificationsClient client = new NotificationsClient(
                _licenseHttp,
                () => _textBoxSvcIp.Text,
                () => (int)_numericSvcPort.Value);

            _notificationsPanel = new NotificationsPanel(client);

            TabPage notificationsPage = new TabPage("Notifications")
            {
                Name = "tabPageNotifications",
                Padding = Padding.Empty,
                UseVisualStyleBackColor = true,
            };
            notificationsPage.Controls.Add(_notificationsPanel);
            _tabControl.TabPages.Add(notificationsPage);

            // Re-read the service's snapshot whenever the tab is shown.
            _tabControl.SelectedIndexChanged += async (_, _) =>
            {
                // The pattern check skips the refresh once the panel has been disposed.
                if (_tabControl.SelectedTab == notificationsPage
                    && _notificationsPanel is { IsDisposed: false })
                    await _notificationsPanel.RefreshAsync();
            };
        }

        #endregion Notifications

        #region Updates

        private void AddUpdates(SvcSentinelUpdates? updates)
        {
            // Standalone use (the form can also open without the shell) simply runs
            // without an update strip and with no About tab.
            if (updates is null) return;

            _updates = updates;

            // The banner goes straight into the form's controls; SendToBack places it behind the
            // tab control and bottom panel in the z-order.
            _banner = new UpdateBanner(updates);
            Controls.Add(_banner);
            _banner.SendToBack();

            _about = new AboutPanel(
                updates,
                GetExeVersion("SvcSentinel.exe"),
                GetExeVersion("SvcSentinel_UI.exe"));
            _aboutPage = new TabPage("About")
            {
                Name = "tabPageAbout",
                Padding = Padding.Empty,
                UseVisualStyleBackColor = true,
            };
            _aboutPage.Controls.Add(_about);
            _tabControl.TabPages.Add(_aboutPage);

            updates.Changed += OnUpdatesChanged;
            // Unsubscribing on dispose stops the shared updates object from calling into this form
            // after it is gone.
            Disposed += (_, _) => updates.Changed -= OnUpdatesChanged;

            // Called once here so the banner and About panel show the current state before any
            // Changed event fires.
            OnUpdatesChanged();
        }

        /// <summary>
        /// Changed may be raised off the UI thread; once a handle exists, such calls are re-posted
        /// with BeginInvoke. The first call from the constructor runs before a handle exists and
        /// goes straight through.
        /// </summary>
        private void OnUpdatesChanged()
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired)
            {
                BeginInvoke(new Action(OnUpdatesChanged));
                return;
            }
            _banner?.RefreshNotices();
            _about?.RefreshState();
        }

        /// <summary>
        /// Select the About tab. A no-op under standalone use, where the tab doesn't exist.
        /// </summary>
        public void ShowAboutTab()
        {
            // Does nothing when the form was opened standalone, because _aboutPage is then null.
            if (_aboutPage is not null) _tabControl.SelectedTab = _aboutPage;
        }
        #endregion Updates

        #region Commands

        private void OnCloseClick(object? sender, EventArgs e) => Close();

        /// <summary>
        /// Uses the folder of the entry executable, or the app base directory when that location is
        /// unavailable.
        /// </summary>
        private static string InstallFolder =>
            Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ?? AppContext.BaseDirectory;

        /// <summary>
        /// FileVersion of a deployed binary, or "not found"/"unknown".
        /// </summary>
        internal static string GetExeVersion(string exeFileName)
        {
            // Returns "not found" when the file is absent, the FileVersion when present, and
            // "unknown" when the version is null or reading it throws.
            try
            {
                string path = Path.Combine(InstallFolder, exeFileName);
                if (!File.Exists(path)) return "not found";
                return FileVersionInfo.GetVersionInfo(path).FileVersion ?? "unknown";
            }
            catch { return "unknown"; }
        }

        /// <summary>
        /// Wire up the bottom status bar: the service status and versions on the left, then the
        /// config path / load status up to Save. The service status is refreshed on a timer.
        /// </summary>
        private void SetUpBottomBar()
        {
            // The version sits to the left of the load status (which is a layout neighbour of Save),
            // keeping every control in this bar on the one row.
            _labelVersion.AutoSize = true;
            // The designer anchors this label to the right; here it is moved to the left edge,
            // where the status label starts.
            _labelVersion.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            _labelVersion.TextAlign = ContentAlignment.MiddleLeft;
            _labelVersion.Font = new Font(_labelVersion.Font, FontStyle.Bold);
            _labelVersion.Left = _labelStatus.Left;
            // The load status is single-line; it truncates (…) rather than stretching the bar tall.
            _labelStatus.AutoEllipsis = true;

            // Either a version label whose text changed size or a resized panel re-runs the
            // layout, so the status label always fills the gap up to Save.
            _labelVersion.SizeChanged += (_, _) => LayoutBottomBar();
            _panelBottom.Resize += (_, _) => LayoutBottomBar();
            _statusTimer.Tick += (_, _) => UpdateServiceStatus();
            _statusTimer.Start();
            // Neither the timer nor the tooltip is in the designer's components container, so they
            // are disposed here.
            Disposed += (_, _) => { _statusTimer.Dispose(); _statusTip.Dispose(); };

            LayoutBottomBar();
        }

        /// <summary>
        /// Vertically center the service label and give the load status the space between it and Save.
        /// </summary>
        private void LayoutBottomBar()
        {
            // Center the service label on the load-status row.
            _labelVersion.Top = _labelStatus.Top + (_labelStatus.Height - _labelVersion.Height) / 2;

            // The load status fills the space up to Save; AutoEllipsis truncates it with "…".
            int statusLeft = _labelVersion.Right + 16;
            // With the version label's Right at 300 and Save's Left at 843, the status label
            // starts at 316 and is 843 - 8 - 316 = 519 wide. Math.Max keeps the width at 0 if the
            // version text grows past Save.
            _labelStatus.SetBounds(statusLeft, _labelStatus.Top,
                Math.Max(0, _buttonSave.Left - 8 - statusLeft), _labelStatus.Height);
        }

        /// <summary>
        /// Runs on every timer tick and reads both binary versions from disk each time. It returns
        /// once the form has been disposed.
        /// </summary>
        private void UpdateServiceStatus()
        {
            if (IsDisposed) return;

            string versions = $"   (Svc {GetExeVersion("SvcSentinel.exe")} · "
                            + $"UI {GetExeVersion("SvcSentinel_UI.exe")})";

            // Local → ask SCM directly; a remote service can't be queried here.
            string host = _textBoxSvcIp.Text.Trim();
            // An empty host, a loopback address or this machine's name (any case) counts as local;
            // anything else is shown as remote without being queried.
            bool remote = host.Length > 0
                && host != "127.0.0.1"
                && host != "localhost"
                && host != "::1"
                && !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (remote)
            {
                _labelVersion.Text = "SvcSentinel: service on " + host + versions;
                _labelVersion.SetRole(TextRole.Muted);
                return;
            }

            try
            {
                using var sc = new System.ServiceProcess.ServiceController(ServiceName);
                // Reading Status throws InvalidOperationException when no service with this name
                // exists, which the first catch reports as Not Installed.
                var status = sc.Status;
                _labelVersion.Text = $"SvcSentinel: {status}{versions}";
                // Only Running is shown with the success style; stopped, pending and paused states
                // all use the error style.
                _labelVersion.SetRole(status == System.ServiceProcess.ServiceControllerStatus.Running
                    ? TextRole.Success
                    : TextRole.Error);
            }
            catch (InvalidOperationException)
            {
                _labelVersion.Text = "SvcSentinel: Not Installed" + versions;
                _labelVersion.SetRole(TextRole.Muted);
            }
            catch (Exception ex)
            {
                _labelVersion.Text = "SvcSentinel: " + ex.Message + versions;
                _labelVersion.SetRole(TextRole.Muted);
            }
        }

        /// <summary>
        /// Sets the colour role, text and tooltip together, so the tooltip always shows the full
        /// message even when the label truncates it.
        /// </summary>
        private void SetStatus(string msg, bool error)
        {
            _labelStatus.SetRole(error ? TextRole.Error : TextRole.Muted);
            _labelStatus.Text = msg;
            _statusTip.SetToolTip(_labelStatus, msg);
        }
        #endregion Commands

        #region Dispose
        /// <summary>
        /// Disposes the designer container when one was created; the timer and tooltip are disposed
        /// from the Disposed handler in SetUpBottomBar.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion Dispose


    }
}
