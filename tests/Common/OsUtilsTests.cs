using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelveMex.Common;
using Xunit;

namespace WelveMex.Tests.Common
{
    public class OsUtilsTests
    {
        [DataContract]
        public class Sample
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int Count { get; set; }
        }

        [Theory]
        [InlineData("yes", true)]
        [InlineData("On", true)]
        [InlineData("0", false)]
        [InlineData(null, false)]
        public void IsTrueReadsYesLikeText(string value, bool expected) => Assert.Equal(expected, value.IsTrue());

        [Fact]
        public void IsEmptyTrimsOnlyWhenAsked()
        {
            Assert.True(((object)null).IsEmpty());
            Assert.False("  ".IsEmpty());
            Assert.True("  ".IsEmpty(true));
        }

        [Fact]
        public void SerializeAndDeserializeRoundTrip()
        {
            var text = new Sample { Name = "plan", Count = 3 }.Serialize();
            var back = text.Deserialize<Sample>();
            Assert.Equal(("plan", 3), (back.Name, back.Count));
            // Empty text gives null, while malformed text throws OsException.
            Assert.Null("".Deserialize<Sample>());
            Assert.Throws<OsException>(() => "<broken".Deserialize<Sample>());

            var json = OsUtils.SerializeJson(new Sample { Name = "j", Count = 1 });
            Assert.Equal("j", OsUtils.DeserializeJson<Sample>(json).Name);
        }

        [Fact]
        public void ExistsComparesByTheSearchValue()
        {
            Assert.True(DayOfWeek.Monday.Exists(DayOfWeek.Sunday, DayOfWeek.Monday));
            Assert.False("a".Exists(new List<string> { "b" }));
            // null is never found, even in a list that holds null.
            Assert.False(((object)null).Exists(new[] { (object)null }));
        }

        [Fact]
        public void RepeatUntilSuccessfulStopsAtItsLimit()
        {
            var calls = 0;
            // The limit is the exact number of attempts: 3 failing calls, then false.
            Assert.False(OsUtils.RepeatUntilSuccessful(() => { calls++; return false; }, 3));
            Assert.Equal(3, calls);

            calls = 0;
            // Stops as soon as the condition holds after the second call, below the limit of 5.
            Assert.True(OsUtils.RepeatUntilSuccessful(() => calls++, () => calls == 2, 5));
            Assert.Equal(2, calls);

            // A limit of -1 with a condition that never holds throws instead of looping.
            Assert.Throws<InfinityLoopException>(() => OsUtils.RepeatUntilSuccessful(() => { }, () => false, -1));
        }

        [Fact]
        public void ParseKeepsAValueThatIsAlreadyOfTheTargetType()
        {
            var sample = new Sample { Name = "plan" };
            Assert.Same(sample, OsUtils.Parse<Sample>(sample));
            var list = new List<string> { "a" };
            Assert.Same(list, OsUtils.Parse<IEnumerable<string>>(list));
        }

        [Fact]
        public void ArgumentsCollectTheWordsAfterEachSwitch()
        {
            // Words before the first switch are not kept under an empty key. A switch with one
            // word gives a string, with several a list, and with none null.
            var args = OsArguments.Parse(new[] { "plan.capl", "/a", "x", "y", "/b", "/c", "z" });
            Assert.False(args.ContainsKey(""));
            Assert.Equal(new List<string> { "x", "y" }, args["a"]);
            Assert.Null(args["b"]);
            Assert.Equal("z", args["c"]);
            Assert.Null(OsArguments.Parse(null));
        }
    }
}
