/*
 * Starts a flash run on every selected probe row and keeps the probe grid, the main log and each
 * probe's own log in step with the engines while they run. The start handler checks every input
 * first and returns before anything changes if a check fails. It then loads the firmware image
 * once, opens a flow, and starts one SwdFlasherEngine per selected probe. Per-probe state lives in
 * _probeTasks, keyed by probe key: the token source, the engine, the row index, the status flags
 * and a log list guarded by a lock. Engine event handlers may run off the UI thread, so the grid
 * and log helpers repost themselves to the UI thread. The stop handlers set UserStopped before
 * cancelling, so the result a run reports comes out as stopped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    public partial class SwdFlashForm : Form
    {
        /// <summary>
        /// Each guard shows a message box and returns before any task, flow or UI state is touched,
        /// so a rejected start leaves the previous run's rows as they were. A missing login gets
        /// one EnsureOrderPayLogin attempt, and _isLoggedIn is then checked again.
        /// </summary>
        private void BtnStart_Click(object sender, EventArgs e)
        {
            if (!_isLoggedIn)
            {
                EnsureOrderPayLogin();
                if (!_isLoggedIn)
                {
                    MessageBox.Show(T("MsgLoginRequired"), T("TitleError"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // While any engine runs, the click is ignored without a message, so a second press
            // cannot reset the task entries of probes that are still flashing.
            if (AnyEngineRunning()) return;

            // Materialising the rows lets the handler tell "no probe connected" apart from "none
            // ticked" and show a different message for each.
            var allRows = GetRealProbeRows().ToList();
            if (allRows.Count == 0)
            {
                MessageBox.Show(T("MsgNoProbe"), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var selectedRows = allRows.Where(IsRowSelected).ToList();
            if (selectedRows.Count == 0)
            {
                MessageBox.Show(T("MsgNoProbeSelected"), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(cmbFile.Text) || !File.Exists(cmbFile.Text))
            {
                MessageBox.Show(T("MsgNoFirmware"), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            TargetFamily target = GetSelectedTarget();
            if (target == null)
            {
                MessageBox.Show(T("MsgTargetRequired"), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int speedKhz = GetSelectedSpeedKhz();
            if (speedKhz <= 0)
            {
                MessageBox.Show(T("MsgInvalidSpeed"), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                cmbSpeed.Focus();
                return;
            }

            // This is all or nothing: one selected probe that cannot flash cancels the start for
            // all of them. The message names the WinUsb problem when the driver state is
            // NeedsWinUsb and shows the missing-driver text for any other state, followed by the
            // probe label.
            var selectedProbes = new List<ProbeInfo>();
            foreach (var r in selectedRows)
            {
                var probe = _probeByKey[Convert.ToString(r.Tag)];
                if (!probe.CanFlash)
                {
                    MessageBox.Show(
                        (probe.DriverState == ProbeDriverState.NeedsWinUsb ? T("MsgProbeNeedsWinUsb") : T("DriverMissing")) + Environment.NewLine + probe.ShortLabel,
                        T("TitleError"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                selectedProbes.Add(probe);
            }

            // Probes on the Segger driver skip these checks. ST-Link probes need the ST engine.
            // Every other kind needs the upstream engine and a target with SupportsUpstream set. A
            // single failure again aborts the whole start.
            foreach (var probe in selectedProbes)
            {
                if (probe.UsesSeggerDriver) continue;
                if (probe.Kind == ProbeKind.StLink)
                {
                    if (!OpenOcdLocator.StEngineAvailable)
                    {
                        MessageBox.Show(T("MsgEngineMissing"), T("TitleError"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                }
                else
                {
                    if (!OpenOcdLocator.UpstreamEngineAvailable)
                    {
                        MessageBox.Show(T("MsgEngineMissing"), T("TitleError"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    if (!target.SupportsUpstream)
                    {
                        MessageBox.Show(T("MsgUnsupportedTargetJlink"), T("TitleError"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }

            // Only the extensions "hex" and "ihex" skip the address box, matched
            // case-insensitively, so "fw.HEX" gives "hex". Those files load with baseAddress left
            // at 0. Any other extension, or none, needs a valid hex address in tbAddr.
            uint baseAddress = 0;
            string ext = Path.GetExtension(cmbFile.Text) ?? string.Empty;
            string formatHint = ext.TrimStart('.').ToLowerInvariant();
            bool hexByExt = formatHint == "hex" || formatHint == "ihex";
            if (!hexByExt && !TryParseHexAddress(tbAddr.Text, out baseAddress))
            {
                MessageBox.Show(T("MsgInvalidAddress"), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Format errors are turned into readable text by GetFirmwareErrorText. Any other
            // exception shows its raw message. Both paths return before the flow is opened.
            FirmwareImage image;
            try
            {
                image = FirmwareImage.Load(cmbFile.Text, baseAddress);
            }
            catch (FirmwareFormatException fex)
            {
                MessageBox.Show(GetFirmwareErrorText(fex), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(T("LogLoadFileFailed"), ex.Message), T("TitleError"),
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The file is added to the history only after it has loaded.
            AddFileHistory(cmbFile.Text);

            // For hex images the address box is rewritten with the address taken from the file, as
            // eight uppercase digits. For example, a base of 0x1F00 is shown as "0x00001F00".
            if (image.IsHex)
            {
                tbAddr.Text = "0x" + image.BaseAddress.ToString("X8", CultureInfo.InvariantCulture);
            }

            bool fullErase = chkFullErase.Checked;
            bool verify = chkVerify.Checked;
            bool autoRestart = chkAutoRestart.Checked;
            // Only index 1 of the reset combo means connect under reset. Any other index,
            // including -1 for no selection, means a normal connect.
            bool connectUnderReset = cmbReset.SelectedIndex == 1;

            // The byte count is clamped to int.MaxValue for the flow config and the task progress.
            // The flash_start event below still sends the unclamped image.TotalBytes.
            int totalBytes = (int)Math.Min(int.MaxValue, image.TotalBytes);

            string fileName = Path.GetFileName(cmbFile.Text) ?? string.Empty;
            string addrHex = "0x" + image.BaseAddress.ToString("X8", CultureInfo.InvariantCulture);
            string fmtName = image.IsHex ? "hex" : "bin";
            string iface = Convert.ToString(cmbInterface.SelectedItem) ?? string.Empty;
            // Labels are joined with " | " and cut by TrimForReport to 1000, so a long probe list
            // cannot grow the report without limit.
            string probeList = TrimForReport(string.Join(" | ", selectedProbes.Select(p => p.ShortLabel)), 1000);

            // AddrOverride is true exactly when the address came from the text box, meaning the
            // file was not treated as hex. The id returned by BeginFlow is stamped on every task,
            // so results reported later can be matched to this run.
            var flow = new FlowConfig
            {
                ProbeCount = selectedProbes.Count, SpeedKhz = speedKhz, FirmwareSize = totalBytes,
                FullErase = fullErase, Verify = verify, AutoRestart = autoRestart, TargetId = target.Id,
                ProbeList = probeList, FirmwareName = fileName, FirmwareAddr = addrHex, FirmwareFormat = fmtName,
                AddrOverride = !hexByExt, Interface = iface, ConnectUnderReset = connectUnderReset
            };
            string flowId = BeginFlow(flow);

            // The on-disk size is only for telemetry. If it cannot be read it stays 0 and the
            // start goes on.
            long fileSize = 0;
            try { fileSize = new FileInfo(cmbFile.Text).Length; } catch { }
            // The event data is a flat array of alternating keys and values, so every key must be
            // followed by exactly one value.
            TrackEvent("flash_start",
                new[]
                {
                    "flow_id", flowId, "firmware_name", fileName, "firmware_ext", formatHint ?? string.Empty,
                    "firmware_file_size", fileSize.ToString(CultureInfo.InvariantCulture),
                    "firmware_size", image.TotalBytes.ToString(CultureInfo.InvariantCulture),
                    "firmware_addr", addrHex, "firmware_format", fmtName, "addr_override", TrackBool(!hexByExt),
                    "target", target.Id, "target_name", target.DisplayName, "interface", iface,
                    "speed_khz", speedKhz.ToString(CultureInfo.InvariantCulture),
                    "probe_count", selectedProbes.Count.ToString(CultureInfo.InvariantCulture), "probe_list", probeList,
                    "full_erase", TrackBool(fullErase), "verify", TrackBool(verify), "auto_restart", TrackBool(autoRestart),
                    "connect_under_reset", TrackBool(connectUnderReset),
                    "language", UiTexts.LanguageCode(_language)
                });

            // Task entries are reused across runs, so every per-run field is reset here. Without
            // this, a previous run's stop flag, failure, error text, percent or logs would carry
            // over into this run's results. ResultReportedFlowId is cleared so the new flow can
            // report a result. The log list is cleared under the same lock that AddProbeLog takes.
            foreach (var row in selectedRows)
            {
                var probe = _probeByKey[Convert.ToString(row.Tag)];
                var info = GetOrCreateTask(probe, row.Index);
                info.UserStopped = false;
                info.Failed = false;
                info.LastError = string.Empty;
                info.LastPercent = 0;
                info.FlowId = flowId;
                info.StartedAtUtc = DateTime.UtcNow;
                info.ResultReportedFlowId = null;
                info.TotalBytes = totalBytes;
                lock (info.Logs)
                {
                    info.Logs.Clear();
                }

                // Each probe gets its own request, but all of them share the same loaded image and
                // target objects.
                var request = new FlashRequest
                {
                    Probe = probe,
                    Image = image,
                    Target = target,
                    SpeedKhz = speedKhz,
                    ConnectUnderReset = connectUnderReset,
                    Verify = verify,
                    FullErase = fullErase,
                    AutoRestart = autoRestart
                };

                // The count covers every visible probe of this kind that can flash, not only the
                // selected ones, and it is passed on to Download.
                int sameKindCount = _visibleProbes.Count(p => p.Kind == probe.Kind && p.CanFlash);
                StartFlashOnProbe(info, request, sameKindCount);
            }

            // Busy state is set after every probe has been started. Probes whose start failed at
            // once have already called EvaluateUiBusyState.
            SetUiBusyState(true);
        }

        /// <summary>
        /// Several error codes share a text. NoFile and FileNotFound give the same message. Address
        /// and overlap errors append the exception message in parentheses, a checksum error appends
        /// "(checksum)", and any code not listed falls back to the plain format-error text.
        /// </summary>
        private static string GetFirmwareErrorText(FirmwareFormatException ex)
        {
            switch (ex.Error)
            {
                case FirmwareError.NoFile:
                case FirmwareError.FileNotFound:
                    return SwdTexts.T("HexFileNotFound");
                case FirmwareError.UnsupportedFormat:
                    return SwdTexts.T("HexUnsupportedFormat");
                case FirmwareError.InvalidAddress:
                case FirmwareError.OverlappingData:
                    return SwdTexts.T("HexFormatError") + " (" + ex.Message + ")";
                case FirmwareError.EmptyFile:
                    return SwdTexts.T("HexNoFileLoaded");
                case FirmwareError.InvalidChecksum:
                    return SwdTexts.T("HexFormatError") + " (checksum)";
                default:
                    return SwdTexts.T("HexFormatError");
            }
        }

        /// <summary>
        /// An existing entry keeps its logs and other fields but gets the current probe object. Its
        /// token source is replaced only when it is missing or already cancelled, because a
        /// cancelled CancellationTokenSource stays cancelled and would stop the new run straight
        /// away. Errors while disposing the old source are swallowed. RowIndex is overwritten on
        /// every call, so events always go to the row that was current when the run started.
        /// </summary>
        private ProbeTaskInfo GetOrCreateTask(ProbeInfo probe, int rowIndex)
        {
            ProbeTaskInfo info;
            if (!_probeTasks.TryGetValue(probe.Key, out info))
            {
                info = new ProbeTaskInfo
                {
                    Probe = probe,
                    Cts = new CancellationTokenSource()
                };
                _probeTasks[probe.Key] = info;
            }
            else
            {
                info.Probe = probe;
                if (info.Cts == null || info.Cts.IsCancellationRequested)
                {
                    try
                    {
                        if (info.Cts != null) info.Cts.Dispose();
                    }
                    catch
                    {
                    }
                    info.Cts = new CancellationTokenSource();
                }
            }

            info.RowIndex = rowIndex;
            return info;
        }

        /// <summary>
        /// A new engine is created for every run and stored in info.Engine, which is how StopProbe
        /// and StopAll reach it. The handlers capture row and label by value at start, so later
        /// changes to info.RowIndex do not move this run's updates to another row.
        /// </summary>
        private void StartFlashOnProbe(ProbeTaskInfo info, FlashRequest request, int sameKindCount)
        {
            SwdFlasherEngine engine = new SwdFlasherEngine();
            info.Engine = engine;
            engine.SetCancellationToken(info.Cts.Token);

            string label = request.Probe.ShortLabel;
            int row = info.RowIndex;

            engine.DownStartEventHandler += delegate
            {
                UpdateRowStatus(row, T("StatusDownloading"), 0);
                AddProbeLog(info, "Started");
            };

            // The percent uses unsigned arithmetic and is clamped to 0–100. For example, all =
            // 2000 and now = 500 gives 100 * 500 / 2000 = 25. A total of 0 leaves the percent at
            // 0.
            engine.DownChangeEventHandler += delegate(object o, uint all, uint now, string message)
            {
                int percent = 0;
                if (all > 0)
                {
                    percent = (int)(100u * now / all);
                    if (percent < 0) percent = 0;
                    if (percent > 100) percent = 100;
                }
                info.LastPercent = percent;
                UpdateRowStatus(row, T("StatusDownloading"), percent);
                if (!string.IsNullOrWhiteSpace(message))
                {
                    AddProbeLog(info, message);
                }
            };

            // The row reads Stopped instead of Failed when the user pressed stop, and then the
            // error column is left blank. The row keeps its last shown percent rather than
            // dropping to 0.
            engine.DownErrorEventHandler += delegate(object o, string error)
            {
                info.Failed = true;
                AppendLog(string.Format(T("LogPortError"), label, error));
                info.LastError = error;
                AddProbeLog(info, "Error: " + error);
                UpdateRowStatus(row, info.UserStopped ? T("StatusStopped") : T("StatusFailed"), GetRowPercent(row));
                UpdateRowError(row, info.UserStopped ? string.Empty : error);
            };

            engine.DownEndEventHandler += delegate
            {
                AppendLog(string.Format(T("LogPortDone"), label));
                info.LastPercent = 100;
                AddProbeLog(info, "Done");
                UpdateRowStatus(row, T("StatusDone"), 100);
                UpdateRowError(row, string.Empty);
            };

            // Every non-blank engine line goes to the probe's own log. Only lines that
            // OpenOcdSession.IsErrorLine flags are copied to the main log as well.
            engine.DownLogEventHandler += delegate(object o, string message)
            {
                if (string.IsNullOrWhiteSpace(message)) return;
                AddProbeLog(info, message);
                if (OpenOcdSession.IsErrorLine(message))
                {
                    AppendLog(string.Format(T("LogPortError"), label, message));
                }
            };

            // A run counts as "success" only if the engine reports Completed and no error event
            // set Failed. Otherwise it is "stopped" when the user stopped it and "failed" in any
            // other case. Busy and animation state are re-evaluated on the UI thread through
            // PostToUi.
            engine.RunFinishedEventHandler += delegate
            {
                string result = engine.GetCurrentStatus() == ProbeRunStatus.Completed && !info.Failed
                    ? "success"
                    : (info.UserStopped ? "stopped" : "failed");
                ReportProbeResult(info, engine, info.FlowId, result, info.LastError);
                PostToUi(delegate
                {
                    EvaluateUiBusyState();
                    UpdateStatusAnimationState();
                });
            };

            // The row is reset before Download, so a previous run's error text is cleared even
            // when the start fails.
            UpdateRowStatus(row, T("StatusDownloading"), 0);
            UpdateRowError(row, string.Empty);
            AppendLog(string.Format(T("LogStartPort"), label));

            // A false return means the download never started. The failure is recorded and
            // reported from here with the flow id, and busy state is re-evaluated so the UI is not
            // left busy for a run that does not exist.
            if (!engine.Download(request, sameKindCount))
            {
                AppendLog(string.Format(T("LogPortStartFailed"), label));
                info.Failed = true;
                info.LastError = T("MsgStartFailed");
                UpdateRowStatus(row, T("StatusFailed"), 0);
                UpdateRowError(row, T("MsgStartFailed"));
                ReportProbeResult(info, engine, info.FlowId, "failed", info.LastError);
                EvaluateUiBusyState();
            }
        }

        /// <summary>
        /// Maps an engine status to its display text. Any status not listed gets the Idle text.
        /// </summary>
        private string GetStatusText(ProbeRunStatus status)
        {
            switch (status)
            {
                case ProbeRunStatus.Downloading: return T("StatusDownloading");
                case ProbeRunStatus.Restarting: return T("StatusRestarting");
                case ProbeRunStatus.Stopped: return T("StatusStopped");
                case ProbeRunStatus.Completed: return T("StatusDone");
                default: return T("StatusIdle");
            }
        }

        /// <summary>
        /// A call from another thread is reposted through PostToUi and returns at once, without
        /// waiting. On the UI thread, a disposed form or an out-of-range row is ignored. Each cell
        /// is written and invalidated only when its text changes, so repeated progress events with
        /// the same percent cause no repaint. Exceptions are swallowed.
        /// </summary>
        private void UpdateRowStatus(int row, string status, int percent)
        {
            if (InvokeRequired)
            {
                PostToUi(delegate { UpdateRowStatus(row, status, percent); });
                return;
            }

            if (IsDisposed || Disposing) return;
            if (row < 0 || row >= dgvProbes.Rows.Count) return;

            try
            {
                string normalized = NormalizeStatus(status);
                var statusCell = dgvProbes.Rows[row].Cells["colStatus"];
                string existingStatus = Convert.ToString(statusCell.Value) ?? string.Empty;
                if (!string.Equals(existingStatus, normalized, StringComparison.Ordinal))
                {
                    statusCell.Value = normalized;
                    dgvProbes.InvalidateCell(dgvProbes.Columns["colStatus"].Index, row);
                }

                // Progress is stored as text, for example "42%", and GetRowPercent parses it back.
                string progressText = percent.ToString() + "%";
                var progressCell = dgvProbes.Rows[row].Cells["colProgress"];
                string existingProgress = Convert.ToString(progressCell.Value) ?? string.Empty;
                if (!string.Equals(existingProgress, progressText, StringComparison.Ordinal))
                {
                    progressCell.Value = progressText;
                    dgvProbes.InvalidateCell(dgvProbes.Columns["colProgress"].Index, row);
                }

                UpdateStatusAnimationState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears or sets the error text on the UI thread, with the same reposting and range checks
        /// as UpdateRowStatus. A null error is written as empty, and the status cell is invalidated
        /// along with the error cell.
        /// </summary>
        private void UpdateRowError(int row, string error)
        {
            if (InvokeRequired)
            {
                PostToUi(delegate { UpdateRowError(row, error); });
                return;
            }

            if (IsDisposed || Disposing) return;
            if (row < 0 || row >= dgvProbes.Rows.Count) return;

            try
            {
                dgvProbes.Rows[row].Cells["colError"].Value = error ?? string.Empty;
                dgvProbes.InvalidateCell(dgvProbes.Columns["colError"].Index, row);
                dgvProbes.InvalidateCell(dgvProbes.Columns["colStatus"].Index, row);
                UpdateStatusAnimationState();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike the update helpers, this one needs a return value, so it uses a blocking Invoke
        /// instead of posting. It returns 0 if the handle is not created, the form is disposing, or
        /// Invoke throws.
        /// </summary>
        private int GetRowPercent(int row)
        {
            if (InvokeRequired)
            {
                if (IsDisposed || Disposing || !IsHandleCreated) return 0;
                try
                {
                    return (int)Invoke((Func<int, int>)GetRowPercent, row);
                }
                catch
                {
                    return 0;
                }
            }
            if (IsDisposed || Disposing) return 0;
            if (row < 0 || row >= dgvProbes.Rows.Count) return 0;

            try
            {
                // A trailing "%" is removed before parsing. Text that cannot be parsed leaves
                // value at 0, because TryParse sets it to 0 on failure. The result is clamped, so
                // "150%" gives 100 and an empty cell gives 0.
                string txt = Convert.ToString(dgvProbes.Rows[row].Cells["colProgress"].Value) ?? "0%";
                int value;
                if (txt.EndsWith("%"))
                {
                    int.TryParse(txt.TrimEnd('%'), out value);
                }
                else
                {
                    int.TryParse(txt, out value);
                }
                return Math.Max(0, Math.Min(100, value));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A blank status gives Idle. A non-null result from UiTexts.NormalizeStatusText is used as
        /// it is. Otherwise the trimmed text is tested in a fixed order (idle, download, restart,
        /// done or complete, fail or error, stop), and the first match wins. For example, "Download
        /// failed" becomes Downloading because "download" is tested before "fail". Text that
        /// matches nothing becomes Idle.
        /// </summary>
        private string NormalizeStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return T("StatusIdle");

            string pair = UiTexts.NormalizeStatusText(status);
            if (pair != null) return pair;

            string normalized = status.Trim();

            if (normalized.Equals(T("StatusIdle"), StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("Idle", StringComparison.OrdinalIgnoreCase))
            {
                return T("StatusIdle");
            }

            if (normalized.Equals(T("StatusDownloading"), StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("download", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return T("StatusDownloading");
            }

            if (normalized.Equals(T("StatusRestarting"), StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("restart", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return T("StatusRestarting");
            }

            if (normalized.Equals(T("StatusDone"), StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("done", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("complete", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return T("StatusDone");
            }

            if (normalized.Equals(T("StatusFailed"), StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 ||
                normalized.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return T("StatusFailed");
            }

            if (normalized.Equals(T("StatusStopped"), StringComparison.OrdinalIgnoreCase) ||
                normalized.IndexOf("stop", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return T("StatusStopped");
            }

            return T("StatusIdle");
        }

        /// <summary>
        /// Only clicks in the select column count. A header click (row index below 0) selects every
        /// row unless all are already selected, in which case it clears them all. A row click flips
        /// that row's checkbox, treating a value that cannot be converted as unticked. The header's
        /// select-all state is then refreshed.
        /// </summary>
        private void DgvProbes_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.ColumnIndex < 0) return;
            if (!string.Equals(dgvProbes.Columns[e.ColumnIndex].Name, "colSelect", StringComparison.OrdinalIgnoreCase)) return;

            if (e.RowIndex < 0)
            {
                SetAllProbeSelections(!AreAllProbesSelected());
                return;
            }

            var cell = dgvProbes.Rows[e.RowIndex].Cells["colSelect"];
            bool current = false;
            try
            {
                current = Convert.ToBoolean(cell.Value);
            }
            catch
            {
            }

            cell.Value = !current;
            RefreshSelectAllHeaderState();
        }

        /// <summary>
        /// The stop and log buttons are told apart by column name. The probe key comes from the row
        /// Tag, the same key used in _probeTasks.
        /// </summary>
        private void DgvProbes_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;

            var colName = dgvProbes.Columns[e.ColumnIndex].Name;
            string key = Convert.ToString(dgvProbes.Rows[e.RowIndex].Tag);

            if (colName == "colStop")
            {
                StopProbe(key);
                return;
            }

            if (colName == "colLog")
            {
                ShowProbeDetails(key);
            }
        }

        /// <summary>
        /// An unknown key is ignored. The flash_stop event is sent only while the engine is
        /// downloading and a flow id exists. UserStopped is set before cancelling, so the error and
        /// finish handlers report the run as stopped. Exceptions from Cancel are swallowed, for
        /// example on a token source that is already disposed. The row is then shown as Stopped at
        /// 0%.
        /// </summary>
        private void StopProbe(string key)
        {
            ProbeTaskInfo info;
            if (!_probeTasks.TryGetValue(key, out info)) return;

            if (info.Engine != null && info.Engine.IsRunDownload)
            {
                string flowId = _flowId;
                if (!string.IsNullOrEmpty(flowId))
                {
                    TrackEvent("flash_stop",
                        new[]
                        {
                            "flow_id", flowId, "scope", "probe", "probe", info.Probe != null ? info.Probe.ShortLabel : key,
                            "running_count", CountRunningProbes().ToString(CultureInfo.InvariantCulture),
                            "elapsed_ms", ElapsedFlowMs().ToString(CultureInfo.InvariantCulture)
                        });
                }
            }

            info.UserStopped = true;
            try
            {
                info.Cts.Cancel();
                if (info.Engine != null)
                    info.Engine.IsRunDownload = false;
            }
            catch
            {
            }

            UpdateRowStatus(info.RowIndex, T("StatusStopped"), 0);
            UpdateRowError(info.RowIndex, string.Empty);
            EvaluateUiBusyState();
        }

        /// <summary>
        /// The running count is taken before anything is stopped, so the event reports how many
        /// probes were active. Every task entry is marked stopped and its row reset, not only the
        /// running ones. Cancel and clearing IsRunDownload are in separate try blocks, so a failed
        /// cancel still clears the flag. Busy state is switched off directly instead of being
        /// re-evaluated.
        /// </summary>
        private void StopAll()
        {
            int runningCount = CountRunningProbes();
            string flowId = _flowId;
            if (runningCount > 0 && !string.IsNullOrEmpty(flowId))
            {
                TrackEvent("flash_stop",
                    new[]
                    {
                        "flow_id", flowId, "scope", "all",
                        "running_count", runningCount.ToString(CultureInfo.InvariantCulture),
                        "elapsed_ms", ElapsedFlowMs().ToString(CultureInfo.InvariantCulture)
                    });
            }

            foreach (var info in _probeTasks.Values)
            {
                info.UserStopped = true;
                try
                {
                    info.Cts.Cancel();
                }
                catch
                {
                }

                try
                {
                    if (info.Engine != null)
                        info.Engine.IsRunDownload = false;
                }
                catch
                {
                }

                UpdateRowStatus(info.RowIndex, T("StatusStopped"), 0);
                UpdateRowError(info.RowIndex, string.Empty);
            }

            SetUiBusyState(false);
        }

        /// <summary>
        /// The log is copied once, under the list lock, when the dialog opens. Lines added later do
        /// not appear in an open dialog. The window is modeless and owned by this form.
        /// </summary>
        private void ShowProbeDetails(string key)
        {
            string logText = string.Empty;
            ProbeTaskInfo info;
            if (_probeTasks.TryGetValue(key, out info))
            {
                lock (info.Logs)
                {
                    logText = string.Join(Environment.NewLine, info.Logs);
                }
            }

            string title = info != null ? info.Probe.ShortLabel : key;
            var form = new Form
            {
                Text = title + " - " + T("DialogPortLog"),
                Width = 640,
                Height = 440,
                Icon = Icon,
                BackColor = UiTheme.WindowBack,
                Font = UiTheme.CreateFont(9.5f),
                StartPosition = FormStartPosition.CenterParent
            };

            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = UiTheme.LogBack,
                Padding = new Padding(UiTheme.Scale(10))
            };
            // The second column has a fixed scaled width of 12 for the custom scrollbar, and the
            // text box takes the rest.
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiTheme.Scale(12)));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var textBox = new ThemedTextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                BackColor = UiTheme.LogBack,
                Text = logText,
                Margin = new Padding(0)
            };

            var scroll = new ThemedScrollBar
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.LogBack,
                Margin = new Padding(UiTheme.Scale(2), 0, 0, 0)
            };

            // The scrollbar and text box are synced both ways. Moving the bar scrolls the text to
            // that line, and scrolling or resizing the text updates the bar's range from the line
            // count, the visible lines and the first visible line. The sync also runs once the
            // form is shown.
            scroll.ValueChanged += delegate
            {
                textBox.ScrollToLine(scroll.Value);
            };

            Action updateScroll = delegate
            {
                try
                {
                    scroll.SetRange(textBox.LineCount, textBox.VisibleLineCount, textBox.FirstVisibleLine);
                }
                catch
                {
                }
            };

            textBox.ScrollChanged += delegate { updateScroll(); };
            textBox.SizeChanged += delegate { updateScroll(); };

            panel.Controls.Add(textBox, 0, 0);
            panel.Controls.Add(scroll, 1, 0);

            // The bottom panel is at least 64 tall, or the export button height plus 24 if that is
            // larger.
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = Math.Max(64, btnExportAll.Height + 24),
                BackColor = UiTheme.WindowBack
            };

            var btnExport = new FlatButton { Text = T("DialogExport"), Size = btnExportAll.Size };
            var btnClose = new FlatButton { Text = T("DialogClose"), Size = btnExportAll.Size };

            // Centres the two buttons with a 16-pixel gap between them. For example, a panel 400
            // wide with two buttons 120 wide gives a total of 256 and startX = 72. A panel
            // narrower than the buttons pins them at 0 instead of a negative position. It runs on
            // every resize and once before the form is shown.
            Action layoutButtons = delegate
            {
                const int buttonGap = 16;
                int totalWidth = btnExport.Width + buttonGap + btnClose.Width;
                int startX = Math.Max(0, (bottomPanel.ClientSize.Width - totalWidth) / 2);
                int startY = Math.Max(0, (bottomPanel.ClientSize.Height - btnExport.Height) / 2);
                btnExport.Location = new Point(startX, startY);
                btnClose.Location = new Point(startX + btnExport.Width + buttonGap, startY);
            };

            bottomPanel.Resize += delegate { layoutButtons(); };

            // Writes the text box contents, which is the snapshot taken when the dialog opened, to
            // the chosen file. Cancelling the dialog writes nothing, and a write failure is shown
            // with its message.
            btnExport.Click += delegate
            {
                using (SaveFileDialog sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Text Files|*.txt|All files|*.*";
                    sfd.FileName = "probe_log.txt";
                    if (sfd.ShowDialog(form) != DialogResult.OK) return;
                    try
                    {
                        File.WriteAllText(sfd.FileName, textBox.Text);
                        MessageBox.Show(T("MsgExportOk") + sfd.FileName, T("TitleExport"),
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(T("MsgExportFailed") + ex.Message, T("TitleError"),
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            };

            btnClose.Click += delegate { form.Close(); };

            bottomPanel.Controls.Add(btnExport);
            bottomPanel.Controls.Add(btnClose);
            layoutButtons();

            // The fill panel is added before the bottom-docked panel. WinForms lays out the
            // later-added control first, so the bottom strip claims its height and the fill panel
            // gets the space that is left.
            form.Controls.Add(panel);
            form.Controls.Add(bottomPanel);

            form.Shown += delegate { updateScroll(); };

            form.Show(this);
        }

        /// <summary>
        /// Calls from other threads are reposted to the UI thread. Each line is prefixed with local
        /// time as HH:mm:ss. It does nothing once the form or the log box is disposed.
        /// </summary>
        private void AppendLog(string message)
        {
            if (InvokeRequired)
            {
                PostToUi(delegate { AppendLog(message); });
                return;
            }

            if (IsDisposed || Disposing || tbLog == null || tbLog.IsDisposed) return;
            tbLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + " " + message + Environment.NewLine);
        }

        /// <summary>
        /// Static and callable from any thread. It takes the same lock on info.Logs that the start
        /// handler and ShowProbeDetails use, so adding, clearing and copying the log never overlap.
        /// A null task or a blank message is ignored. Lines are stored as "[HH:mm:ss] message", and
        /// any exception is swallowed.
        /// </summary>
        private static void AddProbeLog(ProbeTaskInfo info, string message)
        {
            if (info == null || string.IsNullOrWhiteSpace(message)) return;
            try
            {
                lock (info.Logs)
                {
                    info.Logs.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + message);
                }
            }
            catch
            {
            }
        }
    }
}
