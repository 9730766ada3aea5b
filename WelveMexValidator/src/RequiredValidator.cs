using System.ComponentModel.DataAnnotations;

namespace WelveMex.Validator {
    /// <summary>
    /// Derives from ValidationAttribute directly, so null and (unless AllowEmptyStrings) empty
    /// values fail here, unlike ValidatorBase types.
    /// </summary>
    [System.AttributeUsage( System.AttributeTargets.Property | 
        System.AttributeTargets.Field | 
        System.AttributeTargets.Parameter, 
        AllowMultiple = false)]
    public class RequiredValidator : ValidationAttribute {
        public bool AllowEmptyStrings { get; set; }
        public override bool IsValid(object value) {
            if (value == null) return false;
            else {
                // Without AllowEmptyStrings, whitespace-only text such as "  " also fails.
                if (AllowEmptyStrings) {
                    return true;
                }
                else {
                    return !string.Empty.Equals(value.ToString().Trim());
                }
            }
        }
    }
}
