using MimeKit;
using MailKit.Security;
using System.Threading;
using System.Threading.Tasks;

namespace SendMailPlugin.Commons
{
    /// <summary>
    /// Sends mail over SMTP, tests the connection, and can cancel or revoke authorization.
    /// </summary>
    public interface IMailSender
    {
        /// <summary>
        /// メール送信
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        Task<bool> SendMailAsync(MimeMessage message, CancellationToken cancellationToken);

        /// <summary>
        /// 接続確認
        /// </summary>
        /// <returns></returns>
        Task<bool> ConnectionTest();

        /// <summary>
        /// 中断
        /// </summary>
        void Cancel();

        /// <summary>
        /// 認可解除
        /// </summary>
        /// <returns></returns>
        bool Deauthorize();
    }
}
