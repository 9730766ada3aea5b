using System;
using System.Collections.Generic;
using RegexConverterPlugin;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Tests.Support;
using Xunit;

namespace WelveMex.Tests.Plugins
{
    public class RegexConverterPluginTests
    {
        private static readonly Plugin Plugin = new Plugin();

        [Fact]
        public void TheExpandedInputIsReplacedIntoTheVariable()
        {
            // %sep% is expanded inside the pattern as well, so the pattern becomes (\w+) (\w+).
            var variables = new Dictionary<string, object> { ["name"] = "Yamada Taro", ["sep"] = " " };
            var record = new PluginRecord
            {
                InputValue = "name: %name%",
                RegexPattern = @"(\w+)%sep%(\w+)",
                ReplacePattern = "$2 $1",
                Variable = new VariableParameter("テキスト変換結果"),
            };

            // Only the matched part is replaced; "name: " stays as it was.
            Assert.True(Plugin.Action(new StepParameter(record, variables)));

            Assert.Equal("name: Taro Yamada", variables["テキスト変換結果"]);
        }

        [Fact]
        public void AnInvalidPatternGivesItsError()
        {
            var variables = new Dictionary<string, object>();
            // "(a" has an unclosed group, so building the regex throws an ArgumentException or a
            // derived type.
            var record = new PluginRecord { InputValue = "abc", RegexPattern = "(a", Variable = new VariableParameter("out") };

            Assert.ThrowsAny<ArgumentException>(() => Plugin.Action(new StepParameter(record, variables)));
            // A failed conversion must not write the output variable.
            Assert.False(variables.ContainsKey("out"));
        }
    }
}
