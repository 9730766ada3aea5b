/*
 * Asynchronous counterpart of the activity-aware commands: AsyncReactiveCommand subclasses that
 * also implement Prism IActiveAware and mirror another IActiveAware's IsActive in the same way.
 * Activity moves the change handler between sources and copies the current state, and IsActive
 * raises IsActiveChanged only on real changes. The non-generic class uses object as the parameter
 * type and adds a parameterless Execute and a Subscribe that takes an async delegate with no
 * parameter. The constructors accept either a watched bool source or a shared bool property.
 */
using System;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using Reactive.Bindings;
using Prism;

namespace WelveMex.ClickerAce.Core.Reactive
{
    /// <summary>
    /// プロパティの変更を通知し、アクティビティ状態を公開するReactiveCommad。
    /// </summary>
    public class AsyncActivityReactiveCommand : AsyncActivityReactiveCommand<object>
    {
        #region Constructors

        /// <summary>
        /// アクティビティを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public AsyncActivityReactiveCommand(IActiveAware activity) : base(activity)
        {
        }
        /// <summary>
        /// アクティビティ、外部から渡されたbool値を監視し実行の可否を判定するソースを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース。</param>
        public AsyncActivityReactiveCommand(IActiveAware activity, IObservable<bool> canExecuteSource) : base(activity, canExecuteSource)
        {
        }
        /// <summary>
        /// アクティビティ、実行の可否の状態を共同編集するプロパティを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="sharedCanExecute">実行の可否の状態を共同編集するプロパティ。</param>
        public AsyncActivityReactiveCommand(IActiveAware activity, IReactiveProperty<bool> sharedCanExecute) : base(activity, sharedCanExecute)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// 実行
        /// </summary>
        public void Execute()
        {
            // Passes null as the parameter; handlers registered through the Subscribe below ignore
            // it.
            base.Execute(null);
        }

        /// <summary>
        /// 実行開始に<see cref="IObserver{T}.OnNext(T)"/> が ID ISource を引数に呼ばれるように登録
        /// </summary>
        public IDisposable Subscribe(Func<Task> asyncAction)
        {
            // Wraps asyncAction so the command parameter is discarded. AsyncReactiveCommand awaits
            // the returned task and reports that it can't execute until the task finishes. The
            // returned IDisposable removes the handler.
            return base.Subscribe(_ => asyncAction());
        }

        #endregion
    }

    /// <summary>
    /// プロパティの変更を通知し、アクティビティ状態を公開するReactiveCommad。
    /// </summary>
    /// <typeparam name="T">Execute, CanExecuteコマンドに流れる値の型</typeparam>
    public class AsyncActivityReactiveCommand<T> : AsyncReactiveCommand<T>, IActiveAware
    {
        #region Fields

        /// <summary>
        /// The source whose IsActiveChanged has the handler attached; null when none is set.
        /// </summary>
        private IActiveAware _isActiveProperty;
        /// <summary>
        /// Mirrored state; false until a non-null source is assigned.
        /// </summary>
        private bool _isActive;

        #endregion
        #region Constructors

        /// <summary>
        /// アクティビティを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public AsyncActivityReactiveCommand(IActiveAware activity)
        {
            // Set through the property so the handler attaches and the current state is copied.
            Activity = activity;
        }
        /// <summary>
        /// アクティビティ、に外部から渡されたbool値を監視し実行の可否を判定するソースを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース。</param>
        public AsyncActivityReactiveCommand(IActiveAware activity, IObservable<bool> canExecuteSource) : base(canExecuteSource)
        {
            // The base constructor wires the watched can-execute source before the activity is
            // attached.
            Activity = activity;
        }
        /// <summary>
        /// アクティビティ、実行の可否の状態を共同編集するプロパティを指定して、初期化を行います。（Prism.IActiveAwareの振る舞いに対応）
        /// </summary>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="sharedCanExecute">実行の可否の状態を共同編集するプロパティ。</param>
        public AsyncActivityReactiveCommand(IActiveAware activity, IReactiveProperty<bool> sharedCanExecute) : base(sharedCanExecute)
        {
            // The shared property goes to AsyncReactiveCommand, which writes to it during
            // execution, so commands sharing it are disabled together.
            Activity = activity;
        }

        #endregion
        #region Properties

        public IActiveAware Activity
        {
            private get
            {
                return _isActiveProperty;
            }
            set
            {
                // Same instance returns early, so the handler is never attached twice.
                if(_isActiveProperty == value)
                {
                    return;
                }

                // Detaches from the old source before switching, so that source no longer drives
                // IsActive.
                if(_isActiveProperty != null)
                {
                    _isActiveProperty.IsActiveChanged -= OnIsActivePropertyChanged;
                }

                _isActiveProperty = value;

                if(_isActiveProperty != null)
                {
                    _isActiveProperty.IsActiveChanged += OnIsActivePropertyChanged;
                    // Immediate copy; IsActiveChanged is raised only if this differs from the
                    // stored value. Assigning null skips this and leaves IsActive unchanged.
                    IsActive = _isActiveProperty.IsActive;
                }
            }
        }

        /// <summary>
        /// IsActive is copied when the source is set and again whenever it raises its event.
        /// </summary>
        private void OnIsActivePropertyChanged(object sender, EventArgs e)
        {
            IsActive = Activity.IsActive;
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // An unchanged value returns early, so redundant source events don't re-raise
                // IsActiveChanged.
                if(_isActive == value)
                {
                    return;
                }
                _isActive = value;
                OnIsActiveChanged();
            }
        }

        #endregion
        #region Events

        public event EventHandler IsActiveChanged;

        protected virtual void OnIsActiveChanged()
        {
            // The sender is this command, not the mirrored source.
            IsActiveChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
