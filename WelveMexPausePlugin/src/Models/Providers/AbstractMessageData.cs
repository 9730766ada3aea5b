using System.Collections.Generic;
using System.Linq;

namespace WelveMex.PausePlugin.Models.Providers
{
    /// <summary>
    /// 受信済みメール基底クラス
    /// </summary>
    abstract class AbstractMessageData
    {
        // UID
        public abstract string Uid { get; }

        // メール内容
        public abstract MimeKit.MimeMessage Message { get; }

        // 送信者のアドレス
        public IEnumerable<string> From => Message.From.Mailboxes.Select(m => m.Address);

        public IEnumerable<string> Cc => Message.Cc.Mailboxes.Select(m => m.Address);

        public IEnumerable<string> Bcc => Message.Bcc.Mailboxes.Select(m => m.Address);

        public string Subject => Message.Subject;

        // テキスト本文(なければnull)
        public string Body => Message.TextBody;

        // 添付ファイル名
        public IEnumerable<string> Attachment => Message.Attachments.Select(a => a.ContentDisposition?.FileName ?? a.ContentType.Name).Where(n => n != null);
    }
}
