using WelveMex.ClickerAce.Library.Commons;
using WelveMex.Common;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace WelveMex.ClickerAce.Library.Operations
{
    /// <summary>
    /// 操作クラス
    /// </summary>
    public class OperationData : ModelBase, IDisposable
    {
        /// <summary>
        /// Tracks an operation's success and failure jumps and keeps, on each jump target, the list
        /// of operations that lead to it.
        /// </summary>
        private CompositeDisposable ReactiveDisposer { get; } = new();
        #region IDispsable 実装
        public void Dispose()
        {
            this.ReactiveDisposer?.Dispose();
            // Removing the cache entry means a later GetDataInstance for this op builds a fresh
            // instance.
            this.OperationManager.ReleaseDataInstance(this.Operate);
        }
        internal OperationData(OperateInfo op)
        {
            this.Operate = op;
            // Stored first (inside GetDataInstance's lock), so a jump back to this operation finds it.
            this.OperationManager.DicOperation[op] = this;
            // Made before the jumps are looked up: a jump back reaches this instance while it is
            // built, and lists itself here.
            this.PreviewsBase = new ReactiveCollection<OperateInfo>()
                .AddTo(ReactiveDisposer);
            this.Previews = PreviewsBase.ToReadOnlyReactiveCollection(this.OperationManager.GetDataInstance)
                .AddTo(ReactiveDisposer);
            this.Success = this.Operate
                .ObserveProperty(o => o.Success, true)
                .Select(this.OperationManager.GetDataInstance)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
            this.Failure = this.Operate
                .ObserveProperty(o => o.Failure, true)
                .Select(this.OperationManager.GetDataInstance)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
            // Pairs each value with the one before it; the initial value from ObserveProperty is
            // paired with null, so the first jump target lists this operation too.
            this.Success.StartWith((OperationData)null).Zip(this.Success, (oldValue, newValue) => (newValue, oldValue))
                .Subscribe(SetSuccess).AddTo(ReactiveDisposer);
            this.Failure.StartWith((OperationData)null).Zip(this.Failure, (oldValue, newValue) => (newValue, oldValue))
                .Subscribe(SetFailure).AddTo(ReactiveDisposer);
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// 操作情報
        /// </summary>
        public OperateInfo Operate { get; }

        private OperationManager OperationManager
        {
            get => OperationManager.Instance;
        }

        /// <summary>
        /// 操作成功時ジャンプ
        /// </summary>
        public ReadOnlyReactivePropertySlim<OperationData> Success { get; }

        /// <summary>
        /// 操作失敗時ジャンプ
        /// </summary>
        public ReadOnlyReactivePropertySlim<OperationData> Failure { get; }

        /// <summary>
        /// 前処理（編集用リスト）
        /// </summary>
        private ReactiveCollection<OperateInfo> PreviewsBase { get; }

        /// <summary>
        /// 前処理（読み取り専用リスト）
        /// </summary>
        public ReadOnlyReactiveCollection<OperationData> Previews { get; }
        #endregion

        private void SetSuccess((OperationData newValue, OperationData oldValue) success)
        {
            // 結合更新の場合は処理しない
            if (ReferenceEquals(success.newValue, success.oldValue))
            {
                return;
            }

            // 旧値を削除
            if (success.oldValue is not null && this.Failure.Value != success.oldValue)
            {
                success.oldValue.PreviewsBase.Remove(this.Operate);
            }
            // 新値を追加
            if (success.newValue is not null && !success.newValue.Previews.Contains(this))
            {
                success.newValue.PreviewsBase.Add(this.Operate);
            }
        }
        private void SetFailure((OperationData newValue, OperationData oldValue) failure)
        {
            // 結合更新の場合は処理しない
            if (ReferenceEquals(failure.newValue, failure.oldValue))
            {
                return;
            }

            // 旧値を削除
            if (failure.oldValue is not null && this.Success.Value != failure.oldValue)
            {
                failure.oldValue.PreviewsBase.Remove(this.Operate);
            }
            // 新値を追加
            if (failure.newValue is not null && !failure.newValue.Previews.Contains(this))
            {
                failure.newValue.PreviewsBase.Add(this.Operate);
            }
        }
    }
}
