/*
 * Base view model for Prism dialogs that show a configurable set of standard buttons. The
 * constructor wires eight commands, each gated by its own Enable property, and OnDialogOpened
 * reads the Caption, Buttons and DefaultButton parameters to set the title and fill
 * DisplayButtons, which pairs each shown button with its command and default and cancel flags.
 * When a command runs, its handler builds a Prism DialogResult and raises a close request; OK, Yes
 * and Close also attach the parameters returned by the overridable Apply. Exceptions in any
 * handler go to ErrorHandler instead of propagating.
 */
using System;
using System.Reactive.Disposables;
using System.Reflection;

using WelveMex.Common;
using WelveMex.Wpf.Framework.Services.Dialogs;

using Prism.Services.Dialogs;

using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.Wpf.Framework.ViewModels.Dialogs;

/// <summary>
/// 一般的な"はい"と”いいえ”ボタンを持つダイアログのViewModelの基底クラスです。
/// </summary>
public abstract class CommonDialogViewModelBase : DialogViewModelBase
{
    public CommonDialogViewModelBase() : base()
    {
        DisplayButtons = new ReactiveCollection<ButtonData>().AddTo(ReactiveDisposable);

        // Each Enable property starts true and ToReactiveCommand ties the command's ability to
        // execute to it, so setting EnableOk.Value to false disables OkCommand; the same pattern
        // repeats for all eight buttons, and every object is added to ReactiveDisposable.
        EnableOk = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        OkCommand = EnableOk.ToReactiveCommand().AddTo(ReactiveDisposable);
        // This subscription is what makes executing the command call OnOk, so subclasses change
        // the behaviour by overriding OnOk.
        OkCommand.Subscribe(OnOk).AddTo(ReactiveDisposable);

        EnableCancel = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        CancelCommand = EnableCancel.ToReactiveCommand().AddTo(ReactiveDisposable);
        CancelCommand.Subscribe(OnCancel).AddTo(ReactiveDisposable);

        EnableAbort = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        AbortCommand = EnableAbort.ToReactiveCommand().AddTo(ReactiveDisposable);
        AbortCommand.Subscribe(OnAbort).AddTo(ReactiveDisposable);

        EnableRetry = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        RetryCommand = EnableRetry.ToReactiveCommand().AddTo(ReactiveDisposable);
        RetryCommand.Subscribe(OnRetry).AddTo(ReactiveDisposable);

        EnableIgnore = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        IgnoreCommand = EnableIgnore.ToReactiveCommand().AddTo(ReactiveDisposable);
        IgnoreCommand.Subscribe(OnIgnore).AddTo(ReactiveDisposable);

        EnableYes = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        YesCommand = EnableYes.ToReactiveCommand().AddTo(ReactiveDisposable);
        YesCommand.Subscribe(OnYes).AddTo(ReactiveDisposable);

        EnableNo = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        NoCommand = EnableNo.ToReactiveCommand().AddTo(ReactiveDisposable);
        NoCommand.Subscribe(OnNo).AddTo(ReactiveDisposable);

        EnableClose = new ReactiveProperty<bool>(true).AddTo(ReactiveDisposable);
        CloseCommand = EnableClose.ToReactiveCommand().AddTo(ReactiveDisposable);
        CloseCommand.Subscribe(OnClose).AddTo(ReactiveDisposable);
    }

