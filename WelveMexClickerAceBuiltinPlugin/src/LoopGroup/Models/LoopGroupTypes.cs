/*
 * Declares three loop group kinds: Count is zero, FileRow one, DirectoryFiles two.
 */
namespace WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models
{
    /// <summary>
    /// 繰り返しグループの処理のタイプ
    /// </summary>
    public enum LoopGroupTypes
    {
        Count,
        FileRow,
        DirectoryFiles,
    }
}
