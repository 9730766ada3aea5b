/*
 * Checks that a value is a TimeSpan, or text that TimeSpan.TryParse accepts, within optional
 * inclusive bounds; a null Min or Max leaves that side open. The base parse check runs first, so
 * the later TimeSpan.Parse only sees parseable text.
 */
using System;

namespace WelveMex.Validator.DateTimes {
    public class TimeSpanRangeValidator : TimeSpanValidator {
        private TimeSpan? _min, _max;
        public TimeSpanRangeValidator(long minTicks) : this(TimeSpan.FromTicks(minTicks)) { }
        public TimeSpanRangeValidator(TimeSpan min) {
            Min = min;
        }
        /// <summary>
        /// Min is set while Max is still null, so only the Max setter compares the two; (10s, 5s)
        /// throws there.
        /// </summary>
        public TimeSpanRangeValidator(TimeSpan? min, TimeSpan max) {
            Min = min;
            Max = max;
        }

        public TimeSpan? Min {
            get => _min;
            set {
                if (value > Max && value.HasValue && Max.HasValue) {
                    throw new ArgumentException();
                }
                _min = value;
            }
        }

        public TimeSpan? Max {
            get => _max;
            set {
                if (value < Min && value.HasValue && Min.HasValue) {
                    throw new ArgumentException();
                }
                _max = value;
            }
        }

        protected override bool IsValidImpl(object value) {
            bool valid = base.IsValidImpl(value);
            if (!valid) return false;

            // A boxed TimeSpan is unboxed as is, and other values are parsed from their text, so
            // "00:01:30" becomes 90 seconds.
            TimeSpan parsedValue = (value as TimeSpan?) ?? TimeSpan.Parse(value.ToString());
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
