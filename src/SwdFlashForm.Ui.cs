/*
 * Switches the form's display language and repaints parts of the probe grid by hand.
 * InitializeLanguage fills the language list, builds the speed, interface and reset combos, and
 * applies the saved choice. After that, each pick in the language combo goes through
 * CmbLanguage_SelectedIndexChanged into ApplyLanguage, which rebuilds the combos, relabels
 * controls and grid cells, swaps fonts and rechecks the status animation. The flags
 * _isApplyingLanguage and _suppressComboEvents are raised around these rebuilds, and the language
 * handler returns early while the first is set. DgvProbes_CellPainting sends each grid cell to a
 * painter by column name, while a timer advances _statusSpinFrame for rows whose status shows
 * downloading or restarting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    public partial class SwdFlashForm
    {
        private void InitializeLanguage()
        {
            // Raised before the items are filled and the index is set, so
            // CmbLanguage_SelectedIndexChanged returns early instead of running ApplyLanguage a
            // second time. Because ApplyLanguage sees it already set, no language_change event is
            // tracked at startup.
            _isApplyingLanguage = true;
            try
            {
                cmbLanguage.Items.Clear();
                // The order of these entries is a contract: "Auto" must stay at index 0, and each
                // later entry must sit at the position equal to its LanguageChoice value, because
                // the index and the enum are cast into each other below and in the change handler.
                cmbLanguage.Items.AddRange(new object[]
                {
                    "Auto",
                    "English (US)",
                    "Español (España)",
                    "Español (Latinoamérica)",
                    "Português (Brasil)",
                    "Deutsch",
                    "Français",
                    "日本語",
                    "한국어",
                    "简体中文",
                    "Русский",
                    "Italiano",
                    "العربية",
                    "हिन्दी",
                    "Bahasa Indonesia",
                    "Türkçe",
                    "Tiếng Việt",
                    "Nederlands (België)",
                    "Français (Canada)",
                    "Čeština",
                    "Suomi",
                    "繁體中文（香港）",
                    "עברית",
                    "Bahasa Melayu",
                    "Malti",
                    "العربية (المغرب)",
                    "Filipino",
                    "Svenska",
                    "Deutsch (Schweiz)"
                });
                BuildSpeedCombo();
                BuildInterfaceCombo();
                BuildResetCombo();
                // A missing, blank or unrecognised saved value parses to LanguageChoice.Auto, so
                // the combo falls back to its first entry.
                LanguageChoice savedLanguage = ParseLanguageSetting(GetSavedSetting("Language"));
                // Casting the enum straight to an index only works while the item list above
                // mirrors LanguageChoice order.
                cmbLanguage.SelectedIndex = (int)savedLanguage;
                ApplyLanguage(savedLanguage);
            }
            finally
            {
                // Reset in finally so that an exception while applying the language cannot leave
                // the change handler muted for good.
                _isApplyingLanguage = false;
            }
            ClearComboSelections();
        }
        private void BuildSpeedCombo()
        {
            // The previous selection is kept by its text, because these entries carry no
            // translated text and the same string will exist again after the rebuild.
            string oldKhz = Convert.ToString(cmbSpeed.SelectedItem);
            // The old flag value is saved and put back rather than cleared, so a call nested
            // inside another rebuild does not end the outer suppression early.
            bool previousSuppressComboEvents = _suppressComboEvents;
            _suppressComboEvents = true;
            try
            {
                cmbSpeed.Items.Clear();
                cmbSpeed.Items.AddRange(new object[] { "100 kHz", "500 kHz", "1000 kHz", "2000 kHz", "4000 kHz", "8000 kHz" });
                // Index 2 is "1000 kHz", the default when nothing was selected or the old text is
                // no longer in the list.
                int idx = 2;
                if (!string.IsNullOrEmpty(oldKhz))
                {
                    int found = cmbSpeed.Items.IndexOf(oldKhz);
                    if (found >= 0) idx = found;
                }
                // Math.Min keeps the index inside the list even if the list is ever shortened.
                cmbSpeed.SelectedIndex = Math.Min(idx, cmbSpeed.Items.Count - 1);
            }
            finally
            {
                _suppressComboEvents = previousSuppressComboEvents;
            }
        }
        private void BuildInterfaceCombo()
        {
            // The selection is kept by position, not text, because the first entry is translated
            // and its text changes with the language; with no selection it falls back to entry 0.
            int oldIdx = cmbInterface.SelectedIndex;
            if (oldIdx < 0) oldIdx = 0;
            bool previousSuppressComboEvents = _suppressComboEvents;
            _suppressComboEvents = true;
            try
            {
                cmbInterface.Items.Clear();
                cmbInterface.Items.AddRange(new object[]
                {
                T("LangAuto"),
                "ST-Link",
                "J-Link",
                "CMSIS-DAP"
                });
                // For example, an old index of 3 (CMSIS-DAP) stays 3; if the list had fewer
                // entries the index is clamped to the last one.
                cmbInterface.SelectedIndex = Math.Min(oldIdx, cmbInterface.Items.Count - 1);
            }
            finally
            {
                _suppressComboEvents = previousSuppressComboEvents;
            }
        }
        private void BuildResetCombo()
        {
            // Same position-based restore as the interface combo, since both entries here are
            // translated strings.
            int oldIdx = cmbReset.SelectedIndex;
            if (oldIdx < 0) oldIdx = 0;
            bool previousSuppressComboEvents = _suppressComboEvents;
            _suppressComboEvents = true;
            try
            {
                cmbReset.Items.Clear();
                cmbReset.Items.AddRange(new object[]
                {
                T("ResetNormal"),
                T("ConnectUnderReset")
                });
                cmbReset.SelectedIndex = Math.Min(oldIdx, cmbReset.Items.Count - 1);
            }
            finally
            {
                _suppressComboEvents = previousSuppressComboEvents;
            }
        }
        private void ApplyLanguage(LanguageChoice choice)
        {
            // The code is captured before _language changes so it can be compared afterwards and
            // reported as the previous language.
            string previousLanguageCode = UiTexts.LanguageCode(_language);
            _languageChoice = choice;
            // Auto resolves to the detected system language, so _languageChoice and _language can
            // differ: the first is what the user picked, the second is what is shown.
            _language = ResolveLanguage(choice);
            UiTexts.SetLanguage(_language);
            UiTheme.FontFamilyName = UiTexts.FontFamilyName(_language);
            // _orderPay may not exist yet, so it is only told about the new language when present.
            if (_orderPay != null)
            {
                _orderPay.SetLanguage(_language);
            }
            // The old value is kept so that a call made from InitializeLanguage (flag already
            // true) skips event tracking at the end and does not clear the caller's flag.
            bool previousApplyingLanguage = _isApplyingLanguage;
            _isApplyingLanguage = true;
            _suppressComboEvents = true;
            try
            {
                if (cmbLanguage.Items.Count > 0)
                {
                    // Replacing item 0 relabels "Auto" in the new language; the raised flag makes
                    // the selection-change handler ignore this.
                    cmbLanguage.Items[0] = T("LangAuto");
                }

                Text = T("FormTitle");
                lblBrand.Text = T("FormTitle");
                lblProbesTitle.Text = T("DebuggerList");
                // Passes the current count back in so the probe-count text is rebuilt with the new
                // language's wording.
                UpdateProbeCount(_probeCount);
                lblLogTitle.Text = T("SectionLog");
                chkShowLog.Text = T("SectionLog");
                lblLanguage.Text = T("Lang") + ":";
                lblFile.Text = T("File") + ":";
                btnBrowse.Text = T("Browse");
                btnClearHistory.Text = T("ClearHistory");
                lblTarget.Text = T("TargetChip") + ":";
                lblSpeed.Text = T("SwdSpeed") + ":";
                lblAddr.Text = T("FlashAddr");
                lblInterface.Text = T("Interface") + ":";
                lblReset.Text = T("ResetMode") + ":";
                chkVerify.Text = T("VerifyAfterWrite");
                chkFullErase.Text = T("FullEraseOption");
                chkAutoRestart.Text = T("AutoRestart");
                btnRefresh.Text = T("RefreshDebuggers");
                btnListen.Text = T("ListenNewDebuggers");
                btnStart.Text = T("StartDownload");
                btnStopAll.Text = T("StopAll");
                btnExportAll.Text = T("ExportAll");
                btnDriver.Text = T("DriverAssistant");
                UpdateAccountButtonText();
                colSelect.HeaderText = string.Empty;
                colIndex.HeaderText = T("Index");
                colProbe.HeaderText = T("Debugger");
                colProgress.HeaderText = T("Progress");
                colStatus.HeaderText = T("Status");
                colError.HeaderText = T("Info");
                colStop.HeaderText = string.Empty;
                colLog.HeaderText = string.Empty;
                colStop.Text = T("Stop");
                colLog.Text = T("Log");
                _addrToolTip.SetToolTip(tbAddr, T("TooltipAddrEdit"));
                // The combos are rebuilt, not just relabelled, because their translated entries
                // are plain strings held in the item lists.
                BuildInterfaceCombo();
                BuildResetCombo();
                RebuildTargetCombo(true);
                UpdateFooterText();
            }
            finally
            {
                // Cleared to false here rather than restored to an earlier value.
                _suppressComboEvents = false;
                _isApplyingLanguage = previousApplyingLanguage;
            }
            // Existing grid rows hold text from the old language. Status cells are passed through
            // NormalizeStatus again, and the Stop/Log button cells are rewritten only where a
            // value is already set, so empty cells stay empty.
            foreach (DataGridViewRow row in dgvProbes.Rows)
            {
                DataGridViewCell statusCell = row.Cells["colStatus"];
                if (statusCell.Value != null)
                    statusCell.Value = NormalizeStatus(Convert.ToString(statusCell.Value));
                DataGridViewCell stopCell = row.Cells["colStop"];
                if (stopCell.Value != null) stopCell.Value = T("Stop");
                DataGridViewCell logCell = row.Cells["colLog"];
                if (logCell.Value != null) logCell.Value = T("Log");
            }
            dgvProbes.InvalidateColumn(colStatus.Index);
            // Runs after the status cells are rewritten, because the check compares cell text
            // against the status strings of the new language.
            UpdateStatusAnimationState();
            ApplyLanguageFonts();
            flowCheckboxes.PerformLayout();
            UpdateCheckboxFlowPadding();
            statusLayout.PerformLayout();
            ClearComboSelections();
            dgvProbes.Invalidate();
            // BeginInvoke needs a window handle; the deferred second ClearComboSelections runs
            // after messages already queued by the rebuilds are handled.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(ClearComboSelections));
            }
            string nextLanguageCode = UiTexts.LanguageCode(_language);
            // An event is sent only for a user-driven change that really changes the language
            // code, compared without regard to case. For example, switching from Auto to the
            // explicit language that Auto had already resolved to yields the same code, so nothing
            // is tracked.
            if (!previousApplyingLanguage && !string.Equals(previousLanguageCode, nextLanguageCode, StringComparison.OrdinalIgnoreCase))
            {
                TrackEvent(
                    "language_change",
                    new string[] { "language", nextLanguageCode, "previous_language", previousLanguageCode });
            }
        }
        private void UpdateFooterText()
        {
            // Returns when the footer labels have not been created yet, so this is harmless if
            // called before the footer is built.
            if (lblFooterVersion == null) return;
            ApplyFooterText();
            UpdateEngineStatusAsync();
        }
        private void ApplyFooterText()
        {
            if (lblFooterAnnouncement == null) return;
            lblFooterAnnouncement.Text = T("FooterAnnouncement");
            lnkFooterSite.Text = SiteLabel;
            lnkFooterSupport.Text = SupportEmail;
            // With no _orderPay, the market name shown is the literal "standard".
            lblFooterMarket.Text = string.Format(T("FooterMarket"), _orderPay == null ? "standard" : _orderPay.MarketName);
            lblFooterVersion.Text = string.Format(T("FooterVersion"), Application.ProductVersion);
            _footerToolTip.SetToolTip(lnkFooterSite, string.Format(T("FooterOpenSite"), SiteLabel));
            _footerToolTip.SetToolTip(lnkFooterSupport, string.Format(T("FooterContact"), SupportEmail));
        }
        private void LnkFooterSite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenExternalTarget(SiteUrl);
        }

        private void LnkFooterSupport_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            OpenExternalTarget("mailto:" + SupportEmail);
        }

        private static void OpenExternalTarget(string target)
        {
            try
            {
                // UseShellExecute hands the target to the shell, so a web address opens in the
                // default browser and a mailto: target opens in the mail handler.
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void CmbLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores selection changes made by code during language setup or rebuild.
            if (_isApplyingLanguage)
                return;
            if (cmbLanguage.SelectedIndex < 0)
                return;
            // The combo index is cast straight to LanguageChoice, relying on the item order set in
            // InitializeLanguage.
            ApplyLanguage((LanguageChoice)cmbLanguage.SelectedIndex);
        }
        private void ApplyLanguageFonts()
        {
            string family = UiTheme.FontFamilyName;
            // Walks the whole control tree, because a child whose font was set explicitly does not
            // follow the form's font.
            ApplyLanguageFontRecursive(this, family);
            // Grid cell styles are not child controls, so the header and default cell fonts are
            // replaced here separately, keeping their size and style.
            DataGridViewCellStyle headerStyle = dgvProbes.ColumnHeadersDefaultCellStyle;
            headerStyle.Font = new Font(family, headerStyle.Font.Size, headerStyle.Font.Style, GraphicsUnit.Point);
            dgvProbes.DefaultCellStyle.Font = new Font(
                family,
                dgvProbes.DefaultCellStyle.Font.Size,
                dgvProbes.DefaultCellStyle.Font.Style,
                GraphicsUnit.Point);
            dgvProbes.Refresh();
        }
        private static void ApplyLanguageFontRecursive(Control root, string family)
        {
            // Only controls whose font family differs are given a new Font, keeping size and
            // style, which avoids churn when the family is unchanged.
            foreach (Control child in root.Controls)
            {
                try
                {
                    Font old = child.Font;
                    if (old != null && !string.Equals(old.FontFamily.Name, family, StringComparison.OrdinalIgnoreCase))
                    {
                        child.Font = new Font(family, old.Size, old.Style, GraphicsUnit.Point);
                    }
                }
                catch
                {
                }
                ApplyLanguageFontRecursive(child, family);
            }
        }
        private static UiLanguage ResolveLanguage(LanguageChoice choice)
        {
            switch (choice)
            {
                case LanguageChoice.EnUs: return UiLanguage.EnUs;
                case LanguageChoice.EsEs: return UiLanguage.EsEs;
                case LanguageChoice.EsMx: return UiLanguage.EsMx;
                case LanguageChoice.PtBr: return UiLanguage.PtBr;
                case LanguageChoice.DeDe: return UiLanguage.DeDe;
                case LanguageChoice.FrFr: return UiLanguage.FrFr;
                case LanguageChoice.Ja: return UiLanguage.Ja;
                case LanguageChoice.Ko: return UiLanguage.Ko;
                case LanguageChoice.ZhHans: return UiLanguage.ZhHans;
                case LanguageChoice.Ru: return UiLanguage.Ru;
                case LanguageChoice.ItIt: return UiLanguage.ItIt;
                case LanguageChoice.ArSa: return UiLanguage.ArSa;
                case LanguageChoice.Hi: return UiLanguage.Hi;
                case LanguageChoice.Id: return UiLanguage.Id;
                case LanguageChoice.Tr: return UiLanguage.Tr;
                case LanguageChoice.Vi: return UiLanguage.Vi;
                case LanguageChoice.NlBe: return UiLanguage.NlBe;
                case LanguageChoice.FrCa: return UiLanguage.FrCa;
                case LanguageChoice.CsCz: return UiLanguage.CsCz;
                case LanguageChoice.FiFi: return UiLanguage.FiFi;
                case LanguageChoice.ZhHk: return UiLanguage.ZhHk;
                case LanguageChoice.HeIl: return UiLanguage.HeIl;
                case LanguageChoice.MsMy: return UiLanguage.MsMy;
                case LanguageChoice.MtMt: return UiLanguage.MtMt;
                case LanguageChoice.ArMa: return UiLanguage.ArMa;
                case LanguageChoice.FilPh: return UiLanguage.FilPh;
                case LanguageChoice.SvSe: return UiLanguage.SvSe;
                case LanguageChoice.DeCh: return UiLanguage.DeCh;
                // LanguageChoice.Auto and any value without a case here fall back to the detected
                // system language.
                default: return UiTexts.DetectSystemLanguage();
            }
        }
        private static string GetLanguageSettingKey(LanguageChoice choice)
        {
            // Auto is stored as the literal "Auto" so a saved Auto keeps following the system
            // language; every other choice is stored as its language code.
            if (choice == LanguageChoice.Auto) return "Auto";
            return UiTexts.LanguageCode(ResolveLanguage(choice));
        }
        private static LanguageChoice ParseLanguageSetting(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return LanguageChoice.Auto;
            // Input is trimmed and lowercased first. For example, " PT-pt " becomes "pt-pt" and
            // maps to PtBr; a stored "Auto" becomes "auto", reaches default, and so also yields
            // Auto.
            switch (value.Trim().ToLowerInvariant())
            {
                case "en": case "en-us": return LanguageChoice.EnUs;
                case "es": case "es-es": return LanguageChoice.EsEs;
                case "es-mx": case "es-419": return LanguageChoice.EsMx;
                case "pt": case "pt-br": case "pt-pt": return LanguageChoice.PtBr;
                case "de": case "de-at": case "de-de": return LanguageChoice.DeDe;
                case "de-ch": return LanguageChoice.DeCh;
                case "fr": case "fr-fr": case "fr-be": return LanguageChoice.FrFr;
                case "fr-ca": return LanguageChoice.FrCa;
                case "ja": case "ja-jp": return LanguageChoice.Ja;
                case "ko": case "ko-kr": return LanguageChoice.Ko;
                case "zh": case "zh-cn": case "zh-sg": case "zh-hans": return LanguageChoice.ZhHans;
                case "zh-tw": case "zh-hk": case "zh-mo": case "zh-hant": return LanguageChoice.ZhHk;
                case "ru": case "ru-ru": return LanguageChoice.Ru;
                case "it": case "it-it": return LanguageChoice.ItIt;
                case "ar": case "ar-ae": case "ar-sa": case "ar-eg": return LanguageChoice.ArSa;
                case "ar-ma": return LanguageChoice.ArMa;
                case "hi": case "hi-in": return LanguageChoice.Hi;
                // "in" and "iw" below are older codes for Indonesian and Hebrew, accepted
                // alongside the current ones.
                case "id": case "in": case "id-id": return LanguageChoice.Id;
                case "tr": case "tr-tr": return LanguageChoice.Tr;
                case "vi": case "vi-vn": return LanguageChoice.Vi;
                case "nl": case "nl-be": case "nl-nl": return LanguageChoice.NlBe;
                case "cs": case "cs-cz": return LanguageChoice.CsCz;
                case "fi": case "fi-fi": return LanguageChoice.FiFi;
                case "iw": case "he": case "he-il": case "iw-il": return LanguageChoice.HeIl;
                case "ms": case "ms-my": return LanguageChoice.MsMy;
                case "mt": case "mt-mt": return LanguageChoice.MtMt;
                case "tl": case "tl-ph": case "fil-ph": case "fil": return LanguageChoice.FilPh;
                case "sv": case "sv-se": return LanguageChoice.SvSe;
                default: return LanguageChoice.Auto;
            }
        }
        private void StatusAnimTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself once no row is animating or the grid is gone, and resets the
            // frame so the next animation starts from frame 0.
            if (dgvProbes.IsDisposed || !HasAnimatingStatus())
            {
                _statusAnimTimer.Stop();
                _statusSpinFrame = 0;
                return;
            }
            // The frame cycles through 0 to 11; after frame 11 the next tick wraps back to 0.
            _statusSpinFrame = (_statusSpinFrame + 1) % 12;
            int statusCol = dgvProbes.Columns["colStatus"].Index;
            foreach (DataGridViewRow row in dgvProbes.Rows)
            {
                string status = NormalizeStatus(Convert.ToString(row.Cells["colStatus"].Value));
                // Only cells whose text matches the current language's downloading or restarting
                // status are invalidated, so the rest of the grid is not repainted on each tick.
                if (status == T("StatusDownloading") || status == T("StatusRestarting"))
                    dgvProbes.InvalidateCell(statusCol, row.Index);
            }
        }
        private bool HasAnimatingStatus()
        {
            foreach (DataGridViewRow row in dgvProbes.Rows)
            {
                string v = Convert.ToString(row.Cells["colStatus"].Value);
                // Blank statuses are skipped before normalising, since they can never match an
                // animating status.
                if (string.IsNullOrWhiteSpace(v)) continue;
                string normalized = NormalizeStatus(v);
                if (normalized == T("StatusDownloading") || normalized == T("StatusRestarting"))
                    return true;
            }
            return false;
        }
        private void UpdateStatusAnimationState()
        {
            if (dgvProbes.IsDisposed)
            {
                _statusAnimTimer.Stop();
                return;
            }
            if (HasAnimatingStatus())
            {
                // Start and Stop are only called when the state actually changes, so a timer that
                // is already running is not restarted.
                if (!_statusAnimTimer.Enabled)
                    _statusAnimTimer.Start();
            }
            else
            {
                if (_statusAnimTimer.Enabled)
                    _statusAnimTimer.Stop();
                // Resetting the frame here, as the tick handler does, means each animation begins
                // at frame 0.
                _statusSpinFrame = 0;
            }
        }
        private void DgvProbes_Paint(object sender, PaintEventArgs e)
        {
            // The empty-state illustration is drawn only while the grid has no rows.
            if (dgvProbes.Rows.Count > 0) return;
            int headerHeight = dgvProbes.ColumnHeadersHeight;
            Rectangle area = new Rectangle(
                0,
                headerHeight,
                dgvProbes.ClientSize.Width,
                Math.Max(0, dgvProbes.ClientSize.Height - headerHeight));
            // Below 120×90 pixels the icon and two text lines would not fit, so nothing is drawn.
            if (area.Width < 120 || area.Height < 90) return;
            using (Font titleFont = UiTheme.CreateFont(10.5f, FontStyle.Bold))
            using (Font hintFont = UiTheme.CreateFont(9.0f))
            {
                string title = T("EmptyProbesTitle");
                string hint = T("EmptyProbesHint");
                Size titleSize = TextRenderer.MeasureText(title, titleFont, new Size(area.Width, int.MaxValue), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                Size hintSize = TextRenderer.MeasureText(hint, hintFont, new Size(area.Width, int.MaxValue), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                int iconWidth = UiTheme.Scale(48);
                int iconHeight = UiTheme.Scale(30);
                int iconGap = UiTheme.Scale(16);
                int lineGap = UiTheme.Scale(6);
                int blockHeight = iconHeight + iconGap + titleSize.Height + lineGap + hintSize.Height;
                // The icon, title and hint are centred as one block. For example, an area 300
                // pixels tall with a 100-pixel block starts at area.Top + 100; a block taller than
                // the area starts at the top rather than above it.
                int y = area.Top + Math.Max(0, (area.Height - blockHeight) / 2);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DrawEmptyProbeIcon(e.Graphics, new Rectangle(area.Left + (area.Width - iconWidth) / 2, y, iconWidth, iconHeight));
                y += iconHeight + iconGap;
                TextRenderer.DrawText(e.Graphics, title, titleFont, new Rectangle(area.Left, y, area.Width, titleSize.Height), UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                y += titleSize.Height + lineGap;
                TextRenderer.DrawText(e.Graphics, hint, hintFont, new Rectangle(area.Left, y, area.Width, hintSize.Height), UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
            }
        }
        private static void DrawEmptyProbeIcon(Graphics g, Rectangle bounds)
        {
            Color lightGray = Color.FromArgb(199, 205, 214);
            // The icon is designed on a 48×30 grid and scaled by the smaller of the two ratios so
            // it keeps its shape. At 72×45, scale is 1.5: dots are 6 pixels, the corner radius is
            // 9 and the dot columns are 11.25 pixels apart.
            float scale = Math.Min(bounds.Width / 48f, bounds.Height / 30f);
            // Dot size, corner radius and pen width all have lower bounds, so a very small icon
            // stays visible.
            float dotSize = Math.Max(2f, 4f * scale);
            int radius = Math.Max(2, (int)Math.Round(6f * scale));
            using (Pen stroke = new Pen(lightGray, Math.Max(1f, 2f * scale)))
            using (SolidBrush fill = new SolidBrush(lightGray))
            using (GraphicsPath frame = RoundedPanel.CreateRoundedRect(bounds, radius))
            {
                g.DrawPath(stroke, frame);
                float dotsHeight = 8f * scale;
                float dotsLeft = bounds.Left + 8f * scale;
                // Two rows of five dots sit 8 design units apart, centred on the icon's vertical
                // middle.
                float dotsTop = bounds.Top + (bounds.Height / 2f) - (dotsHeight / 2f);
                for (int i = 0; i < 5; i++)
                {
                    float x = dotsLeft + i * 7.5f * scale;
                    g.FillRectangle(fill, x - dotSize / 2f, dotsTop - dotSize / 2f, dotSize, dotSize);
                    g.FillRectangle(fill, x - dotSize / 2f, dotsTop + dotsHeight - dotSize / 2f, dotSize, dotSize);
                }
            }
        }
        private void PaintBareHeaderCell(DataGridViewCellPaintingEventArgs e, bool keepRightBorder)
        {
            Rectangle bounds = e.CellBounds;
            using (SolidBrush fill = new SolidBrush(UiTheme.GridHeaderBack))
            {
                // The whole cell is filled by hand, so only the lines drawn below appear as
                // borders.
                e.Graphics.FillRectangle(fill, bounds);
            }
            if (!string.IsNullOrEmpty(Convert.ToString(e.FormattedValue)))
            {
                // Content is painted only when there is header text, so blank headers stay a plain
                // fill.
                e.PaintContent(e.ClipBounds);
            }
            using (Pen line = new Pen(UiTheme.GridLine))
            {
                e.Graphics.DrawLine(line, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
                e.Graphics.DrawLine(line, bounds.Left, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
                // Of the three columns sent here by DgvProbes_CellPainting, only colLog asks for
                // the right edge line.
                if (keepRightBorder)
                {
                    e.Graphics.DrawLine(line, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
                }
            }
            // Handled stops the grid from painting its own header over this one.
            e.Handled = true;
        }
        private void DgvProbes_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            // Header cells (row -1) and the row-header column (column -1) are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            string colName = dgvProbes.Columns[e.ColumnIndex].Name;
            // Hover is tracked only on the Stop and Log button columns; invalidating the cell
            // makes it repaint with the new hover state.
            if (colName != "colStop" && colName != "colLog")
                return;
            _hoverCell = new Point(e.ColumnIndex, e.RowIndex);
            dgvProbes.InvalidateCell(e.ColumnIndex, e.RowIndex);
        }
        private void DgvProbes_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            // (-1, -1) means nothing is hovered.
            if (_hoverCell.X < 0)
                return;
            int col = _hoverCell.X;
            int row = _hoverCell.Y;
            // The hover is cleared before repainting, so the old cell redraws without it.
            _hoverCell = new Point(-1, -1);
            // The stored cell is bounds-checked because rows or columns may have been removed
            // since the pointer entered it.
            if (row >= 0 && row < dgvProbes.Rows.Count && col >= 0 && col < dgvProbes.Columns.Count)
                dgvProbes.InvalidateCell(col, row);
        }
        private void DgvProbes_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // The painters below change SmoothingMode; the finally restores it so other cells are
            // not drawn with anti-aliasing by mistake.
            SmoothingMode oldSmoothing = e.Graphics.SmoothingMode;
            try
            {
            if (e.ColumnIndex < 0) return;
            string colName = dgvProbes.Columns[e.ColumnIndex].Name;
            // Header row: colSelect gets a select-all checkbox, three columns get the bare style,
            // and every other header keeps default grid painting because Handled stays false.
            if (e.RowIndex < 0)
            {
                if (colName == "colSelect")
                {
                    PaintSelectAllHeaderCheckBox(e);
                    return;
                }
                if (colName == "colError" || colName == "colStop" || colName == "colLog")
                {
                    PaintBareHeaderCell(e, colName == "colLog");
                }
                return;
            }
            if (colName == "colStop" || colName == "colLog")
            {
                PaintGridButton(e);
                return;
            }
            if (colName == "colProbe")
            {
                PaintProbeCell(e);
                return;
            }
            if (colName == "colStatus")
            {
                PaintStatusCell(e);
                return;
            }
            // Any remaining column not matched above is left to the grid's default painting.
            if (colName != "colProgress")
                return;
            e.PaintBackground(e.ClipBounds, true);
            // Text that does not end in "%" or does not parse leaves percent at 0, and the result
            // is clamped to 0–100; for example "150%" shows as 100% and "abc" as 0%.
            string cellValue = Convert.ToString(dgvProbes.Rows[e.RowIndex].Cells["colProgress"].Value) ?? "0%";
            int percent = 0;
            if (cellValue.EndsWith("%"))
                 Int32.TryParse(cellValue.TrimEnd('%'), out percent);
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int horizontalPadding = UiTheme.Scale(10);
            // The bar sits Scale(11) above the cell bottom and is Scale(6) tall, inset by
            // Scale(10) on each side, leaving room for the percentage text above it.
            Rectangle bar = new Rectangle(
                e.CellBounds.X + horizontalPadding,
                e.CellBounds.Bottom - UiTheme.Scale(11),
                Math.Max(0, e.CellBounds.Width - horizontalPadding * 2),
                UiTheme.Scale(6));
            // Tracks 4 pixels wide or narrower are skipped, but the percentage text is still
            // drawn.
            if (bar.Width > 4)
            {
                // Selected rows use a different track colour so the track stays visible against
                // the selection background.
                Color track = ((e.State & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
                    ? UiTheme.ProgressTrackOnSelected
                    : UiTheme.ProgressTrack;
                using (GraphicsPath trackPath = RoundedPanel.CreateRoundedRect(bar, bar.Height / 2))
                using (SolidBrush brush = new SolidBrush(track))
                {
                    e.Graphics.FillPath(brush, trackPath);
                }
                
                // Never wider than the track; any progress shows at least a round end of the bar's height (6 px).
                int fw = (int)(bar.Width * percent / 100.0);
                if (fw > 0)
                {
                    // For example, with a 200-pixel track at 1%, fw is 2 and is raised to 6.
                    fw = Math.Min(bar.Width, Math.Max(bar.Height, fw));
                    Rectangle fillRect = new Rectangle(bar.X, bar.Y, fw, bar.Height);
                    using (GraphicsPath fillPath = RoundedPanel.CreateRoundedRect(fillRect, fillRect.Height / 2))
                    using (SolidBrush brush = new SolidBrush(UiTheme.Accent))
                    {
                        e.Graphics.FillPath(brush, fillPath);
                    }
                }
            }
            // The text rectangle leaves out the bottom Scale(10) pixels, so the label is centred
            // above the bar, not over it.
            TextRenderer.DrawText(
                e.Graphics,
                percent + "%",
                e.CellStyle.Font,
                new Rectangle(e.CellBounds.X, e.CellBounds.Y, e.CellBounds.Width, e.CellBounds.Height - UiTheme.Scale(10)),
                UiTheme.TextPrimary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            DrawCellBottomBorder(e.Graphics, e.CellBounds);
            e.Handled = true;
            }
            catch
            {
            }
            finally
            {
                e.Graphics.SmoothingMode = oldSmoothing;
            }
        }
        private static void DrawCellBottomBorder(Graphics g, Rectangle cell)
        {
            using (SolidBrush line = new SolidBrush(UiTheme.GridLine))
            {
                // A 1-pixel-high fill on the cell's last pixel row stands in for the grid line
                // that default painting would draw.
                g.FillRectangle(line, cell.Left, cell.Bottom - 1, cell.Width, 1);
            }
        }
        private void PaintProbeCell(DataGridViewCellPaintingEventArgs e)
        {
            e.PaintBackground(e.ClipBounds, true);
            Rectangle bounds = e.CellBounds;
            // Text is inset Scale(8) from the left and, with width reduced by Scale(12), ends
            // Scale(4) short of the right edge.
            int left = bounds.X + UiTheme.Scale(8);
            int width = Math.Max(0, bounds.Width - UiTheme.Scale(12));
            if (width <= 0)
            {
                e.Handled = true;
                return;
            }
            string name = Convert.ToString(e.FormattedValue) ?? string.Empty;
            // The row is matched to its probe through GetProbeForRow, so the second line and its
            // colour come from the probe's live state, not from the cell value.
            ProbeInfo probe = GetProbeForRow(e.RowIndex);
            string info = ProbeStatusText.Describe(probe);
            Color infoColor = GetProbeStateColor(probe);
            // Falls back to the grid's font when the cell style has none.
            Font nameFont = e.CellStyle.Font ?? dgvProbes.Font;
            using (Font infoFont = UiTheme.CreateFont(8.5f))
            {
                int lineGap = UiTheme.Scale(2);
                Size nameSize = TextRenderer.MeasureText(name, nameFont, new Size(width, int.MaxValue), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                Size infoSize = TextRenderer.MeasureText(info, infoFont, new Size(width, int.MaxValue), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                int totalHeight = nameSize.Height + lineGap + infoSize.Height;
                // Name and info lines are centred as one block; a block taller than the cell
                // starts at the cell's top.
                int y = bounds.Y + Math.Max(0, (bounds.Height - totalHeight) / 2);
                // Both lines are single-line with an ellipsis, so long names are cut off rather
                // than wrapped into the next line.
                TextRenderer.DrawText(e.Graphics, name, nameFont, new Rectangle(left, y, width, nameSize.Height), UiTheme.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                y += nameSize.Height + lineGap;
                TextRenderer.DrawText(e.Graphics, info, infoFont, new Rectangle(left, y, width, infoSize.Height), infoColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
            DrawCellBottomBorder(e.Graphics, bounds);
            e.Handled = true;
        }
        private ProbeInfo GetProbeForRow(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dgvProbes.Rows.Count)
                return null;
            // The row's Tag holds the key into _probeByKey; a row out of range or a key with no
            // entry yields null.
            string key = Convert.ToString(dgvProbes.Rows[rowIndex].Tag);
            ProbeInfo probe;
            return key != null && _probeByKey.TryGetValue(key, out probe) ? probe : null;
        }
    }
}
