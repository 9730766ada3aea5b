using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using MailKit.Security;
using WelveMex.ClickerAce.Plugin;
using WelveMex.PausePlugin;
using WelveMex.PausePlugin.Models;
using WelveMex.PausePlugin.Models.Providers;
using WelveMex.Tests.Support;
using Xunit;

namespace WelveMex.Tests.Mail
{
    public class PausePluginTests
    {
        private static Plugin Plugin => PluginManager.Instance.GetPluginInstance<Plugin>();

        /// <summary>
        /// GetNow is overridden so that schedule computations run against a fixed moment instead of
        /// the clock.
        /// </summary>
        private class PluginAt : Plugin
        {
            private readonly DateTime now;
            public PluginAt(DateTime now) { this.now = now; }
            internal override DateTime GetNow() => now;
        }

        [Fact]
        public void TheFixedWaitWaitsItsTime()
        {
            var watch = Stopwatch.StartNew();

            Assert.True(Plugin.Action(new StepParameter(new PluginRecord { PauseType = PauseTypes.Fixed, WaitTime = TimeSpan.FromMilliseconds(500) })));

            // The lower bound allows a few milliseconds of timer granularity. The upper bound only
            // guards against a wait that never ends.
            Assert.InRange(watch.ElapsedMilliseconds, 490, 10000);
        }

