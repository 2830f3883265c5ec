/*
 * Shows a modal dialog that polls the attached probes, compares each poll's keys with the keys
 * seen on the previous successful poll, and offers every unseen key to a caller-supplied callback.
 * Accepted probes are appended to a list, a counter and a separately drawn scroll bar. The
 * baseline keys passed in count as already seen, so probes plugged in before the dialog opened are
 * never offered. Scanning, the animated heading and the spinner start in OnShown and stop in
 * OnFormClosing. UpdateListScrollBar keeps the themed scroll bar in step and runs after each
 * change to item count, top index or list size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    // Modal window that looks for newly plugged probes every 500 ms and hands them to
    // onProbeDetected. The probes it accepts are listed and counted.
    // The Stop button closes it.
    internal sealed class ProbeListenForm : Form
    {
        private readonly ProbeListenStrings _strings;
        /// <summary>
        /// Keys from the most recent successful scan, starting as the baseline and compared
        /// case-insensitively. The set is replaced wholesale after each scan, so a probe that is
        /// unplugged and plugged back in counts as new again.
        /// </summary>
        private readonly HashSet<string> _knownProbes;
        /// <summary>
        /// Decides for each new probe whether it is listed. A null callback accepts every new
        /// probe, and a callback that throws counts as a rejection.
        /// </summary>
        private readonly Func<ProbeInfo, bool> _onProbeDetected;
        private readonly Timer _scanTimer;
        private readonly Timer _headingTimer;
        private readonly ListeningSpinner _spinner;
        private readonly Label _heading;
        private readonly Label _current;
        private readonly Label _counter;
        private readonly Label _empty;
        private readonly ThemedListBox _list;
        private readonly string _headingBase;
        /// <summary>
        /// Cycles 0, 1, 2 and selects one to three trailing dots for the heading.
        /// </summary>
        private int _dotPhase;
        /// <summary>
        /// Labels of accepted probes in arrival order; its count drives the counter. It can hold
        /// the same label twice if a probe is accepted again after a replug.
        /// </summary>
        private readonly List<string> _addedProbes = new List<string>();
        private readonly ThemedScrollBar _listScroll = new ThemedScrollBar();

        public ProbeListenForm(
            ProbeListenStrings strings,
            IEnumerable<string> baselineProbeKeys,
            Func<ProbeInfo, bool> onProbeDetected)
        {
            _strings = strings;
            // A null baseline becomes an empty set, so every probe found by the first scan is
            // offered to the callback.
            _knownProbes = new HashSet<string>(baselineProbeKeys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _onProbeDetected = onProbeDetected;
            // Kept apart from _heading.Text so each animation tick rebuilds the heading from the
            // plain text instead of appending to its own output.
            _headingBase = _strings.Heading ?? string.Empty;
            Text = _strings.WindowTitle;
            BackColor = UiTheme.CardBack;
            Font = UiTheme.CreateFont();
            // Manual scaling: no automatic DPI scaling by Font,
            // the sizes are explicit.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Padding at the edge: the content (heading, steps, list, button) keeps free
            // space to the card's edge, so nothing touches the dialog's outline.
            Padding = new Padding(UiTheme.Scale(42), UiTheme.Scale(36), UiTheme.Scale(42), UiTheme.Scale(14));

            ClientSize = new Size(UiTheme.Scale(500), UiTheme.Scale(452));
            DoubleBuffered = true;

            // Main layout in one column: heading (spinner | title), steps,
            // state, probe list (percent height), counter and the Stop button.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.CardBack,
                ColumnCount = 1,
                RowCount = 7,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(46))); // heading
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(10))); // gap
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(68))); // steps
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(24))); // current state
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // probe list
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(34))); // counter
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(52))); // stop

            // Heading: spinner + title with dots
            var headerPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.CardBack,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, UiTheme.Scale(46)));
            headerPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            headerPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            _spinner = new ListeningSpinner
            {
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, UiTheme.Scale(4), UiTheme.Scale(12), UiTheme.Scale(4))
            };

            _heading = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = UiTheme.CreateFont(12F, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                BackColor = UiTheme.CardBack,
                Text = _headingBase,
                Margin = new Padding(0),
                AutoEllipsis = true
            };

            headerPanel.Controls.Add(_spinner, 0, 0);
            headerPanel.Controls.Add(_heading, 1, 0);

            // Steps + state
            var instr = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                Font = UiTheme.CreateFont(9.5F),
                ForeColor = UiTheme.TextSecondary,
                BackColor = UiTheme.CardBack,
                Text = _strings.Steps,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 0)
            };

            // Starts with the baseline count; each successful scan overwrites it with the number
            // of probes actually enumerated.
            _current = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = UiTheme.CreateFont(9F),
                ForeColor = UiTheme.TextSecondary,
                BackColor = UiTheme.CardBack,
                Text = string.Format(_strings.CurrentProbesFormat, _knownProbes.Count),
                Margin = new Padding(0)
            };

            // --- Probe panel: thin card + list of added probes + empty hint ---
            var probePanel = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Radius = 8,
                BorderColor = UiTheme.GridLine,
                BackColor = UiTheme.LogBack,
                Padding = new Padding(UiTheme.Scale(10), UiTheme.Scale(8), UiTheme.Scale(10), UiTheme.Scale(8)),
                Margin = new Padding(0, 2, 0, 10)
            };

            _list = new ThemedListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = UiTheme.LogBack,
                ForeColor = UiTheme.TextPrimary,
                Font = UiTheme.CreateFont(10F),
                IntegralHeight = false,
                Margin = new Padding(0)
            };
            _empty = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = UiTheme.LogBack,
                ForeColor = UiTheme.TextSecondary,
                Font = UiTheme.CreateFont(9.5F),
                Text = _strings.EmptyHint,
                Margin = new Padding(0)
            };

            // The themed scroll bar is kept in step from the list's wheel and resize events, and
            // it moves the list back through ValueChanged.
            _list.MouseWheel += ListMouseWheel;
            _list.ClientSizeChanged += (s, e) => UpdateListScrollBar();
            _listScroll.Dock = DockStyle.Right;
            _listScroll.Width = UiTheme.Scale(12);
            _listScroll.BackColor = UiTheme.LogBack;
            _listScroll.Margin = new Padding(UiTheme.Scale(2), 0, 0, 0);
            _listScroll.ValueChanged += (s, e) =>
            {
                // An empty list is left alone. Otherwise the value is clamped to the last item
                // index; for example, a value of 9 with 5 items gives TopIndex 4.
                if (_list.Items.Count > 0)
                {
                    _list.TopIndex = Math.Min(_listScroll.Value, (_list.Items.Count - 1));
                }
            };

            probePanel.Controls.Add(_list);
            probePanel.Controls.Add(_empty);
            probePanel.Controls.Add(_listScroll);
            // Puts the hint above the list so it covers it until RegisterAddedProbe hides it; the
            // scroll bar is brought to the front last.
            _empty.BringToFront();
            _listScroll.BringToFront();
            UpdateListScrollBar();

            // --- Counter: how many probes this session has added ---
            _counter = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = UiTheme.CreateFont(10.5F, FontStyle.Bold),
                ForeColor = UiTheme.Accent,
                BackColor = UiTheme.CardBack,
                Text = string.Format(_strings.AddedCountFormat, 0),
                Margin = new Padding(0)
            };

            // --- Stop button at the bottom ---
            var stopButton = new FlatButton
            {
                Text = _strings.StopText,
                Variant = ButtonVariant.Danger,
                Size = new Size(UiTheme.Scale(170), UiTheme.ButtonHeight),
                Anchor = AnchorStyles.None,
                Margin = new Padding(0, 8, 0, 8)
            };
            // Stop closes the dialog with DialogResult.OK; there is no separate cancel outcome.
            stopButton.Click += (s, e) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            // Fill the cells of the root TableLayoutPanel
            root.Controls.Add(headerPanel, 0, 0);
            root.Controls.Add(instr, 0, 2);
            root.Controls.Add(_current, 0, 3);
            root.Controls.Add(probePanel, 0, 4);
            root.Controls.Add(_counter, 0, 5);
            root.Controls.Add(stopButton, 0, 6);
            Controls.Add(root);
            // Lets Escape trigger the Stop button.
            CancelButton = stopButton;

            // These are Windows Forms timers, so Tick runs on the UI thread. ScanProbes and the
            // callback can therefore update controls directly.
            _scanTimer = new Timer { Interval = 500 };
            _scanTimer.Tick += (s, e) => ScanProbes();

            _headingTimer = new Timer { Interval = 450 };
            _headingTimer.Tick += (s, e) =>
            {
                // Example: phase 0 becomes 1 and the heading shows two dots; phase 2 wraps to 0
                // and it shows one. Before the first tick, the heading has no dots.
                _dotPhase = (_dotPhase + 1) % 3;
                _heading.Text = _headingBase + new string('.', _dotPhase + 1);
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Scans once right away so the state label is current without waiting the first 500
            // ms, and only after the window is visible.
            ScanProbes();
            _scanTimer.Start();
            _headingTimer.Start();
            _spinner.StartSpin();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping the timers first means no further scans or callbacks start while the form
            // is closing.
            _scanTimer.Stop();
            _headingTimer.Stop();
            _spinner.StopSpin();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timers were created without a component container, so the form disposes of
                // them itself.
                _scanTimer.Dispose();
                _headingTimer.Dispose();
            }

            base.Dispose(disposing);
        }

        private void ScanProbes()
        {
            List<ProbeInfo> current;
            try
            {
                // On any exception, the scan returns and leaves _knownProbes and the labels
                // unchanged. Probes that appear during failing scans are therefore still detected
                // as new on the next good scan.
                current = ProbeEnumerator.Enumerate();
            }
            catch
            {
                // Enumeration can fail: just wait for the next tick.
                return;
            }

            _current.Text = string.Format(_strings.CurrentProbesFormat, current.Count);

            // Built before the callbacks run. The whole snapshot becomes the known set whether
            // each probe was accepted or not, so a rejected probe is not offered again until a
            // scan misses it and a later one finds it. Two entries in one scan that share an
            // unseen key are each offered, since the known set only changes after the loop.
            var currentKeys = new HashSet<string>(current.Select(p => p.Key), StringComparer.OrdinalIgnoreCase);
            foreach (var probe in current)
            {
                if (!_knownProbes.Contains(probe.Key))
                {
                    // New probe: listed only when the callback accepts it.
                    bool attachOk;
                    try
                    {
                        // No callback means the probe is accepted.
                        attachOk = _onProbeDetected == null || _onProbeDetected(probe);
                    }
                    catch
                    {
                        attachOk = false;
                    }

                    if (attachOk)
                    {
                        RegisterAddedProbe(probe);
                    }
                }
            }

            // Example: known {A, B} and this scan finds {B, C}. Only C is offered, and the known
            // set becomes {B, C}. If A reappears on a later scan, it is offered again.
            _knownProbes.Clear();
            _knownProbes.UnionWith(currentKeys);
        }

        private void RegisterAddedProbe(ProbeInfo probe)
        {
            string label = probe.ShortLabel;
            _addedProbes.Add(label);
            _list.Items.Add(label);
            // Scrolls toward the newest entry so it is visible after being added.
            _list.TopIndex = _list.Items.Count - 1;
            _empty.Visible = false;
            _counter.Text = string.Format(_strings.AddedCountFormat, _addedProbes.Count);
            UpdateListScrollBar();
        }

        // Scroll range from what the probe panel shows now (the visible part
        // of the list)
        private void UpdateListScrollBar()
        {
            // The Math.Max guards avoid division by zero and keep at least one visible item.
            // Example: a 100 px list with 20 px items shows 5.
            int itemHeight = Math.Max(1, _list.ItemHeight);
            int visibleItems = Math.Max(1, _list.ClientSize.Height / itemHeight);
            // Passes the item count, the visible item count and the current top index to the
            // scroll bar.
            _listScroll.SetRange(_list.Items.Count, visibleItems, _list.TopIndex);
        }

        // The mouse wheel scrolls the list itself by 3 items (not the whole form)
        private void ListMouseWheel(object sender, MouseEventArgs e)
        {
            int itemHeight = Math.Max(1, _list.ItemHeight);
            int visibleItems = Math.Max(1, _list.ClientSize.Height / itemHeight);
            // Example: with 20 items and 5 visible, maxTop is 15. From TopIndex 10, wheeling up
            // (positive Delta) gives 7 and wheeling down gives 13. From 14, wheeling down gives
            // 17, which is clamped to 15.
            int maxTop = Math.Max(0, (_list.Items.Count - visibleItems));
            // Only the sign of Delta is used, so each wheel event moves exactly three items,
            // whatever its size.
            int newTop = Math.Max(0, Math.Min(maxTop, _list.TopIndex - (Math.Sign(e.Delta) * 3)));
            if (_list.Items.Count > 0)
            {
                _list.TopIndex = newTop;
            }
            UpdateListScrollBar();
            // Marking the event handled stops the list's default wheel scrolling, so only the
            // three-item step above applies.
            if (e is HandledMouseEventArgs h)
            {
                h.Handled = true;
            }
        }

    }
}
