/*
 * Accepts a boxed decimal, or any value whose ToString text decimal.TryParse reads with the
 * current culture's number rules. The parsed value itself is not kept.
 */
using System;

namespace WelveMex.Validator.Numerics {
    [System.AttributeUsage(
    System.AttributeTargets.Property |
    System.AttributeTargets.Field |
    System.AttributeTargets.Parameter,
    AllowMultiple = false)]
    public class DecimalValidator : ValidatorBase {
        protected override bool IsValidImpl(object value) {
            if (value is decimal) return true;
            decimal val;
            if(!decimal.TryParse(value.ToString(), out val)) {
                return false;
            }
            return true;
        }
    }
}
