/*
 * Attachment sources: none, a file, a folder or the clipboard.
 */
namespace SendMailPlugin.Commons
{
    public enum TempTypes
    {
        [String("なし")] None,
        [String("ファイル指定")] FilePath,
        [String("フォルダ指定")] FolderPath,
        [String("クリップボード")] ClipBoard,
    }
}
