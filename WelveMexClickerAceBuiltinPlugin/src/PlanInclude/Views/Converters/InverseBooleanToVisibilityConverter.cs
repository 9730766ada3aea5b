/*
 * Declares an empty class with no members, so it converts nothing.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.PlanInclude.Views.Converters
{
    public class InverseBooleanToVisibilityConverter 
    {

    }
}
