/*
 * Checks that an int-parsable value lies within Min and Max, both inclusive, where a null bound
 * means no limit. IntegerValidator confirms first that the text parses, so int.Parse here has
 * valid input.
 */
namespace WelveMex.Validator.Numerics {
    public class IntegerRangeValidator : IntegerValidator {
        private int? _min, _max;
        public IntegerRangeValidator(int min) {
            Min = min;
        }
        /// <summary>
        /// Chains to the one-bound constructor so Min is set first, and the Max setter then rejects
        /// a lower max; (10, 5) throws.
        /// </summary>
        public IntegerRangeValidator(int min, int max) :this(min) {
            Max = max;
        }
        public int? Min {
            get => _min;
            set {
                // A comparison with a null Max yields false, so the bound check only applies once
                // both are set.
                if (value > Max && value.HasValue) {
                    throw new System.ArgumentException();
                }
                _min = value;
            }
        }
        public int? Max {
            get => _max;
            set {
                if (value < Min && value.HasValue) {
                    throw new System.ArgumentException();
                }
                _max = value;
            }
        }

        protected override bool IsValidImpl(object value) {
            bool valid = base.IsValidImpl(value);
            if (!valid) return false;

            // A boxed int is unboxed directly, and other values are parsed from their text, so
            // "42" and 42L both give 42.
            int parsedValue = (value as int?) ?? int.Parse(value.ToString());
            if (parsedValue < Min && Min.HasValue) {
                return false;
            }
            if (parsedValue > Max && Max.HasValue) {
                return false;
            }
            return true;
        }
    }
}
