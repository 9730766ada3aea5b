/*
 * Lets the user pick two run speeds as integer steps, one general and one for the mouse, and shows
 * each as a text label. OnDialogOpened loads both speeds from a two-element RunSpeed array. OnOk
 * returns them in the same order as a two-element Value array. The step bounds are exposed as
 * constant read-only properties for the view to bind to.
 */
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    public class SpeedChangeViewModel : CommonDialogViewModelBase
    {
        public SpeedChangeViewModel() : base()
        {
            // Step scale: 0 is normal, 10 is the top step and -4 the lowest. The mouse speed
            // defaults to step 9.
            NormalSpeed
                = new ReadOnlyReactivePropertySlim<int>(Observable.Return(0))
                    .AddTo(ReactiveDisposable);

            MouseNormalSpeed
                = new ReadOnlyReactivePropertySlim<int>(Observable.Return(9))
                    .AddTo(ReactiveDisposable);

            MaxSpeed
                = new ReadOnlyReactivePropertySlim<int>(Observable.Return(10))
                    .AddTo(ReactiveDisposable);

            MinSpeed
                = new ReadOnlyReactivePropertySlim<int>(Observable.Return(-4))
                    .AddTo(ReactiveDisposable);

            RunSpeed
                = new ReactivePropertySlim<int>(NormalSpeed.Value)
                    .AddTo(ReactiveDisposable);

            // Steps below 0 become fractions and steps above 0 become multiples, so -3 gives 1/4倍速
            // and 2 gives 3倍速. Steps 0 and 10 get their own fixed labels.
            SpeedText
                = RunSpeed
                    .Select(s => s == NormalSpeed.Value
                                ? "通常"
                                : s == MaxSpeed.Value
                                    ? "最高速"
                                    : s < NormalSpeed.Value
                                        ? $"1/{Math.Abs(s) + 1}倍速"
                                        : $"{s + 1}倍速")
                    .ToReadOnlyReactivePropertySlim()
                    .AddTo(ReactiveDisposable);

            MouseRunSpeed
                = new ReactivePropertySlim<int>(MouseNormalSpeed.Value)
                    .AddTo(ReactiveDisposable);

            // Uses the same thresholds as SpeedText and compares against NormalSpeed (0), so the
            // mouse default of 9 is labelled 10倍速.
            MouseSpeedText
                = MouseRunSpeed
                    .Select(s => s == NormalSpeed.Value
                                ? "通常"
                                : s == MaxSpeed.Value
                                    ? "最高速"
                                    : s < NormalSpeed.Value
                                        ? $"1/{Math.Abs(s) + 1}倍速"
                                        : $"{s + 1}倍速")
                    .ToReadOnlyReactivePropertySlim()
                    .AddTo(ReactiveDisposable);

            // OK is enabled from the start, and no value is checked here.
            EnableOk.Value = true;

        }

        public ReadOnlyReactivePropertySlim<int> NormalSpeed { get; }

        public ReadOnlyReactivePropertySlim<int> MouseNormalSpeed { get; }

        public ReadOnlyReactivePropertySlim<int> MaxSpeed { get; }

        public ReadOnlyReactivePropertySlim<int> MinSpeed { get; }

        public ReadOnlyReactivePropertySlim<bool> HasErrors { get; }

        public ReactivePropertySlim<int> RunSpeed { get; }

        public ReadOnlyReactivePropertySlim<string> SpeedText { get; }

        public ReactivePropertySlim<int> MouseRunSpeed { get; }

        public ReadOnlyReactivePropertySlim<string> MouseSpeedText { get; }

        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            // Both elements are read, so a RunSpeed array passed in needs at least two entries,
            // with the general speed first. If the key is absent the defaults stay.
            if (parameters is not null && parameters.ContainsKey("RunSpeed") && parameters.TryGetValue<int[]>("RunSpeed", out var speeds))
            {
                RunSpeed.Value = speeds[0];
                MouseRunSpeed.Value = speeds[1];
            }
        }

        protected override void OnOk()
        {
            try
            {
                // Index 0 holds the general speed and index 1 the mouse speed, the same order
                // OnDialogOpened reads.
                var r = new DialogResult(ButtonResult.OK, new DialogParameters()
                {
                    { "Value", new int[2] { RunSpeed.Value, MouseRunSpeed.Value } }
                });

                RaiseRequestClose(r);
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }
    }
}
