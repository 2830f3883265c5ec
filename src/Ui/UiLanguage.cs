using System.Windows.Forms;
using St32SwdFlasher.Engine;

namespace St32SwdFlasher
{
    internal enum UiLanguage
    {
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
}
