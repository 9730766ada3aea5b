using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch;
using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Enums;
using WelveMex.ClickerAce.Builtin.Plugin.LoopGroup.Models;
using WelveMex.ClickerAce.Builtin.Plugin.Sleep;
using WelveMex.ClickerAce.Interface.Builtin.Plugin;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Exceptions;
using WelveMex.Common;
using Xunit;

namespace WelveMex.Tests.Library
{
    /// <summary>
    /// Plans as the editor drives them through PlanManagers and PlanManager.
    /// </summary>
    [Collection("Plans")]
    public class PlanTests : IDisposable
    {
        /// <summary>
        /// Each test opens its own plan on the shared PlanManagers instance and closes it in
        /// Dispose. The "Plans" collection keeps these tests from running in parallel with each
        /// other.
        /// </summary>
        private readonly PlanManager manager = PlanManagers.Instance.NewPlan(false);

        public void Dispose() => manager.ClosePlan();

        private static SleepRecord Sleep(int milliseconds) => new SleepRecord { WaitTime = TimeSpan.FromMilliseconds(milliseconds) };

        /// <summary>
        /// Each step in play order (group by group), with its depth, plug-in, saved record and failure link.
        /// </summary>
        private static List<string> Describe(PlanManager plan)
        {
            // Steps are collected by following FirstChild and then the Success links. The order is
            // the success chain, descending into each group before its next sibling.
            var steps = new List<(OperateInfo op, int depth)>();
            void Walk(OperateGroupInfo group, int depth)
            {
                for (var op = group.FirstChild; op != null; op = op.Success)
                {
                    steps.Add((op, depth));
                    if (op is OperateGroupInfo child) Walk(child, depth + 1);
                }
            }
            Walk(plan.Plan.Value.Route, 0);
            // Failure links print as the target's position, not its reference. This lets a plan
            // and its reloaded copy, which hold different objects, compare equal. A failure target
            // outside the walk makes index[...] throw.
            var index = steps.Select((s, i) => (s.op, i)).ToDictionary(s => s.op, s => s.i);
            return steps.Select(s => $"{s.depth} {s.op.Plugin?.UniqueName} "
                + (s.op.RecordData is DefaultPluginRecord ? "" : OsUtils.SerializeJson(s.op.Plugin.RecordType, s.op.RecordData))
                + (s.op.Failure == null ? "" : $" failure:{index[s.op.Failure]}")).ToList();
        }

        [Fact]
        public void ANewPlanStartsWithItsStartupStateGroup()
        {
            var first = Assert.IsType<OperateGroupInfo>(manager.Plan.Value.Route.FirstChild);

            Assert.IsAssignableFrom<IStartupStatePlugin>(first.Plugin);
            Assert.Equal(new[] { StartupStateTypes.RunSpeed, StartupStateTypes.RunMoveSpeed },
                first.Children.Select(c => c.RecordData).OfType<IStartupStateRecord>().Select(r => r.State));
            // A new plan's defaults are a run speed of 0 and a move speed of 9.
            Assert.Equal((0, 9), (manager.GetRunSpeed(), manager.GetRunMoveSpeed()));
            Assert.False(manager.HasChanged.Value);
        }

        [Theory]
        [InlineData("add")]
        [InlineData("insert")]
        [InlineData("move")]
        [InlineData("group")]
        [InlineData("remove")]
        public void EachEditIsOneUndoStepUndoneAndRedone(string edit)
        {
            var a = manager.AddOperate(Sleep(1));
            var b = manager.AddOperate(Sleep(2));
            var c = manager.AddOperate(Sleep(3));
            // The empty loop group gives the "group" edit somewhere to move a step into.
            var loop = (OperateGroupInfo)manager.AddOperate(new LoopGroupRecord());
            var before = Describe(manager);

            switch (edit)
            {
                case "add": manager.AddOperate(Sleep(4)); break;
                case "insert": manager.InsertBeforeOperate(b, Sleep(4)); break;
                case "move": manager.MoveItem(OperationTarget.InBefore, a, c); break;
                case "group": manager.MoveGroup(b, loop); break;
                case "remove": manager.RemoveOperation(b); break;
            }
            var after = Describe(manager);
            // Each edit must change the description; otherwise the undo and redo checks below
            // would pass trivially.
            Assert.NotEqual(before, after);

            // A single Undo must restore the state before the edit, so each edit is exactly one
            // history step.
            Assert.True(manager.PlanHistories.Undo());
            Assert.Equal(before, Describe(manager));
            Assert.True(manager.PlanHistories.Redo());
            Assert.Equal(after, Describe(manager));
        }

