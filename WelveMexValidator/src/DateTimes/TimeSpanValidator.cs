/*
 * Accepts a boxed TimeSpan, or any value whose ToString text TimeSpan.TryParse reads in the
 * current culture. Only whether the parse succeeds matters; the parsed value is discarded.
 */
using System;

namespace WelveMex.Validator.DateTimes {
    [System.AttributeUsage(
    System.AttributeTargets.Property |
    System.AttributeTargets.Field |
    System.AttributeTargets.Parameter,
    AllowMultiple = false)]
    public class TimeSpanValidator : ValidatorBase {
        protected override bool IsValidImpl(object value) {
            if (value is TimeSpan) return true;
            TimeSpan val;
            if (!TimeSpan.TryParse(value.ToString(), out val)) {
                return false;
            }
            return true;
        }
    }
}
