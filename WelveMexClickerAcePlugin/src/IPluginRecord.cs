using System.ComponentModel;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// The settings of one step; titles left null fall back to the plug-in's title.
    /// </summary>
    public interface IPluginRecord : INotifyPropertyChanged
    {
        IPlugin Plugin { get; }
        string FlowTitle { get; }
        string ListTitle { get; }
        ImageSource MiddleIcon { get; }
    }

    public interface IGroupPluginRecord : IPluginRecord
    {
        GroupType Type { get; }
    }

    /// <summary>
    /// A record whose title and icon the user may replace (group steps).
    /// </summary>
    public interface ICustomViewRecord : IPluginRecord
    {
        string CustomTitle { get; set; }
        ImageSource CustomIcon { get; set; }
        IPlugin FromIconPlugin { get; set; }
        void RaisePropertyChanged(string propertyName);
    }
}
