/*
 * SMTP authentication methods, labelled for display through StringAttribute.
 */
namespace SendMailPlugin.Commons
{
    public enum SmtpAuthTypes
    {
        [String("通常のパスワード")] Password = 0,
        [String("Google OAuth2")] OAuthGoogle,
    }
}
