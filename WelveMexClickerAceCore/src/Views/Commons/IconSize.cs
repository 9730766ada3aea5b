namespace WelveMex.ClickerAce.Core.Views.Commons
{
    /// <summary>
    /// Icon sizes of a flow item, in pixels.
    /// </summary>
    public enum IconSize
    {
        Small = 16,
        Middle = 32,
        Large = 48,
    }
}
