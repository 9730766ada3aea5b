using System;
using System.Linq;

namespace WelveMex.PausePlugin.ViewModels
{
    /// <summary>
    /// 指定時間の設定 (Record.StartDate, Flags, Months, HowWeeks, Weeks, Days)
    /// </summary>
    public class SpecifiedTimeViewModel : PauseTypeViewModelBase
    {
        public SpecifiedTimeViewModel(PluginRecord record) : base(record)
        {
            Months = Enumerable.Range(1, 12).Select(m => new CheckItem<int>($"{m}月", m, record.Months)).ToArray();
            // 9 = 最終週
            HowWeeks = Enumerable.Range(1, 5).Select(w => new CheckItem<int>($"第{w}週", w, record.HowWeeks))
                .Append(new CheckItem<int>("最終週", 9, record.HowWeeks)).ToArray();
            Weeks = Enum.GetValues(typeof(DayOfWeek)).OfType<DayOfWeek>()
                .Select(d => new CheckItem<DayOfWeek>("日月火水木金土".Substring((int)d, 1), d, record.Weeks)).ToArray();
            // 99 = 末日
            Days = Enumerable.Range(1, 31).Select(d => new CheckItem<int>($"{d}日", d, record.Days))
                .Append(new CheckItem<int>("末日", 99, record.Days)).ToArray();
        }

        public bool EnableMonth { get => GetFlag(PausePluginFlags.ENABLE_MONTH); set => SetFlag(PausePluginFlags.ENABLE_MONTH, value); }
        public bool AllMonth { get => GetFlag(PausePluginFlags.ALL_MONTH); set => SetFlag(PausePluginFlags.ALL_MONTH, value); }
        public bool EnableWeek { get => GetFlag(PausePluginFlags.ENABLE_WEEK); set => SetFlag(PausePluginFlags.ENABLE_WEEK, value); }
        public bool AllHowWeek { get => GetFlag(PausePluginFlags.ALL_HOWWEEK); set => SetFlag(PausePluginFlags.ALL_HOWWEEK, value); }
        public bool AllWeek { get => GetFlag(PausePluginFlags.ALL_WEEK); set => SetFlag(PausePluginFlags.ALL_WEEK, value); }
        public bool EnableDay { get => GetFlag(PausePluginFlags.ENABLE_DAY); set => SetFlag(PausePluginFlags.ENABLE_DAY, value); }
        public bool AllDay { get => GetFlag(PausePluginFlags.ALL_DAY); set => SetFlag(PausePluginFlags.ALL_DAY, value); }

        public CheckItem<int>[] Months { get; }
        public CheckItem<int>[] HowWeeks { get; }
        public CheckItem<DayOfWeek>[] Weeks { get; }
        public CheckItem<int>[] Days { get; }

        public override void Apply()
        {
            Record.Months = Checked(Months);
            Record.HowWeeks = Checked(HowWeeks);
            Record.Weeks = Checked(Weeks);
            Record.Days = Checked(Days);
        }

        private bool GetFlag(PausePluginFlags flag) => Record.Flags.HasFlag(flag);

        private void SetFlag(PausePluginFlags flag, bool value) => Record.Flags = value ? Record.Flags | flag : Record.Flags & ~flag;

        private static T[] Checked<T>(CheckItem<T>[] items) => items.Where(i => i.IsChecked).Select(i => i.Value).ToArray();

        /// <summary>
        /// 選択肢
        /// </summary>
        public class CheckItem<T>
        {
            public CheckItem(string label, T value, T[] selected)
            {
                Label = label;
                Value = value;
                IsChecked = selected?.Contains(value) ?? false;
            }

            public string Label { get; }
            public T Value { get; }
            public bool IsChecked { get; set; }
        }
    }
}
