/*
 * Shows a fixed-size modal dialog that lists every non-null probe it was given, with its kind,
 * short label and driver state. It offers three actions: start a driver tool expected at
 * drivers\zadig.exe beside the program, open the J-Link download page in the default browser, or
 * close. The constructor builds the whole layout once from the probe list it receives, and nothing
 * in the dialog updates the list while it is open. Starting the tool first asks for confirmation
 * when any listed probe still uses the J-Link vendor driver. It shows a warning box when the tool
 * is absent and an error box when launching it throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    // Modal dialog: lists each probe's driver state, starts the bundled WinUSB driver
    // tool and points to SEGGER's J-Link software. The main window refreshes its probe
    // list when this dialog closes.
    internal sealed class DriverAssistantForm : Form
    {
        private const string JLinkSoftwareUrl = "https://www.segger.com/downloads/jlink/";
        /// <summary>
        /// A filtered copy of the caller's list; both the list rows and the confirmation check in
        /// StartDriverTool read it.
        /// </summary>
        private readonly List<ProbeInfo> _probes;

        public DriverAssistantForm(List<ProbeInfo> probes)
        {
            // A null list becomes empty and null entries are dropped, so later code can read probe
            // properties without null checks.
            _probes = (probes ?? new List<ProbeInfo>()).Where(p => p != null).ToList();
            Text = SwdTexts.T("TitleDriver");
            BackColor = UiTheme.CardBack;
            Font = UiTheme.CreateFont();
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The padding values are scaled here, and the final ClientSize adds Padding.Horizontal
            // and Padding.Vertical, so the content area keeps its scaled width.
            Padding = new Padding(UiTheme.Scale(32), UiTheme.Scale(24), UiTheme.Scale(32), UiTheme.Scale(14));

            // The 560-unit width is used twice: to measure the hint text and to set the client
            // width. The hint row height therefore matches the width the label actually gets.
            int contentWidth = UiTheme.Scale(560);
            string hints = string.Join(
                Environment.NewLine + Environment.NewLine,
                new[] { SwdTexts.T("DriverInstallHint"), SwdTexts.T("DriverVendorHint"), SwdTexts.T("DriverRestartHint") });
            Font hintFont = UiTheme.CreateFont(9F);
            // The measurement uses the same word-break and no-prefix rules as the hint label, so
            // the measured height fits the wrapped text; 12 scaled pixels are added as slack.
            int hintHeight = TextRenderer.MeasureText(
                hints,
                hintFont,
                new Size(contentWidth, int.MaxValue),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height + UiTheme.Scale(12);

            // Title, probe list (takes the free height), hints, buttons.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.CardBack,
                ColumnCount = 1,
                RowCount = 4,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            // The single column spans the full width. Title and button rows are fixed, the hint
            // row is the measured height, and the probe list takes whatever height is left.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.Scale(40)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, hintHeight));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.ButtonHeight + UiTheme.Scale(18)));

            var title = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = UiTheme.CreateFont(12F, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                BackColor = UiTheme.CardBack,
                Text = SwdTexts.T("TitleDriver"),
                Margin = new Padding(0),
                AutoEllipsis = true
            };

            // Probe list in a thin card; an empty hint replaces it when there are no probes.
            var probePanel = new RoundedPanel
            {
                Dock = DockStyle.Fill,
                Radius = 8,
                BorderColor = UiTheme.GridLine,
                BackColor = UiTheme.LogBack,
                Padding = new Padding(UiTheme.Scale(10), UiTheme.Scale(8), UiTheme.Scale(10), UiTheme.Scale(8)),
                Margin = new Padding(0, 2, 0, 10)
            };
            var list = new ThemedListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = UiTheme.LogBack,
                ForeColor = UiTheme.TextPrimary,
                Font = UiTheme.CreateFont(9.5F),
                IntegralHeight = false,
                Margin = new Padding(0)
            };
            // Each probe becomes one text row of the form "kind   label   —   state".
            foreach (var probe in _probes)
            {
                list.Items.Add(probe.KindLabel + "   " + probe.ShortLabel + "   —   " + DriverStateText(probe));
            }
            // This label is only visible when there are no probes. It fills the same card as the
            // list, so it covers the empty list.
            var empty = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = UiTheme.LogBack,
                ForeColor = UiTheme.TextSecondary,
                Font = UiTheme.CreateFont(9.5F),
                Text = SwdTexts.T("DriverNoProbes"),
                Margin = new Padding(0),
                Visible = _probes.Count == 0
            };
            probePanel.Controls.Add(list);
            probePanel.Controls.Add(empty);
            // Both controls are docked to fill the card, so z-order decides which one shows;
            // bringing the empty label to the front puts it over the list when it is visible.
            empty.BringToFront();

            var hintLabel = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = ContentAlignment.TopLeft,
                Font = hintFont,
                ForeColor = UiTheme.TextSecondary,
                BackColor = UiTheme.CardBack,
                Text = hints,
                UseMnemonic = false,
                Margin = new Padding(0)
            };

            var installButton = CreateButton(SwdTexts.T("InstallDriver"), ButtonVariant.Primary);
            var jlinkButton = CreateButton(SwdTexts.T("JLinkSoftware"), ButtonVariant.Secondary);
            var closeButton = CreateButton(SwdTexts.T("DialogClose"), ButtonVariant.Secondary);
            // Each button only calls a method of this form; none of them returns a DialogResult.
            installButton.Click += (s, e) => StartDriverTool();
            jlinkButton.Click += (s, e) => OpenJLinkSoftwarePage();
            closeButton.Click += (s, e) => Close();

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = UiTheme.CardBack,
                Margin = new Padding(0),
                Padding = new Padding(0, UiTheme.Scale(8), 0, 0)
            };
            // With right-to-left flow, the first control added sits at the far right. Close ends
            // up rightmost, then J-Link, and Install is leftmost.
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(jlinkButton);
            buttons.Controls.Add(installButton);

            root.Controls.Add(title, 0, 0);
            root.Controls.Add(probePanel, 0, 1);
            root.Controls.Add(hintLabel, 0, 2);
            root.Controls.Add(buttons, 0, 3);
            Controls.Add(root);
            // Esc triggers the close button.
            CancelButton = closeButton;

            // The height is the sum of the fixed rows plus 190 scaled pixels, which become the
            // probe list's percent row, plus padding. For example, at scale 1 with a 60-pixel
            // hint, 34-pixel buttons and padding 24+14, the height is 40+190+60+34+18+38 = 384.
            ClientSize = new Size(
                contentWidth + Padding.Horizontal,
                UiTheme.Scale(40) + UiTheme.Scale(190) + hintHeight + UiTheme.ButtonHeight + UiTheme.Scale(18) + Padding.Vertical);
        }

        private static FlatButton CreateButton(string text, ButtonVariant variant)
        {
            return new FlatButton
            {
                Text = text,
                Variant = variant,
                AutoSize = true,
                MinimumSize = new Size(UiTheme.Scale(110), UiTheme.ButtonHeight),
                Margin = new Padding(UiTheme.Scale(10), 0, 0, 0)
            };
        }

        /// <summary>
        /// Any state other than NeedsWinUsb or Missing, including values added later, is reported
        /// as OK.
        /// </summary>
        private static string DriverStateText(ProbeInfo probe)
        {
            switch (probe.DriverState)
            {
                case ProbeDriverState.NeedsWinUsb:
                    return SwdTexts.T("DriverNeedsWinUsb");
                case ProbeDriverState.Missing:
                    return SwdTexts.T("DriverMissing");
                default:
                    return SwdTexts.T("DriverOk");
            }
        }

        /// <summary>
        /// Checks in order: confirmation (only when a probe uses the vendor driver), then whether
        /// the tool file exists, then launch. Each step returns early on a no or a failure.
        /// </summary>
        private void StartDriverTool()
        {
            // WinUSB replaces SEGGER's driver: ask first when a J-Link still uses it.
            if (_probes.Any(p => p.UsesSeggerDriver)
                && !ThemedDialog.Confirm(
                    this,
                    SwdTexts.T("TitleDriver"),
                    SwdTexts.T("MsgWinUsbWarning"),
                    SwdTexts.T("DialogYes"),
                    SwdTexts.T("DialogNo")))
            {
                return;
            }

            // The tool is looked up in a drivers folder under the program's base directory, not
            // under the current working directory.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers", "zadig.exe");
            if (!File.Exists(path))
            {
                // The message shows the full expected path, so the user can see where the tool
                // file has to go.
                MessageBox.Show(this, string.Format(SwdTexts.T("DriverToolMissing"), path), SwdTexts.T("TitleDriver"),
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The tool is started through the shell, with its own folder as working directory,
                // and is not waited for.
                Process.Start(new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(path)
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the dialog stays open.
                MessageBox.Show(this, ex.Message, SwdTexts.T("TitleDriver"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The page opens through the shell's URL handler; any failure to open it is silently
        /// ignored.
        /// </summary>
        private static void OpenJLinkSoftwarePage()
        {
            try
            {
                Process.Start(new ProcessStartInfo(JLinkSoftwareUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }
    }
}
