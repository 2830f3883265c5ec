/*
 * Custom-paints cells of the dgvProbes grid. The status column gets a vector icon, chosen from the
 * row's error and status text, followed by the status text cut off with an ellipsis when too long.
 * Button columns get a rounded button shaded for hover, and the select column header draws a
 * checkbox that is checked only when every row with a probe name is selected. The running icon's
 * arc is rotated by _statusSpinFrame, so repainting the column after that field changes advances
 * the spinner. Selection helpers work only on rows whose colProbe value is non-blank, and they
 * invalidate the select column so the header checkbox repaints. Nested types hold language and
 * icon choices, per-probe flashing state, flow settings, target list items and a bridge that
 * forwards login callbacks to the form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using St32SwdFlasher.Engine;
using OrderPaySys.Sdk;

namespace St32SwdFlasher
{
    public partial class SwdFlashForm : Form
    {
        private void PaintStatusCell(DataGridViewCellPaintingEventArgs e)
        {
            // Passing true paints the selection highlight too, so a selected row keeps its
            // highlight under the custom icon and text.
            e.PaintBackground(e.ClipBounds, true);
            int row = e.RowIndex;
            string status = Convert.ToString(dgvProbes.Rows[row].Cells["colStatus"].Value) ?? string.Empty;
            Rectangle bounds = e.CellBounds;
            // The icon is square and vertically centred; for example, a 30-pixel-tall cell with a
            // 16-pixel icon gives iconY = bounds.Y + 7.
            int iconSize = UiTheme.Scale(16);
            int iconX = bounds.X + UiTheme.Scale(8);
            int iconY = bounds.Y + (bounds.Height - iconSize) / 2;
            DrawStatusIcon(e.Graphics, new Rectangle(iconX, iconY, iconSize, iconSize), GetStatusIconKind(row));

            int textX = iconX + iconSize + UiTheme.Scale(6);
            // Width is clamped at zero so a very narrow column yields an empty text area rather
            // than a negative width.
            Rectangle textBounds = new Rectangle(textX, bounds.Y, Math.Max(0, bounds.Right - textX - UiTheme.Scale(4)), bounds.Height);
            TextRenderer.DrawText(
                e.Graphics,
                status,
                e.CellStyle.Font ?? dgvProbes.Font,
                textBounds,
                UiTheme.TextPrimary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            DrawCellBottomBorder(e.Graphics, bounds);
            // Marking the event handled stops the grid's default painting from drawing over the
            // icon and text.
            e.Handled = true;
        }

        /// <summary>
        /// A non-blank colError value outranks any status text, so a row with an error message
        /// shows the error icon whatever its status says.
        /// </summary>
        private StatusIconKind GetStatusIconKind(int row)
        {
            if (!string.IsNullOrWhiteSpace(Convert.ToString(dgvProbes.Rows[row].Cells["colError"].Value)))
                return StatusIconKind.Error;
            // Statuses are compared with localized strings from T, so the mapping follows the
            // current language; any status not listed falls through to Idle, and Downloading and
            // Restarting both count as Running.
            string status = NormalizeStatus(Convert.ToString(dgvProbes.Rows[row].Cells["colStatus"].Value));
            if (status == T("StatusFailed")) return StatusIconKind.Error;
            if (status == T("StatusDownloading") || status == T("StatusRestarting")) return StatusIconKind.Running;
            if (status == T("StatusDone")) return StatusIconKind.Success;
            if (status == T("StatusStopped")) return StatusIconKind.Stopped;
            return StatusIconKind.Idle;
        }

        private void DrawStatusIcon(Graphics g, Rectangle bounds, StatusIconKind kind)
        {
            // The caller's smoothing mode is saved and restored in the finally block, so the
            // grid's Graphics is returned unchanged even if drawing throws.
            SmoothingMode oldSmoothing = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            try
            {
                float size = bounds.Width;
                // Shapes are laid out on a 16-unit grid and multiplied by scale; a 24-pixel icon
                // gives scale 1.5. Only the width is read, so bounds are expected to be square, as
                // PaintStatusCell passes them.
                float scale = size / 16.0f;
                RectangleF outer = new RectangleF(bounds.X, bounds.Y, size, size);
                // The inner circle is inset by one unit on each side so the ring's stroke stays
                // inside the icon bounds.
                RectangleF inner = new RectangleF(bounds.X + scale, bounds.Y + scale, size - scale * 2, size - scale * 2);

                switch (kind)
                {
                    case StatusIconKind.Idle:
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(243, 244, 246)))
                        using (Pen ring = new Pen(Color.FromArgb(200, 206, 214), 1.2f * scale))
                        using (SolidBrush dot = new SolidBrush(Color.FromArgb(148, 156, 168)))
                        {
                            g.FillEllipse(fill, inner);
                            g.DrawEllipse(ring, inner);

                            float dotSize = 2f * scale;
                            float stepX = 3.6f * scale;
                            float centerX = bounds.X + size * 0.5f;
                            float centerY = bounds.Y + size * 0.5f;
                            // Draws three dots, at centre minus stepX, at centre and at centre
                            // plus stepX; at scale 1 they are 2 pixels wide and 3.6 pixels apart.
                            for (int i = -1; i <= 1; i++)
                            {
                                g.FillEllipse(
                                    dot,
                                    centerX + i * stepX - dotSize / 2f,
                                    centerY - dotSize / 2f,
                                    dotSize,
                                    dotSize);
                            }
                        }
                        break;

                    case StatusIconKind.Running:
                    {
                        float lineWidth = 1.8f * scale;
                        // The circle is inset by half the pen width because a stroke is centred on
                        // its path; without the inset the outer half would be clipped.
                        RectangleF spinBounds = new RectangleF(
                            bounds.X + lineWidth / 2f,
                            bounds.Y + lineWidth / 2f,
                            size - lineWidth,
                            size - lineWidth);
                        using (Pen track = new Pen(Color.FromArgb(219, 234, 254), lineWidth))
                        using (Pen arc = new Pen(UiTheme.Accent, lineWidth))
                        {
                            arc.StartCap = LineCap.Round;
                            arc.EndCap = LineCap.Round;
                            g.DrawEllipse(track, spinBounds);
                            // The arc covers 250 degrees and starts at -90 (the top), moving 30
                            // degrees per frame, so 12 frames make a full turn; frame 3 starts at
                            // 0 degrees, the 3 o'clock position.
                            g.DrawArc(arc, spinBounds, -90 + _statusSpinFrame * 30, 250);
                        }
                        break;
                    }

                    case StatusIconKind.Success:
                        using (SolidBrush badge = new SolidBrush(Color.FromArgb(34, 197, 94)))
                        using (Pen check = new Pen(Color.White, 2f * scale))
                        {
                            check.StartCap = LineCap.Round;
                            check.EndCap = LineCap.Round;
                            g.FillEllipse(badge, outer);
                            // The check mark's three points are fractions of the icon size, so it
                            // scales with the badge.
                            g.DrawLines(
                                check,
                                new[]
                                {
                                    new PointF(bounds.X + size * 0.27f, bounds.Y + size * 0.52f),
                                    new PointF(bounds.X + size * 0.43f, bounds.Y + size * 0.68f),
                                    new PointF(bounds.X + size * 0.74f, bounds.Y + size * 0.33f)
                                });
                        }
                        break;

                    case StatusIconKind.Error:
                        using (SolidBrush badge = new SolidBrush(UiTheme.Danger))
                        using (Pen cross = new Pen(Color.White, 2f * scale))
                        {
                            cross.StartCap = LineCap.Round;
                            cross.EndCap = LineCap.Round;
                            g.FillEllipse(badge, outer);
                            // The two diagonals run between 31% and 69% of the size on each axis
                            // and cross at the centre.
                            g.DrawLine(cross, bounds.X + size * 0.31f, bounds.Y + size * 0.31f, bounds.X + size * 0.69f, bounds.Y + size * 0.69f);
                            g.DrawLine(cross, bounds.X + size * 0.69f, bounds.Y + size * 0.31f, bounds.X + size * 0.31f, bounds.Y + size * 0.69f);
                        }
                        break;

                    case StatusIconKind.Stopped:
                        using (SolidBrush fill = new SolidBrush(Color.FromArgb(243, 244, 246)))
                        using (Pen ring = new Pen(Color.FromArgb(200, 206, 214), 1.2f * scale))
                        using (SolidBrush square = new SolidBrush(Color.FromArgb(148, 156, 168)))
                        {
                            g.FillEllipse(fill, inner);
                            g.DrawEllipse(ring, inner);
                            // At scale 1 the stop square is 4.6 pixels wide with 1-pixel rounded
                            // corners, centred in the icon.
                            float squareSize = 4.6f * scale;
                            RectangleF squareBounds = new RectangleF(
                                bounds.X + (size - squareSize) / 2f,
                                bounds.Y + (size - squareSize) / 2f,
                                squareSize,
                                squareSize);
                            using (GraphicsPath path = RoundedPanel.CreateRoundedRect(squareBounds, 1f * scale))
                                g.FillPath(square, path);
                        }
                        break;
                }
            }
            finally
            {
                g.SmoothingMode = oldSmoothing;
            }
        }

        private void PaintGridButton(DataGridViewCellPaintingEventArgs e)
        {
            e.PaintBackground(e.ClipBounds, true);
            int controlHeight = UiTheme.Scale(28);
            int xInset = UiTheme.Scale(4);
            Rectangle bounds = e.CellBounds;
            // The button is a fixed 28 logical pixels tall, centred vertically and inset 4 logical
            // pixels from each side of the cell.
            Rectangle button = new Rectangle(
                bounds.X + xInset,
                bounds.Y + (bounds.Height - controlHeight) / 2,
                Math.Max(0, bounds.Width - xInset * 2),
                controlHeight);
            // When the column is too narrow to fit a button, drawing is skipped but the event is
            // still handled, so only the background shows.
            if (button.Width <= 0)
            {
                e.Handled = true;
                return;
            }

            // _hoverCell holds a column index in X and a row index in Y; only the cell matching
            // both gets the alternate fill.
            Color fill = _hoverCell.X == e.ColumnIndex && _hoverCell.Y == e.RowIndex
                ? Color.FromArgb(229, 231, 235)
                : UiTheme.ButtonHover;
            Color border = Color.FromArgb(224, 227, 232);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = RoundedPanel.CreateRoundedRect(button, UiTheme.Scale(6)))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen borderPen = new Pen(border))
            {
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(borderPen, path);
            }

            // An empty cell value falls back to the column's header text as the button label.
            string text = Convert.ToString(e.FormattedValue);
            if (string.IsNullOrEmpty(text))
                text = dgvProbes.Columns[e.ColumnIndex].HeaderText;
            Font textFont = e.CellStyle.Font ?? dgvProbes.Font;
            TextRenderer.DrawText(
                e.Graphics,
                text,
                textFont,
                button,
                UiTheme.TextPrimary,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            DrawCellBottomBorder(e.Graphics, e.CellBounds);
            e.Handled = true;
        }

        private void PaintSelectAllHeaderCheckBox(DataGridViewCellPaintingEventArgs e)
        {
            // The background is painted without the selection highlight, then the default header
            // content, before the checkbox is drawn on top.
            e.PaintBackground(e.ClipBounds, false);
            e.PaintContent(e.ClipBounds);

            // Only checked or unchecked is drawn; a partial selection shows as unchecked.
            CheckBoxState state = AreAllProbesSelected()
                ? CheckBoxState.CheckedNormal
                : CheckBoxState.UncheckedNormal;
            Size glyphSize = CheckBoxRenderer.GetGlyphSize(e.Graphics, state);
            // The glyph size comes from the renderer, so the checkbox is centred in the header
            // cell at the system's glyph size.
            int x = e.CellBounds.X + (e.CellBounds.Width - glyphSize.Width) / 2;
            int y = e.CellBounds.Y + (e.CellBounds.Height - glyphSize.Height) / 2;
            CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(x, y), state);
            e.Handled = true;
        }

        /// <summary>
        /// Yields only rows whose colProbe value is non-null and not blank; rows without a probe
        /// name are left out of selection and the header state.
        /// </summary>
        private IEnumerable<DataGridViewRow> GetRealProbeRows()
        {
            return dgvProbes.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["colProbe"].Value != null)
                .Where(r => !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["colProbe"].Value)));
        }

        private bool AreAllProbesSelected()
        {
            // The rows are materialized once so the count check and the All scan do not enumerate
            // the grid twice.
            var rows = GetRealProbeRows().ToList();
            // An empty grid reports not all selected, so the header checkbox shows unchecked
            // rather than vacuously checked.
            if (rows.Count == 0) return false;
            return rows.All(r =>
            {
                // A null value converts to false; a value Convert.ToBoolean cannot handle throws
                // and is also counted as unselected.
                try { return Convert.ToBoolean(r.Cells["colSelect"].Value); }
                catch { return false; }
            });
        }

        private void SetAllProbeSelections(bool selected)
        {
            foreach (DataGridViewRow row in GetRealProbeRows())
                row.Cells["colSelect"].Value = selected;
            // The select column, header included, is invalidated so the header checkbox repaints
            // to match the new values.
            dgvProbes.InvalidateColumn(colSelect.Index);
        }

        private void RefreshSelectAllHeaderState()
        {
            // Invalidating the column repaints the header cell, and PaintSelectAllHeaderCheckBox
            // then reads the current row values again.
            dgvProbes.InvalidateColumn(colSelect.Index);
        }

        /// <summary>
        /// A null probe and any driver state not listed use the secondary text colour; NeedsWinUsb
        /// gets a fixed colour of its own and Missing uses the danger colour.
        /// </summary>
        private static Color GetProbeStateColor(ProbeInfo probe)
        {
            if (probe == null) return UiTheme.TextSecondary;
            switch (probe.DriverState)
            {
                case ProbeDriverState.NeedsWinUsb:
                    return Color.FromArgb(180, 83, 9);
                case ProbeDriverState.Missing:
                    return UiTheme.Danger;
                default:
                    return UiTheme.TextSecondary;
            }
        }

        private enum LanguageChoice
        {
            Auto,
            EnUs,
            EsEs,
            EsMx,
            PtBr,
            DeDe,
            FrFr,
            Ja,
            Ko,
            ZhHans,
            Ru,
            ItIt,
            ArSa,
            Hi,
            Id,
            Tr,
            Vi,
            NlBe,
            FrCa,
            CsCz,
            FiFi,
            ZhHk,
            HeIl,
            MsMy,
            MtMt,
            ArMa,
            FilPh,
            SvSe,
            DeCh
        }

        /// <summary>
        /// GetStatusIconKind returns one of these kinds, and DrawStatusIcon has a drawing case for
        /// each of them.
        /// </summary>
        private enum StatusIconKind
        {
            Idle,
            Running,
            Success,
            Error,
            Stopped
        }

        /// <summary>
        /// Holds the state of one probe's flashing task, including its row, cancellation source,
        /// engine, log lines and last error.
        /// </summary>
        private sealed class ProbeTaskInfo
        {
            public ProbeInfo Probe;
            public int RowIndex;
            public CancellationTokenSource Cts;
            public SwdFlasherEngine Engine;
            public string LastError;
            /// <summary>
            /// These fields are volatile, so a read on one thread sees the latest write made on
            /// another without being cached or reordered.
            /// </summary>
            public volatile int LastPercent;
            public volatile bool UserStopped;
            public volatile bool Failed;
            public readonly List<string> Logs = new List<string>();
            public string FlowId;
            public DateTime StartedAtUtc;
            public string ResultReportedFlowId;
            public int TotalBytes;
        }

        /// <summary>
        /// A flat set of flow settings: counts, speed, firmware details and option flags.
        /// </summary>
        private sealed class FlowConfig
        {
            public int ProbeCount;
            public int SpeedKhz;
            public int FirmwareSize;
            public bool FullErase;
            public bool Verify;
            public bool AutoRestart;
            public string TargetId;
            public string ProbeList;
            public string FirmwareName;
            public string FirmwareAddr;
            public string FirmwareFormat;
            public bool AddrOverride;
            public string Interface;
            public bool ConnectUnderReset;
        }

        private sealed class TargetChoice
        {
            public TargetFamily Family;
            public string Text;
            /// <summary>
            /// ToString returns Text, so list controls that display items by ToString show this
            /// label.
            /// </summary>
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Adapts the SDK's login callback to the form by forwarding success and cancellation to
        /// the form's handlers.
        /// </summary>
        private sealed class OrderPayLoginCallbackBridge : OrderPayLoginCallback
        {
            private readonly SwdFlashForm _form;

            internal OrderPayLoginCallbackBridge(SwdFlashForm form)
            {
                _form = form;
            }

            /// <summary>
            /// The user ID and anonymous flag are not passed on; the form's handler takes no
            /// arguments.
            /// </summary>
            public override void OnLoginSuccess(string userId, bool isAnonymous)
            {
                _form.OnOrderPayLoginSuccess();
            }

            public override void OnLoginCancelled()
            {
                _form.OnOrderPayLoginCancelled();
            }
        }
    }
}
