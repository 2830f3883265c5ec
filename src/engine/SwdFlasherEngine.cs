using System;
using System.Threading;
using System.Threading.Tasks;

namespace St32SwdFlasher.Engine
{
    /// <summary>
    /// Run-to-completion driver behind the UI: runs one flash session, reports via events, and never lets
    /// an exception escape into the WinForms thread. At most one of DownEndEventHandler/DownErrorEventHandler
    /// fires per operation.
    /// </summary>
    internal sealed class SwdFlasherEngine
    {
        private readonly object _stateLock = new object();
        /// <summary>
        /// The background run reads this at each step rather than capturing it at start.
        /// </summary>
        private CancellationToken _token;
        private volatile bool _isRunning;
        /// <summary>
        /// A 0/1 flag for Interlocked, so only the first RaiseError per run reaches subscribers;
        /// Download resets it.
        /// </summary>
        private int _errorRaised;
        private volatile ProbeRunStatus _status;
        private string _lastStage = string.Empty;
        private IFlashSession _session;

        public event Action<object> DownStartEventHandler;

        /// <summary>(sender, message) — raised at most once per operation, on failure or cancel.</summary>
        public event Action<object, string> DownErrorEventHandler;

        /// <summary>(sender, all, now, message) where all==100 and now==clamped percent.</summary>
        public event Action<object, uint, uint, string> DownChangeEventHandler;

        public event Action<object, string> DownLogEventHandler;

        public event Action<object> DownEndEventHandler;

        /// <summary>Fired last, after the session has been released.</summary>
        public event Action<object> RunFinishedEventHandler;

        public string LastStage { get { return _lastStage; } }

        /// <summary>Chip identity reported by the last probe step, or empty.</summary>
        public string ChipInfo { get; private set; }

        public void SetCancellationToken(CancellationToken token) { _token = token; }

        public ProbeRunStatus GetCurrentStatus() { return _status; }

        /// <summary>
        /// True while an operation runs. Setting false on a busy engine marks it stopped and reports the stop.
        /// </summary>
        public bool IsRunDownload
        {
            get { return _isRunning; }
            set
            {
                // Acts only while busy; setting true does nothing. This does not cancel _token,
                // and later errors from the run are suppressed by RaiseError's once-only flag.
                if (!value && _isRunning)
                {
                    _status = ProbeRunStatus.Stopped;
                    RaiseError(SwdTexts.T("IspStopOperation"));
                }
            }
        }

        /// <summary>
        /// Returns false if the request is incomplete or the engine is busy; otherwise starts in the background.
        /// </summary>
        public bool Download(FlashRequest request, int sameKindProbeCount)
        {
            // Checked before taking the lock, so an incomplete request never marks the engine
            // busy.
            if (request == null || request.Probe == null || request.Image == null) return false;

            // The check and the set happen under the lock so two callers can't both start a run.
            lock (_stateLock)
            {
                if (_isRunning) return false;
                _isRunning = true;
                _errorRaised = 0;
                _status = ProbeRunStatus.Downloading;
                _lastStage = string.Empty;
                ChipInfo = string.Empty;
            }

            // All outcomes arrive through events raised on a pool thread, so WinForms handlers
            // must marshal to the UI thread themselves.
            Task.Run(() => DownloadAsync(request, sameKindProbeCount));
            return true;
        }

