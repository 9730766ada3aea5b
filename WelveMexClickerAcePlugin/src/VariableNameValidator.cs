using System;
using System.Text.RegularExpressions;
using WelveMex.Validator;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// A variable name, as written between % signs: no white space and no %.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public class VariableNameValidator : ValidatorBase
    {
        private static readonly Regex NamePattern = new Regex(@"^[^\s%]+$", RegexOptions.Compiled);

        public VariableNameValidator()
        {
            ErrorMessage = "変数名に空白や%は使用できません。";
        }

        protected override bool IsValidImpl(object value) => NamePattern.IsMatch(value.ToString());
    }
}
