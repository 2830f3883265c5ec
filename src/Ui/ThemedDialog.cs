/*
 * Builds a new throwaway dialog on every call, sizes its height to the measured message text, and
 * returns whether the user picked yes. The form and its font are both disposed when the call
 * returns, whichever way the dialog was closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace St32SwdFlasher
{
    /// <summary>Small themed yes/no dialog.</summary>
    internal static class ThemedDialog
    {
        /// <summary>Shows the question modally; true for yes. Esc or closing the window means no.</summary>
        public static bool Confirm(IWin32Window owner, string title, string message, string yesText, string noText)
        {
            using (var form = new Form())
            using (Font font = UiTheme.CreateFont())
            {
                form.Text = title ?? string.Empty;
                form.Font = font;
                form.BackColor = UiTheme.CardBack;
                form.AutoScaleMode = AutoScaleMode.None;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                // Without an owner there is no parent to center on, so the dialog centers on the
                // screen.
                form.StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                form.Padding = new Padding(UiTheme.Scale(24), UiTheme.Scale(20), UiTheme.Scale(24), UiTheme.Scale(16));

                int textWidth = UiTheme.Scale(400);
                // The message is measured with word break and no prefix, matching the label's
                // UseMnemonic = false, so an ampersand counts as a literal character in both.
                Size textSize = TextRenderer.MeasureText(
                    message ?? string.Empty,
                    font,
                    new Size(textWidth, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
                // The message area is at least 40 scaled pixels high. For example, at scale 1 a
                // one-line message measured at 15 pixels gives max(40, 23) = 40.
                int textHeight = Math.Max(UiTheme.Scale(40), textSize.Height + UiTheme.Scale(8));

                var messageLabel = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoSize = false,
                    UseMnemonic = false,
                    Text = message ?? string.Empty,
                    ForeColor = UiTheme.TextPrimary,
                    BackColor = UiTheme.CardBack,
                    TextAlign = ContentAlignment.TopLeft,
                    Margin = new Padding(0)
                };

                // Each button carries a DialogResult, so clicking it closes the modal form with
                // that result without any click handler.
                var yesButton = new FlatButton
                {
                    Text = yesText ?? string.Empty,
                    Variant = ButtonVariant.Primary,
                    DialogResult = DialogResult.Yes,
                    AutoSize = true,
                    MinimumSize = new Size(UiTheme.Scale(96), UiTheme.ButtonHeight),
                    Margin = new Padding(UiTheme.Scale(8), 0, 0, 0)
                };
                var noButton = new FlatButton
                {
                    Text = noText ?? string.Empty,
                    Variant = ButtonVariant.Secondary,
                    DialogResult = DialogResult.No,
                    AutoSize = true,
                    MinimumSize = new Size(UiTheme.Scale(96), UiTheme.ButtonHeight),
                    Margin = new Padding(UiTheme.Scale(8), 0, 0, 0)
                };

                // Buttons on the right, "no" last.
                var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    BackColor = UiTheme.CardBack,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                // Right-to-left flow puts the first control added at the far right.
                buttons.Controls.Add(noButton);
                buttons.Controls.Add(yesButton);

                var root = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    BackColor = UiTheme.CardBack,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiTheme.ButtonHeight + UiTheme.Scale(12)));
                root.Controls.Add(messageLabel, 0, 0);
                root.Controls.Add(buttons, 0, 1);
                form.Controls.Add(root);

                // The height is the message height, plus the button row (button height + 12), plus
                // padding, matching the table's two rows.
                form.ClientSize = new Size(
                    textWidth + form.Padding.Horizontal,
                    textHeight + UiTheme.ButtonHeight + UiTheme.Scale(12) + form.Padding.Vertical);
                // Esc maps to no and Enter to yes.
                form.CancelButton = noButton;
                form.AcceptButton = yesButton;
                // Initial focus is on no, so a keypress aimed at the focused button answers no
                // rather than yes.
                form.ActiveControl = noButton;

                // Any result other than Yes, including closing the window, counts as no.
                DialogResult result = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                return result == DialogResult.Yes;
            }
        }
    }
}
