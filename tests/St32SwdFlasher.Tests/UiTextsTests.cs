/*
 * Checks that the language picked through UiTexts also drives SwdTexts, that keys missing from a
 * table fall back to English and unknown keys come back unchanged, and that NormalizeStatusText
 * turns a status written in any language into the current language.
 */
using Xunit;

namespace St32SwdFlasher.Tests
{
    public class UiTextsTests
    {
        [Fact]
        public void TheChosenLanguageServesBothTablesAndFallsBackToEnglish()
        {
            try
            {
                UiTexts.SetLanguage(UiLanguage.EnUs);
                string englishList = SwdTexts.T("MsgJLinkListFailed");
                string englishDone = SwdTexts.T("StatusDone");

                UiTexts.SetLanguage(UiLanguage.DeDe);

                Assert.Equal(UiLanguage.DeDe, UiTexts.Current);
                Assert.Equal("Debugger aktualisieren", SwdTexts.T("RefreshDebuggers"));
                Assert.NotEqual(englishDone, SwdTexts.T("StatusDone"));
                Assert.Equal(UiTexts.T("StatusDone"), SwdTexts.T("StatusDone"));
                // MsgJLinkListFailed keeps its English text under German, which shows the
                // fallback.
                Assert.Equal(englishList, SwdTexts.T("MsgJLinkListFailed"));
                // An unknown key returns the key itself.
                Assert.Equal("NoSuchKey", SwdTexts.T("NoSuchKey"));
            }
            finally
            {
                // The language is global state, so it is reset to English even when an assertion
                // fails.
                UiTexts.SetLanguage(UiLanguage.EnUs);
            }
        }

        [Fact]
        public void AStatusWrittenInOneLanguageIsShownInTheCurrentOne()
        {
            try
            {
                UiTexts.SetLanguage(UiLanguage.DeDe);
                string germanStopped = UiTexts.T("StatusStopped");
                UiTexts.SetLanguage(UiLanguage.Ja);
                string japaneseStopped = UiTexts.T("StatusStopped");

                Assert.Equal(japaneseStopped, UiTexts.NormalizeStatusText(germanStopped));
                // Blank text maps to Idle, while text matching no status gives null.
                Assert.Equal(UiTexts.T("StatusIdle"), UiTexts.NormalizeStatusText(" "));
                Assert.Null(UiTexts.NormalizeStatusText("not a status"));
            }
            finally
            {
                UiTexts.SetLanguage(UiLanguage.EnUs);
            }
        }
    }
}
