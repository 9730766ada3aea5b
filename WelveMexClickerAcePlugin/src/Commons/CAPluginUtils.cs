using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace WelveMex.ClickerAce.Plugin.Commons
{
    public static class CAPluginUtils
    {
        /// <summary>
        /// %name% as written in a step's settings: the name has no white space and no %.
        /// </summary>
        private static readonly Regex VariablePattern = new Regex(@"%([^\s%]+?)%", RegexOptions.Compiled);

        /// <summary>
        /// The product site, ending in "/"; the appSettings key ClickerAceUrl of the program's configuration.
        /// </summary>
        public static string ClickerAceUrl { get; } = ConfigurationManager.AppSettings["ClickerAceUrl"];

        /// <summary>
        /// The per-user folder where plug-ins keep their data; it may not exist yet.
        /// </summary>
        public static string PluginData { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveMex", "ClickerAce", "PluginData");

        /// <summary>
        /// The folder for temporary files; it may not exist yet.
        /// </summary>
        public static string TempData { get; } = Path.Combine(Path.GetTempPath(), "WelveMex", "ClickerAce");

        /// <summary>
        /// The version of the assembly that calls this.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Version GetModuleVersion() => Assembly.GetCallingAssembly().GetName().Version;

        /// <summary>
        /// Replaces each %name% with the play's variable of that name; a reference to a variable that does not exist is left as written.
        /// </summary>
        public static string GetVarExpansionString(this string value, IDictionary<string, object> variableParameters)
        {
            if (value == null || variableParameters == null) return value;
            return VariablePattern.Replace(value, m =>
                variableParameters.TryGetValue(m.Groups[1].Value, out var variable) ? variable?.ToString() ?? string.Empty : m.Value);
        }
    }
}
