/*
 * View model for a message dialog with a checkbox. On open it reads the message, the checkbox
 * label and the initial checked state from the dialog parameters. When the dialog is applied, it
 * adds the current checked state to the result parameters. All three reactive properties are added
 * to ReactiveDisposable, so ViewModelBase.Dispose disposes them.
 */
using System;
using WelveMex.Wpf.Framework.Exceptions;
using Prism.Events;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.Wpf.Framework.ViewModels.Dialogs;

public class CheckableMessageDialogViewModel : CommonDialogViewModelBase
{
    public CheckableMessageDialogViewModel(IEventAggregator eventAggregator)
    {
        // DistinctUntilChanged suppresses notifications when the same value is set again.
        // RaiseLatestValueOnSubscribe pushes the current value to each new subscriber.
        Message = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
            .AddTo(ReactiveDisposable);

        CheckLabel = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe)
            .AddTo(ReactiveDisposable);

        IsChecked = new ReactivePropertySlim<bool>(mode: ReactivePropertyMode.DistinctUntilChanged | ReactivePropertyMode.RaiseLatestValueOnSubscribe, initialValue: false)
            .AddTo(ReactiveDisposable);
    }

    public ReactivePropertySlim<string> Message { get; }
    public ReactivePropertySlim<string> CheckLabel { get; }
    public ReactivePropertySlim<bool> IsChecked { get; }

    protected override void OnDialogOpened(IDialogParameters parameters)
    {
        base.OnDialogOpened(parameters);

        // Message is required; without it, ErrorHandler reports an ArgumentNullException and the
        // label and checked state keep their defaults.
        if (!parameters.TryGetValue<string>("Message", out var message))
        {
            ErrorHandler(new ArgumentNullException());
            return;
        }

        Message.Value = message;

        if (parameters.TryGetValue<string>("Label", out var label)) CheckLabel.Value = label;
        if (parameters.TryGetValue<bool>("IsChecked", out var isChecked)) IsChecked.Value = isChecked;
    }

    protected override IDialogParameters Apply()
    {
        var result = base.Apply();

        // If the base Apply returns null, a fresh parameter set is used so the checked state is
        // still returned.
        if (result is null) result = new DialogParameters();

        // Uses the same "IsChecked" key that OnDialogOpened reads, so a result can be passed back
        // in as parameters.
        result.Add("IsChecked", IsChecked.Value);

        return result;
    }
}
