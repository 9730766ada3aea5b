/*
 * Edits a SleepRecord's wait time by splitting it into a whole-second time-of-day part and a
 * separate millisecond part, then recombining them when the dialog applies. Validation errors from
 * either part drive HasErrors, which in turn enables or disables the OK action.
 */
using System;
using WelveMex.ClickerAce.Builtin.Plugin.Commons.ViewModels;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.Validator.Numerics;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Builtin.Plugin.Sleep.ViewModels
{
    public class SleepViewModel : BuiltinEditDialogBaseViewModel<SleepRecord>
    {
        public SleepViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/SleepPlugin";

            Time = new ReactiveProperty<DateTime?>().AddTo(ReactiveDisposer);
            MilliSeconds = new ReactiveProperty<int?>().AddTo(ReactiveDisposer);

            // HasErrors turns true as soon as either property reports a validation error, and it
            // starts out false.
            HasErrors = new [] { Time.ObserveHasErrors, MilliSeconds.ObserveHasErrors }
                .CombineLatestValuesAreAllFalse()
                .Inverse()
                .ToReadOnlyReactivePropertySlim(false)
                .AddTo(ReactiveDisposer);
            HasErrors.Subscribe(r => CanExecuteOk = !r).AddTo(ReactiveDisposer);
        }

        public ReactiveProperty<DateTime?> Time { get; }
        [IntegerValidator(ErrorMessage = "数値を指定してください。")]
        [IntegerRangeValidator(0, 999, ErrorMessage = "0～999までの範囲で指定してください。")]
        public ReactiveProperty<int?> MilliSeconds { get; }
        public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            if (IsNew == false)
            {
                // Drops the sub-second ticks so Time holds whole seconds; for 00:01:05.250, Time
                // shows 00:01:05 and MilliSeconds shows 250.
                Time.Value = new DateTime().AddTicks(Value.WaitTime.Ticks - (Value.WaitTime.Ticks % TimeSpan.TicksPerSecond));
                MilliSeconds.Value = Value.WaitTime.Milliseconds;
            }
        }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();
        }

        protected override SleepRecord Apply()
        {
            if (HasErrors.Value)
                return null;

            var ret = new SleepRecord();
            // Recombines both parts, so 00:01:05 plus 250 ms gives 00:01:05.250; a null Time
            // yields zero whatever the milliseconds are.
            ret.WaitTime = Time.Value?.Add(TimeSpan.FromMilliseconds(MilliSeconds.Value ?? 0)).TimeOfDay ?? TimeSpan.Zero;
            return ret;
        }
    }
}
