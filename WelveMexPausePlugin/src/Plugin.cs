/*
 * Pauses a plugin step in one of three ways, chosen by the record's PauseType: a fixed delay, a
 * wait until a computed date and time, or polling a POP3 or IMAP mailbox until new mail arrives
 * and, if filters are set, one new message passes them. Action dispatches on the record. The
 * scheduled path calls GetTime, which runs CorrectionTime and then the month, week-of-month,
 * weekday and day corrections in that order, each moving the candidate time forward. The mail path
 * opens a provider transaction for each poll and calls CheckMailData, which tests each filter
 * through CheckFilterValue. The icons are loaded on first read and cached in private fields.
 */
using Microsoft.Win32;
using MimeKit;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.ClickerAce.Plugin.Exceptions;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Common;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Logging;
using WelveMex.PausePlugin.Models;
using WelveMex.PausePlugin.Models.Providers;
using MailKit.Net.Pop3;
using MailKit.Security;
using MailKit.Net.Imap;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelveMex.PausePlugin
{
    /// <summary>
    /// 一時停止DXプラグインクラス
    /// </summary>
    public class Plugin :
        PluginBase<PluginRecord>,
        IAddablePlugin,
        IEditablePlugin
    {
        /// <summary>
        /// プラグイン名
        /// </summary>
        public override string Title => "一時停止DX";

        /// <summary>
        /// プラグイン実行のキャンセルに対応しているか否か
        /// </summary>
        public override bool CanService => true;

        /// <summary>
        /// プラグインカテゴリ
        /// </summary>
        public override PluginCategory Category => DefinedPluginCatetory.Behavior;

        /// <summary>
        /// Plugin内容のバージョンを返す
        /// </summary>
        /// <remarks>Plugin内容が更新された際はバージョン番号を変更する必要があります。</remarks>
        public override PluginVersion Version => new PluginVersion(1, 0, 0);

        /// <summary>
        /// サポートする最低バージョンを返す
        /// </summary>
         public override PluginVersion SupportedMinimumVersion => new PluginVersion(1, 0, 0);

        /// <summary>
        /// Icon caches; each stays null until its property is first read, then holds that image for
        /// all later reads on this instance.
        /// </summary>
        private ImageSource _smallIcon;
        private ImageSource _icon;
        private ImageSource _largeIcon;

        /// <summary>
        /// スモールアイコンファイル
        /// </summary>
        public override ImageSource SmallIcon
        {
            // Builds a pack URI from the executing assembly's name, so the resource path follows
            // whatever name the assembly is built under; the ?? assignment makes the load happen
            // only once.
            get { return _smallIcon ?? (_smallIcon = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name};component/Assets/PauseIcon_x16.png"))); }
        }

        /// <summary>
        /// ラージアイコンファイル
        /// </summary>
        public override ImageSource Icon
        {
            // Same lazy pattern as SmallIcon, loading the 32-pixel asset into its own cache.
            get { return _icon?? (_icon = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name};component/Assets/PauseIcon_x32.png"))); }
        }

        /// <summary>
        /// ラージアイコンファイル
        /// </summary>
        public override ImageSource LargeIcon
        {
            // Same lazy pattern, loading the 48-pixel asset; it is cached separately from Icon.
            get { return _largeIcon ?? (_largeIcon = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name};component/Assets/PauseIcon_x48.png"))); }
        }

        /// <summary>
        /// 編集コントロール名
        /// </summary>
        public string EditControlName => typeof(Views.EditView).FullName;

        /// <summary>
        /// アクション実行処理
        /// </summary>
        /// <param name="parameter">処理制御クラス</param>
        /// <returns>実行結果</returns>
        public override bool Action(IOperateParameter parameter)
        {
            // A record of any other type, or a null record, ends the step at once as a success
            // without pausing.
            if (!(parameter.Record is PluginRecord record))
            {
                return true;
            }
            //一時停止切り替え
            switch (record.PauseType)
            {
                // Blocks the calling thread for WaitTime; cancelling the token makes GetResult
                // throw TaskCanceledException, so cancellation leaves by exception rather than by
                // a false return.
                case PauseTypes.Fixed:
                    //固定時間で一時停止
                    Task.Delay(record.WaitTime, parameter.CancelToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    break;
                // Waits for the instant GetTime computes, sleeping in long steps while far from it
                // and in shorter steps as it nears, so the wake-up lands close to the target
                // without checking every second for days.
                case PauseTypes.Specified:
                    //条件付きで一時停止
                    //条件で指定した日時か判定
                    DateTime checkTime = GetTime(record);
                    //規定時間よりギリギリまで規定時間ごとチェックを繰り返すわ
                    _ = TickList
                        .Zip(TickList.Skip(1), (checkTicks, sleepTicks) =>
                        {
                            // Each Zip pair from TickList is (threshold, sleep): while more than a
                            // day remains, sleep an hour; then while more than an hour remains,
                            // sleep a minute; then while more than a minute remains, sleep a
                            // second. For a target three days away, this is roughly 48 hourly
                            // sleeps, then about 60 one-minute sleeps, then about 60 one-second
                            // sleeps.
                            while (checkTime.AddTicks(checkTicks * -1L) > DateTime.Now)
                            {
                                // A cancellation seen here makes this stage, and each later stage,
                                // return without sleeping; a cancellation raised during the Wait
                                // below throws OperationCanceledException instead.
                                if (parameter.CancelToken.IsCancellationRequested)
                                {
                                    return sleepTicks;
                                }
                                Task.Delay(TimeSpan.FromTicks(sleepTicks)).Wait(parameter.CancelToken);
                            }
                            // The returned value only fills the discarded array; the ToArray call
                            // is what forces the lazy Zip to run the three stages in order.
                            return sleepTicks;
                        })
                        .ToArray();
                    //微調整
                    if (parameter.CancelToken.IsCancellationRequested)
                    {
                        // A cancellation during the staged waits is reported by returning false.
                        return false;
                    }
                    // Entered with at most about a minute left; polls once a second until the
                    // target has passed, so the pause ends up to about a second after it. A target
                    // already in the past skips the loop.
                    while (checkTime > DateTime.Now)
                    {
                        Task.Delay(TimeSpan.FromSeconds(1)).Wait();
                    }
                    break;
                // Polls a mailbox until the wait condition holds; ProviderType chooses the
                // protocol.
                case PauseTypes.MailReceive:
                    IMailProvider provider = null;

                    //POP3とIMAPでProviderを別けて処理を行う
                    switch (record.ProviderType)
                    {
                        // String switch matching is exact and case-sensitive, so only "POP3" and
                        // "IMAP" are accepted.
                        case "POP3":
                            provider = new Pop3Provider(record);
                            break;
                        case "IMAP":
                            provider = new ImapProvider(record);
                            break;
                        default:
                            // Any other value, including null, fails the step; a null value gives
                            // an empty exception message.
                            throw new NotSupportedException(record.ProviderType ?? "");
                    }
                    //トランザクション
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    while (true)
                    {
                        // A new transaction is opened on each poll and disposed when the iteration
                        // ends, whether by break or after the delay, so the sleep between polls
                        // also runs inside it.
                        using (provider.CreateTransaction())
                        {
                            if (parameter.CancelToken.IsCancellationRequested)
                            {
                                // Cancellation is checked once per poll and ends the step with
                                // OperateBreakException rather than a false return.
                                throw new OperateBreakException();
                            }
                            if (provider.CheckHasNewMail())
                            {
                                // With no filters configured, any new mail ends the wait.
                                if (!record.MailFilterData.Any())
                                {
                                    break;
                                }
                                // With filters set, new mail alone is not enough; one of the new
                                // messages must also pass CheckMailData.
                                if (CheckMailData(provider, record, parameter?.VariableParameters))
                                {
                                    break;
                                }
                            }
                            // Sleeps MailCheckInterval between polls; a cancellation during this
                            // sleep makes Wait throw an AggregateException that wraps the
                            // cancellation.
                            Task.Delay(record.MailCheckInterval, parameter.CancelToken).Wait();
                        }
                    }
                    break;
            }
            // Reached after a completed fixed wait, a completed scheduled wait, a satisfied mail
            // wait, or a PauseType that matches no case, such as null.
            return true;
        }

        /// <summary>
        /// CorrectionTime reads the clock only through this method, so overriding it changes the
        /// base time the schedule is computed from.
        /// </summary>
        internal virtual DateTime GetNow()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// 一時停止するまでの日時を返すぞ
        /// </summary>
        internal DateTime GetTime(PluginRecord rec)
        {
            // The order matters: the month is settled first and resets the day to 1, then
            // week-of-month and weekday move forward from there, and the day list is applied last;
            // each step only advances the candidate.
            DateTime datetime;
            //時刻補正
            datetime = CorrectionTime(rec);
            //月補正
            datetime = CorrectionMonth(datetime, rec);
            //WeekOfMonth補正
            datetime = CorrectionHowWeek(datetime, rec);
            //DayOfweek補正
            datetime = CorrectionWeek(datetime, rec);
            //Day補正
            datetime = CorrectionDay(datetime, rec);
            return datetime;
        }

        /// <summary>
        /// 起動時間の時刻補正をするホル
        /// </summary>
        private DateTime CorrectionTime(PluginRecord rec)
        {
            // Only the time of day of StartDate is used; its date part is ignored.
            DateTime now = GetNow();
            var nowTimeOfDay = now.TimeOfDay;
            DateTime datetime;
            // A time of day strictly later than the start time means today's slot has passed, so
            // tomorrow is used. Example: now 10:30 with start 09:00 gives tomorrow at 09:00; now
            // 08:00 gives today at 09:00; now exactly 09:00:00 gives today at 09:00, because the
            // comparison is strict.
            if (nowTimeOfDay > rec.StartDate.TimeOfDay)
            {
                //次の日に設定
                datetime = now.AddDays(1);
                datetime = datetime.Date;
                // Adding ticks to midnight keeps the start time's full precision; the result has
                // DateTimeKind.Unspecified.
                datetime = new DateTime(datetime.Ticks + rec.StartDate.TimeOfDay.Ticks);
            }
            else
            {
                datetime = now.Date;
                datetime = new DateTime(datetime.Ticks + rec.StartDate.TimeOfDay.Ticks);
            }

            return datetime;
        }

        /// <summary>
        /// 月単位の変更をするわ
        /// </summary>
        /// <param name="datetime">比較対象時間</param>
        /// <param name="rec">一時停止プラグインレコード</param>
        /// <returns>補正後時間</returns>
        private DateTime CorrectionMonth(DateTime datetime, PluginRecord rec)
        {
            //月単位の設定がなければその時間に一時停止する日
            if (!rec.Flags.HasFlag(PausePluginFlags.ENABLE_MONTH))
            {
                return datetime;
            }
            //すべての月指定の場合、時刻補正のみでおｋよ
            else if (rec.Flags.HasFlag(PausePluginFlags.ALL_MONTH))
            {
                return datetime;
            }
            //月指定がない場合は変更なし
            else if (!(rec.Months?.Any() ?? false))
            {
                return datetime;
            }
            //開始日の月が設定されている月でない場合は設定されている月まで繰り返し
            while (!rec.Months.Contains(datetime.Month))
            {
                //1ヶ月後に設定
                datetime = new DateTime(
                    datetime.Year + (datetime.Month == 12 ? 1 : 0),
                    datetime.Month == 12 ? 1 : datetime.Month + 1,
                    1,
                    datetime.Hour,
                    datetime.Minute,
                    datetime.Second);
            }
            // The loop above moves to day 1 of the following month, keeping hour, minute and
            // second, until the month is listed. Example: a candidate in month 11 with Months {2}
            // moves to month 12, then month 1 of the next year, then month 2, on day 1. A
            // candidate already in a listed month is returned untouched, day included.
            return datetime;
        }

        /// <summary>
        /// 週数で月を変更するわ
        /// </summary>
        /// <param name="datetime">比較対象時間</param>
        /// <param name="rec">一時停止プラグインレコード</param>
        /// <returns>補正後時間</returns>
        private DateTime CorrectionHowWeek(DateTime datetime, PluginRecord rec)
        {
            //週単位の設定がなければその時間に一時停止する日
            if (!rec.Flags.HasFlag(PausePluginFlags.ENABLE_WEEK))
            {
                // Shares ENABLE_WEEK with CorrectionWeek, so that one flag turns on both
                // week-of-month and weekday matching.
                return datetime;
            }
            //すべての何週目指定の場合、時刻補正のみでおｋよ
            else if (rec.Flags.HasFlag(PausePluginFlags.ALL_HOWWEEK))
            {
                return datetime;
            }
            //週目指定がない場合は変更なし
            else if (!(rec.HowWeeks?.Any() ?? false))
            {
                return datetime;
            }
            //月の末日
            int lastday = new DateTime(datetime.Year, datetime.Month, 1).AddMonths(1).AddDays(-1).Day;
            //末週の設定
            bool existsLastWeek = rec.HowWeeks.Any(v => v == 9);
            //所望の週にたどり着くまで1⽇づつ進めていくスタイル
            while(true)
            {
                //所望の日であればもうそれまでよ
                if(rec.HowWeeks.Contains((int)Math.Ceiling((decimal)datetime.Day / 7)) || existsLastWeek && (lastday - 6 <= datetime.Day) && (datetime.Day <= lastday))
                {
                    // The week number is ceil(day / 7): days 1–7 are week 1, 8–14 week 2, 22–28
                    // week 4 and 29–31 week 5. The value 9 stands for the last seven days of the
                    // month the candidate had on entry; with lastday 30, that is days 24–30.
                    // Example: day 10 with HowWeeks {4} advances to day 22.
                    break;
                }
                //1⽇後に設定
                datetime = datetime.AddDays(1);
            }
            // AddDays moves only the date, so the time of day from CorrectionTime is kept.
            return datetime;
        }

        /// <summary>
        /// 曜日で一時停止する時間を変更するわ
        /// </summary>
        /// <param name="datetime">比較対象時間</param>
        /// <param name="rec">一時停止プラグインレコード</param>
        /// <returns>補正後時間</returns>
        private DateTime CorrectionWeek(DateTime datetime, PluginRecord rec)
        {
            //週単位の設定がなければその時間に一時停止する日
            if (!rec.Flags.HasFlag(PausePluginFlags.ENABLE_WEEK))
            {
                return datetime;
            }
            //すべての曜日指定の場合、時刻補正のみでおｋよ
            else if (rec.Flags.HasFlag(PausePluginFlags.ALL_WEEK))
            {
                return datetime;
            }
            //曜日指定がない場合は変更なし
            else if (!(rec.Weeks?.Any() ?? false))
            {
                return datetime;
            }
            //所望の曜日にたどり着くまで1⽇づつ進めていくスタイル
            while(!rec.Weeks.Contains(datetime.DayOfWeek))
            {
                //1⽇後に設定
                datetime = datetime.AddDays(1);
            }
            // Advances one day at a time to the next listed weekday, so at most six days are added
            // when a listed value is a real DayOfWeek; a candidate already on a listed weekday is
            // unchanged.
            return datetime;
        }

        /// <summary>
        /// 日付で一時停止する時間を変更するわ
        /// </summary>
        /// <param name="datetime">比較対象時間</param>
        /// <param name="rec">一時停止プラグインレコード</param>
        /// <returns>補正後時間</returns>
        private DateTime CorrectionDay(DateTime datetime, PluginRecord rec)
        {
            //日単位の設定がなければその時間に一時停止する日
            if (!rec.Flags.HasFlag(PausePluginFlags.ENABLE_DAY))
            {
                return datetime;
            }
            //すべての日指定の場合、時刻補正のみでおｋよ
            else if (rec.Flags.HasFlag(PausePluginFlags.ALL_DAY))
            {
                return datetime;
            }
            //日指定がない場合は変更なし
            else if (!(rec.Days?.Any() ?? false))
            {
                return datetime;
            }
            //月の末日
            int lastday = new DateTime(datetime.Year, datetime.Month, 1).AddMonths(1).AddDays(-1).Day;
            //末日の設定
            bool existsLastDay = rec.Days.Any(v => v == 99);
            //所望の日にたどり着くまで1⽇づつ進めていくスタイル
            while (true)
            {
                //所望の日か末日指定で最終日であればもうそれまでよ
                if (rec.Days.Contains(datetime.Day) || existsLastDay && datetime.Day == lastday)
                {
                    // A listed day number matches directly, and 99 matches the last day of the
                    // month the candidate had on entry. Example: lastday 30 with Days {99} stops
                    // on day 30; Days {5} starting from day 20 moves on to day 5 of the next
                    // month.
                    break;
                }
                //1⽇後に設定
                datetime = datetime.AddDays(1);
            }
            return datetime;
        }

        /// <summary>
        /// Returns false when no message is fetched or none passes; each filter's value is expanded
        /// against variableParameters again for every message.
        /// </summary>
        internal bool CheckMailData(IMailProvider provider, PluginRecord rec, IDictionary<string, object> variableParameters = null)
        {
            // A fetched message must match every filter; the first one that does makes the whole
            // check true.
            foreach (var message in provider.GetMessages())
            {
                // Starts true and is only narrowed by &= or set false, so a message fails only
                // through a filter that rejects it.
                bool isMatch = true;
                foreach (var filter in rec.MailFilterData)
                {
                    //条件式対象の値
                    object compareValue = null;
                    //比較対象を割り出し
                    switch (filter.FilterType)
                    {
                        case MailTargetTypes.From:
                            compareValue = message.From;
                            break;
                        case MailTargetTypes.Cc:
                            compareValue = message.Cc;
                            break;
                        case MailTargetTypes.Bcc:
                            compareValue = message.Bcc;
                            break;
                        case MailTargetTypes.Subject:
                            compareValue = message.Subject;
                            break;
                        case MailTargetTypes.Body:
                            compareValue = message.Body;
                            break;
                        case MailTargetTypes.Attachment:
                            compareValue = message.Attachment;
                            break;
                        default:
                            // An unknown FilterType aborts the whole check rather than skipping
                            // that filter.
                            throw new NotSupportedException($"{filter.FilterType}");
                    }
                    //比較対象が存在しない場合は条件不一致として終了ですわ
                    if(compareValue == null)
                    {
                       // A missing field rejects this message only.
                       isMatch = false;
                       // Leaves the filter loop, so later filters are not evaluated for this
                       // message.
                       break;
                    }
                    //条件設定値を取得しておくわ
                    var filterValue = CAPluginUtils.GetVarExpansionString(filter.Value, variableParameters);
                    //対象の値
                    switch (compareValue)
                    {
                        //単体の場合はいたってシンプルな処理で済むわね
                        case string single:
                            // A single-valued field such as the subject is tested once with the
                            // filter's condition.
                            isMatch &= CheckFilterValue(filter.ConditionType, filterValue, single);
                            break;
                        //複数の場合
                        case IEnumerable<string> multiple:
                            //検索条件が「1つでも含まれている」場合の処理
                            if (OsAttribute.GetEnumValueAttribute<MailConditionAttribute>(filter.ConditionType, true).IsAny)
                            {
                                // IsAny conditions need one passing entry, and an empty list gives
                                // false. Example: a Cc of two addresses under Contains passes if
                                // either address contains the value.
                                isMatch &= multiple.Select(v => CheckFilterValue(filter.ConditionType, filterValue, v)).Any(b => b);
                            }
                            else
                            {
                                // Other conditions need every entry to pass, and an empty list
                                // passes, because All over nothing is true. Example: NotContains
                                // passes only if no address contains the value.
                                isMatch &= multiple.Select(v => CheckFilterValue(filter.ConditionType, filterValue, v)).All(b => b);
                            }
                            // A compare value that is neither a string nor a sequence of strings
                            // matches no case here and leaves isMatch unchanged.
                            break;
                    }
                }
                if (isMatch)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 検索条件を満たしているか判定するわ
        /// </summary>
        private bool CheckFilterValue(MailConditionTypes conditionType, string filterValue, string value)
        {
            // Comparisons are ordinal and case-sensitive: Same uses string.Equals and Contains
            // uses string.Contains. The Not variants call back with the positive condition and
            // negate its result, so each stays the exact opposite of its positive form.
            switch (conditionType)
            {
                case MailConditionTypes.Same:
                    return value.Equals(filterValue);
                case MailConditionTypes.NotSame:
                    return !CheckFilterValue(MailConditionTypes.Same, filterValue, value);
                case MailConditionTypes.Contains:
                    return value.Contains(filterValue);
                case MailConditionTypes.NotContains:
                    return !CheckFilterValue(MailConditionTypes.Contains, filterValue, value);
                default:
                    // Any other condition type aborts the check.
                    throw new NotSupportedException($"{conditionType}");
            }
        }

        /// <summary>
        /// Spans in descending order; Action pairs each with the next one, using the larger span as
        /// the remaining-time threshold and the smaller as the sleep length, so the last entry
        /// serves only as a sleep.
        /// </summary>
        private long[] TickList = new[]
        {
            TimeSpan.FromDays(1).Ticks,
            TimeSpan.FromHours(1).Ticks,
            TimeSpan.FromMinutes(1).Ticks,
            TimeSpan.FromSeconds(1).Ticks,
        };
    }
}
