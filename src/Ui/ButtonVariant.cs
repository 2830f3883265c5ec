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
