using WelveMex.Common;
using WelveMex.ClickerAce.Library.Commons;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace WelveMex.ClickerAce.Library.Operations
{
    #region OperationManagerクラス

    /// <summary>
    /// 操作処理管理クラス
    /// </summary>
    internal class OperationManager : SingletonModelBase<OperationManager>
    {
        /// <summary>
        /// 操作データキャッシュ
        /// </summary>
        internal Dictionary<OperateInfo, OperationData> DicOperation { get; } = new();
        /// <summary>
        /// Guards every access to DicOperation.
        /// </summary>
        private readonly object lockObject = new();
        private OperationManager()
        {
        }

        /// <summary>
        /// 操作処理管理クラスの取得
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public OperationData GetDataInstance(OperateInfo op)
        {
            if (op is null)
            {
                return null;
            }

            // The new instance stores itself before it looks up its jump targets, so jumps that
            // lead back to it find it instead of building it again.
            lock (lockObject)
            {
                if (!this.DicOperation.ContainsKey(op))
                {
                    this.DicOperation[op] = new OperationData(op);
                }
                return this.DicOperation[op];
            }
        }

        public void ReleaseDataInstance(OperateInfo op)
        {
            lock (lockObject)
            {
                this.DicOperation.Remove(op);
            }
        }
    }

    #endregion
}