    /// <summary>
    /// Filled by SetButtons in a fixed order; each entry carries the label, command and flags for
    /// one button.
    /// </summary>
    public ReactiveCollection<ButtonData> DisplayButtons { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableOk { get; }

    /// <summary>
    /// OKボタンのコマンドです。
    /// </summary>

    public ReactiveCommand OkCommand { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableCancel { get; }

    /// <summary>
    /// キャンセルボタンのコマンドです。
    /// </summary>

    public ReactiveCommand CancelCommand { get; private set; }


    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableAbort { get; }

    /// <summary>
    /// 中止ボタンのコマンドです。
    /// </summary>
    public ReactiveCommand AbortCommand { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableRetry { get; }

    /// <summary>
    /// 再試行ボタンのコマンドです。
    /// </summary>
    public ReactiveCommand RetryCommand { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableIgnore { get; }

    /// <summary>
    /// 無視ボタンのコマンドです。
    /// </summary>
    public ReactiveCommand IgnoreCommand { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableYes { get; }

    /// <summary>
    /// はいボタンのコマンドです。
    /// </summary>
    public ReactiveCommand YesCommand { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableNo { get; }

    /// <summary>
    /// いいえボタンのコマンドです。
    /// </summary>
    public ReactiveCommand NoCommand { get; private set; }

    /// <summary>
    /// ボタンの有効性を示します。
    /// </summary>

    public ReactiveProperty<bool> EnableClose { get; }

    /// <summary>
    /// 閉じるボタンのコマンドです。
    /// </summary>
    public ReactiveCommand CloseCommand { get; private set; }

    /// <summary>
    /// Apply runs before RaiseRequestClose, so if Apply throws, the error goes to ErrorHandler and
    /// no close is requested.
    /// </summary>
    protected virtual void OnOk()
    {
        try
        {
            var result = new DialogResult(ButtonResult.OK, Apply());
            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }
    /// <summary>
    /// Closes with ButtonResult.Cancel and no parameters, so Apply is not called; Abort, Retry,
    /// Ignore and No follow the same pattern with their own result.
    /// </summary>
    protected virtual void OnCancel()
    {
        try
        {
            var result = new DialogResult(ButtonResult.Cancel);

            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    protected virtual void OnAbort()
    {
        try
        {
            var result = new DialogResult(ButtonResult.Abort);

            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }
    protected virtual void OnRetry()
    {
        try
        {
            var result = new DialogResult(ButtonResult.Retry);

            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }
    protected virtual void OnIgnore()
    {
        try
        {
            var result = new DialogResult(ButtonResult.Ignore);

            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    /// <summary>
    /// Like OnOk, Yes sends Apply's parameters with its result.
    /// </summary>
    protected virtual void OnYes()
    {
        try
        {
            var result = new DialogResult(ButtonResult.Yes, Apply());
            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    protected virtual void OnNo()
    {
        try
        {
            var result = new DialogResult(ButtonResult.No);
            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    /// <summary>
    /// The Close button reports ButtonResult.Cancel, the same as Cancel, but unlike Cancel it calls
    /// Apply and includes its parameters.
    /// </summary>
    protected virtual void OnClose()
    {
        try
        {
            var result = new DialogResult(ButtonResult.Cancel, Apply());
            RaiseRequestClose(result);
        }
        catch(Exception ex)
        {
            ErrorHandler(ex);
        }
    }

    /// <summary>
    /// The title comes from the Caption parameter when present, otherwise from the entry assembly's
    /// AssemblyTitleAttribute; the button list is then built from the same parameters.
    /// </summary>
    protected override void OnDialogOpened(IDialogParameters parameters)
    {
        if(parameters.TryGetValue<string>("Caption", out var caption))
        {
            Title = caption;
        }
        else
        {
            Title = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>().Title;
        }
        SetButtons(parameters);
    }

    private void SetButtons(IDialogParameters parameters)
    {
        // With no Buttons parameter the set is DialogButtons.Close, and the default-button steps
        // below run against that value.
        if(!parameters.TryGetValue<DialogButtons>("Buttons", out var buttons))
        {
            buttons = DialogButtons.Close;
        }

        // デフォルトボタンを取得
        if(!parameters.TryGetValue<ButtonResult>("DefaultButton", out var defaultBtn))
        {
            // ダイアログパラメータから取得できなかったら
            // ボタン一覧から先頭を取得してみる

            var defaultNum = (DialogButtons)OsMath.GetLSB((uint)buttons);

            // Runs only when no DefaultButton parameter was given; the value from OsMath.GetLSB,
            // cast back to DialogButtons, is mapped to the matching ButtonResult, and anything
            // else, Close included, becomes None so the attribute lookup below gets a chance.
            defaultBtn = defaultNum switch
            {
                DialogButtons.OK => ButtonResult.OK,
                DialogButtons.Cancel => ButtonResult.Cancel,
                DialogButtons.Abort => ButtonResult.Abort,
                DialogButtons.Retry => ButtonResult.Retry,
                DialogButtons.Ignore => ButtonResult.Ignore,
                DialogButtons.Yes => ButtonResult.Yes,
                DialogButtons.No => ButtonResult.No,
                _ => ButtonResult.None
            };
        }

        // ボタンの数値を取得できていなかったら
        // 列挙値の属性からデフォルトボタンを取得してみる
        if(defaultBtn == ButtonResult.None)
        {
            // Reached both when the mapping above gave None and when the caller passed
            // DefaultButton as None; a missing DefaultButtonAttribute on the Buttons value, or one
            // naming None, leaves defaultBtn at None.
            var defBtn = OsAttribute.GetEnumValueAttribute<DefaultButtonAttribute>(buttons, true)?.DefaultButton ?? ButtonResult.None;

            if(defBtn != ButtonResult.None)
            {
                defaultBtn = defBtn;
            }
        }

        // 両方ダメだったら"閉じる"ボタンをデフォルトにする
        // デフォルトのDialogResultは0


        // 追加するボタンを判定してボタン一覧に書き込んでいく

        if(buttons.HasFlag(DialogButtons.Yes))
        {
            // Buttons are added in the order Yes, No, OK, Cancel, Abort, Retry, Ignore, Close
            // whatever the flag order, and IsDefault is set on the entry whose result equals
            // defaultBtn.
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "はい",
                Command = this.YesCommand,
                IsDefault = defaultBtn == ButtonResult.Yes
            });
        }

        // No is marked IsCancel only when the set has no Cancel button, e.g. Yes|No marks No,
        // while Yes|No|Cancel marks Cancel instead.
        if(buttons.HasFlag(DialogButtons.No))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "いいえ",
                Command = this.NoCommand,
                IsDefault = defaultBtn == ButtonResult.No,
                IsCancel = !buttons.HasFlag(DialogButtons.Cancel),
            });
        }

        if(buttons.HasFlag(DialogButtons.OK))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "OK",
                Command = this.OkCommand,
                IsDefault = defaultBtn == ButtonResult.OK
            });
        }

        if(buttons.HasFlag(DialogButtons.Cancel))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "キャンセル",
                Command = this.CancelCommand,
                IsDefault = defaultBtn == ButtonResult.Cancel,
                IsCancel = true
            });
        }

        // Abort is also marked IsCancel, so a set with both Cancel and Abort has two entries
        // flagged for cancel.
        if(buttons.HasFlag(DialogButtons.Abort))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "中止",
                Command = this.AbortCommand,
                IsDefault = defaultBtn == ButtonResult.Abort,
                IsCancel = true
            });
        }

        if(buttons.HasFlag(DialogButtons.Retry))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "再試行",
                Command = this.RetryCommand,
                IsDefault = defaultBtn == ButtonResult.Retry
            });
        }

        if(buttons.HasFlag(DialogButtons.Ignore))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "無視",
                Command = this.IgnoreCommand,
                IsDefault = defaultBtn == ButtonResult.Ignore
            });
        }

        // Close becomes the default when the parameter, the flag mapping and the attribute all
        // left defaultBtn at None; if Close is not in the set in that case, no entry is default.
        if(buttons.HasFlag(DialogButtons.Close))
        {
            this.DisplayButtons.Add(new ButtonData()
            {
                Content = "閉じる",
                Command = this.CloseCommand,
                IsDefault = defaultBtn == ButtonResult.None,
                IsCancel = true
            });
        }

    }

    /// <summary>
    /// Override to return values the caller receives with OK, Yes and Close results; the base
    /// returns an empty parameter set, and an exception thrown here is routed to ErrorHandler by
    /// those handlers.
    /// </summary>
    protected virtual IDialogParameters Apply()
    {
        return new Prism.Services.Dialogs.DialogParameters();
    }
    /// <summary>
    /// Data for one shown button: label text, the command it runs, and whether it is the default
    /// and cancel button.
    /// </summary>
    public class ButtonData
    {
        public string Content { get; set; }
        public ReactiveCommand Command { get; set; }
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }
}
