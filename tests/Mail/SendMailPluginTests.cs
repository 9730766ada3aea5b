using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using MailKit.Security;
using MimeKit;
using Prism.Services.Dialogs;
using SendMailPlugin.Commons;
using SendMailPlugin.SendMail;
using SendMailPlugin.SendMail.ViewModels;
using SendMailPlugin.SmtpDefinisions;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Tests.Support;
using Xunit;

namespace WelveMex.Tests.Mail
{
    public class SendMailPluginTests
    {
        private static T Plugin<T>() => PluginManager.Instance.GetPluginInstance<T>();

        /// <summary>
        /// The server definition uses a password login without TLS against the test server.
        /// SmtpSettings names the variable "server", which the send step later refers to.
        /// </summary>
        private static SmtpDefinisionsPluginRecord Server(string from) => new SmtpDefinisionsPluginRecord
        {
            AuthType = SmtpAuthTypes.Password,
            SmtpMailaddress = from,
            SmtpHost = MailServer.Host,
            SmtpPort = MailServer.SmtpPort,
            SmtpSecureSocketOptions = SecureSocketOptions.None,
            SmtpUser = from,
            SmtpPassword = MailServer.Password,
            SmtpSettings = new VariableParameter("server", typeof(SmtpDefinisionsPluginRecord)),
        };

