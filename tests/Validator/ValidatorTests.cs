using System;
using System.Globalization;
using WelveMex.Validator;
using WelveMex.Validator.DateTimes;
using WelveMex.Validator.Numerics;
using Xunit;

namespace WelveMex.Tests.Validator
{
    public class ValidatorTests
    {
        [Fact]
        public void RequiredRejectsBlankTextUnlessEmptyIsAllowed()
        {
            Assert.False(new RequiredValidator().IsValid(null));
            // Whitespace-only text counts as blank unless AllowEmptyStrings is set.
            Assert.False(new RequiredValidator().IsValid("  "));
            Assert.True(new RequiredValidator { AllowEmptyStrings = true }.IsValid("  "));
            Assert.True(new RequiredValidator { AllowEmptyStrings = true }.IsValid(""));
        }

        [Fact]
        public void OptionalValidatorsAcceptEmptyAndExcludedValues()
        {
            var regex = new RegexValidator(@"^[0-9a-zA-Z]*$") { Excludes = new[] { "ü" } };
            // Null and empty pass without reaching the pattern.
            Assert.True(regex.IsValid(null));
            Assert.True(regex.IsValid(""));
            // An excluded value passes even though the pattern rejects it.
            Assert.True(regex.IsValid("ü"));
            Assert.True(regex.IsValid("Abc123"));
            Assert.False(regex.IsValid("abc-1"));
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("10", true)]
        [InlineData("0", false)]
        [InlineData("11", false)]
        [InlineData("1.5", false)]
        public void IntegerRangeIncludesBothBounds(string value, bool expected)
            => Assert.Equal(expected, new IntegerRangeValidator(1, 10).IsValid(value));

        [Fact]
        public void RangesRefuseAMinimumAboveTheMaximum()
        {
            Assert.Throws<ArgumentException>(() => new IntegerRangeValidator(5, 3));
            Assert.Throws<ArgumentException>(() => new TimeSpanRangeValidator(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3)));
            // Two fraction digits cannot fit in one digit in all, so the arguments are rejected.
            Assert.Throws<ArgumentException>(() => new DecimalLengthValidator(1, 2));
        }

        [Fact]
        public void LengthValidatorsCountDigits()
        {
            // The sign is not counted, so "-123" has three digits.
            Assert.True(new IntegerLengthValidator(3).IsValid("-123"));
            Assert.False(new IntegerLengthValidator(3).IsValid("1234"));
            // With 5 digits in all and 2 after the point: 123.45 fits, 1234.5 has 4 integer digits
            // (the limit is 3), and 1.234 has 3 fraction digits.
            Assert.True(new DecimalLengthValidator(5, 2).IsValid("123.45"));
            Assert.False(new DecimalLengthValidator(5, 2).IsValid("1234.5"));
            Assert.False(new DecimalLengthValidator(5, 2).IsValid("1.234"));
        }

        [Fact]
        public void DecimalLengthCountsDigitsUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so "123,45" reads as 123.45; the
            // culture is restored so later tests on this thread keep the original culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(new DecimalLengthValidator(5, 2).IsValid("123,45"));
                Assert.False(new DecimalLengthValidator(5, 2).IsValid("1,234"));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void TimeSpanRangeParsesText()
        {
            var validator = new TimeSpanRangeValidator(TimeSpan.Zero, TimeSpan.FromHours(1));
            Assert.True(validator.IsValid("00:30:00"));
            Assert.False(validator.IsValid("01:30:00"));
            // Text that is not a time span is rejected rather than throwing.
            Assert.False(validator.IsValid("soon"));
        }
    }
}
