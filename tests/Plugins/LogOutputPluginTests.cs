using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using WelveMex.ClickerAce.Builtin.Plugin.PlanInclude;
using WelveMex.ClickerAce.Plugin;
using WelveMex.LogOutputPlugin;
using WelveMex.LogOutputPlugin.Commons;
using WelveMex.Tests.Support;
using Xunit;

namespace WelveMex.Tests.Plugins
{
    public class LogOutputPluginTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test writes into its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "LogOutputPluginTests", Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        private static bool Output(IDictionary<string, object> variables, LogLevel level, string message)
            => new LogOutputPlugin.LogOutputPlugin().Action(new StepParameter(
                new LogOutputRecord { LogSettingVariableName = "ログ設定", LogLevel = level, LogMessage = message }, variables));

        [Fact]
        public void ALineWithTheSetColumnsIsWrittenAndOneUnderTheLevelIsNot()
        {
            var variables = new Dictionary<string, object> { ["dir"] = _folder, ["user"] = "taro" };
            var setting = new LogSettingRecord
            {
                LogFilePath = "%dir%/plan.log",
                LogTitle = "plan",
                OutputLogLevel = LogLevel.Info,
                LogPatterns = new[] { PatternColumns.Date, PatternColumns.Level, PatternColumns.Title, PatternColumns.Message },
                ColumnDelimiter = "|",
                LogDateFormat = "yyyy-MM-dd",
                RowDelimiter = "\n",
                LogSettingVariable = new VariableParameter("ログ設定", typeof(PluginLogging)),
            };
            // Stores the logging setup under the variable name "ログ設定", which Output looks up by
            // that same name.
            Assert.True(new LogSettingPlugin().Action(new StepParameter(setting, variables)));

            // Debug is below the Info output level, so nothing is written, yet the step still
            // reports success.
            Assert.True(Output(variables, LogLevel.Debug, "hidden"));
            Assert.True(Output(variables, LogLevel.Warn, "%user% logged in"));

            // The level column is padded to five characters ("WARN "), and the row delimiter also
            // ends the last line.
            Assert.Equal($"{DateTime.Now:yyyy-MM-dd}|WARN |plan|taro logged in\n", File.ReadAllText(Path.Combine(_folder, "plan.log")));
        }

        [Fact]
        public void ABadSettingFailsTheStepInsteadOfRetryingForever()
        {
            // Each change makes the setting unusable: no columns, the date format "%", encoding
            // -1, or a folder that does not exist.
            var bad = new Action<LogSettingRecord>[]
            {
                s => s.LogPatterns = null,
                s => s.LogDateFormat = "%",
                s => s.LogEncoding = -1,
                s => s.LogFilePath = "%dir%/missing/plan.log",
            };
            var outputs = new List<Task>();
            foreach (var change in bad)
            {
                var variables = new Dictionary<string, object> { ["dir"] = _folder };
                var setting = new LogSettingRecord
                {
                    LogFilePath = "%dir%/plan.log",
                    LogPatterns = new[] { PatternColumns.Date, PatternColumns.Message },
                    LogSettingVariable = new VariableParameter("ログ設定", typeof(PluginLogging)),
                };
                change(setting);
                // Storing the setting still succeeds; the fault only shows when a line is written.
                Assert.True(new LogSettingPlugin().Action(new StepParameter(setting, variables)));
                // Each output runs on its own task, so one that kept retrying would block only
                // that task.
                outputs.Add(Task.Run(() => Output(variables, LogLevel.Error, "x")));
            }
            // A faulted task makes Wait throw AggregateException; a task still running after 10
            // seconds makes Wait return false, which fails Assert.Throws.
            Assert.All(outputs, t => Assert.Throws<AggregateException>(() => t.Wait(TimeSpan.FromSeconds(10))));
        }

        [Fact]
        public void AnUndefinedLogSettingIsAnError()
        {
            // No variable holds a setting under the requested name.
            var e = Assert.Throws<ArgumentException>(() => Output(new Dictionary<string, object>(), LogLevel.Error, "x"));
            Assert.Equal("指定されたログ設定[ログ設定]が定義されていません。", e.Message);
        }
    }
}
