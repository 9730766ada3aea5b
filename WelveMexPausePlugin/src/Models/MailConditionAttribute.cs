using System;

namespace WelveMex.PausePlugin.Models
{
    /// <summary>
    /// メール条件の表示名と、複数値のうち1つでも満たせばよいか
    /// </summary>
    public class MailConditionAttribute : Attribute
    {
        public MailConditionAttribute(string label, bool isAny)
        {
            Label = label;
            IsAny = isAny;
        }

        public string Label { get; }

        public bool IsAny { get; }
    }
}
