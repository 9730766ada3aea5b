/*
 * Wraps each OperateInfo in one cached reactive object that works out where the operation sits on
 * a grid, as a start row and a start column. GetInstance builds a wrapper, caches it and only then
 * calls Initialize, so lookups made while wiring that lead back to the same op get this instance.
 * Row is BaseRow plus ParentRow plus GroupRow: BaseRow follows the previews' end rows, ParentRow
 * tracks the parent's Row, and GroupRow is an offset set by the parent group's type. ParentChanged
 * rebinds these offsets each time the op's parent changes. Every subscription belongs to
 * ReactiveDisposer, and the ones tied to the current parent also sit in ParentDisposer.
 */
using WelveMex.ClickerAce.Library.Operations;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace WelveMex.ClickerAce.Core.ViewModels.Operations
{
    #region ExtendedOperationInfo

    public class ExtendedOperationInfo
    {
        /// <summary>
        /// Lock used only when creating wrappers; the cache is static, so it is shared by every op
        /// across the program.
        /// </summary>
        static readonly object LockInfo = new object();
        static Dictionary<OperateInfo, ExtendedOperationInfo> CacheInfo { get; } = new Dictionary<OperateInfo, ExtendedOperationInfo>();

        public static ExtendedOperationInfo GetInstance(OperateInfo op)
        {
            // A null op yields null, which is how Parent becomes null for an item that has no
            // parent.
            if (op == null)
            {
                return null;
            }
            if (!CacheInfo.ContainsKey(op))
            {
                lock (LockInfo)
                {
                    // The check is repeated inside the lock so two callers racing on the same op
                    // create only one wrapper.
                    if (!CacheInfo.ContainsKey(op))
                    {
                        var info = new ExtendedOperationInfo(op);

                        CacheInfo.Add(op, info);

                        // 初期化
                        info.Initialize();
                    }
                }
            }
            return CacheInfo[op];
        }

        public static void ReleaseInstance(OperateInfo op)
        {
        }

        #region Property

        /// <summary>
        /// Owns all subscriptions and properties of this wrapper; disposing it tears the whole
        /// wrapper down.
        /// </summary>
        CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        /// <summary>
        /// Holds only the bindings to the current parent; it is cleared on every parent change and
        /// is itself added to ReactiveDisposer.
        /// </summary>
        CompositeDisposable ParentDisposer { get; } = new CompositeDisposable();

        public ReactivePropertySlim<OperateInfo> Operate { get; }

        public ReadOnlyReactivePropertySlim<int> Row { get; private set; }
        public ReadOnlyReactivePropertySlim<int> Column { get; private set; }
        public ReadOnlyReactivePropertySlim<int> BaseRow { get; private set; }
        public ReactivePropertySlim<int> ParentRow { get; private set; }
        public ReactivePropertySlim<int> GroupRow { get; private set; }

        ReadOnlyReactivePropertySlim<int> EndRow { get; set; }
        ReadOnlyReactivePropertySlim<int> BaseCololumn { get; set; }
        ReactivePropertySlim<int> ParentColumn { get; set; }
        ReactivePropertySlim<int> GroupColumn { get; set; }

        ReadOnlyReactivePropertySlim<ExtendedOperationInfo> Parent { get;  }
        ReadOnlyReactiveCollection<ExtendedOperationInfo> Previews { get; set; }
        ReactiveCollection<ExtendedOperationInfo> Children { get; set; }
        #endregion

        #region Constructor / Destructor
        private ExtendedOperationInfo(OperateInfo op)
        {
            Operate = new ReactivePropertySlim<OperateInfo>(op).AddTo(ReactiveDisposer);
            // Follows the op's Parent property, mapped through GetInstance, so it yields the
            // parent's wrapper or null.
            Parent = Operate.Value.ObserveProperty(o => o.Parent).Select(GetInstance).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
        }

        /// <summary>
        /// Builds Previews and Children first, because BaseRow and EndRow observe them. BaseRow is
        /// one past the largest preview EndRow, or 0 with no previews; e.g. preview end rows 2 and
        /// 4 give max(3, 5) = 5. EndRow is BaseRow plus the largest child GroupRow, or BaseRow
        /// alone when there are no children. Column adds BaseCololumn, ParentColumn and GroupColumn
        /// the same way Row adds its parts.
        /// </summary>
        void Initialize()
        {
            #region Previews

            // 直前にある項目のリスト
            Previews = Operate.Value.Previews.ToReadOnlyReactiveCollection(GetInstance, Scheduler.Immediate).AddTo(ReactiveDisposer);
            // 子要素のリスト
            Children = new ReactiveCollection<ExtendedOperationInfo>().AddTo(ReactiveDisposer);

            // 行インデックスを取得
            BaseRow = Observable.Merge(
                // Previewsのインデックスが追加されたら
                Previews.ToCollectionChanged().ToUnit(),
                // もしくは、末行変更した場合
                Previews.ObserveElementObservableProperty(p => p.EndRow).ToUnit()
            ).Select(_ => Previews.Select(p => p.EndRow.Value + 1).DefaultIfEmpty(0).Max()).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            // 親の開始行
            ParentRow = new ReactivePropertySlim<int>().AddTo(ReactiveDisposer);
            // グループ開始行
            GroupRow = new ReactivePropertySlim<int>().AddTo(ReactiveDisposer);
            // 開始行
            Row = new[]
            {
                    BaseRow.ToUnit(),
                    ParentRow.ToUnit(),
                    GroupRow.ToUnit() 
            }.Merge().Select(_ => BaseRow.Value + ParentRow.Value + GroupRow.Value).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // 終了行
            EndRow = new[]
            {
                    BaseRow.ToUnit(),
                    Children.ToCollectionChanged().ToUnit(),
                    Children.ObserveElementObservableProperty(c => c.GroupRow).ToUnit()
            }.Merge().Select(_ => BaseRow.Value + Children.Select(c => c.GroupRow.Value).DefaultIfEmpty(0).Max()).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            #endregion

            #region Columns

            // 列開始
            BaseCololumn = Previews.ObserveElementObservableProperty(p => p.BaseCololumn).Select(c => c.Value).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // 親の開始列
            ParentColumn = new ReactivePropertySlim<int>().AddTo(ReactiveDisposer);
            // グループ開始列
            GroupColumn = new ReactivePropertySlim<int>().AddTo(ReactiveDisposer);
            // 開始列
            Column = new[]
            {
                    BaseCololumn.ToUnit(),
                    ParentColumn.ToUnit(),
                    GroupColumn.ToUnit() 
            }.Merge().Select(_ => BaseCololumn.Value + ParentColumn.Value + GroupColumn.Value).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            #endregion

            #region Parent

            // グループ情報
            if (Operate.Value is OperateGroupInfo g)
            {
                // Adopts children that are already cached, except those whose Parent already
                // points here, since ParentChanged adds those itself; the two subscriptions below
                // keep Children in step with later adds and removes on the group.
                g.Children.Where(c => CacheInfo.ContainsKey(c)).Select(GetInstance).Where(c => this != c.Parent.Value).ToList().ForEach(c => AddChild(c));

                // 子要素を追加したいとき
                g.Children.ToCollectionChanged().Where(c => c.Action == NotifyCollectionChangedAction.Add).Select(c => GetInstance(c.Value)).Subscribe(c => AddChild(c)).AddTo(ReactiveDisposer);
                // 子要素を削除するとき
                g.Children.ToCollectionChanged().Where(c => c.Action == NotifyCollectionChangedAction.Remove).Select(c => GetInstance(c.Value)).Subscribe(c => RemoveChild(c)).AddTo(ReactiveDisposer);
            }

            // Subscribing delivers the current parent at once, so the parent offsets are wired now
            // as well as on every later change.
            Parent.Subscribe(ParentChanged).AddTo(ReactiveDisposer);
            // Ties the per-parent bindings to this wrapper's lifetime.
            ReactiveDisposer.Add(ParentDisposer);
            #endregion
        }

        /// <summary>
        /// Leaves the parent's Children before disposing, so the parent's EndRow stops counting
        /// this item's GroupRow.
        /// </summary>
        void Cleanup()
        {
            Parent.Value?.RemoveChild(this);

            ReactiveDisposer.Dispose();
        }
        #endregion

        #region Event Handler
        /// <summary>
        /// Drops the old parent's bindings and resets the group offsets to 0 before applying the
        /// new parent.
        /// </summary>
        void ParentChanged(ExtendedOperationInfo parent)
        {
            ParentDisposer.Clear();

            GroupRow.Value = 0;
            GroupColumn.Value = 0;

            if (parent != null)
            {
                // AddChild ignores a child that is already present, so repeated parent
                // notifications do no harm.
                parent.AddChild(this);

                // Starts from 0, then copies the value by hand so ParentRow is correct right away;
                // e.g. a parent Row of 3 makes ParentRow 3.
                var pr = parent.Row.ToReadOnlyReactivePropertySlim(0).AddTo(ParentDisposer);
                pr.Subscribe(r => ParentRow.Value = r).AddTo(ParentDisposer);
                ParentRow.Value = pr.Value;

                var pc = parent.Column.ToReadOnlyReactivePropertySlim(0).AddTo(ParentDisposer);
                pc.Subscribe(c => ParentColumn.Value = c).AddTo(ParentDisposer);
                ParentColumn.Value = pc.Value;

                // Group offsets apply only under a group parent that is not the plan's Route, and
                // only for Select and CyclicGroup types.
                if (parent.Operate.Value is OperateGroupInfo p && p != Operate.Value.Plan.Route)
                {
                    switch (p.Type)
                    {
                        case WelveMex.ClickerAce.Plugin.GroupType.Select:
                        case WelveMex.ClickerAce.Plugin.GroupType.CyclicGroup:
                            switch (Operate.Value)
                            {
                                // A header keeps a zero offset and so shares the parent's start
                                // row and column.
                                case OperateGroupHeaderInfo s:
                                    break;
                                case OperateGroupFooterInfo f:
                                    // Places the footer one row below the lowest non-section
                                    // sibling; e.g. a sibling with EndRow 2 and GroupRow 1 gives
                                    // GroupRow 2 + 1 + 1 = 4.
                                    Observable.Merge(
                                        parent.Children.ObserveElementObservableProperty(r => r.EndRow).ToUnit(),
                                        parent.Children.ObserveElementObservableProperty(r => r.GroupRow).ToUnit()
                                    ).Subscribe(_ => GroupRow.Value = parent.Children.Where(c => !(c.Operate.Value is OperateGroupSectionInfo)).Select(c => c.EndRow.Value + c.GroupRow.Value + 1).DefaultIfEmpty(0).Max()).AddTo(ParentDisposer);
                                    break;
                                default:
                                    // Any other child sits one row down and one column in from the
                                    // group's start.
                                    GroupRow.Value = 1;
                                    GroupColumn.Value = 1;
                                    break;
                            }
                            break;
                    }
                }
            }
        }
        #endregion


        #region Private Method

        /// <summary>
        /// Keeps Children free of duplicates, since each entry feeds the EndRow maximum.
        /// </summary>
        void AddChild(ExtendedOperationInfo child)
        {
            if (Children.Contains(child))
            {
                return;
            }
            Children.Add(child);
        }

        /// <summary>
        /// Removing a child that is not present does nothing.
        /// </summary>
        void RemoveChild(ExtendedOperationInfo child)
        {
            if (!Children.Contains(child))
            {
                return;
            }
            Children.Remove(child);
        }
        #endregion
    }
    #endregion    
}
