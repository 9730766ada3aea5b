/*
 * Choices for handling an attachment failure, each labelled through StringAttribute.
 */
namespace SendMailPlugin.Commons
{
    public enum ErrorActions
    {
        [String("メール送信を行わず操作を続行")]
        None,
        [String("エラーとして操作を終了")]
        Error,
        [String("添付ファイルなしで送信し操作を続行")]
        Send,
    }
}
