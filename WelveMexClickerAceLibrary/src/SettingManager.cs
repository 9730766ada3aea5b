using System;
using System.IO;
using System.Linq;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.Common;

namespace WelveMex.ClickerAce.Library
{
    /// <summary>
    /// Loads the settings from the user's files and saves them back, one file per setting type.
    /// </summary>
    public class SettingManager : OsSingleton<SettingManager>
    {
        /// <summary>
        /// Per-user local folder holding one XML file per setting type, named by the type, e.g.
        /// LicenseSetting.xml.
        /// </summary>
        private static readonly string SettingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveMex", "ClickerAce", "Settings");

        private SettingManager()
        {
            // A missing file, or one that reads as null, yields a new default instance.
            ClickerAceSetting = Load<ClickerAceSetting>();
            HintMessage = Load<HintMessageSetting>();
            LicenseSetting = Load<LicenseSetting>();
        }

        public ClickerAceSetting ClickerAceSetting { get; }

        public HintMessageSetting HintMessage { get; }

        public LicenseSetting LicenseSetting { get; }

        /// <summary>
        /// A new array on each access; its order is the order Save writes the files.
        /// </summary>
        private SettingBase[] Settings => new SettingBase[] { ClickerAceSetting, HintMessage, LicenseSetting };

        public void Save()
        {
            foreach (var setting in Settings) Save(setting);
        }

        /// <summary>
        /// Matches the exact type only. Any other type makes Single throw
        /// InvalidOperationException.
        /// </summary>
        public void Save(Type settingType) => Save(Settings.Single(s => s.GetType() == settingType));

        private static void Save(SettingBase setting)
        {
            Directory.CreateDirectory(SettingDirectory);
            OsFile.ObjectToXmlFile(setting.GetType(), setting, GetFilePath(setting.GetType()));
        }

        private static T Load<T>() where T : SettingBase
        {
            var filePath = GetFilePath(typeof(T));
            // nonPublic is true because setting constructors such as LicenseSetting's are private.
            return (File.Exists(filePath) ? OsFile.XmlToObject<T>(filePath) : null)
                ?? (T)Activator.CreateInstance(typeof(T), true);
        }

        private static string GetFilePath(Type settingType) => Path.Combine(SettingDirectory, settingType.Name + ".xml");
    }
}
