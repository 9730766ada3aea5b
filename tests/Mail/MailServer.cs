using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace WelveMex.Tests.Mail
{
    /// <summary>
    /// The mail servers .ci/mail.sh starts: every address @mail.test is a mailbox, every user's password is "secret".
    /// </summary>
    internal static class MailServer
    {
        public const string Host = "127.0.0.1";
        public const int SmtpPort = 2525;
        public const int Pop3Port = 1110;
        public const int ImapPort = 1143;
        public const string Password = "secret";

        /// <summary>
        /// A mailbox no earlier run has used.
        /// </summary>
        public static string NewAddress(string name) => $"{name}-{Guid.NewGuid():N}@mail.test";

        public static void Send(string from, string to, string subject, string body = "")
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = body };
            using var smtp = new SmtpClient();
            smtp.Connect(Host, SmtpPort, SecureSocketOptions.None);
            smtp.Authenticate(from, Password);
            smtp.Send(message);
            smtp.Disconnect(true);
        }

        /// <summary>
        /// The mailbox's messages over POP3 once it holds at least count of them (delivery is asynchronous).
        /// </summary>
        public static List<MimeMessage> Receive(string address, int count = 1)
        {
            for (var i = 0; ; i++)
            {
                using var pop3 = new Pop3Client();
                pop3.Connect(Host, Pop3Port, SecureSocketOptions.None);
                pop3.Authenticate(address, Password);
                if (pop3.Count >= count || i == 100)
                    return Enumerable.Range(0, pop3.Count).Select(n => pop3.GetMessage(n)).ToList();
                pop3.Disconnect(true);
                Thread.Sleep(100);
            }
        }
    }
}
