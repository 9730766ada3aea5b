/*
 * Extension methods that turn a bool stream or a shared bool property into the project's
 * activity-aware commands. Each one is a single constructor call: the receiver becomes the
 * command's can-execute input, and the IActiveAware is handed over so the command can follow its
 * IsActive state. The synchronous variants may also take a scheduler and an initial can-execute
 * value. The asynchronous variants take either a plain source or a shared property. None of them
 * keeps state of its own.
 */
using System;
using System.Reactive.Concurrency;
using Reactive.Bindings;
using Prism;

namespace WelveMex.ClickerAce.Core.Reactive
{
    /// <summary>
    /// ReactiveCommand生成のプロジェクト拡張メソッド。
    /// </summary>
    public static class ActiveReactiveCommandExtensions
    {
        #region Extensions

        /// <summary>
        /// 外部から渡されたbool値を監視し実行の可否を判定するソース、アクティビティ、初期値を指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="initialValue">初期値</param>
        /// <param name="checkCanExecute">falseの場合、ソースを監視せず常に実行可能</param>
        public static ActivityReactiveCommand ToActivityReactiveCommand(this IObservable<bool> canExecuteSource, IActiveAware activity, bool initialValue = true, bool checkCanExecute = true)
        {
            // With checkCanExecute false, both canExecuteSource and initialValue are ignored and
            // the command is built from the activity alone, so the receiver stream is never
            // subscribed. With true, initialValue is the can-execute state reported before the
            // source first emits.
            return checkCanExecute
                ? new ActivityReactiveCommand(activity, canExecuteSource, initialValue)
                : new ActivityReactiveCommand(activity);
        }
        /// <summary>
        /// 外部から渡されたbool値を監視し実行の可否を判定するソース、アクティビティ、スケジューラ、初期値を指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="scheduler">スケジューラ</param>
        /// <param name="initialValue">初期値</param>
        public static ActivityReactiveCommand ToActivityReactiveCommand(this IObservable<bool> canExecuteSource, IActiveAware activity, IScheduler scheduler, bool initialValue = true)
        {
            // This overload has no checkCanExecute switch, so the source is always watched; the
            // scheduler is passed to the command along with it.
            return new ActivityReactiveCommand(activity, canExecuteSource, scheduler, initialValue);
        }

        /// <summary>
        /// 外部から渡されたbool値を監視し実行の可否を判定するソース、アクティビティ、初期値を指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="initialValue">初期値</param>
        public static ActivityReactiveCommand<T> ToActivityReactiveCommand<T>(this IObservable<bool> canExecuteSource, IActiveAware activity, bool initialValue = true)
        {
            // Generic form: T is the type of the Execute parameter the command pushes to
            // subscribers, and the source is always watched.
            return new ActivityReactiveCommand<T>(activity, canExecuteSource, initialValue);
        }
        /// <summary>
        /// 外部から渡されたbool値を監視し実行の可否を判定するソース、アクティビティ、スケジューラ、初期値を指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        /// <param name="scheduler">スケジューラ</param>
        /// <param name="initialValue">初期値</param>
        public static ActivityReactiveCommand<T> ToActivityReactiveCommand<T>(this IObservable<bool> canExecuteSource, IActiveAware activity, IScheduler scheduler, bool initialValue = true)
        {
            // Generic form with a scheduler; otherwise the same as the non-generic scheduler
            // overload.
            return new ActivityReactiveCommand<T>(activity, canExecuteSource, scheduler, initialValue);
        }

        //--------------------

        /// <summary>
        /// 外部から渡されたbool値を監視し実行の可否を判定するソース、アクティビティを指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public static AsyncActivityReactiveCommand ToAsyncActivityReactiveCommand(this IObservable<bool> canExecuteSource, IActiveAware activity)
        {
            // Builds an AsyncActivityReactiveCommand that watches the source. There is no
            // initial-value parameter, so the state before the source emits is left to
            // AsyncReactiveCommand.
            return new AsyncActivityReactiveCommand(activity, canExecuteSource);
        }

        /// <summary>
        /// 外部から渡されたbool値を監視し実行の可否を判定するソース、アクティビティを指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="canExecuteSource">外部から渡されたbool値を監視し実行の可否を判定するソース</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public static AsyncActivityReactiveCommand<T> ToAsyncActivityReactiveCommand<T>(this IObservable<bool> canExecuteSource, IActiveAware activity)
        {
            // Generic form of the watched-source overload, with T as the Execute parameter type.
            return new AsyncActivityReactiveCommand<T>(activity, canExecuteSource);
        }

        //--------------------

        /// <summary>
        /// 実行の可否の状態を共同編集するプロパティ、アクティビティを指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="sharedCanExecute">実行の可否の状態を共同編集するプロパティ。</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public static AsyncActivityReactiveCommand ToAsyncActivityReactiveCommand(this IReactiveProperty<bool> sharedCanExecute, IActiveAware activity)
        {
            // IReactiveProperty<bool> is also an IObservable<bool>, so C# overload resolution
            // picks this more specific extension for such a receiver. The property is therefore
            // passed as shared can-execute state rather than watched as a plain source.
            // AsyncReactiveCommand writes to a shared property while it runs, so every command
            // built on the same property is disabled together.
            return new AsyncActivityReactiveCommand(activity, sharedCanExecute);
        }

        /// <summary>
        /// 実行の可否の状態を共同編集するプロパティ、アクティビティを指定して、ActivityReactiveCommandを作成します。
        /// </summary>
        /// <param name="sharedCanExecute">実行の可否の状態を共同編集するプロパティ。</param>
        /// <param name="activity">Prism.IActiveAwareのインスタンス</param>
        public static AsyncActivityReactiveCommand<T> ToAsyncActivityReactiveCommand<T>(this IReactiveProperty<bool> sharedCanExecute, IActiveAware activity)
        {
            // Generic form of the shared-property overload, with T as the Execute parameter type.
            return new AsyncActivityReactiveCommand<T>(activity, sharedCanExecute);
        }

        #endregion
    }

}
