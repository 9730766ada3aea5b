/*
 * Base for Prism dialog view models. It implements IDialogAware explicitly and forwards each
 * callback to a protected virtual hook inside a try block. Exceptions from the open and close
 * hooks go to FatalErrorRaised, which shuts the application down. An exception from the can-close
 * check goes to ErrorHandler instead, and the dialog is then allowed to close. Subclasses close
 * the dialog by calling RaiseRequestClose.
 */
using WelveMex.Logging;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;

namespace WelveMex.Wpf.Framework.ViewModels;

public abstract class DialogViewModelBase : ViewModelBase, IDialogAware
{
    public DialogViewModelBase()
    {
    }

    public event Action<IDialogResult>? RequestClose;

    public virtual void RaiseRequestClose(IDialogResult? dialogResult = null)
    {
        // The dialog service listens on RequestClose; if nothing has subscribed, this call does
        // nothing. A null result is passed through unchanged.
        RequestClose?.Invoke(dialogResult);
    }

    private string _title;
    public virtual string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    private string _iconSource;
    public virtual string IconSource
    {
        get => _iconSource;
        set => SetProperty(ref _iconSource, value);
    }

    #region IDialogAware

    void IDialogAware.OnDialogOpened(IDialogParameters parameters)
    {
        try
        {
            OnDialogOpened(parameters);
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
    }

    protected virtual void OnDialogOpened(IDialogParameters parameters)
    {

    }

    void IDialogAware.OnDialogClosed()
    {
        try
        {
            OnDialogClosed();
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
    }

    bool IDialogAware.CanCloseDialog()
    {
        try
        {
            return CanCloseDialog();
        }
        catch (Exception ex)
        {
            this.ErrorHandler(ex);
        }
        // Reached only after an exception, so a failing CanCloseDialog still lets the dialog close
        // instead of holding it open.
        return true;
    }

    protected virtual bool CanCloseDialog()
    {
        return true;
    }

    protected virtual void OnDialogClosed()
    {
    }

    #endregion // IDialogAware
}
