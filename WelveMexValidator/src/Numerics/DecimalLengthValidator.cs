/*
 * Checks that a decimal-parsable value has at most ScaleSize fraction digits and at most
 * PresicionSize minus ScaleSize integer digits. After DecimalValidator's parse check, it writes
 * the number as invariant text and splits it at the dot.
 */
using System;
using System.Globalization;
using System.Linq;

namespace WelveMex.Validator.Numerics {
    [System.AttributeUsage(System.AttributeTargets.Property |
        System.AttributeTargets.Field |
        System.AttributeTargets.Parameter,
        AllowMultiple = false)]
    public class DecimalLengthValidator : DecimalValidator {
        private int _presicionSize;
        private int _scaleSize;

        public DecimalLengthValidator(int presicionLength, int scaleLength = 0) {
            if (presicionLength < scaleLength) {
                throw new ArgumentException();
            }
            // Precision is assigned before scale, so the ScaleSize setter compares against the new
            // precision; a negative precision fails its setter because scale is still 0.
            PresicionSize = presicionLength;
            ScaleSize = scaleLength;
        }

        public int PresicionSize {
            get => _presicionSize;
            set {
                if (value < ScaleSize) throw new ArgumentException();
                _presicionSize = value;
            }
        }

        public int ScaleSize {
            get => _scaleSize;
            set {
                if (value > PresicionSize) throw new ArgumentException();
                _scaleSize = value;
            }
        }
        protected override bool IsValidImpl(object value) {
            bool valid = base.IsValidImpl(value);
            if (!valid) return false;

            // Abs drops the sign so '-' is not counted. A parsed "1.50" keeps its trailing zero
            // and counts two fraction digits. The text is read in the current culture and written
            // back with '.' as the separator.
            string parsedValue = Math.Abs(decimal.Parse(value.ToString())).ToString(CultureInfo.InvariantCulture);

            if (parsedValue.Any(c => c == '.')) {
                string decimalPart = parsedValue.Substring(parsedValue.IndexOf('.') + 1);
                // What remains is the integer part; a value such as 0.5 keeps "0", which counts as
                // one digit.
                parsedValue = parsedValue.Substring(0, parsedValue.IndexOf('.'));

                if (decimalPart.Length > ScaleSize) {
                    return false;
                }
            }

            // With precision 5 and scale 2, "123.45" passes (3 <= 3 integer digits, 2 fraction
            // digits), while "1234.5" fails because 4 > 3.
            return parsedValue.Length <= PresicionSize - ScaleSize;
        }
    }
}
