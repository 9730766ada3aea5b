using System;

namespace WelveMex.PausePlugin.Models
{
    /// <summary>
    /// 列挙値の表示名
    /// </summary>
    public class StringAttribute : Attribute
    {
        public StringAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
