/*
 * Runs the main flashing window: the constructor sets up layout and themed scroll bars, then loads
 * settings, language, the account integration, file history and probes in a fixed order. Account
 * and login state lives in the integration object held in _orderPay, and changes reach the form as
 * events that may arrive off the UI thread and are re-posted. Each flashing batch is a "flow" with
 * a short id; per-probe results are counted under _flowLock, and one batch event is sent when the
 * pending count reaches zero. Results carrying another flow's id are ignored. The grid's and log's
 * native scroll bars are replaced by themed bars that are re-synced after each scroll, resize or
 * row change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Net.Http;
using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    public partial class SwdFlashForm : Form
    {
        private const int LogTitleRowHeight = 32;
        private const int LogCardRowHeight = 154;
        private const uint DefaultFlashAddress = 0x08000000;
        private const string SupportEmail = "support@flasher-vendor.example";
        private const string SiteUrl = "https://www.flasher-vendor.example";
        private const string SiteLabel = "www.flasher-vendor.example";
        private readonly SettingsStore _store = new SettingsStore();
        /// <summary>
        /// Keys are compared ignoring case, so two probe keys that differ only in letter case share
        /// one task entry.
        /// </summary>
        private readonly Dictionary<string, ProbeTaskInfo> _probeTasks = new Dictionary<string, ProbeTaskInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ProbeInfo> _probeByKey = new Dictionary<string, ProbeInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ProbeInfo> _visibleProbes = new List<ProbeInfo>();
        private readonly ToolTip _addrToolTip = new ToolTip();
        private readonly ToolTip _footerToolTip = new ToolTip();
        private readonly Dictionary<string, string> _savedSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Windows.Forms.Timer _statusAnimTimer = new System.Windows.Forms.Timer();
        private readonly ThemedScrollBar _logScroll = new ThemedScrollBar();
        private readonly ThemedScrollBar _probeScroll = new ThemedScrollBar();
        private readonly ThemedScrollBar _probeHScroll = new ThemedScrollBar();
        /// <summary>
        /// (-1, -1) lies outside every valid grid row and column index, so it starts out matching
        /// no cell.
        /// </summary>
        private Point _hoverCell = new Point(-1, -1);
        /// <summary>
        /// Guards every write to the flow fields below and to each task's ResultReportedFlowId, so
        /// a probe's result is counted at most once per flow.
        /// </summary>
        private readonly object _flowLock = new object();
        private int _nextProbeSeq = 1;
        private UiLanguage _language;
        private LanguageChoice _languageChoice;
        private OrderPayIntegration _orderPay;
        private bool _isLoggedIn;
        private string _loginActionPending;
        private bool _loginSuccessReported;
        /// <summary>
        /// Id of the batch now being flashed, or null once ReportBatchResult has closed it. Every
        /// result or batch report whose id differs from this value is dropped.
        /// </summary>
        private volatile string _flowId;
        /// <summary>
        /// UTC ticks when the flow began, or 0 before any flow. ElapsedFlowMs reads it with
        /// Interlocked.Read because a plain 64-bit read can tear in a 32-bit process.
        /// </summary>
        private long _flowStartTicks;
        /// <summary>
        /// Starts at the flow's probe count and drops by one per reported probe. The batch event
        /// fires only on the step that reaches exactly zero.
        /// </summary>
        private int _flowPendingProbes;
        private int _flowSuccessCount;
        private int _flowFailedCount;
        private int _flowStoppedCount;
        private FlowConfig _flowConfig;
        private bool _isApplyingLanguage;
        private bool _suppressFullEraseWarning;
        private bool _suppressComboEvents;
        private bool _probeHScrollShown;
        private int _probeCount;
        private int _statusSpinFrame;
        // Designer
        private System.ComponentModel.IContainer components = null;

        private TableLayoutPanel rootLayout;
        private TableLayoutPanel brandRow;
        private Label lblBrand;
        private CheckBox chkShowLog;
        private Label lblLanguage;
        private RoundedComboBox cmbLanguage;
        private FlatButton btnDriver;
        private FlatButton btnAccount;
        private RoundedPanel headerCard;
        private TableLayoutPanel headerLayout;
        private TableLayoutPanel fileRow;
        private Label lblFile;
        private RoundedComboBox cmbFile;
        private FlatButton btnBrowse;
        private FlatButton btnClearHistory;
        private TableLayoutPanel settingsRow1;
        private Label lblTarget;
        private RoundedComboBox cmbTarget;
        private Label lblSpeed;
        private RoundedComboBox cmbSpeed;
        private Label lblAddr;
        private RoundedTextBox tbAddr;
        private Label lblInterface;
        private RoundedComboBox cmbInterface;
        private TableLayoutPanel settingsRow2;
        private Label lblReset;
        private RoundedComboBox cmbReset;
        private FlowLayoutPanel flowCheckboxes;
        private CheckBox chkVerify;
        private CheckBox chkFullErase;
        private CheckBox chkAutoRestart;
        private TableLayoutPanel probesTitleRow;
        private Label lblProbesTitle;
        private Label lblEngineStatus;
        private Label lblProbesCount;
        private RoundedPanel portsCard;
        private TableLayoutPanel portsLayout;
        private DataGridView dgvProbes;
        private DataGridViewCheckBoxColumn colSelect;
        private DataGridViewTextBoxColumn colIndex;
        private DataGridViewTextBoxColumn colProbe;
        private DataGridViewTextBoxColumn colProgress;
        private DataGridViewTextBoxColumn colStatus;
        private DataGridViewTextBoxColumn colError;
        private DataGridViewButtonColumn colStop;
        private DataGridViewButtonColumn colLog;
        private Label lblLogTitle;
        private RoundedPanel logCard;
        private TableLayoutPanel logLayout;
        private ThemedTextBox tbLog;
        private TableLayoutPanel actionLayout;
        private FlatButton btnRefresh;
        private FlatButton btnListen;
        private FlatButton btnExportAll;
        private FlatButton btnStopAll;
        private FlatButton btnStart;
        private Panel statusBar;
        private TableLayoutPanel statusLayout;
        private Label lblFooterAnnouncement;
        private LinkLabel lnkFooterSite;
        private LinkLabel lnkFooterSupport;
        private Label lblFooterMarket;
        private Label lblFooterVersion;

        public SwdFlashForm()
        {
            InitializeComponent();
            ApplyDpiMetrics();
            SetupThemedScrollBars();
            // In the designer, only layout, DPI and scroll-bar setup run. Settings, network
            // integration and probe scanning are skipped.
            if (IsInDesignMode())
            {
                return;
            }
            flowCheckboxes.SizeChanged += delegate { UpdateCheckboxFlowPadding(); };
            // Settings are read here but applied only at ApplySavedSettings, after the visual
            // style, address input, language and account integration exist.
            LoadSettings();
            ApplyAppIcon();
            InitializeVisualStyle();
            InitializeFlashAddrInput();
            ConfigureDgvProgressColumn();
            InitializeLanguage();
            InitializeOrderPay();
            ApplySavedSettings();
            UpdateLogSectionVisibility();
            LoadFileHistory();
            RestoreSavedFirmware();
            LoadProbes("startup");
            UpdateEngineStatusAsync();
        }

        private static bool IsInDesignMode()
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }

        private string T(string key)
        {
            return SwdTexts.T(key);
        }

        /// <summary>
        /// If construction, subscription or language setup throws, _orderPay stays null and the
        /// form is treated as logged out. Every account and telemetry path below checks for null,
        /// so the rest of the form keeps working.
        /// </summary>
        private void InitializeOrderPay()
        {
            try
            {
                _orderPay = new OrderPayIntegration();
                // The handler is attached before IsLoggedIn is read, so a state change raised
                // after this point reaches RefreshLoginState.
                _orderPay.LoginStateChanged += OnOrderPayLoginStateChanged;
                _orderPay.SetLanguage(_language);
                _isLoggedIn = _orderPay.IsLoggedIn;
            }
            catch (Exception ex)
            {
                _orderPay = null;
                _isLoggedIn = false;
                AppendLog(string.Format(T("MsgOrderPayInitFailed"), ex.Message));
            }
            // Runs on both the success and the failure path, so the button never keeps stale text.
            UpdateAccountButtonText();
        }

        /// <summary>
        /// With no integration it only refreshes state, which leaves the form logged out. Otherwise
        /// it opens the login prompt when needed and tags the attempt "auto_login", so the later
        /// success or cancel event is counted under that action.
        /// </summary>
        private void EnsureOrderPayLogin()
        {
            if (_orderPay == null)
            {
                RefreshLoginState(null);
                return;
            }
            if (!_orderPay.IsLoggedIn)
            {
                _loginActionPending = "auto_login";
                try
                {
                    _orderPay.ShowLoginIfNeeded(this, new OrderPayLoginCallbackBridge(this));
                }
                catch (Exception ex)
                {
                    // The prompt failed to open, so no success or cancel event will follow.
                    // Clearing the tag keeps it off the next attempt.
                    _loginActionPending = null;
                    AppendLog(string.Format(T("MsgOrderPayInitFailed"), ex.Message));
                }
            }
            RefreshLoginState(null);
        }

        private void OnOrderPayLoginStateChanged(string reason, bool isAnonymous)
        {
            // The integration may raise this event on another thread. The call is re-posted to the
            // UI thread with the same arguments before any control or field is touched.
            if (InvokeRequired)
            {
                PostToUi(delegate { OnOrderPayLoginStateChanged(reason, isAnonymous); });
                return;
            }
            if (IsDisposed || Disposing)
            {
                return;
            }
            if (string.Equals(reason, "login", StringComparison.OrdinalIgnoreCase))
            {
                // A successful login is reported once until a logout or expiry resets the flag, so
                // repeated "login" notifications don't inflate the count.
                if (!_loginSuccessReported)
                {
                    TrackEvent(
                        "login_flow",
                        "action", string.IsNullOrEmpty(_loginActionPending) ? "restore" : _loginActionPending,
                        "result", "success",
                        "anonymous", TrackBool(isAnonymous));
                    _loginSuccessReported = true;
                }
                _loginActionPending = null;
            }
            else if (string.Equals(reason, "logout", StringComparison.OrdinalIgnoreCase))
            {
                TrackEvent("login_flow", "action", "session", "result", "logout");
                _loginSuccessReported = false;
                _loginActionPending = null;
            }
            else if (string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase))
            {
                TrackEvent("login_flow", "action", "session", "result", "expired");
                _loginSuccessReported = false;
                _loginActionPending = null;
            }
            // Other reason strings cause no tracking; they only refresh the button and busy state.
            RefreshLoginState(reason);
        }

        private void RefreshLoginState(string reason)
        {
            if (InvokeRequired)
            {
                PostToUi(delegate { RefreshLoginState(reason); });
                return;
            }
            if (IsDisposed || Disposing)
            {
                return;
            }
            // The flag is recomputed from the integration each time rather than toggled, so missed
            // or repeated events can't leave it wrong.
            _isLoggedIn = _orderPay != null && _orderPay.IsLoggedIn;
            UpdateAccountButtonText();
            if (string.Equals(reason, "expired", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog(T("MsgSessionExpired"));
            }
            // Re-runs the busy-state check so controls reflect the new login state.
            EvaluateUiBusyState();
        }

        private void UpdateAccountButtonText()
        {
            if (btnAccount == null)
            {
                return;
            }
            btnAccount.Text = _isLoggedIn ? T("AccountCenter") : T("AccountLogin");
        }

        private void BtnAccount_Click(object sender, EventArgs e)
        {
            if (_orderPay == null)
            {
                // Without an integration there is no exception detail, so the message is formatted
                // with an empty string.
                MessageBox.Show(
                    string.Format(T("MsgOrderPayInitFailed"), string.Empty),
                    T("TitleError"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }
            try
            {
                if (_orderPay.IsLoggedIn)
                {
                    TrackEvent("login_flow", "action", "account_open", "result", "opened");
                    _orderPay.ShowAccountCenter(this);
                }
                else
                {
                    _loginActionPending = "manual_login";
                    _orderPay.ShowLoginIfNeeded(this, new OrderPayLoginCallbackBridge(this));
                }
            }
            catch (Exception ex)
            {
                // If the dialog failed to open, no success or cancel event will follow. Clearing
                // the tag keeps it from attaching to a later login.
                _loginActionPending = null;
                MessageBox.Show(
                    string.Format(T("MsgOrderPayInitFailed"), ex.Message),
                    T("TitleError"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            // Runs whether the dialog succeeded, was cancelled or threw, because the login state
            // may have changed either way.
            RefreshLoginState(null);
        }

        private void OnOrderPayLoginSuccess()
        {
            RefreshLoginState(null);
        }

        private void OnOrderPayLoginCancelled()
        {
            // If no action was tagged, a cancellation is counted as a manual login attempt.
            var action = string.IsNullOrEmpty(_loginActionPending) ? "manual_login" : _loginActionPending;
            TrackEvent("login_flow", "action", action, "result", "cancel");
            _loginActionPending = null;
            AppendLog(T("MsgLoginCancelled"));
            RefreshLoginState(null);
        }

        /// <summary>
        /// keyValues is a flat list of alternating keys and values, and a null list counts as
        /// empty. The app version pair is always added last. Every exception is swallowed, so a
        /// telemetry failure can never interrupt the UI or flashing code that calls this.
        /// </summary>
        private void TrackEvent(string eventName, params string[] keyValues)
        {
            try
            {
                if (_orderPay == null)
                {
                    return;
                }
                var items = new List<string>(keyValues ?? new string[0]);
                items.Add("app_version");
                items.Add(Application.ProductVersion);
                _orderPay.Track(eventName, items.ToArray());
            }
            catch
            {
            }
        }

        private static string TrackBool(bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// Line breaks become spaces before trimming and cutting. For example, "bad\r\nsector "
        /// becomes "bad  sector", two spaces, and a 250-character message with maxLength 200 keeps
        /// its first 200 characters.
        /// </summary>
        private static string TrimForReport(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return normalized.Length <= maxLength ? normalized : normalized.Substring(0, maxLength);
        }

        private int CountRunningProbes()
        {
            try
            {
                // Counts tasks whose engine reports a download in progress. Values are copied to
                // an array first, and a failure during the copy, such as the dictionary changing
                // on another thread, yields 0.
                return _probeTasks.Values.ToArray().Count(
                    delegate (ProbeTaskInfo x) { return x != null && x.Engine != null && x.Engine.IsRunDownload; });
            }
            catch
            {
                return 0;
            }
        }

        private long ElapsedFlowMs()
        {
            var startedTicks = Interlocked.Read(ref _flowStartTicks);
            if (startedTicks <= 0)
            {
                return 0;
            }
            // The start ticks are rebuilt as a UTC DateTime. If the clock has moved backwards, the
            // negative span is clamped to 0.
            var elapsed = (long)(DateTime.UtcNow - new DateTime(startedTicks, DateTimeKind.Utc)).TotalMilliseconds;
            return elapsed < 0 ? 0 : elapsed;
        }

        private string BeginFlow(FlowConfig config)
        {
            // The id is the first 8 hex digits of a new GUID without dashes, which is short enough
            // for telemetry and unlikely to repeat between flows.
            var flowId = Guid.NewGuid().ToString("N").Substring(0, 8);
            lock (_flowLock)
            {
                // Replacing the id makes results still arriving from an earlier flow fail the id
                // checks in ReportProbeResult and ReportBatchResult.
                _flowId = flowId;
                _flowStartTicks = DateTime.UtcNow.Ticks;
                _flowPendingProbes = config.ProbeCount;
                _flowSuccessCount = 0;
                _flowFailedCount = 0;
                _flowStoppedCount = 0;
                _flowConfig = config;
            }
            return flowId;
        }

        /// <summary>
        /// Reports one probe's outcome as a telemetry event, then counts it toward the batch. When
        /// the last pending probe is counted, it sends the batch summary.
        /// </summary>
        private void ReportProbeResult(ProbeTaskInfo info, SwdFlasherEngine engine, string flowId, string result, string error)
        {
            if (info == null || string.IsNullOrEmpty(flowId))
            {
                return;
            }
            // The first locked section claims the result for this probe and flow. A second call
            // for the same probe in the same flow returns here without sending anything.
            lock (_flowLock)
            {
                if (!string.Equals(flowId, _flowId, StringComparison.Ordinal))
                {
                    return;
                }
                if (string.Equals(info.ResultReportedFlowId, flowId, StringComparison.Ordinal))
                {
                    return;
                }
                info.ResultReportedFlowId = flowId;
            }

            // A null or empty result counts as "failed". Any string other than "success" or
            // "stopped" is also counted as failed below.
            var normalizedResult = string.IsNullOrEmpty(result) ? "failed" : result;
            // A task with no recorded start time reports a duration of 0.
            var durationMs = info.StartedAtUtc == default(DateTime)
                ? 0
                : (long)(DateTime.UtcNow - info.StartedAtUtc).TotalMilliseconds;
            if (durationMs < 0)
            {
                durationMs = 0;
            }

            var fields = new List<string>
            {
                "flow_id", flowId,
                "probe", info.Probe != null ? info.Probe.ShortLabel : string.Empty,
                "probe_kind", info.Probe != null ? info.Probe.KindLabel : string.Empty,
                "result", normalizedResult,
                "duration_ms", durationMs.ToString(CultureInfo.InvariantCulture),
                "progress_pct", info.LastPercent.ToString(CultureInfo.InvariantCulture),
                "bytes_total", info.TotalBytes.ToString(CultureInfo.InvariantCulture)
            };
            if (engine != null)
            {
                if (!string.IsNullOrWhiteSpace(engine.ChipInfo))
                {
                    fields.Add("chip");
                    fields.Add(TrimForReport(engine.ChipInfo, 120));
                }
                if (!string.IsNullOrWhiteSpace(engine.LastStage))
                {
                    fields.Add("error_stage");
                    fields.Add(engine.LastStage);
                }
            }
            var safeError = TrimForReport(error, 200);
            // Error text is left out for stopped probes, since stopping is not a failure.
            if (!string.IsNullOrEmpty(safeError) && !string.Equals(normalizedResult, "stopped", StringComparison.Ordinal))
            {
                fields.Add("error");
                fields.Add(safeError);
            }

            // Sent outside the lock so the integration call can't hold up other probes reporting
            // results.
            TrackEvent("flash_probe_result", fields.ToArray());

            bool allDone = false;
            lock (_flowLock)
            {
                // The flow can be closed or replaced while the event is sent, so the id is checked
                // again before counting. A stale result is neither counted nor allowed to end the
                // new flow.
                if (!string.Equals(flowId, _flowId, StringComparison.Ordinal))
                {
                    return;
                }
                if (string.Equals(normalizedResult, "success", StringComparison.Ordinal))
                {
                    _flowSuccessCount++;
                }
                else if (string.Equals(normalizedResult, "stopped", StringComparison.Ordinal))
                {
                    _flowStoppedCount++;
                }
                else
                {
                    _flowFailedCount++;
                }
                _flowPendingProbes--;
                // Example: with ProbeCount 3 and results success, stopped, failed, pending goes 3,
                // 2, 1, 0. Only the third call sends the batch event, with counts 1, 1, 1.
                if (_flowPendingProbes == 0)
                {
                    allDone = true;
                }
            }
            if (allDone)
            {
                ReportBatchResult(flowId);
            }
        }

        /// <summary>
        /// Takes a snapshot of the flow under the lock and clears _flowId, so a second call for the
        /// same flow returns early. Any results that arrive later are dropped. A caller can pass
        /// incomplete=true to close a flow while probes are still pending, and pending_count then
        /// records how many were missing.
        /// </summary>
        private void ReportBatchResult(string flowId, bool incomplete = false)
        {
            FlowConfig config;
            int successCount, failedCount, stoppedCount, pending;
            long startTicks;
            lock (_flowLock)
            {
                if (!string.Equals(flowId, _flowId, StringComparison.Ordinal))
                {
                    return;
                }
                config = _flowConfig;
                successCount = _flowSuccessCount;
                failedCount = _flowFailedCount;
                stoppedCount = _flowStoppedCount;
                pending = _flowPendingProbes;
                startTicks = _flowStartTicks;
                _flowId = null;
            }
            if (config == null)
            {
                // A default config lets the event still be sent with empty or default
                // configuration fields.
                config = new FlowConfig();
            }
            var durationMs = startTicks <= 0
                ? 0
                : (long)(DateTime.UtcNow - new DateTime(startTicks, DateTimeKind.Utc)).TotalMilliseconds;
            if (durationMs < 0)
            {
                durationMs = 0;
            }

            TrackEvent(
                "flash_batch_result",
                "flow_id", flowId,
                "probe_count", config.ProbeCount.ToString(CultureInfo.InvariantCulture),
                "success_count", successCount.ToString(CultureInfo.InvariantCulture),
                "failed_count", failedCount.ToString(CultureInfo.InvariantCulture),
                "stopped_count", stoppedCount.ToString(CultureInfo.InvariantCulture),
                "pending_count", pending.ToString(CultureInfo.InvariantCulture),
                "incomplete", TrackBool(incomplete),
                "duration_ms", durationMs.ToString(CultureInfo.InvariantCulture),
                "speed_khz", config.SpeedKhz.ToString(CultureInfo.InvariantCulture),
                "firmware_size", config.FirmwareSize.ToString(CultureInfo.InvariantCulture),
                "firmware_name", config.FirmwareName ?? string.Empty,
                "firmware_addr", config.FirmwareAddr ?? string.Empty,
                "firmware_format", config.FirmwareFormat ?? string.Empty,
                "addr_override", TrackBool(config.AddrOverride),
                "target", config.TargetId ?? string.Empty,
                "interface", config.Interface ?? string.Empty,
                "probe_list", config.ProbeList ?? string.Empty,
                "full_erase", TrackBool(config.FullErase),
                "verify", TrackBool(config.Verify),
                "auto_restart", TrackBool(config.AutoRestart),
                "connect_under_reset", TrackBool(config.ConnectUnderReset));
        }

        private void ApplyDpiMetrics()
        {
            // Scales up to 1.001 count as 100%, which allows for float rounding, so nothing is
            // resized.
            if (UiTheme.DpiScale <= 1.001f)
            {
                return;
            }
            foreach (DataGridViewColumn col in dgvProbes.Columns)
            {
                var width = col.Width;
                var min = col.MinimumWidth;
                // Only fixed-width columns get a new width, because auto-sized columns compute
                // their own. Minimum widths are scaled for every column.
                if (col.AutoSizeMode == DataGridViewAutoSizeColumnMode.None)
                {
                    col.Width = UiTheme.Scale(width);
                }
                col.MinimumWidth = UiTheme.Scale(min);
            }
            dgvProbes.RowTemplate.Height = UiTheme.Scale(dgvProbes.RowTemplate.Height);
            dgvProbes.ColumnHeadersHeight = UiTheme.Scale(dgvProbes.ColumnHeadersHeight);
            tbAddr.ApplyDpiLayout();
            foreach (var combo in new[] { cmbLanguage, cmbFile, cmbTarget, cmbSpeed, cmbInterface, cmbReset })
            {
                HookComboToCell(combo);
            }
            // The language list shows up to about nine items plus a scaled margin, but never more
            // than 60% of the screen's working-area height. The item height is floored at 1. For
            // example, an item height of 30 gives 270 plus the scaled margin, unless that exceeds
            // the 60% cap.
            cmbLanguage.DropDownHeight = Math.Min(
                UiTheme.Scale(4) + 9 * Math.Max(1, cmbLanguage.ItemHeight),
                (int)(Screen.FromControl(this).WorkingArea.Height * 0.6));
        }

        // Combos inside the settings tables are re-fitted to their cell whenever the table lays out.
        private static void HookComboToCell(RoundedComboBox combo)
        {
            // Combos that aren't placed directly in a TableLayoutPanel keep their designer bounds.
            var table = combo.Parent as TableLayoutPanel;
            if (table == null)
            {
                return;
            }
            table.Layout += delegate { FitComboToCell(combo); };
            // Fits once now, because the first layout may already have run before the handler was
            // attached.
            FitComboToCell(combo);
        }

        /// <summary>
        /// Sizes the combo to its row and centres it vertically, keeping its left edge and width.
        /// </summary>
        private static void FitComboToCell(RoundedComboBox combo)
        {
            var table = combo.Parent as TableLayoutPanel;
            if (table == null)
            {
                return;
            }
            var position = table.GetCellPosition(combo);
            var rows = table.GetRowHeights();
            if (position.Row < 0 || position.Row >= rows.Length)
            {
                return;
            }
            var cellHeight = rows[position.Row] - combo.Margin.Vertical;
            // Rows shorter than a scaled 24 px are skipped, which also covers rows not yet laid
            // out.
            if (cellHeight < UiTheme.Scale(24))
            {
                return;
            }
            // Comfortable size, vertically centred in the row instead of stretched across it.
            var height = Math.Min(cellHeight, UiTheme.Scale(34));
            var top = table.Padding.Top + combo.Margin.Top;
            for (int i = 0; i < position.Row; i++)
            {
                top += rows[i];
            }
            // Example with a cap of 34: rows of 40 and 50, the combo in row 1, margins of 3 above
            // and below, and top padding of 0. Then cellHeight is 44, height is 34 and top is 0 +
            // 3 + 40 + 5 = 48.
            top += (cellHeight - height) / 2;
            // The item height follows the control height.
            var listHeight = Math.Max(height - 6, UiTheme.Scale(20));
            // SetBounds on a child causes the table to lay out again, which calls this method
            // again. Returning when nothing would change ends that cycle.
            if (combo.Height == height && combo.Top == top && combo.ItemHeight == listHeight)
            {
                return;
            }
            combo.ItemHeight = listHeight;
            combo.SetBounds(combo.Left, top, combo.Width, height);
        }

        private void SetupThemedScrollBars()
        {
            // The log box keeps the stretchy first column, and the themed bar takes a fixed scaled
            // 12 px column to its right.
            logLayout.ColumnCount = 2;
            logLayout.ColumnStyles.Clear();
            logLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            logLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiTheme.Scale(12)));
            logLayout.SetCellPosition(tbLog, new TableLayoutPanelCellPosition(0, 0));
            _logScroll.Dock = DockStyle.Fill;
            _logScroll.Margin = new Padding(UiTheme.Scale(2), 0, 0, 0);
            _logScroll.BackColor = UiTheme.LogBack;
            // Scrolling is two-way. Dragging the bar scrolls the text, and text scrolling re-syncs
            // the bar.
            _logScroll.ValueChanged += delegate { tbLog.ScrollToLine(_logScroll.Value); };
            logLayout.Controls.Add(_logScroll, 1, 0);
            // The bar update is queued rather than run inside the text box's own scroll
            // notification.
            tbLog.ScrollChanged += delegate { BeginInvokeDeferred(UpdateLogScrollBar); };

            portsLayout.ColumnCount = 2;
            portsLayout.ColumnStyles.Clear();
            portsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            portsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiTheme.Scale(12)));
            portsLayout.RowCount = 2;
            portsLayout.RowStyles.Clear();
            portsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The second row holds the horizontal bar. It stays at height 0 until
            // SetProbeHScrollBarVisible needs it.
            portsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            portsLayout.SetCellPosition(dgvProbes, new TableLayoutPanelCellPosition(0, 0));
            _probeScroll.Dock = DockStyle.Fill;
            _probeScroll.Margin = new Padding(UiTheme.Scale(2), 0, 0, 0);
            _probeScroll.BackColor = UiTheme.CardBack;
            _probeScroll.ValueChanged += delegate { ScrollProbesTo(_probeScroll.Value); };
            portsLayout.Controls.Add(_probeScroll, 1, 0);
            _probeHScroll.Orientation = Orientation.Horizontal;
            _probeHScroll.Dock = DockStyle.Fill;
            _probeHScroll.Margin = new Padding(0, UiTheme.Scale(2), 0, 0);
            _probeHScroll.BackColor = UiTheme.CardBack;
            _probeHScroll.Visible = false;
            _probeHScroll.ValueChanged += delegate { ScrollProbesToColumn(_probeHScroll.Value); };
            portsLayout.Controls.Add(_probeHScroll, 0, 1);
            // The grid's own scroll bars are turned off, so only the themed bars are shown. Every
            // event below keeps them in sync.
            dgvProbes.ScrollBars = ScrollBars.None;
            dgvProbes.Scroll += delegate { UpdateProbeScrollBar(); };
            dgvProbes.MouseWheel += DgvProbes_MouseWheel;
            // Row and size changes queue the update so it reads the grid after it has finished its
            // own layout.
            dgvProbes.RowsAdded += delegate { UpdateProbeScrollBarDeferred(); };
            dgvProbes.RowsRemoved += delegate { UpdateProbeScrollBarDeferred(); };
            dgvProbes.ClientSizeChanged += delegate { UpdateProbeScrollBarDeferred(); };
            dgvProbes.ColumnWidthChanged += delegate { UpdateProbeScrollBarDeferred(); };
        }

        private void UpdateLogScrollBar()
        {
            if (tbLog == null || tbLog.IsDisposed)
            {
                return;
            }
            // Arguments are the total line count, the visible line count and the first visible
            // line.
            _logScroll.SetRange(tbLog.LineCount, tbLog.VisibleLineCount, tbLog.FirstVisibleLine);
        }

        private void UpdateProbeScrollBarDeferred()
        {
            BeginInvokeDeferred(UpdateProbeScrollBar);
        }

        /// <summary>
        /// Unlike PostToUi, this always queues, even on the UI thread. It needs a window handle and
        /// is silently skipped before one exists or once the form is closing.
        /// </summary>
        private void BeginInvokeDeferred(Action action)
        {
            if (action == null || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Runs the action at once on the UI thread, and otherwise queues it. Exceptions from a
        /// form that closes mid-call are swallowed.
        /// </summary>
        private void PostToUi(Action action)
        {
            if (action == null || IsDisposed || Disposing)
            {
                return;
            }
            if (!InvokeRequired)
            {
                action();
                return;
            }
            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void UpdateProbeScrollBar()
        {
            if (dgvProbes == null || dgvProbes.IsDisposed)
            {
                return;
            }
            var rowHeight = Math.Max(1, dgvProbes.RowTemplate.Height);
            // Visible rows are the client height minus the header, divided by the template row
            // height, with at least 1. For example, (300 − 30) / 27 gives 10.
            var visibleRows = Math.Max(1, (dgvProbes.ClientSize.Height - dgvProbes.ColumnHeadersHeight) / rowHeight);
            var rows = dgvProbes.Rows.Count;
            var first = 0;
            if (rows > 0)
            {
                // A failed read of the first displayed row counts as row 0.
                try { first = dgvProbes.FirstDisplayedScrollingRowIndex; }
                catch { first = 0; }
            }
            _probeScroll.SetRange(rows, visibleRows, first);
            UpdateProbeHScrollBar();
        }

        private void UpdateProbeHScrollBar()
        {
            if (_probeHScroll == null || _probeHScroll.IsDisposed)
            {
                return;
            }
            var totalWidth = dgvProbes.Columns.GetColumnsWidth(DataGridViewElementStates.Visible);
            var viewWidth = dgvProbes.ClientSize.Width;
            // A one-pixel tolerance keeps rounding from showing the bar. A total of 900 in an 899
            // view needs no bar, but 901 does.
            var needed = totalWidth > viewWidth + 1;
            SetProbeHScrollBarVisible(needed);
            if (needed)
            {
                _probeHScroll.SetRange(totalWidth, viewWidth, dgvProbes.HorizontalScrollingOffset);
            }
        }

        private void SetProbeHScrollBarVisible(bool visible)
        {
            // The cached flag avoids changing the row style, and re-triggering table layout, when
            // visibility hasn't changed.
            if (_probeHScrollShown == visible)
            {
                return;
            }
            _probeHScrollShown = visible;
            _probeHScroll.Visible = visible;
            portsLayout.RowStyles[1].Height = visible ? UiTheme.Scale(12) : 0F;
        }

        private void ScrollProbesToColumn(int offset)
        {
            try { dgvProbes.HorizontalScrollingOffset = offset; }
            catch { }
        }

        private void ScrollProbesTo(int row)
        {
            // Values outside the current rows, including any value when the grid is empty, are
            // ignored.
            if (row < 0 || row >= dgvProbes.Rows.Count)
            {
                return;
            }
            try { dgvProbes.FirstDisplayedScrollingRowIndex = row; }
            catch { }
        }

        private void DgvProbes_MouseWheel(object sender, MouseEventArgs e)
        {
            var current = 0;
            if (dgvProbes.Rows.Count > 0)
            {
                try { current = dgvProbes.FirstDisplayedScrollingRowIndex; }
                catch { }
            }
            // Each wheel event moves three rows whatever its delta size. A positive delta, wheel
            // up, moves toward row 0. For example, first row 5 with delta +120 gives row 2. The
            // result is clamped to the row range.
            ScrollProbesTo(Math.Max(0, Math.Min(dgvProbes.Rows.Count - 1, current - Math.Sign(e.Delta) * 3)));
            UpdateProbeScrollBar();
            var handled = e as HandledMouseEventArgs;
            if (handled != null)
            {
                // Marking the event handled stops the grid from also applying its own wheel
                // scrolling.
                handled.Handled = true;
            }
        }
    }
}
