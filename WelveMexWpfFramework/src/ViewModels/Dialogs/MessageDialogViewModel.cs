/*
 * Message dialog view model that adds a required Message text to the common button dialog.
 */
using System;
using System.Reactive.Disposables;

using WelveMex.Wpf.Framework.Services.Dialogs;

using Prism.Services.Dialogs;

using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.Wpf.Framework.ViewModels.Dialogs;

/// <summary>
/// 簡易ダイアログの ViewModel クラスです。
/// </summary>
public class MessageDialogViewModel : CommonDialogViewModelBase
{
    /// <summary>
    /// コンストラクター
    /// </summary>
    public MessageDialogViewModel()
    {
        Message = new ReactivePropertySlim<string>().AddTo(ReactiveDisposable);       
    }

    /// <summary>
    /// メッセージの内容を示します。
    /// </summary>
    public ReactivePropertySlim<string> Message { get; }


    protected override void OnDialogOpened(IDialogParameters parameters)
    {
        // The base call runs first, so the title and buttons are set even when Message is missing.
        base.OnDialogOpened(parameters);


        // A missing Message parameter is reported to ErrorHandler as an ArgumentNullException, and
        // Message keeps its initial null value.
        if(!parameters.TryGetValue<string>(nameof(Message), out var message))
        {
            this.ErrorHandler(new ArgumentNullException());
            return;
        }
        Message.Value = message;
    }
}
