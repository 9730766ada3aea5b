/*
 * Single-bit startup states combine by bitwise OR into composite values.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.StartupState
{
    public enum StartupState
    {
        CreateVersion       = 0b_0000_0001,
        CreateDateTime      = 0b_0000_0010,
        DisplaysSize        = 0b_0000_0100,
        StartupApplication  = 0b_0000_1000,

        /// <summary>
        /// Bits 2 and 8 give 10.
        /// </summary>
        RunSpeed = CreateDateTime | StartupApplication,
        /// <summary>
        /// Bits 1, 4 and 8 give 13.
        /// </summary>
        RunMoveSpeed = CreateVersion | DisplaysSize | StartupApplication,
    }
}