        private async Task DownloadAsync(FlashRequest request, int sameKindProbeCount)
        {
            try
            {
                RaiseStart();
                IFlashSession session;
                // Segger Commander is used only when the J-Link has no WinUSB binding. Every other
                // probe, including a WinUSB-bound J-Link, goes through OpenOCD.
                if (request.Probe.Kind == ProbeKind.JLink && request.Probe.UsesSeggerDriver)
                {
                    session = new JLinkSession(request);
                    Log("J-Link Commander " + JLinkLocator.GetVersion() + " / " + request.Probe.ShortLabel);
                }
                else
                {
                    session = new OpenOcdSession(request);
                    // CMSIS-DAP probes and WinUSB-bound J-Links report the upstream OpenOCD
                    // version.
                    string ver = request.Probe.Kind == ProbeKind.StLink ? OpenOcdLocator.GetStVersion() : OpenOcdLocator.GetUpstreamVersion();
                    Log("OpenOCD " + ver + " / " + request.Probe.ShortLabel);
                }
                // Stored before Validate so the finally block can call AbortReset on it.
                _session = session;

                string invalid = session.Validate();
                if (invalid != null) { _status = ProbeRunStatus.Stopped; RaiseError(invalid); return; }

                // Several probes of the same kind and no usable serial: the selection is ambiguous.
                if (!session.HasUsableSerial && sameKindProbeCount > 1)
                {
                    _status = ProbeRunStatus.Stopped;
                    RaiseError(SwdTexts.T("MsgProbeSelectAmbiguous"));
                    return;
                }

                _lastStage = "connect";
                RaiseChange(2, SwdTexts.T("StageConnect"));
                // Serial fallback is allowed only when this is the only probe of its kind.
                session.Probe(_token, sameKindProbeCount <= 1);
                // Checked after the call too, in case the session returns normally after
                // cancellation.
                if (_token.IsCancellationRequested) throw new OperationCanceledException(_token);

                Log("Interface: " + session.InterfaceSummary);
                ChipInfo = session.ChipInfo ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(session.ChipInfo))
                    Log(SwdTexts.T("LogChipInfo") + " " + session.ChipInfo);
                foreach (var bank in session.Banks)
                    Log(string.Format("Flash bank #{0}: 0x{1:X8} size 0x{2:X8}", bank.Index, bank.BaseAddress, bank.Size));

                _lastStage = "flash";
                // Session percentages are clamped to 0..100 by RaiseChange.
                session.Flash(request.Image,
                    (percent, stage) => RaiseChange(percent, stage),
                    Log,
                    _token);
                if (_token.IsCancellationRequested) throw new OperationCanceledException(_token);

                _status = ProbeRunStatus.Completed;
                RaiseEnd();
            }
            catch (OperationCanceledException)
            {
                // This catch must stay ahead of the general one so a cancel shows the stop message
                // rather than the exception text.
                _status = ProbeRunStatus.Stopped;
                RaiseError(SwdTexts.T("IspStopOperation"));
            }
            catch (FlashException fe)
            {
                _status = ProbeRunStatus.Stopped;
                RaiseError(fe.Message);
            }
            catch (Exception ex)
            {
                _status = ProbeRunStatus.Stopped;
                RaiseError(ex.Message);
            }
            finally
            {
                // On failure or cancel, let the session release the target before teardown.
                try { if (_status == ProbeRunStatus.Stopped && _session != null) _session.AbortReset(); } catch { }
                // Cleared only after AbortReset so a new Download can't start while the target is
                // being released. RunFinished fires afterwards, so its handlers may start another
                // run.
                _isRunning = false;
                _session = null;
                var h = RunFinishedEventHandler;
                if (h != null) h(this);
            }
        }

        private void RaiseStart() { var h = DownStartEventHandler; if (h != null) h(this); }

        private void RaiseEnd() { var h = DownEndEventHandler; if (h != null) h(this); }

        private void RaiseChange(uint all, uint now, string message)
        {
            var h = DownChangeEventHandler;
            if (h != null) h(this, all, now, message);
        }

        private void RaiseChange(int percent, string message)
        {
            // For example, -5 becomes 0 and 150 becomes 100.
            uint now = (uint)Math.Max(0, Math.Min(100, percent));
            RaiseChange(100, now, message);
        }

        private void RaiseError(string message)
        {
            // An atomic test-and-set: the first caller wins, even when the IsRunDownload setter
            // and the background run race.
            if (Interlocked.CompareExchange(ref _errorRaised, 1, 0) != 0) return;
            var h = DownErrorEventHandler;
            if (h != null) h(this, message);
        }

        private void Log(string message)
        {
            var h = DownLogEventHandler;
            if (h != null) h(this, message);
        }
    }
}
