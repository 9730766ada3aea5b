/*
 * Matches a value's ToString text against RegexPattern, and a null pattern lets every value pass.
 * IsMatch finds a match anywhere in the text, so whole-value checks need anchors in the pattern.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace WelveMex.Validator {
    [System.AttributeUsage(System.AttributeTargets.Property | 
        System.AttributeTargets.Field |
        System.AttributeTargets.Parameter,
        AllowMultiple = false)]
    public class RegexValidator : ValidatorBase {
        public RegexValidator(Regex regex = null) {
            RegexPattern = regex;
        }
        public RegexValidator(string regex) : this(new Regex(regex, RegexOptions.Compiled)) { }

        public Regex RegexPattern { get; set; }

        protected override bool IsValidImpl(object value) {
            if (RegexPattern == null) return true;
            // ValidatorBase already passes null, because its ToString fallback is the empty
            // string.
            Debug.Assert(value != null);
            return RegexPattern.IsMatch(value.ToString());
        }
    }
}
