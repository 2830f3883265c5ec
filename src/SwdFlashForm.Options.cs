/*
 * Keeps the flashing form's controls in step with probe activity and turns the option controls
 * into typed settings. SetUiBusyState locks or unlocks the inputs, and EvaluateUiBusyState derives
 * the busy flag from whether any probe task's engine is downloading. Both hand themselves to
 * PostToUi when called off the UI thread. Choosing an interface drives RebuildTargetCombo, which
 * picks a catalog filter, refills the target list with combo events suppressed, and restores the
 * previous or default target. Speed text and hex addresses are parsed leniently, giving 0 or false
 * instead of throwing, and the engine-status label is filled from a background task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    public partial class SwdFlashForm : Form
    {
        private void SetUiBusyState(bool busy)
        {
            // Off the UI thread the call is handed to PostToUi and returns at once, so controls
            // change only later, after the caller has moved on.
            if (InvokeRequired)
            {
                PostToUi(() => SetUiBusyState(busy));
                return;
            }
            // Posted work can run after the form has begun closing, and touching disposed controls
            // would throw.
            if (IsDisposed || Disposing) return;

            btnBrowse.Enabled = !busy;
            btnClearHistory.Enabled = !busy;
            btnRefresh.Enabled = !busy;
            btnListen.Enabled = !busy;
            btnDriver.Enabled = !busy;

            cmbTarget.Enabled = !busy;
            cmbSpeed.Enabled = !busy;
            cmbInterface.Enabled = !busy;
            cmbReset.Enabled = !busy;
            tbAddr.Enabled = !busy;
            cmbFile.Enabled = !busy;
            chkVerify.Enabled = !busy;
            chkFullErase.Enabled = !busy;
            chkAutoRestart.Enabled = !busy;

            // Start also needs a logged-in session, so it stays disabled when the form is idle but
            // logged out.
            btnStart.Enabled = !busy && _isLoggedIn;
        }

        private void EvaluateUiBusyState()
        {
            if (InvokeRequired)
            {
                PostToUi(EvaluateUiBusyState);
                return;
            }
            if (IsDisposed || Disposing) return;

            SetUiBusyState(AnyEngineRunning());
        }

        private bool AnyEngineRunning()
        {
            // Null tasks or engines count as not running, and an empty dictionary gives false, so
            // having no probes means idle.
            return _probeTasks.Values.Any(x => x != null && x.Engine != null && x.Engine.IsRunDownload);
        }

        private ProbeKindFilter GetInterfaceFilter()
        {
            // Index 0, and anything unexpected such as -1 for no selection, falls back to Any.
            switch (cmbInterface.SelectedIndex)
            {
                case 1: return ProbeKindFilter.StLink;
                case 2: return ProbeKindFilter.JLink;
                case 3: return ProbeKindFilter.CmsisDap;
                default: return ProbeKindFilter.Any;
            }
        }

        private TargetFamily GetSelectedTarget()
        {
            TargetChoice choice = cmbTarget.SelectedItem as TargetChoice;
            return choice == null ? null : choice.Family;
        }

        private int GetSelectedSpeedKhz()
        {
            string txt = Convert.ToString(cmbSpeed.SelectedItem) ?? cmbSpeed.Text ?? string.Empty;
            // Accept both "2000 kHz" and plain "2000".
            string digits = new string(txt.TakeWhile(char.IsDigit).ToArray());
            int value;
            // For example, "4000 kHz" keeps "4000" and returns 4000. "kHz", "0" or a number too
            // large for int all give 0, meaning no usable speed.
            return int.TryParse(digits, out value) && value > 0 ? value : 0;
        }

        private void SelectSpeed(int speedKhz)
        {
            // Items are matched by their leading digits. If none matches, the current selection is
            // left as it was.
            for (int i = 0; i < cmbSpeed.Items.Count; i++)
            {
                int value;
                string txt = Convert.ToString(cmbSpeed.Items[i]) ?? string.Empty;
                if (int.TryParse(new string(txt.TakeWhile(char.IsDigit).ToArray()), out value) && value == speedKhz)
                {
                    cmbSpeed.SelectedIndex = i;
                    return;
                }
            }
        }

        private void RebuildTargetCombo(bool preserveSelection)
        {
            if (cmbTarget == null) return;

            string keptId = null;
            if (preserveSelection)
            {
                TargetFamily keep = GetSelectedTarget();
                if (keep != null) keptId = keep.Id;
            }

            ProbeKindFilter requested = GetInterfaceFilter();
            // The family list widens for J-Link only when J-Link is both requested and installed.
            bool jlinkAvailable = requested == ProbeKindFilter.JLink && JLinkLocator.IsInstalled;

            TargetFamilyFilter filter;
            if (requested == ProbeKindFilter.StLink)
            {
                filter = TargetFamilyFilter.StLinkOnly;
            }
            else if (requested == ProbeKindFilter.JLink)
            {
                // Without an installed J-Link, the list falls back to families that ST-Link can
                // drive.
                filter = jlinkAvailable ? TargetFamilyFilter.Any : TargetFamilyFilter.StLinkOnly;
            }
            else if (requested == ProbeKindFilter.CmsisDap)
            {
                filter = TargetFamilyFilter.UpstreamOnly;
            }
            else
            {
                filter = TargetFamilyFilter.Any;
            }

            List<TargetFamily> families;
            try
            {
                families = TargetCatalog.Available(filter);
            }
            catch
            {
                // If the catalog fails, the list is empty and the combo ends with no selection.
                families = new List<TargetFamily>();
            }

            // The previous flag is saved and restored rather than reset to false, so an enclosing
            // suppression stays in force. The finally restores it even if filling throws.
            bool old = _suppressComboEvents;
            _suppressComboEvents = true;
            try
            {
                cmbTarget.Items.Clear();
                foreach (TargetFamily family in families)
                {
                    string text = family.DisplayName;
                    // Families without upstream support are labelled when J-Link is not available
                    // to drive them.
                    if (!family.SupportsUpstream && !jlinkAvailable)
                    {
                        text += " (" + T("TargetStLinkOnly") + ")";
                    }
                    cmbTarget.Items.Add(new TargetChoice { Family = family, Text = text });
                }

                int index = -1;
                string wanted = keptId;
                // With nothing kept, the catalog's default family is preferred.
                if (string.IsNullOrEmpty(wanted)) wanted = TargetCatalog.Default.Id;
                for (int i = 0; i < cmbTarget.Items.Count; i++)
                {
                    TargetChoice choice = (TargetChoice)cmbTarget.Items[i];
                    if (string.Equals(choice.Family.Id, wanted, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }

                if (index < 0)
                {
                    // If the wanted id is not in the filtered list, the first item is selected. An
                    // empty list gives -1, which clears the selection.
                    index = cmbTarget.Items.Count > 0 ? 0 : -1;
                }
                cmbTarget.SelectedIndex = index;
            }
            finally
            {
                _suppressComboEvents = old;
            }
        }

        private void SelectTargetById(string targetId)
        {
            // A blank id, or one not in the list, leaves the selection unchanged.
            if (string.IsNullOrWhiteSpace(targetId)) return;
            for (int i = 0; i < cmbTarget.Items.Count; i++)
            {
                TargetChoice choice = (TargetChoice)cmbTarget.Items[i];
                if (string.Equals(choice.Family.Id, targetId, StringComparison.OrdinalIgnoreCase))
                {
                    cmbTarget.SelectedIndex = i;
                    return;
                }
            }
        }

        private void UpdateEngineStatusAsync()
        {
            lblEngineStatus.Text = "OpenOCD";
            // The localized text is read on the UI thread before the task starts, so the
            // background code uses only locals and the locators.
            string missingText = T("MsgEngineMissing");
            Task.Run(() =>
            {
                string status;
                string stVersion = OpenOcdLocator.GetStVersion();
                string upstreamVersion = OpenOcdLocator.GetUpstreamVersion();
                string jlink = JLinkLocator.GetVersion();

                if (!OpenOcdLocator.StEngineAvailable && !OpenOcdLocator.UpstreamEngineAvailable)
                {
                    status = missingText;
                }
                else
                {
                    // Any missing version shows as "?". This branch runs when at least one OpenOCD
                    // engine is available.
                    status = "ST-Link: OpenOCD " + (string.IsNullOrEmpty(stVersion) ? "?" : stVersion)
                        + "   |   J-Link: OpenOCD " + (string.IsNullOrEmpty(upstreamVersion) ? "?" : upstreamVersion);
                    if (!string.IsNullOrEmpty(jlink))
                    {
                        status += "   |   SEGGER J-Link " + jlink;
                    }
                }

                // The label is written through PostToUi because this code runs on a pool thread.
                PostToUi(() => lblEngineStatus.Text = status);
            });
        }

        private static bool TryParseHexAddress(string text, out uint value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string parsed = text.Trim();
            // For example, " 0x08000000 " is trimmed, loses its prefix and parses to 0x08000000.
            // "0x" alone leaves an empty string and returns false, as does any value wider than 32
            // bits.
            if (parsed.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) parsed = parsed.Substring(2);
            if (parsed.Length == 0) return false;
            return uint.TryParse(parsed,
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture,
                out value);
        }

        private bool IsRowSelected(DataGridViewRow row)
        {
            try
            {
                // A null value converts to false. A missing column or a value that cannot be
                // converted throws, and that is also reported as not selected.
                return Convert.ToBoolean(row.Cells["colSelect"].Value);
            }
            catch
            {
                return false;
            }
        }

        private void StatusBar_Paint(object sender, PaintEventArgs e)
        {
            using (Pen p = new Pen(UiTheme.CardBorder))
            {
                // Draws one line across the top edge in the theme border color, and the pen is
                // disposed after each paint.
                e.Graphics.DrawLine(p, 0, 0, statusBar.ClientSize.Width, 0);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components holds the designer-created components and exists only when the designer
            // created any.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
