using System.Threading.Tasks;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Settings;
using Xunit;

namespace WelveMex.Tests.Library
{
    public class SettingsTests
    {
        private static SettingManager Settings => SettingManager.Instance;

        [Fact]
        public async Task TheLicenceServerRefusesAndNothingIsEnabled()
        {
            // The licence type is captured first, to show that a refused code leaves it unchanged.
            var license = Settings.LicenseSetting;
            var type = license.LicenseType;

            // This goes to the licence server. A refusal must come with a non-empty reason.
            var (isSuccess, reason) = await license.CheckAndSetLicenseCodeAsync("ABC123DEF456");

            Assert.False(isSuccess);
            Assert.False(string.IsNullOrEmpty(reason));
            Assert.False(license.EnableLicense);
            Assert.Equal(type, license.LicenseType);
            // A refused code is not stored.
            Assert.NotEqual("ABC123DEF456", license.LicenseCode);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            var hint = Settings.HintMessage;
            var before = hint.IsDoNotShowRecordComment;
            try
            {
                hint.IsDoNotShowRecordComment = !before;
                // Only the HintMessageSetting section is saved here.
                Settings.Save(typeof(HintMessageSetting));

                // A second SettingManager is built through its non-public constructor. Its values
                // therefore come from what was saved, not from the singleton in memory.
                var reloaded = (SettingManager)System.Activator.CreateInstance(typeof(SettingManager), true);
                Assert.Equal(!before, reloaded.HintMessage.IsDoNotShowRecordComment);
                Assert.False(reloaded.LicenseSetting.EnableLicense);
            }
            finally
            {
                // The original value is restored and everything is saved again, so the toggle does
                // not carry over to later runs.
                hint.IsDoNotShowRecordComment = before;
                Settings.Save();
            }
        }
    }
}
