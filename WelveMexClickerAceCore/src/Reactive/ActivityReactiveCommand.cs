/*
 * ReactiveCommand subclasses that also implement Prism's IActiveAware by mirroring the IsActive
 * state of another IActiveAware. Assigning Activity moves the IsActiveChanged handler from the old
 * source to the new one and copies the new source's current state; from then on the handler copies
 * every change. IsActive raises IsActiveChanged only when the stored value really changes. The
 * non-generic class fixes the parameter type to object and adds a parameterless Execute and an
 * Action-based Subscribe. Each constructor sets Activity only after the base ReactiveCommand
 * constructor has wired any can-execute source.
 */
using System;
using System.Reactive.Concurrency;
using Reactive.Bindings;
using Prism;

namespace WelveMex.ClickerAce.Core.Reactive
{
    /// <summary>
    /// プロパティの変更を通知し、アクティビティ状態を公開するReactiveCommad。
    /// </summary>
    public class ActivityReactiveCommand : ActivityReactiveCommand<object>
    {
        #region Constructors

        /// <summary>
        /// アクティビティを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public ActivityReactiveCommand(IActiveAware activity) : base(activity)
        {
        }
        /// <summary>
        /// アクティビティ、スケジューラを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="scheduler">通知に使用するスケジューラ</param>
        public ActivityReactiveCommand(IActiveAware activity, IScheduler scheduler) : base(activity, scheduler)
        {
        }
        /// <summary>
        /// アクティビティ、外部から渡されたbool値を監視し実行の可否を判定するソース、初期値を指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="initialValue">初期値</param>
        public ActivityReactiveCommand(IActiveAware activity, IObservable<bool> canExecuteSource, bool initialValue = true) : base(activity, canExecuteSource, initialValue)
        {
        }
        /// <summary>
        /// アクティビティ、外部から渡されたbool値を監視し実行の可否を判定するソース、初期値を指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="scheduler">通知に使用するスケジューラ</param>
        /// <param name="initialValue">初期値</param>
        public ActivityReactiveCommand(IActiveAware activity, IObservable<bool> canExecuteSource, IScheduler scheduler, bool initialValue = true) : base(activity, canExecuteSource, scheduler, initialValue)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// 実行
        /// </summary>
        public void Execute()
        {
            // Passes null as the parameter, so every subscriber receives null.
            base.Execute(null);
        }

        /// <summary>
        /// 実行開始に<see cref="IObserver{T}.OnNext(T)"/> が ID ISource を引数に呼ばれるように登録
        /// </summary>
        public IDisposable Subscribe(Action onNext)
        {
            // The one-parameter lambda can't bind to this method's parameterless Action, so the
            // call resolves to the Rx Subscribe(Action<object>) extension instead of recursing.
            // The command's parameter is dropped, and the returned IDisposable ends the
            // subscription.
            return this.Subscribe(_ => onNext());
        }

        #endregion
    }

    /// <summary>
    /// プロパティの変更を通知し、アクティビティ状態を公開するReactiveCommad。
    /// </summary>
    /// <typeparam name="T">Execute, CanExecuteコマンドに流れる値の型</typeparam>
    public class ActivityReactiveCommand<T> : ReactiveCommand<T>, IActiveAware
    {
        #region Fields

        /// <summary>
        /// The source whose IsActiveChanged currently has OnIsActivePropertyChanged attached; null
        /// when no source is set.
        /// </summary>
        private IActiveAware _isActiveProperty;
        /// <summary>
        /// Mirrored state; stays false until a non-null source is assigned or IsActive is set
        /// directly.
        /// </summary>
        private bool _isActive;

        #endregion
        #region Constructors

        /// <summary>
        /// アクティビティを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public ActivityReactiveCommand(IActiveAware activity)
        {
            // Assigned through the property, not the field, so the handler is attached and the
            // source's current state is copied at construction.
            Activity = activity;
        }
        /// <summary>
        /// アクティビティ、スケジューラを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="scheduler">通知に使用するスケジューラ</param>
        public ActivityReactiveCommand(IActiveAware activity, IScheduler scheduler) : base(scheduler)
        {
            Activity = activity;
        }
        /// <summary>
        /// アクティビティ、外部から渡されたbool値を監視し実行の可否を判定するソース、初期値を指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="initialValue">初期値</param>
        public ActivityReactiveCommand(IActiveAware activity, IObservable<bool> canExecuteSource, bool initialValue = true) : base(canExecuteSource, initialValue)
        {
            Activity = activity;
        }
        /// <summary>
        /// アクティビティ、外部から渡されたbool値を監視し実行の可否を判定するソース、初期値を指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="scheduler">通知に使用するスケジューラ</param>
        /// <param name="initialValue">初期値</param>
        public ActivityReactiveCommand(IActiveAware activity, IObservable<bool> canExecuteSource, IScheduler scheduler, bool initialValue = true) : base(canExecuteSource, scheduler, initialValue)
        {
            Activity = activity;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Only assignable from outside, because the getter is private. Assign null to detach from
        /// the source.
        /// </summary>
        public IActiveAware Activity
        {
            private get
            {
                return _isActiveProperty;
            }
            set
            {
                // Reassigning the same instance does nothing, which keeps the handler from being
                // attached twice and running twice per event.
                if (_isActiveProperty == value)
                {
                    return;
                }

                // Detaching first stops a replaced source from still driving this command's
                // IsActive.
                if (_isActiveProperty != null)
                {
                    _isActiveProperty.IsActiveChanged -= OnIsActivePropertyChanged;
                }

                _isActiveProperty = value;

                // When null is assigned, nothing is attached and IsActive keeps its last value.
                if (_isActiveProperty != null)
                {
                    _isActiveProperty.IsActiveChanged += OnIsActivePropertyChanged;
                    // Copies immediately instead of waiting for the next event. IsActiveChanged
                    // fires only if the value differs: a stored false with a true source raises it
                    // once, while a stored true with a true source raises nothing.
                    IsActive = _isActiveProperty.IsActive;
                }
            }
        }

        /// <summary>
        /// IsActive is copied when the source is set and again whenever it raises its event.
        /// </summary>
        private void OnIsActivePropertyChanged(object sender, System.EventArgs e)
        {
            // Reads through Activity rather than the sender, so it reports the state of the
            // currently assigned source.
            IsActive = Activity.IsActive;
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // Equal values return early, so redundant source events never re-raise
                // IsActiveChanged.
                if (_isActive == value)
                {
                    return;
                }
                _isActive = value;
                OnIsActiveChanged();
            }
        }

        #endregion
        #region Events

        public event System.EventHandler IsActiveChanged;

        protected virtual void OnIsActiveChanged()
        {
            // With no subscribers nothing is invoked. The sender is this command, not the mirrored
            // source.
            IsActiveChanged?.Invoke(this, System.EventArgs.Empty);
        }

        #endregion
    }
}
