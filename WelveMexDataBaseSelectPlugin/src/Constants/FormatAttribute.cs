using System;

namespace WelveMex.DataBaseSelectPlugin.Constants
{
    /// <summary>
    /// Gives each OutputFormats value a display name and a file extension, used for the save dialog
    /// filter and for path rewriting.
    /// </summary>
    public class FormatAttribute : Attribute
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="name">表示名</param>
        /// <param name="extensions">拡張子</param>
        public FormatAttribute(string name, string extensions)
        {
            Name = name;
            // The extension includes its leading dot, for example ".csv", as Path.ChangeExtension
            // and the "*ext" filter expect.
            Extension = extensions;
        }


        /// <summary>
        /// 表示名
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// 拡張子
        /// </summary>
        public string Extension { get; }
    }
}
