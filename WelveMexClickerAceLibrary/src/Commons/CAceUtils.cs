using System;
using System.Globalization;
using System.Reflection;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Common;

namespace WelveMex.ClickerAce.Library.Commons
{
    public static class CAceUtils
    {
        /// <summary>
        /// The product site, ending in "/" (the same as CAPluginUtils.ClickerAceUrl).
        /// </summary>
        public static string ClickerAceUrl => CAPluginUtils.ClickerAceUrl;

        public static string ClickerAceHelpUrl => ClickerAceUrl + "help/";

        public static string TrialLicenseUrl => ClickerAceUrl + "trial/";

        public static string PurchaseLicenseUrl => ClickerAceUrl + "purchase/";

        /// <summary>
        /// The version of the running program.
        /// </summary>
        public static Version CurrentVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;

        public static DateTimeFormatInfo GetDateFormatInfo() => CultureInfo.CurrentCulture.DateTimeFormat;

        /// <summary>
        /// Reads an object saved as data-contract XML, gzip-compressed when isCompress is set.
        /// </summary>
        public static T LoadXmlFile<T>(string filePath, bool isCompress) where T : class => OsFile.XmlToObject<T>(filePath, isCompress);
    }
}
