/*
 * Carries a validation outcome, which is true until set otherwise.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.PubSubEvents
{
    public class ValidateResult
    {
        public bool Result { get; set; } = true;
    }
}
