/*
 * Sends mail through the Gmail API with an OAuth2 user credential whose tokens are kept in a
 * folder under the plugin data. GetCredentialAsync runs the Google web authorization broker and
 * races it against a five-minute timeout. It then restores the window that was in the foreground
 * and returns null on timeout or failure. SendMailAsync gets a credential, encodes the message as
 * base64url and sends it as the authorized user. ConnectionTest counts getting a credential as
 * success, Deauthorize deletes the stored tokens, and Cancel stops the most recent authorization.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Gmail.v1;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using MimeKit;
using WelveMex.ClickerAce.Plugin.Commands;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Common;
using WelveMex.Logging;
using WelveMex.WinApi;
using SendMailPlugin.Commons;
using Message = Google.Apis.Gmail.v1.Data.Message;

namespace SendMailPlugin.SmtpDefinisions.Providers
{
    internal class GoogleOAuthSendMail : IMailSender
    {
        // アプリケーションに埋め込むクライアントIDとシークレット
        private const string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        private const string ClientSecret = "YOUR_CLIENT_SECRET";

        // 認証情報保存場所
        public static string AuthFolderPath { get; } = Path.Combine(CAPluginUtils.PluginData, "Google.Apis.Gmail.Token");

        // ユーザー承認画面に表示されるアプリケーション名
        private const string ApplicationName = "ClickerAce SendMailPlugin";

        /// <summary>
        /// Replaced on each GetCredentialAsync call, so Cancel acts only on the latest
        /// authorization attempt.
        /// </summary>
        System.Threading.CancellationTokenSource CancellationSource { get; set; }

        /// <summary>
        /// The settings argument is not stored; everything this class uses comes from its constants
        /// and the token folder.
        /// </summary>
        public GoogleOAuthSendMail(SmtpDefinisionsPluginRecord settings) { }

        private IClickerAceCommands ClickerAceCommands { get; }

        public async Task<bool> SendMailAsync(MimeMessage message, CancellationToken cancellationToken)
        {
            // When the entry assembly's name starts with ClickerAceService, this check runs before
            // any browser authorization is started.
            if (Assembly.GetEntryAssembly().FullName.StartsWith("ClickerAceService"))
                throw new Exception("Google OAuth2認証はサービスで使用出来ません。");

            UserCredential credential = await GetCredentialAsync(cancellationToken);

            // Authorization may have ended because the caller cancelled, so that is checked before
            // anything is sent.
            if (cancellationToken.IsCancellationRequested)
                return false;

            var service = new GmailService(new BaseClientService.Initializer
            {
                ApplicationName = ApplicationName,
                HttpClientInitializer = credential,
            });
            // The Gmail raw field takes base64url without padding. Example: "ab+/cd==" becomes
            // "ab-_cd".
            string raw = Convert.ToBase64String(Encoding.UTF8.GetBytes(message.ToString()))
                    .Replace('+', '-')
                    .Replace('/', '_')
                    .Replace("=", "");
            // The "me" user id means the account that granted the credential; Execute runs
            // synchronously.
            service.Users.Messages.Send(new Message { Raw = raw }, "me").Execute();
            return true;
        }

        public async Task<bool> ConnectionTest()
        {
            try
            {
                // Any exception is logged and turned into false, so a test never throws.
                return await GetCredentialAsync() != null;
            }
            catch (Exception e)
            {
                OsLogger.Warn(e);
                return false;
            }
        }

        public void Cancel()
            => this.CancellationSource?.Cancel();

        public bool Deauthorize()
        {
            string targetPath = AuthFolderPath;
            // Removing the token folder means the next GetCredentialAsync has to ask the user
            // again in the browser; the second delegate checks that the folder is gone.
            return OsUtils.RepeatUntilSuccessful(() => Directory.Delete(targetPath, recursive: true), () => !Directory.Exists(targetPath), 10);
        }

        /// <summary>
        /// CredentialがなければブラウザでGoogle認証→アクセストークン&リフレッシュトークン保存
        /// あればリフレッシュ（失効していたら再認可）
        /// </summary>
        private Task<UserCredential> GetCredentialAsync(CancellationToken? cancellationToken = null)
        {
            // A new source is made for each call and linked to the caller's token, if there is
            // one, through Register.
            this.CancellationSource = new System.Threading.CancellationTokenSource();
            cancellationToken?.Register(() => this.CancellationSource.Cancel());

            // The delay uses the same token, so cancelling the source also ends the wait.
            var timeoutTask = Task.Delay(TimeSpan.FromMinutes(5), CancellationSource.Token);

            // The current foreground window is saved before the browser opens, so that focus can
            // be given back afterwards.
            var hwnd = Window32.GetForeground();
            var authTask = GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets
                {
                    ClientId = ClientId,
                    ClientSecret = ClientSecret
                },
                new[] { GmailService.Scope.GmailSend },
                "user",
                this.CancellationSource.Token,
                new FileDataStore(AuthFolderPath, fullPath: false)
            );

            // Whichever task finishes first, the source is then cancelled to stop the other.
            // Result throws if authorization was cancelled or failed, and that is turned into a
            // null credential.
            return Task.WhenAny(timeoutTask, authTask).ContinueWith(_ =>
            {
                this.CancellationSource.Cancel();
                try
                {
                    if (hwnd != Window32.GetForeground())
                        System.Windows.Application.Current.Dispatcher.Invoke(() => Window32.SetForeground(hwnd));

                    return authTask.Result;
                }
                catch
                {
                    return null;
                }
            });
        }

    }
}
