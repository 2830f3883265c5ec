/*
 * Declares the string-to-string dictionaries that the static UiTexts class holds, one field per
 * name prefix such as EnUs or ZhHans. Each prefix has a Texts field and an Extra field, except
 * EsMx, which has only EsMxTexts. All 55 fields are static readonly and have no initializer here,
 * so any other part of UiTexts that reads them depends on their being assigned during type
 * initialization.
 */
namespace St32SwdFlasher
{
    internal static partial class UiTexts
    {
        /// <summary>
        /// As a readonly field, this can be assigned only by a field initializer or by the static
        /// constructor of UiTexts. After that the reference stays fixed, but Add, Remove or indexer
        /// writes can still change the entries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> EnUsTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> ZhHansTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> EsEsTexts;

        /// <summary>
        /// No EsMxExtra field is declared anywhere in this list, so code that handles the prefixes
        /// in Texts/Extra pairs has no EsMx partner to read.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> EsMxTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> PtBrTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> DeDeTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> FrFrTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> ItItTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> RuTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> NlBeTexts;

        /// <summary>
        /// Fields without initializers are null until assigned, so the order of these declarations
        /// has no effect. If initializers are added, C# runs them in textual order within this
        /// file, but the order across partial files is undefined. An initializer should then not
        /// read a field from another part.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> NlBeExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> FrCaTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> FrCaExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> CsCzTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> CsCzExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> FiFiTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> FiFiExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> ZhHkTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> ZhHkExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> HeIlTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> HeIlExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> MsMyTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> MsMyExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> MtMtTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> MtMtExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> ArMaTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> ArMaExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> FilPhTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> FilPhExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> SvSeTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> SvSeExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> DeChTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> DeChExtra;

        /// <summary>
        /// This is declared far from EnUsTexts. A shared prefix is the only thing linking a Texts
        /// field to its Extra field.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> EnUsExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> ZhHansExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> EsEsExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> PtBrExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> DeDeExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> FrFrExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> ItItExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> RuExtra;

        /// <summary>
        /// These fields are shared by every thread. A Dictionary allows concurrent reads only while
        /// no thread writes to it, so changes after startup would need locking.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> JaExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> KoExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> ArSaExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> HiExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> IdExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> TrExtra;

        private static readonly System.Collections.Generic.Dictionary<string, string> ViExtra;

        /// <summary>
        /// JaTexts through ViTexts follow their Extra counterparts. This order is free because
        /// nothing here is initialized.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> JaTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> KoTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> ArSaTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> HiTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> IdTexts;

        private static readonly System.Collections.Generic.Dictionary<string, string> TrTexts;

        /// <summary>
        /// ViTexts is the last of the 28 Texts fields. Together with the 27 Extra fields, the class
        /// holds 55 dictionaries.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> ViTexts;
    }
}
