/*
 * Base for region-navigated view models. It implements Prism's INavigationAware and
 * IConfirmNavigationRequest explicitly and forwards each callback to a protected virtual hook. Any
 * exception from a hook goes to FatalErrorRaised, which logs it and shuts the application down.
 * KeepAlive is overridden to true, so the view stays in its region after navigating away. By
 * default, an existing instance is never reused as a navigation target, and leaving is always
 * allowed.
 */
using System;
using WelveMex.Logging;
using Prism.Regions;

namespace WelveMex.Wpf.Framework.ViewModels;

public abstract class NavigationalViewModelBase : ViewModelBase, IConfirmNavigationRequest, INavigationAware
{
    #region IDisposable

    public override void Dispose()
    {
        base.Dispose();
    }

    public override bool KeepAlive => true;

    #endregion // IDisposable

    void INavigationAware.OnNavigatedTo(NavigationContext navigationContext)
    {
        try
        {
            this.EnterViewModel(navigationContext);
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
    }

    void INavigationAware.OnNavigatedFrom(NavigationContext navigationContext)
    {
        try
        {
            this.LeaveViewModel(navigationContext);
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
    }

    bool INavigationAware.IsNavigationTarget(NavigationContext navigationContext)
    {
        try
        {
            return this.IsReuseViewModel(navigationContext);
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
        // Reached only after an exception; false makes Prism create a new view instead of reusing
        // this one.
        return false;
    }

    void IConfirmNavigationRequest.ConfirmNavigationRequest(NavigationContext navigationContext, Action<bool> continuationCallback)
    {
        var result = true;

        try
        {
            result = this.CanNavigatingRequest(navigationContext);
        }
        catch (Exception ex)
        {
            // A failing check blocks the navigation. The callback is still invoked below so Prism
            // gets an answer either way.
            result = false;
            this.FatalErrorRaised(ex);
        }

        continuationCallback.Invoke(result);
    }

    #region Override Methods

    /// <summary>
    /// ナビゲート時処理
    /// </summary>
    /// <param name="navigationContext">ナビゲートコンテキスト</param>
    protected virtual void EnterViewModel(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// View再利用判定
    /// </summary>
    /// <param name="navigationContext">ナビゲートコンテキスト</param>
    protected virtual bool IsReuseViewModel(NavigationContext navigationContext)
    {
        // Default false: Prism finds no reusable instance and creates a new view for each
        // navigation to this view type.
        return false;
    }

    /// <summary>
    /// 別Viewへのナビゲート時処理
    /// </summary>
    /// <param name="navigationContext">ナビゲートコンテキスト</param>
    protected virtual void LeaveViewModel(NavigationContext navigationContext)
    {
    }

    /// <summary>
    /// 別Viewへのナビゲートリクエスト判定
    /// </summary>
    /// <param name="navigationContext">ナビゲートコンテキスト</param>
    protected virtual bool CanNavigatingRequest(NavigationContext navigationContext)
    {
        // Default allows every navigation away from this view.
        return true;
    }

    #endregion // Override Methods
}
