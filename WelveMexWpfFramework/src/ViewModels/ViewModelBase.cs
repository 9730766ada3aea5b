/*
 * Common base for view models. The constructor runs InitializeViewModel, which installs a default
 * error handler that shows a message dialog and can shut the application down. Dispose runs
 * FinalizeViewModel, then disposes every recorded event subscription token and the reactive
 * disposables. Services arrive through Unity property injection, so they are still null while the
 * constructor runs.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Runtime;
using System.Windows;
using WelveMex.Logging;
using WelveMex.Wpf.Framework.DependencyInjections;
using WelveMex.Wpf.Framework.Exceptions;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.PubSubEvents;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;

namespace WelveMex.Wpf.Framework.ViewModels;

public abstract class ViewModelBase : BindableBase, IRegionMemberLifetime, IDisposable
{
    /// <summary>
    /// Every token from SubscriptionEvent is pushed here; ReleaseSubscriber pops and disposes them
    /// in reverse order of subscription.
    /// </summary>
    protected Stack<SubscriptionToken> SubscriptionTokens { get; private set; } = new Stack<SubscriptionToken>();
    /// <summary>
    /// Created lazily through ReactiveDisposable; it stays null if nothing asks for it, and Dispose
    /// then skips it.
    /// </summary>
    protected CompositeDisposable? _reactiveDisposable;

    protected ViewModelBase()
    {
        try
        {
            // Virtual call from the base constructor: overrides run before the derived constructor
            // body and before any Dependency properties are injected.
            this.InitializeViewModel();
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
    }

    public virtual void Dispose()
    {
        try
        {
            this.FinalizeViewModel();
        }
        catch (Exception ex)
        {
            this.FatalErrorRaised(ex);
        }
        // Runs after FinalizeViewModel so that hook can still use subscriptions and reactive
        // resources. It also runs when the hook has thrown and the error has been reported.
        this.ReleaseSubscriber();
        this.ReactiveDisposable?.Dispose();
    }

    #region IDependency

    /// <summary>
    /// Set by Unity property injection after construction, so this and the other injected services
    /// are null inside the constructor and InitializeViewModel.
    /// </summary>
    [Dependency]
    public IRegionManager RegionManager { get; set; }

    [Dependency]
    public IEventAggregator EventAggregator { get; set; }

    [Dependency]
    public IDialogService DialogService { get; set; }

    [Dependency]
    public Services.ICommonDialogService CommonDialogService { get; set; }

    [Dependency]
    public IDispatcherWrapper Dispatcher { get; set; }

    #endregion // IDependency

    /// <summary>
    /// Created on first access; subclasses add subscriptions with AddTo(ReactiveDisposable) so
    /// Dispose tears them down.
    /// </summary>
    protected CompositeDisposable ReactiveDisposable => _reactiveDisposable ??= new CompositeDisposable();

    /// <summary>
    /// False means Prism removes the view from its region when it is deactivated;
    /// NavigationalViewModelBase returns true instead.
    /// </summary>
    public virtual bool KeepAlive => false;

    /// <summary>
    /// Installed by InitializeViewModel and invoked by ErrorHandler. Subclasses may replace it; if
    /// it is null, errors passed to ErrorHandler are dropped.
    /// </summary>
    public Action<Exception, string> ErrorHandlerAction { get; set; }

    protected virtual void InitializeViewModel()
    {
        // The lambda reads DialogService when it is called, not when it is created, so it works
        // even though injection happens after this assignment.
        this.ErrorHandlerAction = (e, title) =>
        {
            var requireExit = false;

            var dtitle = title ?? "";
            var cTitle = $"[エラー]{dtitle}";
            string? message = null;
            // A MessageException's text is shown as is, with a title prefix chosen by level. For
            // example, Warn with title "Save" gives "[警告]Save", Info gives just "Save", and other
            // levels keep the error prefix. Any other exception is logged and shown inside a
            // generic message.
            if (e is MessageException me)
            {
                message = e.Message;

                switch (me.Level)
                {
                    case MessageException.MessageLevel.Info: cTitle = dtitle; break;
                    case MessageException.MessageLevel.Warn: cTitle = $"[警告]{dtitle}"; break;
                    case MessageException.MessageLevel.Error: cTitle = $"[エラー]{dtitle}"; break;
                }
                requireExit = me.RequireExit;
            }
            else
            {
                OsLogger.Error(e);
                message = $"エラーが発生し処理が停止されました。{(e.Message != null ? ("[" + e.Message + "]") : "")}";
            }
            DialogService.ShowMessageDialog(message, cTitle);

            // ForceShutdownEvent is published before Shutdown(1) so subscribers can react while
            // the application is still running.
            if (requireExit)
            {
                this.PublisherEvent<ForceShutdownEvent, bool>(true);

                Application.Current.Shutdown(1);
            }
        };
    }

    protected virtual void FinalizeViewModel()
    {
    }

    /// <summary>
    /// リソースストリング取得
    /// </summary>
    /// <param name="resourceKey">リソースキー</param>
    /// <returns>リソースの値</returns>
    public string _s(object resourceKey)
    {
        // Yields null through GetResource when the key is missing or the value is not a string.
        return GetStrResource(resourceKey);
    }

    public T? GetResource<T>(object resourceKey)
    {
        try
        {
            // FindResource throws when the key is absent. That case and a value of the wrong type
            // both end with a warning log and default(T).
            if (Application.Current.FindResource(resourceKey) is T resource)
            {
                return resource;
            }
            else
            {
                OsLogger.Warn(new ResourceReferenceKeyNotFoundException());
            }
        }
        catch (Exception ex)
        {
            OsLogger.Warn(ex);
        }

        return default;
    }

    /// <summary>
    /// 文字列リソースストリング取得
    /// </summary>
    /// <param name="resourceKey">リソースキー</param>
    /// <returns>リソースの値</returns>
    public string GetStrResource(object resourceKey)
    {
        return GetResource<string>(resourceKey);
    }

    public void ErrorHandler(Exception e, string? title = null)
    {
        ErrorHandlerAction?.Invoke(e, title);
    }

    public void FatalErrorRaised(Exception e)
    {
        // Logs, then requests shutdown with exit code 1; unlike ErrorHandler, no dialog is shown.
        OsLogger.Fatal(e);

        // アプリケーションは続行不可
        Application.Current.Shutdown(1);
    }

    /// <summary>
    /// イベントの購読
    /// </summary>
    protected void SubscriptionEvent<TEventType>(Action action, ThreadOption optThread = ThreadOption.PublisherThread) where TEventType : PubSubEvent, new()
    {
        // Guards subscriptions made before property injection has supplied EventAggregator, such
        // as from InitializeViewModel.
        if (this.EventAggregator is null)
        {
            throw new InvalidOperationException("EventAggregatorが準備されていません。");
        }

        SubscriptionTokens.Push(EventAggregator.GetEvent<TEventType>().Subscribe(action, optThread));
    }

    /// <summary>
    /// イベントの購読
    /// </summary>
    protected void SubscriptionEvent<TEventType, TPayload>(Action<TPayload> action, ThreadOption optThread = ThreadOption.PublisherThread) where TEventType : PubSubEvent<TPayload>, new()
    {
        if (this.EventAggregator is null)
        {
            throw new InvalidOperationException("EventAggregatorが準備されていません。");
        }

        SubscriptionTokens.Push(EventAggregator.GetEvent<TEventType>().Subscribe(action, optThread));
    }

    protected void PublisherEvent<TEventType>() where TEventType : PubSubEvent, new()
    {
        // Requires EventAggregator to be injected already; this method has no guard like the one
        // in SubscriptionEvent.
        EventAggregator
            .GetEvent<TEventType>()
            .Publish();
    }

    protected void PublisherEvent<TEventType, TPayload>(TPayload payload) where TEventType : PubSubEvent<TPayload>, new()
    {
        EventAggregator
            .GetEvent<TEventType>()
            .Publish(payload);
    }

    protected void ReleaseSubscriber()
    {
        while (SubscriptionTokens.Count > 0)
        {
            // Each token is popped before it is disposed, so a failing token is logged and dropped
            // and the loop still empties the stack.
            var subscriptionToken = SubscriptionTokens.Pop();
            try
            {
                subscriptionToken?.Dispose();
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
            }
        }
    }
}
