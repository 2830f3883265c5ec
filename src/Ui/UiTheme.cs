/*
 * Holds the shared palette as read-only colors, a DPI factor measured at most once per process,
 * and the font family that every CreateFont call uses. Scale multiplies design pixels by that
 * factor and rounds. CreateFont falls back to the generic sans-serif family when a font can't be
 * made from the chosen family.
 */
using System;
using System.Drawing;

namespace St32SwdFlasher
{
    /// <summary>The light palette, the DPI factor and the fonts shared by every window.</summary>
    internal static class UiTheme
    {
        public static readonly Color WindowBack = Color.FromArgb(243, 244, 246);
        public static readonly Color CardBack = Color.White;
        public static readonly Color CardBorder = Color.FromArgb(229, 231, 235);
        public static readonly Color InputBack = Color.White;
        public static readonly Color ReadOnlyBack = Color.FromArgb(243, 244, 246);
        public static readonly Color LogBack = Color.FromArgb(249, 250, 251);
        public static readonly Color TextPrimary = Color.FromArgb(17, 24, 39);
        public static readonly Color TextSecondary = Color.FromArgb(107, 114, 128);
        public static readonly Color Accent = Color.FromArgb(37, 99, 235);
        public static readonly Color AccentHover = Color.FromArgb(29, 78, 216);
        public static readonly Color ButtonHover = Color.FromArgb(243, 244, 246);
        public static readonly Color Danger = Color.FromArgb(239, 68, 68);
        public static readonly Color GridLine = Color.FromArgb(229, 231, 235);
        public static readonly Color GridHeaderBack = Color.FromArgb(249, 250, 251);
        public static readonly Color RowSelected = Color.FromArgb(239, 246, 255);
        public static readonly Color RowAlternate = Color.FromArgb(250, 251, 252);
        public static readonly Color ProgressTrack = Color.FromArgb(229, 231, 235);
        public static readonly Color ProgressTrackOnSelected = Color.FromArgb(219, 234, 254);

        private const float DefaultFontSize = 9f;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Zero means not measured yet. MeasureDpiScale never returns less than 1, so a measured
        /// value never looks unmeasured.
        /// </summary>
        private static float _dpiScale;
        private static string _fontFamilyName;

        /// <summary>Screen DPI / 96, measured once.</summary>
        public static float DpiScale
        {
            get
            {
                // The first check skips the lock once the value is known. The second check, inside
                // the lock, stops two threads from both measuring.
                if (_dpiScale <= 0f)
                {
                    lock (SyncRoot)
                    {
                        if (_dpiScale <= 0f)
                        {
                            _dpiScale = MeasureDpiScale();
                        }
                    }
                }
                return _dpiScale;
            }
        }

        public static int ButtonHeight
        {
            // 34 design pixels, scaled; the dialogs size their button rows from this value.
            get { return Scale(34); }
        }

        /// <summary>The font family of the current language; set by ApplyLanguage.</summary>
        public static string FontFamilyName
        {
            get
            {
                // Resolved on first read. The setter ignores blank values, so the name can never
                // become empty.
                if (string.IsNullOrWhiteSpace(_fontFamilyName))
                {
                    _fontFamilyName = DefaultFamilyName();
                }
                return _fontFamilyName;
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _fontFamilyName = value;
                }
            }
        }

        public static int Scale(int value)
        {
            // Math.Round rounds halves to even. For example, at scale 1.25, Scale(34) =
            // round(42.5) = 42 and Scale(10) = round(12.5) = 12.
            return (int)Math.Round(value * DpiScale);
        }

        public static Font CreateFont()
        {
            return CreateFont(DefaultFontSize, FontStyle.Regular);
        }

        public static Font CreateFont(float size)
        {
            return CreateFont(size, FontStyle.Regular);
        }

        public static Font CreateFont(float size, FontStyle style)
        {
            try
            {
                return new Font(FontFamilyName, size, style, GraphicsUnit.Point);
            }
            catch
            {
                // Used when the Font constructor throws for the chosen family.
                return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point);
            }
        }

        private static float MeasureDpiScale()
        {
            float dpi = 96f;
            try
            {
                // The screen's DC; a 1x1 bitmap (always 96 DPI) when no screen is reachable.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // A 96-DPI screen gives 1.0, and 144 DPI gives 1.5.
                    dpi = g.DpiX;
                }
            }
            catch
            {
                try
                {
                    using (var bitmap = new Bitmap(1, 1))
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        dpi = g.DpiX;
                    }
                }
                catch
                {
                    dpi = 96f;
                }
            }
            // NaN or readings outside 48 to 480 DPI are treated as 96.
            if (float.IsNaN(dpi) || dpi < 48f || dpi > 480f)
            {
                dpi = 96f;
            }
            // The factor is clamped to at least 1, so 72 DPI gives 1.0, not 0.75; layouts never
            // shrink below their design size.
            return Math.Max(1f, dpi / 96f);
        }

        private static string DefaultFamilyName()
        {
            try
            {
                // When a family isn't installed, GDI+ builds the font with a substitute family, so
                // comparing the resulting name shows whether Segoe UI is really there.
                using (var font = new Font("Segoe UI", DefaultFontSize))
                {
                    if (string.Equals(font.Name, "Segoe UI", StringComparison.OrdinalIgnoreCase))
                    {
                        return font.Name;
                    }
                }
                // The fallback is the system message-box font's family.
                return SystemFonts.MessageBoxFont.FontFamily.Name;
            }
            catch
            {
                // The generic sans-serif family is used when even these lookups throw.
                return FontFamily.GenericSansSerif.Name;
            }
        }
    }
}
