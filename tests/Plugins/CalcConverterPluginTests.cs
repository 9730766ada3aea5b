using System;
using System.Collections.Generic;
using CalcConverterPlugin;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Tests.Support;
using Xunit;

namespace WelveMex.Tests.Plugins
{
    public class CalcConverterPluginTests
    {
        private static readonly Plugin Plugin = new Plugin();

        private static PluginRecord Record(string formula)
            => new PluginRecord { Formula = formula, Variable = new VariableParameter("計算結果") };

        [Fact]
        public void TheFormulaOverVariablesGoesToTheResultVariable()
        {
            // %a% is expanded from the variables before evaluation, so the formula becomes 21*2 =
            // 42.
            var variables = new Dictionary<string, object> { ["a"] = 21 };

            Assert.True(Plugin.Action(new StepParameter(Record("%a%*2"), variables)));

            Assert.Equal(42d, Convert.ToDouble(variables["計算結果"]));
        }

        [Theory]
        [InlineData("%a%/%b%", "21/0")]
        [InlineData("%a%*(", "21*(")]
        public void ADivisionByZeroOrABrokenFormulaGivesTheStepsMessage(string formula, string expanded)
        {
            var variables = new Dictionary<string, object> { ["a"] = 21, ["b"] = 0 };

            var e = Assert.ThrowsAny<Exception>(() => Plugin.Action(new StepParameter(Record(formula), variables)));

            // The message quotes the formula after expansion: %a% becomes 21 and %b% becomes 0.
            Assert.Equal($"計算が正しく行えませんでした。\n計算式：[{expanded}]", e.Message);
            // A failed calculation must leave the result variable unset.
            Assert.False(variables.ContainsKey("計算結果"));
        }
    }
}
