/*
 * Declares three loop kinds, valued by declaration order: Constants zero, Variable one, Unlimited
 * two.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums
{
    public enum LoopTypes
    {
        Constants,
        Variable,
        Unlimited
    }
}
