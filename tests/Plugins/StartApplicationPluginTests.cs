using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WelveMex.StartApplicationPlugin;
using WelveMex.Tests.Support;
using Xunit;

namespace WelveMex.Tests.Plugins
{
    public class StartApplicationPluginTests : IDisposable
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "StartApplicationPluginTests", Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        private static readonly StartApplicationPlugin.StartApplicationPlugin Plugin = new StartApplicationPlugin.StartApplicationPlugin();

        /// <summary>
        /// A record for /bin/sh, reached through a link made after the record: setting the path of an
        /// existing file extracts its icon, which needs Windows.
        /// </summary>
        private StartApplicationRecord Record(string arguments, string workDirectory, bool wait, int timeoutSeconds = -1)
        {
            var link = Path.Combine(_folder, "sh");
            var record = new StartApplicationRecord(link, arguments, workDirectory)
            {
                IsWaitProcessStart = true,
                IsWaitProcessFinish = wait,
                WaitTimeoutSeconds = timeoutSeconds,
            };
            File.CreateSymbolicLink(link, "/bin/sh");
            return record;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheProgramStartsWithItsArgumentsInItsFolderAndIsWaitedForWhenSet(bool wait)
        {
            var work = Directory.CreateDirectory(Path.Combine(_folder, "work")).FullName;
            // The shell sleeps one second before writing the marker, so whether the marker exists
            // straight after the step shows whether the step waited.
            var record = Record("-c \"sleep 1; echo %word% > marker\"", work, wait);

            Assert.True(Plugin.Action(new StepParameter(record, new Dictionary<string, object> { ["word"] = "started" })));

            var marker = Path.Combine(work, "marker");
            // With waiting, the marker exists at once; without it, the one-second sleep keeps it
            // absent.
            Assert.Equal(wait, File.Exists(marker));
            // Polls up to 100 × 100 ms = 10 seconds for the unwaited program to finish.
            for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(100);
            // %word% was expanded in the arguments; echo adds the trailing newline.
            Assert.Equal("started\n", File.ReadAllText(marker));
        }

        [Theory]
        [InlineData("missing", null, "プログラム／スクリプトが見つかりません。")]
        [InlineData(null, "missing", "開始フォルダが見つかりません")]
        [InlineData(null, null, "最大待機時間を超えました。")]
        public void AMissingFileOrFolderOrATimeoutGivesTheStepsMessage(string file, string folder, string message)
        {
            // Sleeping 5 seconds against a 1-second limit makes the third case time out, while the
            // first two fail on the missing file or folder instead.
            var record = Record("-c \"sleep 5\"", folder == null ? null : Path.Combine(_folder, folder), true, 1);
            if (file != null) record.FilePath = Path.Combine(_folder, file);

            var e = Assert.Throws<StartApplicationException>(() => Plugin.Action(new StepParameter(record)));

            // GetErrorMessage turns the exception into the message the step shows.
            Assert.Equal(message, Plugin.GetErrorMessage(e));
        }
    }
}
