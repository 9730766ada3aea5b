using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using WelveMex.Common.CommandHistories;
using Xunit;

namespace WelveMex.Tests.Common
{
    public class CommandManagerTests
    {
        [Fact]
        public void RecordedCommandsAreUndoneAndRedoneInOrder()
        {
            var log = new List<string>();
            using var manager = new CommandManager();

            manager.Record(() => log.Add("do 1"), () => log.Add("undo 1"));
            manager.Record(() => log.Add("do 2"), () => log.Add("undo 2"));
            Assert.True(manager.Undo());
            Assert.True(manager.Undo());
            Assert.False(manager.CanUndo);
            Assert.True(manager.Redo());

            // The single Redo replays the command undone last, which is command 1.
            Assert.Equal(new[] { "do 1", "do 2", "undo 2", "undo 1", "do 1" }, log);
            Assert.True(manager.CanUndo);
            Assert.True(manager.CanRedo);
        }

        [Fact]
        public void ATransactionIsOneUndoStepUndoneInReverse()
        {
            var log = new List<string>();
            using var manager = new CommandManager();

            manager.BeginTransaction();
            manager.Record(() => log.Add("do a"), () => log.Add("undo a"));
            manager.BeginTransaction();
            manager.Record(() => log.Add("do b"), () => log.Add("undo b"));
            // The inner end succeeds, but only the outermost end makes an undo step.
            Assert.True(manager.EndTransaction());
            Assert.False(manager.CanUndo);
            Assert.True(manager.EndTransaction());

            Assert.True(manager.Undo());
            Assert.False(manager.CanUndo);
            Assert.True(manager.Redo());
            // One Undo runs the transaction's undos in reverse, and Redo runs its dos in recorded
            // order.
            Assert.Equal(new[] { "do a", "do b", "undo b", "undo a", "do a", "do b" }, log);
        }

        [Fact]
        public void AnEmptyTransactionLeavesNoUndoStep()
        {
            using var manager = new CommandManager();
            manager.BeginTransaction();
            Assert.False(manager.EndTransaction());
            Assert.False(manager.CanUndo);
        }

        [Fact]
        public void ANewRecordClearsRedoAndRecordingOffStillRuns()
        {
            var count = 0;
            using var manager = new CommandManager();
            manager.Record(() => count++, () => count--);
            manager.Undo();
            manager.Record(() => count += 10, () => count -= 10);
            Assert.False(manager.CanRedo);

            manager.CanRecord = false;
            // With recording off, the action still runs (count 10 + 100 = 110) but Record returns
            // false and keeps no undo step. So Undo removes only the 10.
            Assert.False(manager.Record(() => count += 100, () => count -= 100));
            Assert.Equal(110, count);
            manager.Undo();
            Assert.Equal(100, count);
            Assert.False(manager.CanUndo);
        }

        private class DisposableCommand : ICommand, IDisposable
        {
            public int Disposed;
            public void Do() { }
            public void Undo() { }
            public void Dispose() => Disposed++;
        }

        /// <summary>
        /// NoInlining keeps the manager out of scope before GC.Collect, so a finalizer, if any, has
        /// run by the time the count is checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RecordAndDispose(ICommand command)
        {
            using var manager = new CommandManager();
            manager.Record(command);
        }

        [Fact]
        public void ADisposedManagerDisposesItsCommandsOnlyOnce()
        {
            var command = new DisposableCommand();
            RecordAndDispose(command);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(1, command.Disposed);
        }
    }
}