        [Fact]
        public void TheFixedWaitCanBeCancelled()
        {
            // This cancels after 200 ms, far short of the five-minute wait.
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
            var watch = Stopwatch.StartNew();
            var record = new PluginRecord { PauseType = PauseTypes.Fixed, WaitTime = TimeSpan.FromMinutes(5) };

            Assert.ThrowsAny<OperationCanceledException>(() => Plugin.Action(new StepParameter(record, cancelToken: cancel.Token)));

            // Finishing well under 30 s shows the wait ended by cancellation, not by running out
            // its time.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// The rows show that an out-of-range week 9 or day 99 falls to the last matching day of
        /// the month. ALL_DAY ignores the day list, and a month list moves the result into that
        /// month.
        /// </summary>
        [Theory]
        // now is Wednesday 2024-05-15; the time of day 09:30 has passed at 10:00 and not at 08:00
        [InlineData("10:00", PausePluginFlags.NONE, null, null, null, null, "2024-05-16 09:30")]
        [InlineData("08:00", PausePluginFlags.NONE, null, null, null, null, "2024-05-15 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_WEEK, null, null, new[] { DayOfWeek.Monday }, null, "2024-05-20 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_WEEK, null, new[] { 2 }, new[] { DayOfWeek.Monday }, null, "2024-06-10 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_WEEK, null, new[] { 9 }, new[] { DayOfWeek.Friday }, null, "2024-05-31 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_DAY, null, null, null, new[] { 1 }, "2024-06-01 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_DAY, null, null, null, new[] { 99 }, "2024-05-31 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_DAY | PausePluginFlags.ALL_DAY, null, null, null, new[] { 1 }, "2024-05-16 09:30")]
        [InlineData("10:00", PausePluginFlags.ENABLE_MONTH | PausePluginFlags.ENABLE_DAY, new[] { 8 }, null, null, new[] { 1 }, "2024-08-01 09:30")]
        public void TheSpecifiedWaitComputesTheNextScheduledTime(string now, PausePluginFlags flags, int[] months, int[] howWeeks, DayOfWeek[] weeks, int[] days, string expected)
        {
            var record = new PluginRecord
            {
                PauseType = PauseTypes.Specified,
                StartDate = DateTime.Parse("2000-01-01 09:30"),
                Flags = flags,
                Months = months,
                HowWeeks = howWeeks,
                Weeks = weeks,
                Days = days,
            };

            // Only GetTime is called, so nothing actually waits.
            Assert.Equal(DateTime.Parse(expected), new PluginAt(DateTime.Parse("2024-05-15 " + now)).GetTime(record));
        }

        [Theory]
        [InlineData("POP3", MailServer.Pop3Port)]
        [InlineData("IMAP", MailServer.ImapPort)]
        public async Task TheMailWaitEndsWhenAMailMatchingItsFiltersArrives(string provider, int port)
        {
            // Fresh addresses per run keep mail from earlier tests out of this box.
            var (from, box) = (MailServer.NewAddress("from"), MailServer.NewAddress("box"));
            var record = new PluginRecord
            {
                PauseType = PauseTypes.MailReceive,
                ProviderType = provider,
                MailHostName = MailServer.Host,
                MailPort = port,
                MailUserName = box,
                MailPassword = MailServer.Password,
                SecureSocket = SecureSocketOptions.None,
                MailCheckInterval = TimeSpan.FromMilliseconds(200),
                MailFilterData = new[]
                {
                    new MailFilterData { FilterType = MailTargetTypes.From, ConditionType = MailConditionTypes.Same, Value = from },
                    new MailFilterData { FilterType = MailTargetTypes.Subject, ConditionType = MailConditionTypes.Contains, Value = "%order%" },
                    new MailFilterData { FilterType = MailTargetTypes.Body, ConditionType = MailConditionTypes.NotContains, Value = "draft" },
                },
            };
            var variables = new Dictionary<string, object> { ["order"] = "Order 7" };
            using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            // as a saved plan holds it: the password encrypted, the filters serialized
            var saved = (PluginRecord)record.Clone();
            // Action blocks until a matching mail arrives, so it runs on another task while the
            // test sends mail.
            var wait = Task.Run(() => Plugin.Action(new StepParameter(saved, variables, cancel.Token)));
            try
            {
                await Task.Delay(500);
                MailServer.Send(from, box, "Order 7 shipped", "draft");
                MailServer.Receive(box);
                await Task.Delay(1000);
                // The second delay spans several 200 ms checks. A wait still running means the
                // mail whose body contains "draft" was rejected.
                Assert.False(wait.IsCompleted);

                MailServer.Send(from, box, "Order 7 shipped", "final");

                // The 30 s limit makes a missed match fail the test instead of hanging it.
                Assert.True(await wait.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                // Cancelling stops a wait that is still polling when an assertion fails.
                cancel.Cancel();
            }
        }

        /// <summary>
        /// A matching mail that arrives together with an unrelated one ends the wait too.
        /// </summary>
        [Fact]
        public async Task TheMailWaitEndsWhenAMatchingMailArrivesWithAnUnrelatedOne()
        {
            var (from, box) = (MailServer.NewAddress("from"), MailServer.NewAddress("box"));
            var record = new PluginRecord
            {
                PauseType = PauseTypes.MailReceive,
                ProviderType = "POP3",
                MailHostName = MailServer.Host,
                MailPort = MailServer.Pop3Port,
                MailUserName = box,
                MailPassword = MailServer.Password,
                SecureSocket = SecureSocketOptions.None,
                // long enough for both mails to arrive before the next check
                MailCheckInterval = TimeSpan.FromSeconds(5),
                MailFilterData = new[] { new MailFilterData { FilterType = MailTargetTypes.Subject, ConditionType = MailConditionTypes.Contains, Value = "Order 7" } },
            };
            using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1));
            var wait = Task.Run(() => Plugin.Action(new StepParameter(record, cancelToken: cancel.Token)));
            try
            {
                await Task.Delay(500);
                MailServer.Send(from, box, "Order 7 shipped");
                MailServer.Receive(box);
                MailServer.Send(from, box, "Newsletter");
                // Both mails are in the box before the next check, so a single check sees two new
                // mails.
                MailServer.Receive(box, 2);

                Assert.True(await wait.WaitAsync(TimeSpan.FromSeconds(30)));
            }
            finally
            {
                cancel.Cancel();
            }
        }

        /// <summary>
        /// A login that fails (here: a step saved without a password) closes the connection it
        /// opened, so the provider can sign in again.
        /// </summary>
        [Theory]
        [InlineData("POP3", MailServer.Pop3Port)]
        [InlineData("IMAP", MailServer.ImapPort)]
        public void AFailedMailLoginClosesItsConnection(string provider, int port)
        {
            // No password is set, so the first login attempt fails.
            var record = new PluginRecord
            {
                MailHostName = MailServer.Host,
                MailPort = port,
                MailUserName = MailServer.NewAddress("box"),
                SecureSocket = SecureSocketOptions.None,
            };
            using IMailProvider mail = provider == "POP3" ? new Pop3Provider(record) : new ImapProvider(record);

            // Without a password, CreateTransaction throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => mail.CreateTransaction());

            // The same provider instance signs in once a password is set.
            record.MailPassword = MailServer.Password;
            using (mail.CreateTransaction())
            {
                // Nothing was sent to this fresh box, so there is no new mail.
                Assert.False(mail.CheckHasNewMail());
            }
        }
    }
}
