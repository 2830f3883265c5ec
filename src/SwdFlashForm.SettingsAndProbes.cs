/*
 * Holds the form's settings persistence, its startup styling and input setup, the probe grid and
 * the smaller button handlers. Saved values are read from _store into _savedSettings, pushed into
 * the controls while the _suppressComboEvents and _suppressFullEraseWarning flags hold back change
 * handlers, and written back from the controls when the form closes. Probe rows come from
 * ProbeEnumerator, filtered by the interface combo; each row's Tag carries the probe key that
 * links it to _probeByKey and to any running entry in _probeTasks. A scan, a listen session and
 * the driver dialog all rebuild the same grid, and the scan and the driver dialog are refused
 * while any engine runs. Closing stops the timer, saves settings, signals every probe task and
 * then calls OpenOcdRunner.KillAll.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    public partial class SwdFlashForm : Form
    {
        /// <summary>
        /// Applies the app icon embedded as the <c>app.ico</c> resource to this form.
        /// </summary>
        private void ApplyAppIcon()
        {
            // The resource is matched by a case-insensitive ".app.ico" suffix because manifest
            // names carry a namespace prefix; when no name matches, the stream is null and the
            // icon is left alone.
            try
            {
                System.Reflection.Assembly asm = GetType().Assembly;
                string name = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith(".app.ico", StringComparison.OrdinalIgnoreCase));
                using (Stream s = name == null ? null : asm.GetManifestResourceStream(name))
                {
                    if (s != null) Icon = new Icon(s);
                }
            }
            catch
            {
                // A missing icon resource is cosmetic; leaving the form on its
                // default icon is the right failure mode.
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // BeginInvoke queues this work until the Shown message has been handled, so the
            // control sizes it reads are final; the disposal check covers a form closed before the
            // queued delegate runs.
            BeginInvoke((Action)delegate
            {
                if (IsDisposed || Disposing) return;
                ClearComboSelections();
                UpdateCheckboxFlowPadding();
                EnsureOrderPayLogin();
                if (btnStart.Enabled)
                    ActiveControl = btnStart;
            });
        }

        private void ClearComboSelections()
        {
            // Moves each box's caret to the end of its text with nothing selected; a box that
            // throws is skipped so the others are still cleared.
            foreach (RoundedComboBox box in new[] { cmbFile, cmbTarget, cmbSpeed, cmbInterface, cmbReset, cmbLanguage })
            {
                if (box == null) continue;
                try { box.SelectionStart = box.Text.Length; box.SelectionLength = 0; }
                catch { }
            }
        }

        private void InitializeVisualStyle()
        {
            BackColor = UiTheme.WindowBack;
            Font = UiTheme.CreateFont();

            // All secondary labels share TextSecondary; titles and the brand label get TextPrimary
            // below.
            foreach (Label lbl in new[]
                     {
                         lblFile, lblTarget, lblSpeed, lblAddr, lblInterface, lblReset,
                         lblLanguage, lblProbesCount, lblEngineStatus,
                         lblFooterVersion, lblFooterAnnouncement, lblFooterMarket
                     })
                lbl.ForeColor = UiTheme.TextSecondary;

            lnkFooterSite.LinkColor = UiTheme.Accent;
            lnkFooterSite.ActiveLinkColor = UiTheme.AccentHover;
            lnkFooterSite.VisitedLinkColor = UiTheme.Accent;
            lnkFooterSupport.LinkColor = UiTheme.Accent;
            lnkFooterSupport.ActiveLinkColor = UiTheme.AccentHover;
            lnkFooterSupport.VisitedLinkColor = UiTheme.Accent;
            lblBrand.ForeColor = UiTheme.TextPrimary;
            lblProbesTitle.ForeColor = UiTheme.TextPrimary;
            lblLogTitle.ForeColor = UiTheme.TextPrimary;
            foreach (CheckBox cb in new[] { chkShowLog, chkVerify, chkFullErase, chkAutoRestart })
                cb.ForeColor = UiTheme.TextSecondary;

            foreach (RoundedComboBox box in new[] { cmbFile, cmbLanguage, cmbTarget, cmbSpeed, cmbInterface, cmbReset })
            {
                box.BackColor = UiTheme.InputBack;
                box.ForeColor = UiTheme.TextPrimary;
            }

            tbAddr.ForeColor = UiTheme.TextPrimary;
            tbLog.BackColor = UiTheme.LogBack;
            tbLog.ForeColor = UiTheme.TextPrimary;

            statusBar.BackColor = UiTheme.CardBack;
            statusLayout.BackColor = UiTheme.CardBack;

            dgvProbes.BackgroundColor = UiTheme.CardBack;
            dgvProbes.GridColor = UiTheme.GridLine;
            dgvProbes.EnableHeadersVisualStyles = false;
            dgvProbes.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            // The header and default cell styles are replaced with new objects, so any style set
            // in the designer is dropped; selection colours equal the normal ones in the header so
            // clicking a header shows no highlight.
            dgvProbes.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = UiTheme.GridHeaderBack,
                ForeColor = UiTheme.TextSecondary,
                SelectionBackColor = UiTheme.GridHeaderBack,
                SelectionForeColor = UiTheme.TextSecondary,
                Font = UiTheme.CreateFont(9f, FontStyle.Bold),
                Padding = new Padding(8, 0, 8, 0),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            dgvProbes.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.White,
                ForeColor = UiTheme.TextPrimary,
                SelectionBackColor = UiTheme.RowSelected,
                SelectionForeColor = UiTheme.TextPrimary,
                Font = UiTheme.CreateFont(9f),
                Padding = new Padding(8, 0, 8, 0)
            };
            dgvProbes.AlternatingRowsDefaultCellStyle = new DataGridViewCellStyle { BackColor = UiTheme.RowAlternate };
            // Only the select and index columns are centred; the rest keep the MiddleLeft set
            // above.
            colSelect.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colIndex.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colIndex.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        }

        private void InitializeFlashAddrInput()
        {
            // Formats the default address as eight upper-case hex digits with a 0x prefix, for
            // example 0x1F00 becomes "0x00001F00".
            tbAddr.Text = "0x" + DefaultFlashAddress.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            // The box starts read-only; a double-click unlocks it and leaving it locks it again.
            SetFlashAddrEditable(false);
            _addrToolTip.ShowAlways = true;
            _addrToolTip.SetToolTip(tbAddr, T("TooltipAddrEdit"));
            tbAddr.DoubleClick += TbAddr_DoubleClick;
            tbAddr.Leave += TbAddr_Leave;
        }

        private void TbAddr_DoubleClick(object sender, EventArgs e)
        {
            // Unlocks, focuses and puts the caret after the last character so typing appends.
            SetFlashAddrEditable(true);
            tbAddr.Focus();
            tbAddr.SelectionStart = tbAddr.TextLength;
        }

        private void TbAddr_Leave(object sender, EventArgs e)
        {
            SetFlashAddrEditable(false);
        }

        /// <summary>
        /// Read-only and editable states differ in background, text colour and cursor, with the
        /// Help cursor pairing with the tooltip set in InitializeFlashAddrInput.
        /// </summary>
        private void SetFlashAddrEditable(bool editable)
        {
            tbAddr.ReadOnly = !editable;
            tbAddr.BackColor = editable ? UiTheme.InputBack : UiTheme.ReadOnlyBack;
            tbAddr.ForeColor = editable ? UiTheme.TextPrimary : UiTheme.TextSecondary;
            tbAddr.Cursor = editable ? Cursors.IBeam : Cursors.Help;
        }

        private void ConfigureDgvProgressColumn()
        {
            // Per-cell painted progress bars can flash when the grid redraws
            // across multiple rows, so we paint on a double-buffered surface.
            var dgvDoubleBuffer = typeof(DataGridView).GetProperty(
                "DoubleBuffered",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
            );
            dgvDoubleBuffer?.SetValue(dgvProbes, true, null);
            dgvProbes.CellPainting += DgvProbes_CellPainting;
            dgvProbes.CellMouseEnter += DgvProbes_CellMouseEnter;
            dgvProbes.CellMouseLeave += DgvProbes_CellMouseLeave;
            dgvProbes.Paint += DgvProbes_Paint;
            dgvProbes.CellClick += DgvProbes_CellClick;
            dgvProbes.CellContentClick += DgvProbes_CellContentClick;

            // A 75 ms interval gives about 13 status animation frames per second.
            _statusAnimTimer.Interval = 75;
            _statusAnimTimer.Tick += StatusAnimTimer_Tick;
        }

        private void LoadSettings()
        {
            try
            {
                // Loaded values are merged into _savedSettings, overwriting keys already present;
                // if loading throws, the failure is logged and whatever was already there stays.
                var values = _store.LoadSettings();
                foreach (var kv in values)
                    _savedSettings[kv.Key] = kv.Value;
            }
            catch (Exception ex) { AppendLog(string.Format(T("LogLoadSettingsFailed"), ex.Message)); }
        }

        /// <summary>
        /// Returns null for a key that was never saved, which each caller treats as keep the
        /// current value.
        /// </summary>
        private string GetSavedSetting(string key)
        {
            string value;
            return _savedSettings.TryGetValue(key, out value) ? value : null;
        }

        private void ApplySavedSettings()
        {
            // Bulk-assigning Interface -> RebuildTargetCombo -> Target
            // would re-trigger the combo change handlers. Suppress those
            // transient combo events while the saved values are restored.
            _suppressComboEvents = true;
            try
            {
                int interfaceIndex;
                // Interface is restored first because the target list is rebuilt from it; an index
                // outside the combo's range, or text that does not parse, leaves the current
                // selection.
                if (int.TryParse(GetSavedSetting("Interface"), out interfaceIndex)
                    && interfaceIndex >= 0 && interfaceIndex < cmbInterface.Items.Count)
                    cmbInterface.SelectedIndex = interfaceIndex;

                // Rebuilds the targets for the restored interface before the saved target Id is
                // looked up in them.
                RebuildTargetCombo(false);

                // Target by Id.
                SelectTargetById(GetSavedSetting("Target"));

                int speedValue;
                if (int.TryParse(GetSavedSetting("Speed"), out speedValue))
                    SelectSpeed(speedValue);

                int resetMode;
                // ResetMode is stored as an index, so it gets the same range check as Interface.
                if (int.TryParse(GetSavedSetting("ResetMode"), out resetMode)
                    && resetMode >= 0 && resetMode < cmbReset.Items.Count)
                    cmbReset.SelectedIndex = resetMode;

                var savedFlashAddr = GetSavedSetting("FlashAddr");
                uint flashAddr;
                // The saved address is only restored when it parses as hex, and then trimmed;
                // otherwise the default from InitializeFlashAddrInput stays.
                if (TryParseHexAddress(savedFlashAddr, out flashAddr))
                    tbAddr.Text = savedFlashAddr.Trim();
            }
            finally { _suppressComboEvents = false; }

            // The full-erase warning is suppressed during the restore because
            // a saved Checked == true would otherwise pop the prompt at startup.
            _suppressFullEraseWarning = true;
            try
            {
                // Missing or blank keys fall back to Verify on, FullErase off and AutoRestart on.
                chkVerify.Checked = GetSavedBool("Verify", true);
                chkFullErase.Checked = GetSavedBool("FullErase", false);
                chkAutoRestart.Checked = GetSavedBool("AutoRestart", true);
            }
            finally { _suppressFullEraseWarning = false; }
        }

        private bool GetSavedBool(string key, bool fallback)
        {
            var value = GetSavedSetting(key);
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            // Only "1" or "true" in any case count as true; any other non-blank text such as "yes"
            // or "0" gives false, not the fallback.
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        private void SaveSettings()
        {
            try
            {
                // Booleans are written as "1"/"0", which GetSavedBool reads back; Interface and
                // ResetMode are written as indexes, so an unselected combo writes -1 and the range
                // checks on load ignore it. The dictionary ignores key case.
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Language", GetLanguageSettingKey(_languageChoice) },
                    { "Firmware", cmbFile.Text ?? string.Empty },
                    { "Target", GetSelectedTarget()?.Id ?? string.Empty },
                    { "Interface", cmbInterface.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    { "Speed", GetSelectedSpeedKhz().ToString(System.Globalization.CultureInfo.InvariantCulture) },
                    { "FlashAddr", tbAddr.Text ?? string.Empty },
                    { "Verify", chkVerify.Checked ? "1" : "0" },
                    { "FullErase", chkFullErase.Checked ? "1" : "0" },
                    { "AutoRestart", chkAutoRestart.Checked ? "1" : "0" },
                    { "ResetMode", cmbReset.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) }
                };

                // A store failure is only logged so that closing the form is not blocked.
                _store.SaveSettings(values);
            }
            catch (Exception ex) { AppendLog(string.Format(T("LogSaveSettingsFailed"), ex.Message)); }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The animation timer is stopped before teardown so its ticks stop during the shutdown
            // steps.
            try { _statusAnimTimer.Stop(); } catch { }
            // Settings are read from the controls before any task is stopped, so they reflect the
            // state the user left.
            SaveSettings();
            // Report the open flow's result to the account SDK before closing; a
            // standalone session has no flow id and reports nothing.
            string flowId = _flowId;
            if (!string.IsNullOrEmpty(flowId))
                ReportBatchResult(flowId, true);
            // Stop all probe engines
            foreach (var task in _probeTasks.Values)
            {
                try
                {
                    // Each task is marked user-stopped, its token cancelled and its download flag
                    // cleared; a failure on one task is swallowed so the remaining tasks are still
                    // signalled.
                    task.UserStopped = true;
                    if (task.Cts != null)
                        task.Cts.Cancel();
                    if (task.Engine != null)
                        task.Engine.IsRunDownload = false;
                }
                catch { }
            }
            // Runs after every task has been signalled, and base.OnFormClosing is called last.
            OpenOcdRunner.KillAll();
            if (_orderPay != null) _orderPay.Dispose();
            base.OnFormClosing(e);
        }

        private void LoadFileHistory()
        {
            try
            {
                // Items are cleared first so a failed load leaves an empty list rather than stale
                // entries; with no history the text is left as it was.
                cmbFile.Items.Clear();
                var files = _store.LoadHistory();
                if (files.Length == 0)
                    return;
                cmbFile.Items.AddRange(files);
                // The first history entry becomes the shown file.
                cmbFile.Text = files[0];
            }
            catch (Exception ex) { AppendLog(string.Format(T("LogLoadHistoryFailed"), ex.Message)); }
        }

        private void AddFileHistory(string filePath)
        {
            // Blank paths and paths that no longer exist are not added to history.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return;
            try
            {
                // The store returns the full updated list, which replaces the combo items before
                // the text is set back to the chosen path.
                var list = _store.AddHistory(filePath);
                cmbFile.Items.Clear();
                cmbFile.Items.AddRange(list);
                cmbFile.Text = filePath;
            }
            catch (Exception ex) { AppendLog(string.Format(T("LogSaveHistoryFailed"), ex.Message)); }
        }

        private void RestoreSavedFirmware()
        {
            // Overrides the first history entry set by LoadFileHistory, but only when the saved
            // firmware path still exists.
            var saved = GetSavedSetting("Firmware");
            if (!string.IsNullOrWhiteSpace(saved) && File.Exists(saved))
                cmbFile.Text = saved;
        }

        private void UpdateLogSectionVisibility()
        {
            bool show = chkShowLog.Checked;
            lblLogTitle.Visible = show;
            logCard.Visible = show;

            // Rows 4 and 5 of rootLayout hold the log title and log card; hiding them sets
            // absolute height 0 instead of removing the rows, so the other row indexes stay fixed.
            RowStyle titleRow = rootLayout.RowStyles[4];
            titleRow.SizeType = SizeType.Absolute;
            titleRow.Height = show ? UiTheme.Scale(LogTitleRowHeight) : 0f;

            RowStyle cardRow = rootLayout.RowStyles[5];
            cardRow.SizeType = SizeType.Absolute;
            cardRow.Height = show ? UiTheme.Scale(LogCardRowHeight) : 0f;

            // The scroll bar update is deferred so it runs after the new row heights have been
            // laid out.
            if (show)
                BeginInvokeDeferred(UpdateLogScrollBar);
        }

        private void ChkShowLog_CheckedChanged(object sender, EventArgs e)
        {
            UpdateLogSectionVisibility();
        }

        private void ChkFullErase_CheckedChanged(object sender, EventArgs e)
        {
            // Only warn when the box gets checked, and stay silent while
            // the saved settings are being restored.
            if (!chkFullErase.Checked || _suppressFullEraseWarning)
                return;

            if (!ThemedDialog.Confirm(this,
                                      T("TitleWarning"),
                                      T("MassEraseConfirm"),
                                      T("DialogYes"), T("DialogNo")))
            {
                // Unchecking here raises CheckedChanged again, which returns at the first check
                // because the box is no longer checked.
                chkFullErase.Checked = false;
            }
        }

        private void UpdateCheckboxFlowPadding()
        {
            if (flowCheckboxes == null)
                return;

            // Example: three boxes 24 px high in a 60 px high panel; if their widths plus margins
            // total 300 and the panel is 400 wide, one row fits and the top padding is (60 - 24) /
            // 2 = 18; at 500 wide total they wrap to two rows and the padding is (60 - 48) / 2 =
            // 6.
            int checkboxHeight = Math.Max(chkVerify.Height, Math.Max(chkFullErase.Height, chkAutoRestart.Height));
            int totalWidth = chkVerify.Width + chkVerify.Margin.Horizontal
                             + chkFullErase.Width + chkFullErase.Margin.Horizontal
                             + chkAutoRestart.Width + chkAutoRestart.Margin.Horizontal;

            int rowCount = totalWidth > flowCheckboxes.ClientSize.Width ? 2 : 1;
            // Clamped at 0 when the rows are taller than the panel; the padding is only reassigned
            // when it changes, so no extra layout pass is triggered.
            int topPadding = Math.Max(0, (flowCheckboxes.ClientSize.Height - (rowCount * checkboxHeight)) / 2);
            if (flowCheckboxes.Padding.Top != topPadding)
                flowCheckboxes.Padding = new Padding(0, topPadding, 0, 0);
        }

        #region Probe management

        private void LoadProbes(string trigger)
        {
            // Refused while any engine runs, which leaves the grid rows and the row indexes of
            // running tasks untouched.
            if (AnyEngineRunning())
                return;

            JLinkLocator.Reset();
            dgvProbes.Rows.Clear();
            // Row numbers restart at 1 and both lookups are emptied, so every visible probe gets a
            // fresh row.
            _nextProbeSeq = 1;
            _probeByKey.Clear();
            _visibleProbes.Clear();

            List<ProbeInfo> all;
            // An enumeration failure is logged and treated as zero probes, so the grid still ends
            // up empty and disabled.
            try { all = ProbeEnumerator.Enumerate(); }
            catch (Exception ex) { AppendLog(string.Format(T("LogEnumFailedDebuggers"), ex.Message)); all = new List<ProbeInfo>(); }

            var filter = GetInterfaceFilter();
            foreach (var p in all)
            {
                if (!MatchesFilter(p, filter)) continue;
                _visibleProbes.Add(p);
                AddProbeRow(p);
            }

            _probeCount = _visibleProbes.Count;
            UpdateProbeCount(_probeCount);
            dgvProbes.Enabled = _probeCount > 0;

            // The no-probe message is skipped for the startup scan and shown for every other
            // trigger.
            if (_probeCount == 0 && !string.Equals(trigger, "startup", StringComparison.OrdinalIgnoreCase))
                AppendLog(T("MsgNoProbe"));

            dgvProbes.ClearSelection();
            dgvProbes.Invalidate();
            RefreshSelectAllHeaderState();
            UpdateStatusAnimationState();
            UpdateProbeScrollBar();

            // Reports per-kind counts of the visible, filtered probes; a null or empty trigger is
            // reported as "refresh".
            TrackEvent("probe_scan",
                "probe_count", _probeCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "stlink_count", _visibleProbes.Count(p => p.Kind == ProbeKind.StLink).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "jlink_count", _visibleProbes.Count(p => p.Kind == ProbeKind.JLink).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "cmsis_dap_count", _visibleProbes.Count(p => p.Kind == ProbeKind.CmsisDap).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "trigger", string.IsNullOrEmpty(trigger) ? "refresh" : trigger);
        }

        private static bool MatchesFilter(ProbeInfo probe, ProbeKindFilter filter)
        {
            // Any filter value other than the three named kinds accepts every probe.
            switch (filter)
            {
                case ProbeKindFilter.StLink: return probe.Kind == ProbeKind.StLink;
                case ProbeKindFilter.JLink: return probe.Kind == ProbeKind.JLink;
                case ProbeKindFilter.CmsisDap: return probe.Kind == ProbeKind.CmsisDap;
                default: return true;
            }
        }

        private void AddProbeRow(ProbeInfo probe)
        {
            // Cell order is selected, row number, short label, progress "0%", idle status, an
            // empty cell, then the Stop and Log button texts; new rows start selected.
            int rowIdx = dgvProbes.Rows.Add(true, _nextProbeSeq++, probe.ShortLabel, "0%", T("StatusIdle"), "", T("Stop"), T("Log"));
            dgvProbes.Rows[rowIdx].Tag = probe.Key;
            _probeByKey[probe.Key] = probe;

            // A task still held for this key gets the new row index, since rebuilding the grid
            // changes row positions.
            ProbeTaskInfo task;
            if (_probeTasks.TryGetValue(probe.Key, out task))
                task.RowIndex = rowIdx;
        }

        /// <summary>
        /// Linear search over the row Tags, ignoring case; returns -1 for a blank key or when no
        /// row matches.
        /// </summary>
        private int FindRowByProbeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return -1;
            for (int i = 0; i < dgvProbes.Rows.Count; i++)
            {
                if (string.Equals(Convert.ToString(dgvProbes.Rows[i].Tag), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private void UpdateProbeCount(int count)
        {
            lblProbesCount.Text = string.Format(T("ProbeCount"), count);
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            LoadProbes("refresh");
        }

        private void BtnListen_Click(object sender, EventArgs e)
        {
            if (AnyEngineRunning())
            {
                MessageBox.Show(this, T("MsgListenBusyDebuggers"), T("TitleError"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The probes present before listening are taken first, so the dialog gets their keys
            // and can tell newly plugged probes apart.
            List<ProbeInfo> current;
            try { current = ProbeEnumerator.Enumerate(); }
            catch (Exception ex) { AppendLog(string.Format(T("LogEnumFailedDebuggers"), ex.Message)); current = new List<ProbeInfo>(); }

            // The grid is emptied so only probes added through AddListenedProbe during the session
            // are listed.
            ResetProbeListForListen();

            var strings = new ProbeListenStrings
            {
                WindowTitle = T("ListenNewDebuggers"),
                Heading = T("ListenHeadingDebuggers"),
                Steps = T("ListenStepsDebuggers"),
                CurrentProbesFormat = T("ListenCurrentDebuggers"),
                AddedCountFormat = T("ListenAddedDebuggers"),
                EmptyHint = T("MsgListenNoNew"),
                StopText = T("ListenStop")
            };

            // The dialog calls AddListenedProbe for probes it reports; FinishProbeListening runs
            // after the dialog closes, whatever way it was closed.
            using (var dlg = new ProbeListenForm(strings, current.Select(p => p.Key), AddListenedProbe))
            {
                dlg.Icon = Icon;
                dlg.ShowDialog(this);
            }

            FinishProbeListening();
        }

        private void ResetProbeListForListen()
        {
            dgvProbes.Rows.Clear();
            _nextProbeSeq = 1;
            _probeByKey.Clear();
            _visibleProbes.Clear();
            dgvProbes.Enabled = false;
            dgvProbes.ClearSelection();
            dgvProbes.Invalidate();
            _probeCount = 0;
            UpdateProbeCount(0);
            RefreshSelectAllHeaderState();
            UpdateStatusAnimationState();
            AppendLog(T("LogListenStartDebuggers"));
        }

        /// <summary>
        /// Returns false without adding when the grid is disposed, the probe fails the interface
        /// filter or a row with its key already exists, and true once a row is added.
        /// </summary>
        private bool AddListenedProbe(ProbeInfo probe)
        {
            if (dgvProbes.IsDisposed)
                return false;

            if (!MatchesFilter(probe, GetInterfaceFilter()))
                return false;

            if (FindRowByProbeKey(probe.Key) >= 0)
                return false;

            _visibleProbes.Add(probe);
            AddProbeRow(probe);
            dgvProbes.Enabled = true;
            dgvProbes.ClearSelection();
            _probeCount = _visibleProbes.Count;
            UpdateProbeCount(_probeCount);
            RefreshSelectAllHeaderState();
            UpdateStatusAnimationState();
            UpdateProbeScrollBar();
            AppendLog(string.Format(T("LogProbeAddedDebuggers"), probe.ShortLabel));
            return true;
        }

        private void FinishProbeListening()
        {
            // The count is taken from the grid rows through GetRealProbeRows rather than from
            // _visibleProbes.
            _probeCount = GetRealProbeRows().Count();
            dgvProbes.Enabled = _probeCount > 0;
            dgvProbes.ClearSelection();
            dgvProbes.Invalidate();
            UpdateProbeCount(_probeCount);
            RefreshSelectAllHeaderState();
            UpdateStatusAnimationState();
            AppendLog(string.Format(T("LogListenStopDebuggers"), _probeCount));

            TrackEvent("probe_scan",
                "probe_count", _probeCount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "stlink_count", _visibleProbes.Count(p => p.Kind == ProbeKind.StLink).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "jlink_count", _visibleProbes.Count(p => p.Kind == ProbeKind.JLink).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "cmsis_dap_count", _visibleProbes.Count(p => p.Kind == ProbeKind.CmsisDap).ToString(System.Globalization.CultureInfo.InvariantCulture),
                "trigger", "listen");
        }

        #endregion

        #region Misc actions & handlers

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                // The filter offers .bin, .hex and .ihex files, with an all-files fallback.
                ofd.Filter = "Firmware files (*.bin;*.hex;*.ihex)|*.bin;*.hex;*.ihex|All files (*.*)|*.*";
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    cmbFile.Text = ofd.FileName;
                    // AddFileHistory sets the text again after rebuilding the item list, so the
                    // chosen file stays shown.
                    AddFileHistory(ofd.FileName);
                }
            }
        }

        private void BtnClearHistory_Click(object sender, EventArgs e)
        {
            try
            {
                // The combo is only cleared after the store call succeeds; a failure leaves the
                // list as it was and shows the error.
                _store.ClearHistory();
                cmbFile.Items.Clear();
                cmbFile.Text = string.Empty;
                AppendLog(T("MsgHistoryCleared"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(T("MsgClearHistoryFailed") + ex.Message, T("TitleError"),
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnExportAll_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = "Text Files|*.txt|All files|*.*",
                FileName = "all_debugger_logs.txt"
            })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // The target file is overwritten, not appended to.
                    using (StreamWriter sw = new StreamWriter(sfd.FileName, false))
                    {
                        // Writes a "===== key =====" header, the task's log lines and a blank line
                        // for each task.
                        foreach (var kv in _probeTasks)
                        {
                            sw.WriteLine("===== " + kv.Key + " =====");
                            // The Logs list's monitor is held while copying, so code that adds
                            // lines under the same lock cannot change it mid-write.
                            lock (kv.Value.Logs)
                            {
                                foreach (string line in kv.Value.Logs)
                                    sw.WriteLine(line);
                            }
                            sw.WriteLine();
                        }
                    }
                    MessageBox.Show(T("MsgExportOk") + sfd.FileName, T("TitleExport"),
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(T("MsgExportFailed") + ex.Message, T("TitleError"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void BtnStopAll_Click(object sender, EventArgs e)
        {
            StopAll();
        }

        private void BtnDriver_Click(object sender, EventArgs e)
        {
            // The driver dialog is not opened while any engine runs.
            if (AnyEngineRunning())
                return;

            // Hand the driver dialog a fresh probe snapshot; fall back to the
            // currently visible probes when enumeration fails.
            List<ProbeInfo> snapshot;
            try { snapshot = ProbeEnumerator.Enumerate(); }
            catch { snapshot = _visibleProbes.ToList(); }

            using (var dlg = new DriverAssistantForm(snapshot))
            {
                dlg.Icon = Icon;
                dlg.ShowDialog(this);
            }
            // Rescans afterward so changes made in the driver dialog show up in the grid.
            LoadProbes("driver");
        }

        private void CmbInterfaceOrTarget_Changed(object sender, EventArgs e)
        {
            // SelectedIndex re-entrancy guard. Programmatic updates
            // (ApplySavedSettings + RebuildTargetCombo) would otherwise
            // re-trigger this handler.
            if (_suppressComboEvents)
                return;

            // Only the interface filter rebuilds the target list.
            if (sender == cmbInterface)
                RebuildTargetCombo(true);
        }

        #endregion
    }
}
