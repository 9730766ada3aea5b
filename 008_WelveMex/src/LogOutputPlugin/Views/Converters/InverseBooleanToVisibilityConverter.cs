namespace WelveMex.LogOutputPlugin.Views.Converters
{
    /// <summary>
    /// Has no members and implements no converter interface.
    /// </summary>
    public class InverseBooleanToVisibilityConverter
    {
    }
}
