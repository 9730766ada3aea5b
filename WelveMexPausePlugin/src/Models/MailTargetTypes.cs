/*
 * Lists the parts of a mail a search can target, from sender through attachment name, each tagged
 * with a display label.
 */
namespace WelveMex.PausePlugin.Models {
    /// <summary>
    /// メール検索対象種別
    /// </summary>
    public enum MailTargetTypes {

        [String("送信者")]
        From,

        [String("CC")]
        Cc,

        [String("BCC")]
        Bcc,

        [String("件名")]
        Subject,

        [String("本文")]
        Body,

        [String("添付ファイル名")]
        Attachment,
    }
}
