/*
 * Sends one e-mail per plugin run. Action picks the SMTP settings, either from the record or from
 * a run-time variable. It fills To, Cc and Bcc through AddMailTo, expands variables in the
 * subject, and gets the body from GetMessage. GetMessage returns either a plain-text part or a
 * multipart/mixed with attachments taken from a file, a folder or the clipboard. The finished
 * message goes to the settings' MailSender, and Action blocks until it answers. If GetMessage
 * fails, the record's TempErrorAction decides whether to send the text only, skip sending, or
 * rethrow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.IO;
using MimeKit.IO.Filters;
using MimeKit.Text;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Logging;
using WelveMex.Wpf.Framework.Exceptions;
using SendMailPlugin.Commons;

namespace SendMailPlugin.SendMail
{
    /// <summary>
    /// A host plugin that adds and edits SendMailPluginRecord entries; its editor is named by
    /// EditControlName and its work is done in Action.
    /// </summary>
    public class SendMailPlugin : PluginBase<SendMailPluginRecord>, IAddablePlugin, IEditablePlugin
    {
        public override string Title => "メール送信";

        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);


        /// <summary>
        /// Each icon is built once on first access and cached in its backing field; the pack URI
        /// uses the executing assembly's name so the PNG resolves from this assembly's Assets
        /// folder.
        /// </summary>
        private ImageSource _smallIcon;
        public override ImageSource SmallIcon
            => this._smallIcon ?? (this._smallIcon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/SendMailIcon_x16.png")));

        private ImageSource _icon;
        public override ImageSource Icon
            => this._icon ?? (this._icon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/SendMailIcon_x32.png")));

        private ImageSource _largeIcon;
        public override ImageSource LargeIcon
            => this._largeIcon ?? (this._largeIcon = new BitmapImage(new Uri($"pack://application:,,,/{Assembly.GetExecutingAssembly().GetName().Name};component/Assets/SendMailIcon_x48.png")));

        public override PluginCategory Category { get; } = DefinedPluginCatetory.Others;

        /// <summary>
        /// Returns the view's full type name as a string, not an instance of the view.
        /// </summary>
        public string EditControlName => typeof(Views.SendMailView).FullName;

        /// <summary>
        /// Returns true and does nothing when the record is not a SendMailPluginRecord.
        /// </summary>
        public override bool Action(IOperateParameter parameter)
        {
            if (parameter.Record is SendMailPluginRecord rec)
            {
                var smtpSettings = rec.SmtpSettings;

                // A named variable replaces rec.SmtpSettings entirely; if the variable is missing
                // or holds another type, a warning is raised instead of falling back to the
                // record's settings.
                if (rec.SmtpVariableName != null)
                {
                    if (parameter.VariableParameters.TryGetValue(rec.SmtpVariableName, out object value) && value is SmtpDefinisions.SmtpDefinisionsPluginRecord variableSettings)
                        smtpSettings = variableSettings;
                    else
                        throw new MessageException(MessageException.MessageLevel.Warn, $"変数[{rec.SmtpVariableName}]が正しく設定されていません。");
                }

                if (smtpSettings == null)
                    throw new MessageException(MessageException.MessageLevel.Warn, "メールサーバが設定されていません。");

                using (MimeMessage message = new MimeMessage())
                {
                    // Only the To list decides whether sending goes ahead; the Cc and Bcc results
                    // are ignored, so those lists may be empty.
                    var hasRecipient = this.AddMailTo(message, cList: rec.SendTo, bList: null, propName: "To", variableParmeters: parameter.VariableParameters);
                    if (!hasRecipient)
                        throw new MessageException(MessageException.MessageLevel.Warn, "宛先が設定されていません.");
                    this.AddMailTo(message, cList: rec.SendCc, bList: null, propName: "Cc", variableParmeters: parameter.VariableParameters);
                    this.AddMailTo(message, cList: rec.SendBcc, bList: null, propName: "Bcc", variableParmeters: parameter.VariableParameters);

                    message.Subject = CAPluginUtils.GetVarExpansionString(rec.Subject, parameter.VariableParameters);
                    // The body can be null when attachment handling fails and TempErrorAction is
                    // None.
                    message.Body = GetMessage(rec, parameter);
                    try
                    {
                        // A null body skips the send but still reports success to the host.
                        if (message.Body == null)
                            return true;
                        // Blocking on Result wraps any failure in an AggregateException, so the
                        // catch below logs the inner exception and rethrows it.
                        return smtpSettings.MailSender.SendMailAsync(message, parameter.CancelToken).Result;
                    }
                    catch (AggregateException e)
                    {
                        OsLogger.Warn(e.InnerException);
                        throw e.InnerException;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds the base-64 plain-text part first, so that every error branch below can still
        /// fall back to it. Attachment paths are gathered in a stack and expanded until no path is
        /// left.
        /// </summary>
        private MimeEntity GetMessage(SendMailPluginRecord rec, IOperateParameter parameter)
        {
            List<MimeEntity> partList;
            Stack<string> files;

            TextPart text =
            new TextPart(TextFormat.Plain)
            {
                Text = CAPluginUtils.GetVarExpansionString(rec.Body, parameter?.VariableParameters)
            };
            text.ContentTransferEncoding = ContentEncoding.Base64;

            // With no attachment type, the text part is returned and the error handling below is
            // never used.
            if (rec.TempType == TempTypes.None)
                return text;

            try
            {
                partList = new List<MimeEntity> { text };
                var path = CAPluginUtils.GetVarExpansionString(rec.TempFilePath, parameter.VariableParameters);
                files = new Stack<string>();
                switch (rec.TempType)
                {
                    case TempTypes.FilePath:
                        if (!File.Exists(path))
                            throw new FileNotFoundException("指定されたファイルが存在しません。");
                        files.Push(path);
                        break;
                    // The folder must exist and hold at least one file at its top level; only the
                    // folder path is pushed here, and the loop below expands its contents.
                    case TempTypes.FolderPath:
                        if (!Directory.Exists(path))
                            throw new FileNotFoundException("指定されたフォルダが存在しません。");
                        if (!Directory.GetFiles(path).Any())
                            throw new FileNotFoundException("指定されたフォルダにファイルがありません。");
                        files.Push(path);
                        break;
                    case TempTypes.ClipBoard:
                        // Clipboard access is run on the UI thread through a synchronous Invoke.
                        // partList and files are therefore filled before the switch ends, and any
                        // exception thrown inside reaches the catch below.
                        Application.Current.Dispatcher.Invoke(
                         () =>
                         {
                             var data = Clipboard.GetDataObject();
                             if (data == null)
                                 throw new ArgumentNullException("クリップボードが登録されていません。");
                             // A bitmap becomes a PNG attachment added straight to partList and
                             // not to files. It is named TempFileName plus ".png", or
                             // "clipboard.png" when TempFileName is blank.
                             if (Clipboard.ContainsData(DataFormats.Bitmap))
                             {
                                 MemoryStream stream = new MemoryStream();
                                 ((System.Drawing.Image)data.GetData(typeof(System.Drawing.Bitmap))).Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                                 partList.Add(new MimePart("image", "png")
                                 {
                                     ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                                     ContentTransferEncoding = ContentEncoding.Base64,
                                     FileName = (string.IsNullOrWhiteSpace(rec.TempFileName) ? "clipboard" : rec.TempFileName) + ".png",
                                     Content = new MimeContent(stream, ContentEncoding.Default)
                                 });
                             }
                             else if (Clipboard.ContainsData(DataFormats.FileDrop))
                             {
                                 // Dropped entries may be files or folders; both are pushed and
                                 // resolved by the loop below.
                                 foreach (var file in (string[])(Clipboard.GetData(DataFormats.FileDrop)))
                                     files.Push(file);
                             }
                             else
                             {
                                 throw new NotSupportedException("クリップボードに画像、ファイルデータがありません。");
                             }
                         }, System.Windows.Threading.DispatcherPriority.Send);
                        break;
                }

                // Only a single file can be renamed. Example: files holds C:\a\report.xlsx and
                // TempFileName is "Monthly", so the attachment is named Monthly.xlsx. A single
                // folder path fails File.Exists and goes to the loop instead.
                if (files.Count == 1 &&
                    File.Exists(files.First()))
                {
                    //タイトル変数設定がブランクの場合はファイル名
                    var title = string.IsNullOrEmpty(rec.TempFileName) ? Path.GetFileNameWithoutExtension(files.First()) : rec.TempFileName;
                    partList.Add(
                      new MimePart(MimeTypes.GetMimeType(Path.GetFullPath(files.First())))
                      {
                          ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                          ContentTransferEncoding = ContentEncoding.Base64,
                          FileName = title + Path.GetExtension(files.First()),
                          Content = new MimeContent(File.OpenRead(files.First()), ContentEncoding.Default),
                      });
                }
                else
                {
                    // Depth-first walk: each popped path must be rooted and free of invalid
                    // characters. A file is attached under its own name, and a folder has its
                    // non-hidden children pushed, so nested folders are expanded at any depth.
                    while (files.Any())
                    {
                        var filePath = files.Pop();
                        if (!Path.IsPathRooted(filePath))
                            throw new ArgumentException("ファイルの指定に誤りがあります。");
                        if (filePath.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                            throw new ArgumentException("使用できない文字が入力されています。");
                        if (File.Exists(filePath))
                        {
                            partList.Add(
                              new MimePart(MimeTypes.GetMimeType(Path.GetFullPath(filePath)))
                              {
                                  ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                                  ContentTransferEncoding = ContentEncoding.Base64,
                                  FileName = Path.GetFileName(filePath),
                                  Content = new MimeContent(File.OpenRead(filePath), ContentEncoding.Default),
                              });
                        }
                        else if (Directory.Exists(filePath))
                        {
                            // Files are pushed before subfolders, so the subfolders are popped and
                            // expanded before their sibling files are attached.
                            Directory.GetFiles(filePath).Where(f => !new FileInfo(f).Attributes.HasFlag(FileAttributes.Hidden)).ToList().ForEach(files.Push);
                            Directory.GetDirectories(filePath).Where(f => !new FileInfo(f).Attributes.HasFlag(FileAttributes.Hidden)).ToList().ForEach(files.Push);
                        }
                        else
                        {
                            throw new FileNotFoundException($"指定されたファイルが存在しません。[{filePath}]");
                        }
                    }
                }

                // Having only the text part means nothing was attached, for example a folder that
                // holds only hidden files. This is treated as a failure and handled by
                // TempErrorAction.
                if (partList.Count() <= 1)
                    throw new ArgumentException();

                Multipart multipart = new Multipart("mixed");
                partList.ForEach(multipart.Add);
                return multipart;
            }
            catch (Exception e)
            {
                OsLogger.Warn(e);
                // Every failure is logged first. Send falls back to the text-only body, None
                // returns null so that Action skips sending, and Error rethrows the original
                // exception.
                switch (rec.TempErrorAction)
                {
                    case ErrorActions.Send: return text;
                    case ErrorActions.None: return null;
                    case ErrorActions.Error: throw;
                    default: throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Adds each address in the list to the MimeMessage property named by propName, found by
        /// reflection, and returns true only if at least one address was added. cList wins over
        /// bList, and a null or empty list returns false.
        /// </summary>
        private bool AddMailTo(MimeMessage message, MailAddressData[] cList, MailAddressData[] bList, string propName, IDictionary<string, object> variableParmeters)
        {
            MailAddressData[] param = cList ?? bList;
            if (param == null || !param.Any())
                return false;

            var prop = message.GetType().GetProperty(propName);
            if (prop == null)
                return false;

            var added = false;
            foreach (var data in param)
            {
                if (!data.IsVar)
                {
                    // Blank literal entries are skipped, so a To list made only of blanks returns
                    // false and Action raises its no-recipient warning.
                    if (string.IsNullOrEmpty(data.Value))
                        continue;
                    var address = SendMailUtils.ConvertMailaddress(data.Value);
                    if (address == null)
                        throw new Exception();
                    (prop.GetValue(message) as InternetAddressList)?.Add(address);
                    added = true;
                }
                else
                {
                    // For a variable entry, Value holds the variable's name; the variable must
                    // exist and hold a non-empty string.
                    if (!variableParmeters.TryGetValue(data.Value, out var value) || !(value is string text) || string.IsNullOrEmpty(text))
                        throw new MessageException(MessageException.MessageLevel.Warn, $"変数[{data.Value}]が正しく設定されていません。");

                    var address = SendMailUtils.ConvertMailaddress(text);
                    if (address == null)
                        throw new MessageException(MessageException.MessageLevel.Warn, $"メールアドレスの形式に誤りがあります。[{text}]");
                    (prop.GetValue(message) as InternetAddressList)?.Add(address);
                    added = true;
                }

            }
            return added;
        }

    }
}
