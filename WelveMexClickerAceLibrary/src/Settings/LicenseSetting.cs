using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using WelveMex.ClickerAce.LicenseServer;
using WelveMex.ClickerAce.Library.Commons;

namespace WelveMex.ClickerAce.Library.Settings
{
    /// <summary>
    /// The user's licence. EnableLicense is never saved: only a code the licence server accepts sets it.
    /// </summary>
    [DataContract(Namespace = "")]
    public class LicenseSetting : SettingBase
    {
        public enum LicenseTypes
        {
            Free,
            CheckingLicense,
            CommecialLicense,
            Service,
        }

        private LicenseTypes _licenseType;
        private string _licenseCode;
        private DateTime? _expires;
        private bool _enableLicense;

        /// <summary>
        /// Private, so instances come only from the setting loader.
        /// </summary>
        private LicenseSetting() { }

        [DataMember]
        public LicenseTypes LicenseType
        {
            get => _licenseType;
            set => SetProperty(ref _licenseType, value);
        }

        /// <summary>
        /// A null code or expiry is left out of the saved file. Both are set only when the server
        /// accepts a code.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string LicenseCode
        {
            get => _licenseCode;
            private set => SetProperty(ref _licenseCode, value);
        }

        [DataMember(EmitDefaultValue = false)]
        public DateTime? Expires
        {
            get => _expires;
            private set => SetProperty(ref _expires, value);
        }

        /// <summary>
        /// Not a data member, so it is false after every load until a check succeeds.
        /// </summary>
        public bool EnableLicense
        {
            get => _enableLicense;
            private set => SetProperty(ref _enableLicense, value);
        }

        public string GetLicenseName(LicenseTypes type)
        {
            // Any value not listed, Free included, gets the free-edition name.
            switch (type)
            {
                case LicenseTypes.CheckingLicense: return "検討中";
                case LicenseTypes.CommecialLicense: return "有償サポート";
                case LicenseTypes.Service: return "有償サポート（サービス）";
                default: return "無償版";
            }
        }

        /// <summary>
        /// Asks the licence server about the code; the licence is enabled only when the server accepts it.
        /// </summary>
        public async Task<(bool isSuccess, string reason)> CheckAndSetLicenseCodeAsync(string code)
        {
            var result = await new LicenseServerClient().CheckAsync(code);
            // A rejected code disables the licence but keeps the previously accepted code and
            // expiry.
            EnableLicense = result.IsValid;
            if (result.IsValid)
            {
                LicenseCode = code;
                Expires = result.Expires;
            }
            return (result.IsValid, result.Reason);
        }

        /// <summary>
        /// Opens the purchase page.
        /// </summary>
        public void PurchaseLicense() => Process.Start(CAceUtils.PurchaseLicenseUrl);
    }
}
