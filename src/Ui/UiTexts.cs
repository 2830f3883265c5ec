/*
 * Static localisation helper for the UI: it holds per-language string tables, picks a language
 * from the operating system's UI culture, and maps each language to a culture code and an
 * installed font family. SetLanguage sets Current, and T then resolves keys against that language
 * with English fallbacks. NormalizeStatusText takes a status string shown in any language and
 * returns the same status in the current language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace St32SwdFlasher
{
    internal static partial class UiTexts
    {
        /// <summary>
        /// Main per-language tables. T indexes this with Current directly rather than through
        /// TryGetValue, so a lookup assumes the current language has an entry.
        /// </summary>
        private static readonly Dictionary<UiLanguage, Dictionary<string, string>> Tables;
        /// <summary>
        /// Supplementary tables checked after the main table. Other languages' entries are looked
        /// up with TryGetValue and may be absent, but T reads the English entry with the indexer.
        /// </summary>
        private static readonly Dictionary<UiLanguage, Dictionary<string, string>> ExtraTables;

        /// <summary>
        /// Only changes Current. Strings already fetched through T keep their old language; callers
        /// must look them up again to see the new one.
        /// </summary>
        public static void SetLanguage(UiLanguage language)
        {
            Current = language;
        }
        /// <summary>
        /// Resolves a key in four steps: the current language's main table, then its extra table,
        /// then EnUsTexts, then the English extra table. The first hit wins. A key found nowhere
        /// comes back unchanged, so a missing "Foo" displays as "Foo". Null or empty keys return an
        /// empty string.
        /// </summary>
        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            string text;
            if (Tables[Current].TryGetValue(key, out text))
            {
                return text;
            }

            Dictionary<string, string> extra;
            if (ExtraTables.TryGetValue(Current, out extra) && extra.TryGetValue(key, out text))
            {
                return text;
            }

            if (EnUsTexts.TryGetValue(key, out text))
            {
                return text;
            }

            if (ExtraTables[UiLanguage.EnUs].TryGetValue(key, out text))
            {
                return text;
            }

            return key;
        }

        /// <summary>
        /// Any enum value not listed falls through to "en-US".
        /// </summary>
        public static string LanguageCode(UiLanguage language)
        {
            switch (language)
            {
                case UiLanguage.EnUs: return "en-US";
                case UiLanguage.EsEs: return "es-ES";
                case UiLanguage.EsMx: return "es-MX";
                case UiLanguage.PtBr: return "pt-BR";
                case UiLanguage.DeDe: return "de-DE";
                case UiLanguage.FrFr: return "fr-FR";
                case UiLanguage.Ja: return "ja";
                case UiLanguage.Ko: return "ko";
                case UiLanguage.ZhHans: return "zh-Hans";
                case UiLanguage.Ru: return "ru";
                case UiLanguage.ItIt: return "it-IT";
                case UiLanguage.ArSa: return "ar-SA";
                case UiLanguage.Hi: return "hi";
                case UiLanguage.Id: return "id";
                case UiLanguage.Tr: return "tr";
                case UiLanguage.Vi: return "vi";
                case UiLanguage.NlBe: return "nl-BE";
                case UiLanguage.FrCa: return "fr-CA";
                case UiLanguage.CsCz: return "cs-CZ";
                case UiLanguage.FiFi: return "fi-FI";
                case UiLanguage.ZhHk: return "zh-HK";
                case UiLanguage.HeIl: return "he-IL";
                case UiLanguage.MsMy: return "ms-MY";
                case UiLanguage.MtMt: return "mt-MT";
                case UiLanguage.ArMa: return "ar-MA";
                case UiLanguage.FilPh: return "fil-PH";
                case UiLanguage.SvSe: return "sv-SE";
                case UiLanguage.DeCh: return "de-CH";
                default: return "en-US";
            }
        }

        /// <summary>
        /// Returns the first installed font from a per-script preference list: CJK, Arabic, Hebrew
        /// and Devanagari languages get fonts that cover their scripts. Every other language
        /// prefers Segoe UI.
        /// </summary>
        public static string FontFamilyName(UiLanguage language)
        {
            switch (language)
            {
                case UiLanguage.ZhHans: return FirstInstalled("Microsoft YaHei UI", "Segoe UI");
                case UiLanguage.ZhHk: return FirstInstalled("Microsoft JhengHei UI", "Microsoft JhengHei", "MingLiU", "Segoe UI");
                case UiLanguage.Ja: return FirstInstalled("Yu Gothic UI", "Meiryo UI", "MS Gothic", "Segoe UI");
                case UiLanguage.Ko: return FirstInstalled("Malgun Gothic", "Segoe UI");
                case UiLanguage.ArSa: return FirstInstalled("Segoe UI", "Tahoma");
                case UiLanguage.ArMa: return FirstInstalled("Segoe UI", "Tahoma");
                case UiLanguage.HeIl: return FirstInstalled("Segoe UI", "Arial", "Tahoma");
                case UiLanguage.Hi: return FirstInstalled("Nirmala UI", "Segoe UI");
                default: return FirstInstalled("Segoe UI", "Microsoft YaHei UI");
            }
        }

        /// <summary>
        /// GDI+ does not throw for an unknown family name and substitutes another font instead.
        /// Comparing the created font's Name to the requested name, ignoring case, is what shows
        /// whether the family is really installed. Any exception skips to the next candidate.
        /// </summary>
        private static string FirstInstalled(params string[] families)
        {
            foreach (string family in families)
            {
                try
                {
                    using (System.Drawing.Font test = new System.Drawing.Font(family, 9F))
                    {
                        if (string.Equals(test.Name, family, StringComparison.OrdinalIgnoreCase))
                        {
                            return family;
                        }
                    }
                }
                catch
                {
                }
            }

            // When no candidate matches, the system message-box font is used, so the result is
            // never null.
            return System.Drawing.SystemFonts.MessageBoxFont.FontFamily.Name;
        }

        /// <summary>
        /// Splits the UI culture name into a lower-cased primary language and an upper-cased
        /// remainder. It chooses a UiLanguage from the primary part, using the remainder to pick
        /// regional variants, and falls back to English for anything unrecognised or if reading the
        /// culture fails.
        /// </summary>
        public static UiLanguage DetectSystemLanguage()
        {
            CultureInfo culture;
            try
            {
                culture = CultureInfo.CurrentUICulture;
            }
            catch
            {
                return UiLanguage.EnUs;
            }

            // Underscores become hyphens so names like "pt_BR" split the same way as "pt-BR". The
            // invariant culture has an empty name, giving primary "" and so the default English
            // case.
            string name = (culture.Name ?? string.Empty).Replace('_', '-').ToLowerInvariant();
            string[] parts = name.Split(new char[] { '-' });
            string primary = parts[0];
            // The region is everything after the first hyphen, not just the second part. For
            // example, "zh-Hant-TW" gives primary "zh" and region "HANT-TW".
            string region = name.Length > primary.Length ? name.Substring(primary.Length + 1).ToUpperInvariant() : string.Empty;

            switch (primary)
            {
                case "en":
                    return UiLanguage.EnUs;

                case "es":
                    // Spanish for these American regions maps to the Mexican variant. Any other
                    // region, or none, maps to Spain's Spanish.
                    switch (region)
                    {
                        case "AR":
                        case "CR":
                        case "PR":
                        case "BO":
                        case "CO":
                        case "DO":
                        case "CL":
                        case "CU":
                        case "EC":
                        case "GT":
                        case "HN":
                        case "MX":
                        case "NI":
                        case "PA":
                        case "PE":
                        case "VE":
                        case "PY":
                        case "UY":
                        case "SV":
                        case "US":
                            return UiLanguage.EsMx;
                        default:
                            return UiLanguage.EsEs;
                    }

                case "pt":
                    return UiLanguage.PtBr;

                case "de":
                    return region == "CH" ? UiLanguage.DeCh : UiLanguage.DeDe;

                case "fr":
                    return region == "CA" ? UiLanguage.FrCa : UiLanguage.FrFr;

                case "ja":
                    return UiLanguage.Ja;

                case "ko":
                    return UiLanguage.Ko;

                case "zh":
                    // Traditional-script Chinese, by Hong Kong, Taiwan or Macao region or a "Hant"
                    // script prefix, maps to ZhHk. All other Chinese, including "zh-Hans-CN" and a
                    // bare "zh", maps to ZhHans.
                    return region == "HK" || region == "TW" || region == "MO" || region.StartsWith("HANT", StringComparison.Ordinal) ? UiLanguage.ZhHk : UiLanguage.ZhHans;

                case "ru":
                    return UiLanguage.Ru;

                case "it":
                    return UiLanguage.ItIt;

                case "ar":
                    return region == "MA" ? UiLanguage.ArMa : UiLanguage.ArSa;

                case "hi":
                    return UiLanguage.Hi;

                case "id":
                // "in", "iw" and "tl" are older ISO codes for Indonesian, Hebrew and Tagalog,
                // accepted alongside the current codes.
                case "in":
                    return UiLanguage.Id;

                case "tr":
                    return UiLanguage.Tr;

                case "vi":
                    return UiLanguage.Vi;

                case "nl":
                    return UiLanguage.NlBe;

                case "cs":
                    return UiLanguage.CsCz;

                case "fi":
                    return UiLanguage.FiFi;

                case "iw":
                case "he":
                    return UiLanguage.HeIl;

                case "ms":
                    return UiLanguage.MsMy;

                case "mt":
                    return UiLanguage.MtMt;

                case "tl":
                case "fil":
                    return UiLanguage.FilPh;

                case "sv":
                    return UiLanguage.SvSe;

                default:
                    return UiLanguage.EnUs;
            }
        }

        /// <summary>
        /// Recognises a status string written in any language's main table and returns the same
        /// status in the current language. Input is trimmed and compared ignoring case. For
        /// example, the German idle text becomes the current language's idle text. Blank input
        /// counts as idle, and unrecognised text returns null. The extra tables are not searched.
        /// </summary>
        public static string NormalizeStatusText(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return T("StatusIdle");
            }

            string text = status.Trim();
            foreach (KeyValuePair<UiLanguage, Dictionary<string, string>> pair in Tables)
            {
                if (Matches(pair.Value, "StatusIdle", text))
                {
                    return T("StatusIdle");
                }

                if (Matches(pair.Value, "StatusDownloading", text))
                {
                    return T("StatusDownloading");
                }

                if (Matches(pair.Value, "StatusRestarting", text))
                {
                    return T("StatusRestarting");
                }

                if (Matches(pair.Value, "StatusStopped", text))
                {
                    return T("StatusStopped");
                }

                if (Matches(pair.Value, "StatusDone", text))
                {
                    return T("StatusDone");
                }

                if (Matches(pair.Value, "StatusFailed", text))
                {
                    return T("StatusFailed");
                }
            }

            return null;
        }

        /// <summary>
        /// True only when the table has the key and its text equals the input, ignoring case. A
        /// missing key is treated as no match.
        /// </summary>
        private static bool Matches(Dictionary<string, string> table, string key, string text)
        {
            string expected;
            return table.TryGetValue(key, out expected) && string.Equals(expected, text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
