/*
 * Holds one saved launch setting as a DataContract record: path, arguments, working folder, wait
 * flags, timeout and the file's icon. Setting FilePath extracts the icon from the file again. The
 * icon is also saved as Base64 text, so it is still there when the file is missing. IconBase feeds
 * IconSourceBase, whose change notifies the three icon properties, since all of them return it.
 * Action reads these values, and the edit view model builds new instances in Apply.
 */
using WelveMex.ClickerAce.Plugin.Commons;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Media;
using WelveMex.ClickerAce.Plugin;
using WelveMex.WinApi;
using Image = System.Drawing.Image;
using Bitmap = System.Drawing.Bitmap;
using System.Drawing;
using WelveMex.StartApplicationPlugin.Commons;
using System.Windows.Media.Imaging;
namespace WelveMex.StartApplicationPlugin
{
    [DataContract]
    public class StartApplicationRecord : PluginRecordBase<StartApplicationPlugin>
    {
        #region MemberFields

        private string _filePath;
        private string _arguments;
        private string _workDirectory;
        private bool _isWaitProcessStart;
        private bool _isWaitProcessFinish;
        private bool _isBackGroundProcess = false;
        /// <summary>
        /// Action reads this as the number of seconds to wait for exit; a negative value means no
        /// limit, and the edit view model stores -1 for an empty entry.
        /// </summary>
        private int _waitTimeoutSeconds;

        #endregion // MemberFields

        public StartApplicationRecord() : base()
        {
        }

        /// <summary>
        /// Assigns through the properties, so setting FilePath also runs the icon update.
        /// </summary>
        public StartApplicationRecord(string filepath, string arguments, string workDirectory) : this()
        {
            FilePath = filepath;
            Arguments = arguments;
            WorkDirectory = workDirectory;
        }

        #region Properties

        [DataMember]
        public string FilePath
        {
            get { return _filePath; }
            set
            {
                // UpdateIcon is SetProperty's change callback, so the icon follows each new path.
                SetProperty(ref _filePath, value, () => UpdateIcon());
            }
        }

        [DataMember]
        public string Arguments
        {
            get { return _arguments; }
            set
            {
                SetProperty(ref _arguments, value);
            }
        }

        [DataMember]
        public string WorkDirectory
        {
            get { return _workDirectory; }
            set
            {
                SetProperty(ref _workDirectory, value);
            }
        }

        [DataMember]
        public bool IsWaitProcessStart
        {
            get { return _isWaitProcessStart; }
            set
            {
                SetProperty(ref _isWaitProcessStart, value);
            }
        }

        [DataMember]
        public bool IsWaitProcessFinish
        {
            get { return _isWaitProcessFinish; }
            set
            {
                SetProperty(ref _isWaitProcessFinish, value);
            }
        }

        /// <summary>
        /// With EmitDefaultValue off, a false flag is left out of the saved data, and a record
        /// saved without it reads back as false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsBackGroundProcess
        {
            get { return _isBackGroundProcess; }
            set
            {
                SetProperty(ref _isBackGroundProcess, value);
            }
        }

        [DataMember]
        public int WaitTimeoutSeconds
        {
            get { return _waitTimeoutSeconds; }
            set
            {
                SetProperty(ref _waitTimeoutSeconds, value);
            }
        }

        /// <summary>
        /// DataContract serialization also reaches private members, so this property carries the
        /// icon through save and load without exposing it.
        /// </summary>
        [DataMember] // 保存専用
        private string Base64Icon
        {
            get
            {
                // Conversion is tried up to 50 times with a 100 ms pause between tries, about five
                // seconds in all. If no try succeeds, the last exception is rethrown.
                int tryCnt = 50;
                Exception lastException;
                do
                {
                    try
                    {
                        // ImageConverter turns the Bitmap into its encoded image bytes for the
                        // Base64 text.
                        ImageConverter cv = new ImageConverter();
                        // A null IconBase converts to an empty array, which is saved as no icon.
                        string ret = Convert.ToBase64String((byte[])cv.ConvertTo(IconBase, typeof(byte[])));
                        return (ret == null || string.Empty == ret ? null : ret);
                    }
                    catch (Exception e) // エラーが出る場合のリトライ
                    {
                        lastException = e;
                    }
                    Task.Delay(100).Wait();
                } while (--tryCnt > 0);
                if (lastException != null)
                {
                    throw lastException;
                }
                throw new Exception("画像の取得時に不明なエラーが発生しました。");
            }
            set
            {
                // A null value leaves the current icon as it is.
                if (value != null)
                {
                    using (MemoryStream stream = new MemoryStream(System.Convert.FromBase64String(value)))
                    {
                        // The Bitmap copy is made while the stream is still open. An Image from
                        // Image.FromStream needs its stream for its whole lifetime, and this
                        // stream is disposed at the end of the block.
                        IconBase = new Bitmap(Image.FromStream(stream));
                    }
                }
            }
        }

        /// <summary>
        /// Each new bitmap is converted through Image32.ToBitmapSource, and WPF bindings read that
        /// converted copy.
        /// </summary>
        public Bitmap IconBase
        {
            get { return _iconBase; }
            private set
            {
                SetProperty(ref _iconBase, value, () =>
                {
                    IconSourceBase = Image32.ToBitmapSource(value);
                });
            }
        }
        private Bitmap _iconBase;

        public BitmapSource IconSourceBase
        {
            get { return _iconSourceBase; }
            set
            {
                // All three icon sizes return this one BitmapSource, so a single change raises
                // notifications for all of them.
                SetProperty(ref _iconSourceBase, value, () =>
                {
                    RaisePropertyChanged(nameof(SmallIcon));
                    RaisePropertyChanged(nameof(MiddleIcon));
                    RaisePropertyChanged(nameof(LargeIcon));
                });
            }
        }
        private BitmapSource _iconSourceBase;

        public override ImageSource SmallIcon => IconSourceBase;

        public override ImageSource MiddleIcon => IconSourceBase;

        public override ImageSource LargeIcon => IconSourceBase;

        #endregion // Properties

        #region Event

        /// <summary>
        /// アイコンを更新する
        /// </summary>
        private void UpdateIcon()
        {
            string path = Utils.GetFullPath(FilePath);
            // A null or empty path clears the icon; a missing file keeps the icon restored from
            // Base64Icon (loaded before FilePath). Neither throws from ExtractAssociatedIcon.
            if (string.Empty == (path ?? string.Empty) || !File.Exists(path))
            {
                if (string.Empty == (path ?? string.Empty))
                    IconBase = null;
                return;
            }
            // ExtractAssociatedIcon gives the icon the shell associates with the file, so for a
            // document this is the icon of the program that opens it.
            IconBase = Icon.ExtractAssociatedIcon(path).ToBitmap();
        }

        #endregion
    }
}
