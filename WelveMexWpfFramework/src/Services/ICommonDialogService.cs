/*
 * Contract for showing a dialog described by settings and returning a bool outcome.
 */
using WelveMex.Wpf.Framework.Services.Settings;

namespace WelveMex.Wpf.Framework.Services
{
    public interface ICommonDialogService
    {
        public bool ShowDialog(ICommonDialogSettings settings);
    }
}
