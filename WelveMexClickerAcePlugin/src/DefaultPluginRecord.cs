using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelveMex.Common;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// The record of a group that has no settings of its own; its title and icon may be set by the user.
    /// </summary>
    [DataContract]
    public class DefaultPluginRecord : ICustomViewRecord, ICloneable
    {
        public DefaultPluginRecord(IPlugin plugin)
        {
            Plugin = plugin;
        }

        public IPlugin Plugin { get; private set; }

        [DataMember(EmitDefaultValue = false)]
        private string PluginName
        {
            get => Plugin?.UniqueName;
            set => Plugin = PluginManager.Instance.GetPlugin(value);
        }

        [DataMember(EmitDefaultValue = false)]
        public string CustomTitle { get; set; }

        /// <summary>
        /// Kept as PNG in base 64, which is what is saved.
        /// </summary>
        public ImageSource CustomIcon
        {
            get => _customIcon ?? (_customIcon = Base64CustomIcon == null ? null : DecodeIcon(Base64CustomIcon));
            set
            {
                _customIcon = value;
                Base64CustomIcon = value == null ? null : EncodeIcon(value);
            }
        }
        private ImageSource _customIcon;

        [DataMember(EmitDefaultValue = false)]
        private string Base64CustomIcon { get; set; }

        private static string EncodeIcon(ImageSource icon)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource)icon));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        private static ImageSource DecodeIcon(string base64)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
            image.EndInit();
            image.Freeze();
            return image;
        }

        public IPlugin FromIconPlugin { get; set; }

        [DataMember(EmitDefaultValue = false)]
        private string FromIconPluginName
        {
            get => FromIconPlugin?.UniqueName;
            set => FromIconPlugin = PluginManager.Instance.GetPlugin(value);
        }

        public string FlowTitle => CustomTitle ?? Plugin?.Title;
        public string ListTitle => null;
        public ImageSource MiddleIcon => CustomIcon ?? FromIconPlugin?.Icon ?? Plugin?.Icon;

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public object Clone()
        {
            return OsUtils.DeserializeJson(typeof(DefaultPluginRecord), OsUtils.SerializeJson(typeof(DefaultPluginRecord), this));
        }
    }
}
