/*
 * Provides a templated WPF control that edits a TimeSpan through separate day, hour, minute,
 * second and millisecond properties. SelectedTime is the dependency property that holds the value.
 * Each part property reads one component of it, and writes by building a whole new TimeSpan with
 * that component replaced and assigning it to SelectedTime. The SelectedTime setter raises
 * PropertyChanged for every part, and the part setters raise it for SelectedTime, so bindings on
 * either side refresh. Changes that arrive through the dependency property system rather than the
 * CLR setter are routed back through that setter by the change callback. Static number lists,
 * filled once, supply choices shared by all instances.
 */
using WelveMex.Validator.Numerics;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.Wpf.Controls
{
    public class TimePicker : Control, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region public TimeSpan SelectedTime { get; set; }

        /// <summary>
        /// Defaults to zero and binds two-way by default, so a binding on SelectedTime writes edits
        /// back to its source without setting Mode=TwoWay. The callback runs when the stored value
        /// changes, including changes from bindings, styles or SetValue calls that never pass
        /// through the CLR setter.
        /// </summary>
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            "SelectedTime",
            typeof(TimeSpan),
            typeof(TimePicker),
            new FrameworkPropertyMetadata(
                TimeSpan.Zero,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (o, e) =>
                {
                    // The pattern checks cast the sender and the new value; the registration above
                    // fixes both types.
                    if (o is TimePicker c)
                        if (e.NewValue is TimeSpan newValue)
                            c.OnSelectedTimeChanged(newValue);
                }));

        public TimeSpan SelectedTime
        {
            get => (TimeSpan)GetValue(SelectedTimeProperty);
            set
            {
                // SetValue alone does not reach INotifyPropertyChanged listeners, so each part
                // property is announced afterwards. When the value is unchanged, WPF skips the
                // change callback, so re-entry from OnSelectedTimeChanged stops here.
                SetValue(SelectedTimeProperty, value);
                RaisePropertyChanged(nameof(SelectedDays));
                RaisePropertyChanged(nameof(SelectedHours));
                RaisePropertyChanged(nameof(SelectedMinutes));
                RaisePropertyChanged(nameof(SelectedSeconds));
                RaisePropertyChanged(nameof(SelectedMilliSeconds));
            }
        }

        #endregion

        #region public bool EnableDays { get; set; }

        public static readonly DependencyProperty EnableDaysProperty = DependencyProperty.Register(
            "EnableDays",
            typeof(bool),
            typeof(TimePicker),
            new PropertyMetadata(false));

        public bool EnableDays
        {
            get => (bool)GetValue(EnableDaysProperty);
            set => SetValue(EnableDaysProperty, value);
        }

        #endregion

        #region public bool EnableHours { get; set; }

        public static readonly DependencyProperty EnableHoursProperty = DependencyProperty.Register(
            "EnableHours",
            typeof(bool),
            typeof(TimePicker),
            new PropertyMetadata(true));

        public bool EnableHours
        {
            get => (bool)GetValue(EnableHoursProperty);
            set => SetValue(EnableHoursProperty, value);
        }

        #endregion

        #region public bool EnableMinutes { get; set; }

        public static readonly DependencyProperty EnableMinutesProperty = DependencyProperty.Register(
            "EnableMinutes",
            typeof(bool),
            typeof(TimePicker),
            new PropertyMetadata(true));

        public bool EnableMinutes
        {
            get => (bool)GetValue(EnableMinutesProperty);
            set => SetValue(EnableMinutesProperty, value);
        }

        #endregion

        #region public bool EnableSeconds { get; set; }

        public static readonly DependencyProperty EnableSecondsProperty = DependencyProperty.Register(
            "EnableSeconds",
            typeof(bool),
            typeof(TimePicker),
            new PropertyMetadata(true));

        public bool EnableSeconds
        {
            get => (bool)GetValue(EnableSecondsProperty);
            set
            {
                SetValue(EnableSecondsProperty, value);
                // EnableSecondsOrMilliSeconds is computed from this flag, so its listeners are
                // notified here; a change made through SetValue or a binding does not pass through
                // this setter.
                RaisePropertyChanged(nameof(EnableSecondsOrMilliSeconds));
            }
        }

        #endregion

        #region public bool EnableMilliSeconds { get; set; }

        public static readonly DependencyProperty EnableMilliSecondsProperty = DependencyProperty.Register(
            "EnableMilliSeconds",
            typeof(bool),
            typeof(TimePicker),
            new PropertyMetadata(false));

        public bool EnableMilliSeconds
        {
            get => (bool)GetValue(EnableMilliSecondsProperty);
            set
            {
                SetValue(EnableMilliSecondsProperty, value);
                RaisePropertyChanged(nameof(EnableSecondsOrMilliSeconds));
            }
        }

        #endregion

        #region public bool EnableSecondsOrMilliSeconds { get; }

        /// <summary>
        /// True only when both the seconds flag and the milliseconds flag are set; it is recomputed
        /// on each read, and both of those setters raise its change notice.
        /// </summary>
        public bool EnableSecondsOrMilliSeconds => EnableSeconds && EnableMilliSeconds;

        #endregion

        #region public ObservableCollection<int> Days { get; }

        /// <summary>
        /// Static, so every TimePicker shares one list; the static constructor fills it with 0 to
        /// 29.
        /// </summary>
        public static ObservableCollection<int> Days { get; } = new ObservableCollection<int>();

        #endregion

        #region public ObservableCollection<int> Hours { get; }

        public static ObservableCollection<int> Hours { get; } = new ObservableCollection<int>();
                
        #endregion

        #region public ObservableCollection<int> Minutes { get; }

        public static ObservableCollection<int> Minutes { get; } = new ObservableCollection<int>();
                
        #endregion

        #region public ObservableCollection<int> Seconds { get; }

        public static ObservableCollection<int> Seconds { get; } = new ObservableCollection<int>();

        #endregion

        #region public string SelectedDays { get; set; }

        [IntegerValidator(ErrorMessage = "数値として認識出来ません。")]
        public string SelectedDays
        {
            // Exposed as text so an input box can bind to it; the getter shows whole days, e.g.
            // 1.02:03:04 gives "1".
            get => SelectedTime.Days.ToString();
            set
            {
                // Text that does not parse as an integer is dropped without changing the time or
                // raising any notice.
                if (!int.TryParse(value, out var days))
                    return;

                // TimeSpan normalizes the parts, so any integer day count is accepted, even one
                // beyond the 0 to 29 choices; a total past the TimeSpan range throws.
                SelectedTime = new TimeSpan(
                    days: days,
                    hours: SelectedTime.Hours,
                    minutes: SelectedTime.Minutes,
                    seconds: SelectedTime.Seconds,
                    milliseconds: SelectedTime.Milliseconds);

                // The SelectedTime setter has already announced the part properties; this adds the
                // notice for SelectedTime itself to INotifyPropertyChanged listeners.
                RaisePropertyChanged(nameof(SelectedTime));
            }
        }

        #endregion

        #region public int SelectedHours { get; set; }

        public int SelectedHours
        {
            get => SelectedTime.Hours;
            set
            {
                // Out-of-range hours carry into days instead of failing: at 2 days, setting hours
                // to 25 gives 3 days 1 hour. A negative value lowers the total the same way.
                SelectedTime = new TimeSpan(
                    days: SelectedTime.Days,
                    hours: value,
                    minutes: SelectedTime.Minutes,
                    seconds: SelectedTime.Seconds,
                    milliseconds: SelectedTime.Milliseconds);

                RaisePropertyChanged(nameof(SelectedTime));
            }
        }

        #endregion

        #region public int SelectedMinutes { get; set; }

        public int SelectedMinutes
        {
            get => SelectedTime.Minutes;
            set
            {
                // Minutes carry the same way: setting 75 at 10:00 gives 11:15.
                SelectedTime = new TimeSpan(
                    days: SelectedTime.Days,
                    hours: SelectedTime.Hours,
                    minutes: value,
                    seconds: SelectedTime.Seconds,
                    milliseconds: SelectedTime.Milliseconds);

                RaisePropertyChanged(nameof(SelectedTime));
            }
        }

        #endregion

        #region public int SelectedSeconds { get; set; }

        public int SelectedSeconds
        {
            get => SelectedTime.Seconds;
            set
            {
                SelectedTime = new TimeSpan(
                    days: SelectedTime.Days,
                    hours: SelectedTime.Hours,
                    minutes: SelectedTime.Minutes,
                    seconds: value,
                    milliseconds: SelectedTime.Milliseconds);

                RaisePropertyChanged(nameof(SelectedTime));
            }
        }

        #endregion

        #region public int SelectedMilliSeconds { get; set; }

        public int SelectedMilliSeconds
        {
            get => SelectedTime.Milliseconds;
            set
            {
                // Milliseconds carry into seconds, so setting 1500 at 00:00:05 gives 00:00:06.5.
                SelectedTime = new TimeSpan(
                    days: SelectedTime.Days,
                    hours: SelectedTime.Hours,
                    minutes: SelectedTime.Minutes,
                    seconds: SelectedTime.Seconds,
                    milliseconds: value);

                RaisePropertyChanged(nameof(SelectedTime));
            }
        }

        #endregion

        /// <summary>
        /// Runs once before the type is first used, so the shared lists are filled exactly once.
        /// </summary>
        static TimePicker()
        {
            // default style property override.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TimePicker), new FrameworkPropertyMetadata(typeof(TimePicker)));

            // init selection
            Enumerable.Range(0, 30).ToList().ForEach(Days.Add);
            // Range(0, 24) yields 0 through 23, matching TimeSpan.Hours for a non-negative span.
            Enumerable.Range(0, 24).ToList().ForEach(Hours.Add);
            // One loop fills both Minutes and Seconds with 0 through 59.
            Enumerable.Range(0, 60).ToList().ForEach(i =>
            {
                Minutes.Add(i);
                Seconds.Add(i);
            });
        }

        /// <summary>
        /// Assigns the new value through the CLR setter so that outside changes also raise the
        /// part-property notices; SetValue then sees an equal value, so no further callback
        /// follows.
        /// </summary>
        private void OnSelectedTimeChanged(TimeSpan newValue) => SelectedTime = newValue;

        /// <summary>
        /// Leaving out the name uses the calling member's name; every call in this class passes an
        /// explicit name.
        /// </summary>
        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
