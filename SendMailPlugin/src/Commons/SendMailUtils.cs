/*
 * Parses address text with one compiled regex that accepts either a bare address or the form Name
 * <address>. MatchMailaddress returns the raw match and ConvertMailaddress turns it into a MimeKit
 * MailboxAddress.
 */
using System.Text.RegularExpressions;
using MimeKit;

namespace SendMailPlugin.Commons
{
    static class SendMailUtils
    {
        // "user@example.com" or "User <user@example.com>"
        static readonly Regex RegMailaddressPattern = new Regex("^([^<]+@[^ ]+)|(.+)<([^ ]+@[^ ]+)>$", RegexOptions.Compiled);

        /// <summary>
        /// メールアドレス抽出
        /// </summary>
        /// <param name="mailAddress"></param>
        /// <returns></returns>
        public static Match MatchMailaddress(string mailAddress)
        {
            return RegMailaddressPattern.Match(mailAddress);
        }

        /// <summary>
        /// メールアドレスを解釈してMailboxAddressの作成
        /// </summary>
        /// <param name="mailAddress"></param>
        /// <returns></returns>
        public static MailboxAddress ConvertMailaddress(string mailAddress)
        {
            if (RegMailaddressPattern.Match(mailAddress) is Match match && match.Success)
            {
                if (match.Groups[1].Length > 0)
                {
                    return new MailboxAddress(string.Empty, match.Groups[1].Value);
                }

                if (match.Groups[3].Length > 0)
                {
                    return new MailboxAddress(match.Groups[2].Value, match.Groups[3].Value);
                }
            }

            // Text that fits neither form returns null, so callers must check the result.
            return null;
        }
    }
}