        [Fact]
        public void APlanSavedAndLoadedBackHasTheSameStepsAndLinks()
        {
            // A unique folder per run, removed recursively in finally even when an assertion
            // fails.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PlanTests-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // lines.txt is never created. Saving and loading the plan must work without it.
                var lines = (OperateGroupInfo)manager.AddOperate(new LoopGroupRecord
                {
                    LoopGroupType = LoopGroupTypes.FileRow,
                    FilePath = "lines.txt",
                    UseRelativePath = true,
                    FileEncodingCodePage = 65001,
                    IsIgnoreEmptyLine = true,
                    RowDataVariable = new VariableParameter("line"),
                    WaitTime = TimeSpan.FromSeconds(1),
                });
                // This overload adds the step inside the given group rather than at the end of the
                // route.
                manager.AddOperate(lines, Sleep(250));
                var count = (OperateGroupInfo)manager.AddOperate(new LoopGroupRecord
                {
                    VarLoopCount = new LoopCountParameter("n") { LoopType = LoopTypes.Variable },
                    GetLoopCountVariable = new VariableParameter("pass"),
                    WaitTime = TimeSpan.FromSeconds(2),
                });
                var branch = manager.AddOperate(new ConditionalBranchRecord
                {
                    VarConditionValue = new VariableParameter("line"),
                    ConditionType = ConditionTypes.GreaterThan,
                    ConditionTargetValue = "%pass%",
                });
                manager.AddOperate(Sleep(10));
                var target = manager.AddOperate(Sleep(20));
                // The failure link points forward to a later step, and Describe prints it as that
                // step's index.
                manager.SetFailure(branch, target);
                // These differ from the defaults (0, 9), so the reload check cannot pass on
                // defaults alone.
                manager.SetRunSpeed(-2, 4);
                var path = Path.Combine(folder, "plan.capl");
                var saved = Describe(manager);

                Assert.True(manager.SaveAs(path));
                using var loaded = PlanManagers.Instance.Load(path, false, false);

                Assert.Equal(saved, Describe(loaded));
                // Loops come in plan order: loop[0] is the file-row loop and loop[1] the count
                // loop.
                var loop = loaded.Operations.Select(o => o.RecordData).OfType<LoopGroupRecord>().Distinct().ToList();
                Assert.Equal(new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) }, loop.Select(r => r.WaitTime));
                Assert.Equal(("n", LoopTypes.Variable), (loop[1].VarLoopCount.Name, loop[1].VarLoopCount.LoopType));
                Assert.Equal((-2, 4), (loaded.GetRunSpeed(), loaded.GetRunMoveSpeed()));
                Assert.Equal(path, loaded.Plan.Value.PlanFilePath);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    
        /// <summary>
        /// The jump data of two steps whose jumps loop back: each finds the other, and lists it as the step before it.
        /// </summary>
        [Fact]
        public void JumpDataOfStepsThatLoopBackPointAtEachOther()
        {
            var a = manager.AddOperate(Sleep(1));
            var b = manager.AddOperate(Sleep(2));
            // a reaches b through its success link, and b now fails back to a, so the two steps
            // form a cycle.
            manager.SetFailure(b, a);
            // OperationManager, its Instance property and GetDataInstance are found by name at run
            // time. A rename breaks this test when it runs, not when it compiles. FlattenHierarchy
            // also finds Instance if it is declared on a base type.
            var type = typeof(OperationData).Assembly.GetType("WelveMex.ClickerAce.Library.Operations.OperationManager");
            var operations = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);
            OperationData Data(OperateInfo op) => (OperationData)type.GetMethod("GetDataInstance").Invoke(operations, new object[] { op });

            // Built off the test's synchronization context, so the Previews lists fill at once.
            var (first, second) = Task.Run(() => (Data(a), Data(b))).Result;
            using (first)
            using (second)
            {
                Assert.Same(second, first.Success.Value);
                Assert.Same(first, second.Failure.Value);
                // Previews holds the steps that lead into a step by either link, so each step
                // appears in the other's list.
                Assert.Contains(first, second.Previews);
                Assert.Contains(second, first.Previews);
            }
        }

        /// <summary>
        /// Without an enabled licence a licence-only step fails in a normal play and the play stops there; free steps play.
        /// </summary>
        [Fact]
        public async Task ALicenceOnlyStepFailsInANormalPlayWithoutALicence()
        {
            // The free sleep step comes before the licence-only step, so it plays before play
            // stops.
            var sleep = manager.AddOperate(Sleep(1));
            var calc = manager.AddOperate(new CalcConverterPlugin.PluginRecord { Formula = "1+1", Variable = new VariableParameter("sum") });
            var played = new List<OperateInfo>();
            var variables = new Dictionary<string, object>();

            // canNext records each step it is asked about and returns true, so play only stops
            // because of the failure.
            await manager.ExecuteOperationAsync(null, null, canNext: op => { played.Add(op); return true; },
                cancellationToken: CancellationToken.None, variableParameters: variables);

            Assert.Contains(sleep, played);
            Assert.DoesNotContain(calc, played);
            Assert.IsType<RequireLicensePluginException>(calc.PlayFailureException);
            // The formula never ran, so the sum variable was never written.
            Assert.False(variables.ContainsKey("sum"));
        }
    }
}
