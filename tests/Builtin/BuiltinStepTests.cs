using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Prism.Events;
using Prism.Services.Dialogs;
using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch;
using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Builtin.Plugin.PlanInclude;
using WelveMex.ClickerAce.Builtin.Plugin.PlanInclude.ViewModels;
using WelveMex.ClickerAce.Builtin.Plugin.Sleep;
using WelveMex.ClickerAce.Interface.Events;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Library.Services;
using WelveMex.ClickerAce.Plugin;
using Xunit;

namespace WelveMex.Tests.Builtin
{
    /// <summary>
    /// Small plans played through PlanManager.ExecuteOperationAsync as the program plays them (without the play's window and keyboard hook).
    /// The variable step can't be played here (its Action mentions the WPF dispatcher), so the loops are observed through the steps they repeat.
    /// </summary>
    [Collection("Plans")]
    public class BuiltinStepTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test plays a plan of its own, and
        /// Dispose closes that plan.
        /// </summary>
        private readonly PlanManager manager = PlanManagers.Instance.NewPlan(false);
        /// <summary>
        /// A unique folder for each test instance keeps parallel runs apart. Dispose deletes it
        /// with everything in it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "BuiltinStepTests-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();

        public void Dispose()
        {
            manager.ClosePlan();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Plays the plan; onStep sees every step as it is played.
        /// </summary>
        private async Task Play(Action<OperateInfo> onStep = null, IEventAggregator events = null)
        {
            // This caps a play that never ends at 30 seconds, so it is cancelled instead of
            // hanging the test run.
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // canNext is also called with null, which is not passed on. It always returns true, so
            // no step is held back.
            await manager.ExecuteOperationAsync(null, events ?? new EventAggregator(),
                canNext: op => { if (op != null) onStep?.Invoke(op); return true; },
                cancellationToken: cancel.Token, variableParameters: variables);
            // A failure during the play ends up on the plan's route, so it is checked here after
            // the play.
            Assert.Null(manager.Plan.Value.Route.PlayFailureException);
        }

        private OperateGroupInfo AddLoop(LoopGroupRecord record) => (OperateGroupInfo)manager.AddOperate(record);

        [Fact]
        public async Task ACountLoopPlaysItsStepsThreeTimesAndCountsThePasses()
        {
            var loop = AddLoop(new LoopGroupRecord
            {
                LoopGroupType = LoopGroupTypes.Count,
                VarLoopCount = new LoopCountParameter(3),
                GetLoopCountVariable = new VariableParameter("pass"),
            });
            var step = manager.AddOperate(loop, new SleepRecord());
            var passes = new List<object>();

            // The variable is read at the moment the repeated step plays, so each entry is that
            // pass's count. Three passes give 1, 2, 3, so counting starts at 1.
            await Play(op => { if (op == step) passes.Add(variables["pass"]); });

            Assert.Equal(new object[] { 1, 2, 3 }, passes);
        }

        [Fact]
        public async Task AFileLoopGivesEachLineAndAFolderLoopEachFileName()
        {
            // The file is UTF-8 with a byte order mark. With IsIgnoreEmptyLine, the empty middle
            // line must not reach the loop, so only "first" and "second" are expected.
            File.WriteAllLines(Path.Combine(folder, "lines.txt"), new[] { "first", "", "second" }, new UTF8Encoding(true));
            var files = Directory.CreateDirectory(Path.Combine(folder, "files")).FullName;
            File.WriteAllText(Path.Combine(files, "a.txt"), "");
            File.WriteAllText(Path.Combine(files, "b.csv"), "");
            // "%dir%" in FilePath expands from this variable.
            variables["dir"] = folder;

            var lineLoop = AddLoop(new LoopGroupRecord
            {
                LoopGroupType = LoopGroupTypes.FileRow,
                FilePath = "%dir%/lines.txt",
                FileEncodingCodePage = -1,
                IsIgnoreEmptyLine = true,
                RowDataVariable = new VariableParameter("line"),
            });
            var lineStep = manager.AddOperate(lineLoop, new SleepRecord());
            var fileLoop = AddLoop(new LoopGroupRecord
            {
                LoopGroupType = LoopGroupTypes.DirectoryFiles,
                DirectoryPath = files,
                DirectoryDataVariable = new VariableParameter("file"),
            });
            var fileStep = manager.AddOperate(fileLoop, new SleepRecord());
            var lines = new List<object>();
            var names = new List<object>();

            await Play(op =>
            {
                if (op == lineStep) lines.Add(variables["line"]);
                if (op == fileStep) names.Add(variables["file"]);
            });

            Assert.Equal(new object[] { "first", "second" }, lines);
            // Sorted, because the order of files in a folder is not fixed. Only the file names are
            // expected, not full paths.
            Assert.Equal(new object[] { "a.txt", "b.csv" }, names.OrderBy(n => n));
        }

        /// <summary>
        /// branch -> skipped -> target, the branch's failure link going to target: a match plays both, a miss only target.
        /// </summary>
        [Theory]
        [InlineData(ConditionTypes.Equal, "abc", false, "abc", true)]
        [InlineData(ConditionTypes.Equal, "abc", false, "abd", false)]
        [InlineData(ConditionTypes.NotContainsWith, "%other%", false, "abc", true)]
        [InlineData(ConditionTypes.NotContainsWith, "%other%", false, "xyz", false)]
        [InlineData(ConditionTypes.StartsWith, "ab[0-9]+", true, "ab12cd", true)]
        [InlineData(ConditionTypes.StartsWith, "ab[0-9]+", true, "abcd", false)]
        [InlineData(ConditionTypes.GreaterThan, "10", false, "10.5", true)]
        [InlineData(ConditionTypes.LessThanOrEqual, "10", false, "11", false)]
        public async Task AConditionalBranchTakesItsSuccessOrItsFailureLink(ConditionTypes condition, string target, bool useRegex, string value, bool matches)
        {
            // "other" is "y", so "%other%" expands to "y": "abc" does not contain it (match),
            // "xyz" does (miss). "ab12cd" starts with a match of ab[0-9]+ and "abcd" does not.
            // 10.5 > 10 matches. 11 <= 10 misses.
            variables["value"] = value;
            variables["other"] = "y";
            var branch = manager.AddOperate(new ConditionalBranchRecord
            {
                VarConditionValue = new VariableParameter("value"),
                ConditionType = condition,
                ConditionTargetValue = target,
                IsUseRegex = useRegex,
            });
            var skipped = manager.AddOperate(new SleepRecord());
            var targetStep = manager.AddOperate(new SleepRecord());
            // As the editor hands the record back.
            var edited = (ConditionalBranchRecord)((ConditionalBranchRecord)branch.RecordData).Clone();
            edited.FailureTo = targetStep;
            manager.SetOperateRecord(branch, edited);
            var played = new List<OperateInfo>();

            await Play(played.Add);

            // The target is played either way; only the step in between depends on the match.
            Assert.Equal(matches, played.Contains(skipped));
            Assert.Contains(targetStep, played);
        }

        /// <summary>
        /// The external-plan step plays another plan file with the play's variables, through the handler the program
        /// subscribes (a normal run), and keeps the result in its variable.
        /// </summary>
        [Fact]
        public async Task TheExternalPlanStepPlaysThePlanFileAndKeepsItsResult()
        {
            // The sub plan's loop sets no type and counts to 2. Its "pass" value shows up in this
            // test's variables, which proves the sub plan plays with the main play's variables.
            var sub = PlanManagers.Instance.NewPlan(false);
            var subLoop = (OperateGroupInfo)sub.AddOperate(new LoopGroupRecord
            {
                VarLoopCount = new LoopCountParameter(2),
                GetLoopCountVariable = new VariableParameter("pass"),
            });
            sub.AddOperate(subLoop, new SleepRecord());
            // Both plans are saved in the same folder, so the relative "sub.capl" resolves against
            // main.capl saved below.
            Assert.True(sub.SaveAs(Path.Combine(folder, "sub.capl")));
            sub.ClosePlan();
            manager.AddOperate(new PlanIncludeRecord
            {
                PlanFilePath = "sub.capl",
                UseRelativePath = true,
                IsFailEvenContinue = true,
                PlanExecuteResult = new VariableParameter("result", typeof(bool)),
            });
            Assert.True(manager.SaveAs(Path.Combine(folder, "main.capl")));
            var events = new EventAggregator();
            // The true is Prism's keepSubscriberReferenceAlive. Without it, the lambda would be
            // held only weakly and could be collected before the play publishes.
            events.GetEvent<PubSubEvent<ExecutePlanData>>().Subscribe(
                data => ServiceProgramManager.ExecutePlan(data, null, events, false), true);

            await Play(events: events);

            Assert.Equal((true, 2), (variables["result"], variables["pass"]));
        }

        /// <summary>
        /// The external-plan editor of a saved plan: toggling the relative option leaves an empty or typed relative path
        /// as it is and keeps a plan on a network share as given; the loop editor's path conversion does the same.
        /// </summary>
        [Fact]
        public void TheRelativeOptionConvertsOnlyPathsThatHaveARelativeForm()
        {
            var mainPlan = Path.Combine(folder, "main.capl");
            var editor = OpenPlanIncludeEditor(mainPlan);
            // A path on a network share has no relative form from the temporary folder, so it has
            // to stay as given.
            var share = @"\\server\share\sub.capl";

            editor.PlanFilePath.Value = "";
            editor.UseRelativePath.Value = true;
            Assert.Equal("", editor.PlanFilePath.Value);
            editor.UseRelativePath.Value = false;
            // Turning the option off may give null or an empty string; both count.
            Assert.True(string.IsNullOrEmpty(editor.PlanFilePath.Value));
            editor.PlanFilePath.Value = "sub.capl";
            editor.UseRelativePath.Value = true;
            Assert.Equal("sub.capl", editor.PlanFilePath.Value);
            editor.UseRelativePath.Value = false;
            editor.PlanFilePath.Value = share;
            editor.UseRelativePath.Value = true;
            Assert.Equal(share, editor.PlanFilePath.Value);

            // LoopDataModel and its static non-public methods are reached by name through
            // reflection, so renaming them breaks this test without a compile error.
            var loopModel = typeof(LoopGroupRecord).Assembly.GetType("WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models.LoopDataModel");
            string Convert(string name, params object[] args) =>
                (string)loopModel.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
            Assert.Equal(@"\\server\share\rows.txt", Convert("GetRelativePath", @"\\server\share\rows.txt", true, mainPlan));
            Assert.Equal("", Convert("GetAbsolutePath", "", mainPlan));
        }

        /// <summary>
        /// A relative path typed with the relative option off is found by the editor's check (against the plan) but not
        /// by the open command, which then ends without opening anything.
        /// </summary>
        [Fact]
        public async Task TheExternalPlanEditorsOpenCommandEndsQuietlyWhenThePathIsNotFound()
        {
            // The empty file only has to exist for the editor's check to find it.
            File.WriteAllText(Path.Combine(folder, "sub.capl"), "");
            var editor = OpenPlanIncludeEditor(Path.Combine(folder, "main.capl"));
            editor.PlanFilePath.Value = "sub.capl";
            Assert.True(editor.OpenPlanCommand.CanExecute());

            // Passes as long as the command ends without throwing.
            await editor.OpenPlanCommand.ExecuteAsync();
        }

        private static PlanIncludeViewModel OpenPlanIncludeEditor(string planFilePath)
        {
            var editor = new PlanIncludeViewModel();
            ((IDialogAware)editor).OnDialogOpened(new DialogParameters { { "Mode", "New" }, { "PlanFilePath", planFilePath } });
            return editor;
        }

        /// <summary>
        /// The wait is scaled by the plan's run speed (startup-state record): -1 plays at half speed.
        /// </summary>
        [Theory]
        [InlineData(0, 1.0)]
        [InlineData(-1, 2.0)]
        public async Task ASleepWaitsItsTimeAtThePlansRunSpeed(int runSpeed, double factor)
        {
            // A speed of -1 doubles the wait: 200 ms becomes at least 400 ms.
            manager.SetRunSpeed(runSpeed, 9);
            manager.AddOperate(new SleepRecord { WaitTime = TimeSpan.FromMilliseconds(200) });
            var watch = Stopwatch.StartNew();

            await Play();

            Assert.Equal(runSpeed, manager.GetRunSpeed());
            // A timer may fire a few milliseconds early; the normal speed would still be far below.
            Assert.InRange(watch.ElapsedMilliseconds, (long)(190 * factor), long.MaxValue);
        }

        [Fact]
        public void APlanHoldingAStepWhosePlugInIsAbsentIsRefused()
        {
            var path = Path.Combine(folder, "unsupported.capl");
            manager.AddOperate(new SleepRecord());
            Assert.True(manager.SaveAs(path));
            string text;
            // The saved plan is gzip-compressed text, so the plug-in name can be found and
            // replaced in it.
            using (var reader = new StreamReader(new GZipStream(File.OpenRead(path), CompressionMode.Decompress)))
                text = reader.ReadToEnd();
            Assert.Contains("Builtin.SleepPlugin", text);
            // File.Create truncates the old file before the changed text is written back.
            using (var writer = new StreamWriter(new GZipStream(File.Create(path), CompressionMode.Compress)))
                writer.Write(text.Replace("Builtin.SleepPlugin", "Missing.SleepPlugin"));

            Assert.Throws<UnsupportedPluginException>(() => PlanManagers.Instance.Load(path, false, false));
        }
    }
}
