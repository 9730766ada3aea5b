using System;
using System.IO;

namespace WelveMex.StartApplicationPlugin.Commons
{
    public static class Utils
    {
        /// <summary>
        /// The absolute path, with environment variables expanded and surrounding quotes removed;
        /// null for an empty or invalid path.
        /// </summary>
        public static string GetFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim().Trim('"')));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// True when the file exists, or when no path is given (a required value is checked elsewhere).
        /// </summary>
        public static bool CheckFile(string path)
        {
            return string.IsNullOrEmpty(path) || File.Exists(GetFullPath(path));
        }

        /// <summary>
        /// True when the folder exists, or when no folder is given (it is optional).
        /// </summary>
        public static bool CheckDirectory(string path)
        {
            return string.IsNullOrEmpty(path) || Directory.Exists(GetFullPath(path));
        }
    }
}
