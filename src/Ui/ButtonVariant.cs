using System.Windows.Forms;

namespace St32SwdFlasher
{
    /// <summary>The three button roles.</summary>
    public enum ButtonVariant
    {
        Primary,
        Secondary,
        Danger
    }
}
