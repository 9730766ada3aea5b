/*
 * Declares two variable modes: Get with value zero and Set with one.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.Variable
{
    public enum VariableMode
    {
        Get,
        Set
    }
}
