using System.Runtime.Serialization;
using WelveMex.ClickerAce.Library.Commons;

namespace WelveMex.ClickerAce.Library.Settings
{
    /// <summary>
    /// A group of settings that SettingManager keeps in its own file per user.
    /// </summary>
    [DataContract]
    public abstract class SettingBase : DataContractModelBase
    {
    }
}
