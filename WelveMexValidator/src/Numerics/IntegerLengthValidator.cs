/*
 * Limits how many digits an int-parsable value has, not counting a minus sign, after
 * IntegerValidator's parse check.
 */
using System;

namespace WelveMex.Validator.Numerics {
    [System.AttributeUsage(
    System.AttributeTargets.Property |
    System.AttributeTargets.Field |
    System.AttributeTargets.Parameter,
    AllowMultiple = false)]
    public class IntegerLengthValidator : IntegerValidator {
        /// <summary>
        /// With the default of -1, every non-empty value that isn't excluded fails, since a digit
        /// count is at least 1.
        /// </summary>
        public IntegerLengthValidator(int length = -1) {
            Length = length;
        }
        public int Length { get; set; }

        protected override bool IsValidImpl(object value) {
            bool valid = base.IsValidImpl(value);
            if (!valid) return false;

            // For -1234, Math.Abs gives 1234, whose text has 4 digits.
            return Math.Abs(int.Parse(value.ToString())).ToString().Length <= Length;
        }
    }
}
