using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Services.Dialogs;
using WelveMex.ClickerAce.Core.ViewModels.Dialogs;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Settings;
using Xunit;

namespace WelveMex.Tests.Core
{
    public class CoreDialogTests
    {
        /// <summary>
        /// The speed dialog shows 0 as normal, 10 as the fastest, a negative level n as 1/(|n|+1)
        /// and a positive one as n+1 times; the mouse speed starts at 9.
        /// </summary>
        [Theory]
        [InlineData(0, "通常")]
        [InlineData(10, "最高速")]
        [InlineData(-4, "1/5倍速")]
        [InlineData(-1, "1/2倍速")]
        [InlineData(3, "4倍速")]
        public void SpeedLevelsReadAsTheirSpeed(int level, string expected)
        {
            var (container, _) = CoreContainer.Create();
            var dialog = container.Resolve<SpeedChangeViewModel>();

            dialog.RunSpeed.Value = level;
            dialog.MouseRunSpeed.Value = level;

            Assert.Equal(expected, dialog.SpeedText.Value);
            Assert.Equal(expected, dialog.MouseSpeedText.Value);
        }

        /// <summary>
        /// The plan's key and mouse speeds come in as "RunSpeed" and go back, in the same order, as
        /// "Value" on OK.
        /// </summary>
        [Fact]
        public void SpeedDialogReturnsTheSpeedsItWasOpenedWith()
        {
            var (container, _) = CoreContainer.Create();
            var dialog = container.Resolve<SpeedChangeViewModel>();
            IDialogResult result = null;
            dialog.RequestClose += r => result = r;
            Assert.Equal("10倍速", dialog.MouseSpeedText.Value);

            ((IDialogAware)dialog).OnDialogOpened(new DialogParameters
            {
                { "Caption", "速度変更 - ClickerAce" },
                { "RunSpeed", new[] { 2, -3 } },
            });
            Assert.Equal("3倍速", dialog.SpeedText.Value);
            dialog.OkCommand.Execute();

            Assert.Equal(ButtonResult.OK, result.Result);
            Assert.Equal(new[] { 2, -3 }, result.Parameters.GetValue<int[]>("Value"));
        }

        /// <summary>
        /// OK needs a choice other than "considering", and for the paid licence a code of ASCII
        /// letters and digits.
        /// </summary>
        [Theory]
        [InlineData(LicenseSetting.LicenseTypes.Free, "", true)]
        [InlineData(LicenseSetting.LicenseTypes.CheckingLicense, "", false)]
        [InlineData(LicenseSetting.LicenseTypes.CommecialLicense, "", false)]
        [InlineData(LicenseSetting.LicenseTypes.CommecialLicense, "AB-12", false)]
        [InlineData(LicenseSetting.LicenseTypes.CommecialLicense, "AB12cd", true)]
        public void LicenceDialogTakesOkOnlyForAChoiceItCanCheck(LicenseSetting.LicenseTypes type, string code, bool canOk)
        {
            var (container, _) = CoreContainer.Create();
            var dialog = container.Resolve<LicenseCheckDialogViewModel>();

            dialog.SelectedLicenseType.Value = type;
            dialog.LicenseCode.Value = code;

            Assert.Equal(canOk, dialog.OkCommand.CanExecute());
        }

        /// <summary>
        /// A paid-licence code the licence server refuses is reported, the dialog stays open and the
        /// licence type stays as it was.
        /// </summary>
        [Fact]
        public async Task LicenceDialogReportsARefusedCodeAndKeepsTheLicenceType()
        {
            var (container, dialogs) = CoreContainer.Create();
            var dialog = container.Resolve<LicenseCheckDialogViewModel>();
            var closed = false;
            dialog.RequestClose += _ => closed = true;
            var license = SettingManager.Instance.LicenseSetting;
            var type = license.LicenseType;
            Assert.NotEqual(LicenseSetting.LicenseTypes.CommecialLicense, type);

            dialog.SelectedLicenseType.Value = LicenseSetting.LicenseTypes.CommecialLicense;
            dialog.LicenseCode.Value = "ABC123DEF456";
            await dialog.OkCommand.ExecuteAsync();

            var (name, parameters) = dialogs.Shown.Single();
            Assert.Equal("MessageDialog", name);
            Assert.StartsWith("ライセンスが確認出来ませんでした。", parameters.GetValue<string>("Message"));
            Assert.False(closed);
            Assert.Equal(type, license.LicenseType);
            Assert.False(license.EnableLicense);
        }
    }
}
