/*
 * Holds the serialized settings for one pause step: the pause mode, the fixed wait, the schedule
 * (start time, flag bits, and month, week, weekday and day lists), and the mail account, filters
 * and poll interval. Each public setter goes through the base class's SetProperty. Members marked
 * EmitDefaultValue false are left out of the output while they hold their default. The mail
 * password is stored only as Base64 ciphertext in MailPasswordData; MailPassword writes and reads
 * it through CreateCryptor, whose IV InitialVector generates at random on first use and keeps in
 * IVData.
 */
using MailKit.Net.Pop3;
using MailKit.Security;
using WelveMex.ClickerAce.Plugin;
using WelveMex.PausePlugin.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace WelveMex.PausePlugin
{
    /// <summary>
    /// DataContract serialization is opt-in, so MailPassword and InitialVector are not written;
    /// their state is saved through MailPasswordData and IVData.
    /// </summary>
    [DataContract]
    public class PluginRecord : PluginRecordBase<Plugin>
    {
        /// <summary>
        /// 一時停止の種別
        /// </summary>
        private PauseTypes? _pauseType = null;
        /// <summary>
        /// Null is omitted from the output; a null PauseType makes Action match no pause case and
        /// finish at once.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public PauseTypes? PauseType
        {
            get => _pauseType;
            set => SetProperty(ref _pauseType, value);
        }

        /// <summary>
        /// 停止時間
        /// </summary>
        private TimeSpan _waitTime = TimeSpan.Zero;
        [DataMember(EmitDefaultValue = false)]
        public TimeSpan WaitTime
        {
            get => _waitTime;
            set => SetProperty(ref _waitTime, value);
        }

        /// <summary>
        /// 開始日時
        /// </summary>
        private DateTime _startDate;
        [DataMember(EmitDefaultValue = false)]
        public DateTime StartDate
        {
            get => _startDate;
            // Drops sub-second ticks before storing. Example: a value 1.234 s past the minute has
            // 2,340,000 ticks beyond the whole second (10,000,000 ticks per second); these are
            // subtracted, leaving 1 s past the minute.
            set => SetProperty(ref _startDate, value.AddTicks((value.Ticks % TimeSpan.TicksPerSecond) * -1));
        }

        /// <summary>
        /// 一時停止画面のオプションねフラグビットなのよ
        /// </summary>
        private PausePluginFlags _flags = PausePluginFlags.NONE;
        [DataMember(EmitDefaultValue = false)]
        public PausePluginFlags Flags
        {
            get => _flags;
            // Plugin tests these bits with HasFlag: each ENABLE_ bit switches a schedule dimension
            // on, and each ALL_ bit makes that dimension accept every value.
            set => SetProperty(ref _flags, value);
        }

        /// <summary>
        /// 指定時間に対する月の一時停止情報
        /// </summary>
        private int[] _months = null;
        /// <summary>
        /// 一時停止する月
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int[] Months
        {
            // Compared with DateTime.Month, so the entries are month numbers 1–12.
            get => _months;
            set => SetProperty(ref _months, value);
        }

        /// <summary>
        /// 指定時間に対する週の一時停止情報
        /// </summary>
        private int[] _howWeeks = null;
        /// <summary>
        /// 一時停止する月の何週目
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int[] HowWeeks
        {
            // Entries 1–5 are week-of-month numbers, and 9 means the last seven days of the month.
            get => _howWeeks;
            set => SetProperty(ref _howWeeks, value);
        }

        /// <summary>
        /// 指定時間にたいぷる曜日の一時停止情報
        /// </summary>
        private DayOfWeek[] _weeks = null;
        /// <summary>
        /// 一時停止する曜日
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public DayOfWeek[] Weeks
        {
            get => _weeks;
            set => SetProperty(ref _weeks, value);
        }

        /// <summary>
        /// 指定時間に対する日の一時停止情報
        /// </summary>
        private int[] _days = null;
        /// <summary>
        /// 一時停止する日
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public int[] Days
        {
            // Day-of-month numbers, where 99 means the last day of the month.
            get => _days;
            set => SetProperty(ref _days, value);
        }

        /// <summary>
        /// 取得方法
        /// </summary>
        private string _providerType = null;
        /// <summary>
        /// 取得方法
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string ProviderType
        {
            // Plugin accepts only the exact strings POP3 and IMAP here.
            get => _providerType;
            set => SetProperty(ref _providerType, value);
        }


        /// <summary>
        /// メールアドレス
        /// </summary>
        private string _mailAddress = null;
        [DataMember(EmitDefaultValue = false)]
        public string MailAddress
        {
            get => _mailAddress;
            set => SetProperty(ref _mailAddress, value);
        }

        /// <summary>
        /// ホスト名
        /// </summary>
        private string _mailHostName = null;
        [DataMember(EmitDefaultValue = false)]
        public string MailHostName
        {
            get => _mailHostName;
            set => SetProperty(ref _mailHostName, value);
        }

        /// <summary>
        /// メールサーバーのポート番号
        /// </summary>
        private int _mailPort;
        [DataMember(EmitDefaultValue = false)]
        public int MailPort
        {
            get => _mailPort;
            set => SetProperty(ref _mailPort, value);
        }

        /// <summary>
        /// ユーザー名
        /// </summary>
        private string _mailUserName = null;
        [DataMember(EmitDefaultValue = false)]
        public string MailUserName
        {
            get => _mailUserName;
            set => SetProperty(ref _mailUserName, value);
        }

        /// <summary>
        /// パスワード(暗号化文字列)
        /// </summary>
        private string _mailPasswordData = null;
        /// <summary>
        /// Private, yet serialized, because DataContractSerializer also writes private DataMember
        /// members; it holds the Base64 ciphertext produced by the MailPassword setter.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private string MailPasswordData
        {
            get => _mailPasswordData;
            set => SetProperty(ref _mailPasswordData, value);
        }

        /// <summary>
        /// 取得メールフィルタ情報
        /// </summary>
        private IEnumerable<MailFilterData> _mailFilterData = null;
        [DataMember(EmitDefaultValue = false)]
        public IEnumerable<MailFilterData> MailFilterData
        {
            get => _mailFilterData;
            set => SetProperty(ref _mailFilterData, value);
        }

        //パスワード暗号化用パスワード
        private const string MailPasswordText = "ENCRYPTION_KEY_PLACEHOLDER_32CHR";
        /// <summary>
        /// パスワード(暗号化解除文字列)
        /// </summary>
        internal string MailPassword
        {
            get
            {
                // No stored ciphertext reads as null.
                if (string.IsNullOrEmpty(MailPasswordData))
                {
                    return null;
                }
                // Reverses the setter: Base64 decode, decrypt with the record's key and IV, then
                // read the text. It must run with the same IVData that was current when the value
                // was encrypted.
                using (var cryptor = CreateCryptor())
                using (var decrypt = cryptor.CreateDecryptor(cryptor.Key, cryptor.IV))
                using (var ms = new MemoryStream(Convert.FromBase64String(MailPasswordData)))
                using (var cs = new CryptoStream(ms, decrypt, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                {
                    return sr.ReadToEnd();
                }
                
            }
            set
            {
                // Null or empty input is ignored, so this setter cannot clear a stored password;
                // MailPasswordData keeps its previous ciphertext.
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                using (var cryptor = CreateCryptor())
                using (var encrypt = cryptor.CreateEncryptor(cryptor.Key, cryptor.IV))
                using (var ms = new MemoryStream())
                {
                    // The CryptoStream is disposed before ToArray so its final padded block is
                    // flushed into ms; reading ms inside this block would miss that block.
                    using (var cs = new CryptoStream(ms, encrypt, CryptoStreamMode.Write))
                    using (var sw = new StreamWriter(cs))
                    {
                        sw.Write(value);
                    }
                    // MemoryStream.ToArray still works after the disposed CryptoStream has closed
                    // the stream.
                    MailPasswordData = Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// 通信暗号化方式
        /// </summary>
        private SecureSocketOptions _secureSocket = SecureSocketOptions.None;
        [DataMember(EmitDefaultValue = false)]
        public SecureSocketOptions SecureSocket
        {
            get => _secureSocket;
            set => SetProperty(ref _secureSocket, value);
        }

        /// <summary>
        /// 送受信の間のデータ
        /// </summary>
        private string _ivData = null;
        /// <summary>
        /// Stores the IV as Base64; its setter bypasses SetProperty.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private string IVData
        {
            get => _ivData;
            set => _ivData = value;
        }

        /// <summary>
        /// メールのチェック間隔
        /// </summary>
        private TimeSpan _mailCheckInterval;
        [DataMember(EmitDefaultValue = false)]
        public TimeSpan MailCheckInterval
        {
            get => _mailCheckInterval; 
            set => SetProperty(ref _mailCheckInterval, value);
        }

        /// <summary>
        /// パスワード暗号化の際の暗号化情報を生成するわ
        /// </summary>
        private RijndaelManaged CreateCryptor()
        {
            // A 128-bit block with CBC and PKCS7 matches AES. The IV comes from InitialVector, so
            // the first call creates and stores one, and the key is the UTF-8 bytes of
            // MailPasswordText.
            return new RijndaelManaged()
            {
                BlockSize = 128,
                KeySize = 256,
                Mode = CipherMode.CBC,
                Padding = PaddingMode.PKCS7,
                IV = InitialVector,
                Key = Encoding.UTF8.GetBytes(MailPasswordText)
            };
        }

        /// <summary>
        /// 送受信間でやり取りおぷ
        /// </summary>
        public byte[] InitialVector
        {
            get
            {
                // The first read creates 16 random bytes, one 128-bit block, and stores them in
                // IVData, so every later encryption and decryption for this record reuses the same
                // IV, including after serialization.
                if (IVData == null)
                {
                    byte[] iv = new byte[16];
                    using (var rndProvider = new RNGCryptoServiceProvider())
                    {
                        rndProvider.GetBytes(iv);
                    }
                    IVData = Convert.ToBase64String(iv);
                }
                // Each read returns a newly decoded array, so changing it does not alter IVData.
                return Convert.FromBase64String(IVData);
            }
        }
    }
}