        [Fact]
        public void AMailIsSentThroughTheServerDefinitionAndReceivedAsSent()
        {
            var (from, to, cc, bcc) = (MailServer.NewAddress("from"), MailServer.NewAddress("to"), MailServer.NewAddress("cc"), MailServer.NewAddress("bcc"));
            var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.txt");
            File.WriteAllText(file, "attached text");
            // The definition step and the send step share these variables. That is how the send
            // step finds "server", and the Cc entry reads its address from "cc".
            var variables = new Dictionary<string, object> { ["cc"] = cc, ["name"] = "Alice", ["no"] = 42 };
            try
            {
                // The definition step has to play first so that "server" is in the variables
                // before the send step looks it up.
                Assert.True(Plugin<SmtpDefinisionsPlugin>().Action(new StepParameter(Server(from), variables)));
                var record = new SendMailPluginRecord
                {
                    SmtpVariableName = "server",
                    SendTo = new[] { new MailAddressData($"Alice <{to}>") },
                    SendCc = new[] { new MailAddressData("cc", true) },
                    SendBcc = new[] { new MailAddressData(bcc) },
                    Subject = "Report %no%",
                    Body = "Dear %name%, see the report.",
                    TempType = TempTypes.FilePath,
                    TempFilePath = file,
                    TempFileName = "report",
                };

                Assert.True(Plugin<SendMailPlugin.SendMail.SendMailPlugin>().Action(new StepParameter(record, variables)));

                // Each of the To, Cc and Bcc recipients must get exactly one copy.
                var received = new[] { to, cc, bcc }.Select(a => MailServer.Receive(a).Single()).ToList();
                foreach (var message in received)
                {
                    Assert.Equal(from, message.From.Mailboxes.Single().Address);
                    Assert.Equal(("Alice", to), message.To.Mailboxes.Select(m => (m.Name, m.Address)).Single());
                    Assert.Equal(cc, message.Cc.Mailboxes.Single().Address);
                    // No copy carries a Bcc header, not even the one delivered to the Bcc
                    // recipient.
                    Assert.Empty(message.Bcc);
                    Assert.Equal("Report 42", message.Subject);
                    // TrimEnd allows a line break added after the body text.
                    Assert.Equal("Dear Alice, see the report.", message.TextBody.TrimEnd());
                    var attachment = (MimePart)message.Attachments.Single();
                    // The attachment is named TempFileName plus the source file's extension.
                    Assert.Equal("report.txt", attachment.FileName);
                    using var content = new StreamReader(attachment.Content.Open());
                    Assert.Equal("attached text", content.ReadToEnd());
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Theory]
        [InlineData(ErrorActions.Send)]
        [InlineData(ErrorActions.None)]
        [InlineData(ErrorActions.Error)]
        public void AMissingAttachmentTakesTheRecordsErrorAction(ErrorActions errorAction)
        {
            var (from, to) = (MailServer.NewAddress("from"), MailServer.NewAddress("to"));
            var record = new SendMailPluginRecord
            {
                SmtpSettings = Server(from),
                SendTo = new[] { new MailAddressData(to) },
                Subject = "with attachment",
                Body = "body",
                TempType = TempTypes.FilePath,
                TempFilePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.txt"),
                TempErrorAction = errorAction,
            };
            var step = new StepParameter(record);

            if (errorAction == ErrorActions.Error)
                Assert.Throws<FileNotFoundException>(() => Plugin<SendMailPlugin.SendMail.SendMailPlugin>().Action(step));
            else
                Assert.True(Plugin<SendMailPlugin.SendMail.SendMailPlugin>().Action(step));

            // a marker sent afterwards, so that a mail the step sent has arrived too
            MailServer.Send(from, to, "marker");
            // Only ErrorActions.Send produces a mail of its own. The other actions leave just the
            // marker.
            var received = MailServer.Receive(to, errorAction == ErrorActions.Send ? 2 : 1);
            var sent = received.Where(m => m.Subject != "marker").ToList();
            // Send still delivers the mail, without an attachment. None sends nothing but the step
            // succeeds. Error throws and sends nothing.
            if (errorAction == ErrorActions.Send)
                Assert.Empty(Assert.Single(sent).Attachments);
            else
                Assert.Empty(sent);
        }

        /// <summary>
        /// A step whose play is already cancelled sends nothing, on the server definition's first send
        /// and after one that went through.
        /// </summary>
        [Fact]
        public void AStepPlayedWithACancelledTokenSendsNothing()
        {
            var (from, to) = (MailServer.NewAddress("from"), MailServer.NewAddress("to"));
            var record = new SendMailPluginRecord { SmtpSettings = Server(from), SendTo = new[] { new MailAddressData(to) }, Body = "body" };
            using var cancel = new CancellationTokenSource();
            cancel.Cancel();
            var step = Plugin<SendMailPlugin.SendMail.SendMailPlugin>();

            record.Subject = "cancelled first";
            // The cancellation arrives as the inner exception; the outer exception type is left
            // open.
            Assert.IsAssignableFrom<OperationCanceledException>(Assert.ThrowsAny<Exception>(() => step.Action(new StepParameter(record, cancelToken: cancel.Token))).InnerException);
            record.Subject = "played";
            Assert.True(step.Action(new StepParameter(record)));
            record.Subject = "cancelled later";
            Assert.IsAssignableFrom<OperationCanceledException>(Assert.ThrowsAny<Exception>(() => step.Action(new StepParameter(record, cancelToken: cancel.Token))).InnerException);

            MailServer.Send(from, to, "marker");
            // Only "played" and the marker arrive, in that order. Neither cancelled play sent
            // anything, before or after a send that went through.
            Assert.Equal(new[] { "played", "marker" }, MailServer.Receive(to, 2).Select(m => m.Subject));
        }

        /// <summary>
        /// OK in the editor keeps the step's inline server setting while a server variable is chosen,
        /// and falls back to it when the step's variable is no longer offered.
        /// </summary>
        [Theory]
        [InlineData("server", "server")]
        [InlineData("gone", null)]
        public void TheEditorKeepsTheInlineServerSetting(string variableName, string expectedVariableName)
        {
            var inline = Server(MailServer.NewAddress("from"));
            var dialog = new SendMailViewModel();
            IDialogResult result = null;
            dialog.RequestClose += r => result = r;

            // The only variable offered is "server", so a step naming "gone" has its variable name
            // cleared on OK, while the inline setting is kept.
            dialog.OnDialogOpened(new DialogParameters
            {
                { "Caption", "メール送信 - ClickerAce" },
                { "Value", new SendMailPluginRecord { SmtpVariableName = variableName, SmtpSettings = inline, Body = "body" } },
                { "VariableList", new IVariableParameter[] { new VariableParameter("server", typeof(SmtpDefinisionsPluginRecord)) } },
            });
            ((ICommand)dialog.OkCommand).Execute(null);

            // RequestClose has already been raised by the time OkCommand returns; otherwise result
            // would still be null here.
            var saved = result.Parameters.GetValue<SendMailPluginRecord>("Value");
            Assert.Equal(expectedVariableName, saved.SmtpVariableName);
            // The null-conditional guards the read in case the saved record carries no
            // SmtpSettings.
            Assert.Equal(inline.SmtpMailaddress, saved.SmtpSettings?.SmtpMailaddress);
        }
    }
}
