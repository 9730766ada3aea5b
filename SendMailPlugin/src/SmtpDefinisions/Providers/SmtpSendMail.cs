/*
 * Sends mail and tests settings over SMTP with MailKit, using the host, port, socket options and
 * login stored in the settings record. SmtpConnect connects, authenticates, runs the given command
 * and disconnects at the end, whether or not the command succeeded. Each stage wraps its failure
 * in an exception whose message names the stage and includes the inner message. SendMailAsync sets
 * the sender from the settings before sending, while ConnectionTest stops once authentication has
 * passed.
 */
using System;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.IO;
using MimeKit.IO.Filters;
using WelveMex.Logging;
using SendMailPlugin.Commons;

namespace SendMailPlugin.SmtpDefinisions.Providers
{
    internal class SmtpSendMail : IMailSender
    {
        private SmtpDefinisionsPluginRecord Settings { get; }

        private CancellationTokenSource CancellationSource { get; set; }

        public SmtpSendMail(SmtpDefinisionsPluginRecord settings)
        {
            this.Settings = settings;
        }

        public async Task<bool> SendMailAsync(MimeMessage message, CancellationToken cancellationToken)
        {
            // SmtpConnect links its source to the caller's token, so a token that is already
            // cancelled stops the send before it connects.
            return await SmtpConnect(async smtp =>
            {
                // The sender is the configured SMTP address with an empty display name.
                message.From.Add(new MailboxAddress("", this.Settings.SmtpMailaddress));
                try
                {
                    // Uses the source made by SmtpConnect, so Cancel can stop a send that is in
                    // progress.
                    await smtp.SendAsync(message, this.CancellationSource.Token);
                }
                catch (Exception e)
                {
                    throw new Exception("メールの送信に失敗しました。" + "(" + e.Message + ")", e);
                }
                return true;
            }, cancellationToken);
        }

        public async Task<bool> ConnectionTest()
        {
            return await SmtpConnect(async smtp =>
            {
                // Nothing to do here: reaching this point means connect and authenticate both
                // succeeded.
                return await Task.FromResult(true);
            });
        }

        public void Cancel()
            => this.CancellationSource?.Cancel();

        /// <summary>
        /// There is no stored authorization to remove, so this always reports success.
        /// </summary>
        public bool Deauthorize() => true;


        private async Task<bool> SmtpConnect(Func<SmtpClient, Task<bool>> command, CancellationToken cancellationToken = default)
        {
            // A fresh source is made per connection, so Cancel() affects only the current connect,
            // authenticate or send. It is linked to the caller's token, if any.
            this.CancellationSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            using (SmtpClient smtp = new SmtpClient())
            {
                try
                {
                    // A server certificate is accepted only when there are no SSL policy errors.
                    smtp.ServerCertificateValidationCallback = (s, c, h, e) => e == SslPolicyErrors.None;
                    try
                    {
                        await smtp.ConnectAsync(Settings.SmtpHost, Settings.SmtpPort, Settings.SmtpSecureSocketOptions, this.CancellationSource.Token);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("メールサーバの接続に失敗しました。" + "(" + e.Message + ")", e);
                    }
                    try
                    {
                        await smtp.AuthenticateAsync(Settings.SmtpUser, Settings.SmtpPassword, this.CancellationSource.Token);
                    }
                    catch (Exception e)
                    {
                        throw new Exception("メールサーバの認証に失敗しました。" + "(" + e.Message + ")", e);
                    }

                    // The command's result becomes SmtpConnect's result; the finally block still
                    // disconnects after it returns.
                    return await command(smtp);
                }
                finally
                {
                    smtp.Disconnect(true);
                }
            }
        }
    }
}
