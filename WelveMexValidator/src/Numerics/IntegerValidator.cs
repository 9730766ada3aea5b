/*
 * Accepts a boxed int, or any value whose ToString text int.TryParse reads as a 32-bit integer.
 * Text outside the int range, such as a long above int.MaxValue, fails.
 */
using System.ComponentModel.DataAnnotations;

namespace WelveMex.Validator.Numerics {
    [System.AttributeUsage(
    System.AttributeTargets.Property |
    System.AttributeTargets.Field |
    System.AttributeTargets.Parameter,
    AllowMultiple = false)]
    public class IntegerValidator : ValidatorBase {
        protected override bool IsValidImpl(object value) {
            if (value is int) return true;
            int val;
            if (!int.TryParse(value.ToString(), out val)) {
                return false;
            }
            return true;
        }
    }
}
