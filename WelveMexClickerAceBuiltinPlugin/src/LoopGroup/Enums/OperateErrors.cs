/*
 * Declares two error codes, so VariableNameWasNotFound takes value two and zero stays unassigned.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums
{
    public enum OperateErrors
    {
        NumberFormatException = 1, // Start with 1.
        VariableNameWasNotFound
    }
}
