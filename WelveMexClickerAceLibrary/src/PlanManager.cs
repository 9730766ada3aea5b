/*
 * Manages one operation plan as a tree of OperateInfo items. It keeps a flat reactive list of
 * every managed item, the ConnectionData links between items that take part in the run order, the
 * current selection and the test-play start and stop markers, and it runs the plan. Edit methods
 * (add, insert, move, remove, change record, set disabled) open a PlanHistories transaction and
 * route link changes through SetSuccess, SetFailure, AddConnection and RemoveConnection, each of
 * which hands PlanHistories.Record both the change and its reverse. Group child-collection and
 * property events feed SetInfoManagement, UnsetInfoManagement, ApplyConnection and
 * ApplyGroupConnection, so Operations and Connections follow the tree as it changes. PlayPlan
 * installs a low-level keyboard hook and runs ExecuteOperationAsync on a worker thread, which
 * follows each result's Success or Failure link until it reaches null, then restores window,
 * keyboard and cursor state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObservableCollections;
using WelveMex.ClickerAce.Interface.Builtin.Plugin;
using WelveMex.ClickerAce.Library.Commons;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Common;
using WelveMex.Logging;
using WelveMex.WinApi;
using Prism.Events;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Helpers;
using OperateGroupSectionInfo = WelveMex.ClickerAce.Library.Operations.OperateGroupSectionInfo;

namespace WelveMex.ClickerAce.Library
{
    /// <summary>
    /// Instances come only from the private constructor, which takes an OperationPlan. IsActive,
    /// IsPlaying and ClosePlan work through the shared PlanManagers instance, which holds the
    /// active plan and is told when play state changes.
    /// </summary>
    public class PlanManager : ModelBase, IDisposable
    {
        #region プライベートプロパティ

        private OperationManager OperationManager { get; } = OsSingleton<OperationManager>.Instance;

        // 購読解除用
        private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

        #endregion

        #region パブリックプロパティ

        /// <summary>
        /// プランの履歴を生成する<see cref="PlanHistories"/>を取得する
        /// </summary>
        public PlanHistories PlanHistories { get; }

        /// <summary>
        /// プラン情報の基体データを取得する
        /// </summary>
        private ReactivePropertySlim<OperationPlan> PlanBase { get; }

        /// <summary>
        /// プラン情報を取得する
        /// </summary>
        public ReadOnlyReactivePropertySlim<OperationPlan> Plan { get; }

        /// <summary>
        /// 表示アイテムの選択アイテムを取得する
        /// </summary>
        /// <value>The selected item.</value>
        public ReactivePropertySlim<OperateInfo> SelectedItem { get; }

        /// <summary>
        /// [このアイテム以下をテスト再生]メニューが利用可能かを取得する
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsSelectionTestStart { get; }

        /// <summary>
        /// [このアイテムからテスト再生を終了]メニューが利用可能かを取得する
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> IsSelectionTestStop { get; }

        /// <summary>
        /// マネージャーが管理するオペレーションの基体データを取得する
        /// </summary>
        private ReactiveCollection<OperateInfo> OperationsBase { get; }

        /// <summary>
        /// マネージャーが管理するオペレーションを取得する
        /// </summary>
        public ReadOnlyReactiveCollection<OperateInfo> Operations { get; }

        public ReadOnlyReactiveCollection<OperationData> OperationDatas { get; }

        /// <summary>
        /// マネージャーが管理するオペレーションの実行順序を取得する
        /// </summary>
        public ReadOnlyReactiveCollection<OperateInfo> FlowOperations { get; }

        /// <summary>
        /// マネージャーが管理するコネクションの基体データを取得する
        /// </summary>
        private ReactiveCollection<ConnectionData> ConnectionsBase { get; }

        /// <summary>
        /// マネージャーが管理するコネクションを取得する
        /// </summary>
        public ReadOnlyReactiveCollection<ConnectionData> Connections { get; }

        /// <summary>
        /// アイテムの変更状態の更新を取得する
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> HasChanged { get; }

        /// <summary>
        /// バックグランド再生可能要否を取得する
        /// </summary>
        public ReactivePropertySlim<bool> IsServiceMode { get; }

        /// <summary>
        /// 有効状態を取得、設定する
        /// </summary>
        public bool IsActive
        {
            // The getter compares against PlanManagers.ActivePlan instead of reading _isActive, so
            // it can report false after true was set here if another plan has since become the
            // active one.
            get => this == OsSingleton<PlanManagers>.Instance.ActivePlan;
            set => SetProperty(ref _isActive, value, () =>
            {
                // Setting true makes this plan the shared active plan. Setting false clears the
                // shared slot only when this plan currently holds it, so deactivating a plan that
                // is not active leaves the other plan active.
                if (_isActive)
                {
                    OsSingleton<PlanManagers>.Instance.ActivePlan = this;
                }
                else if (OsSingleton<PlanManagers>.Instance.ActivePlan == this)
                {
                    OsSingleton<PlanManagers>.Instance.ActivePlan = null;
                }
            });
        }

        /// <summary>
        /// 再生状態を取得、設定する
        /// </summary>
        public bool IsPlaying
        {
            get => _isPlaying;
            // Every actual change of the flag calls PlanManagers.RefreshIsPlaying after the field
            // is updated. SetProperty skips the callback when the value does not change.
            set => SetProperty(ref _isPlaying, value, () => OsSingleton<PlanManagers>.Instance.RefreshIsPlaying());
        }

        /// <summary>
        /// テスト再生の開始を取得、設定する
        /// </summary>
        public OperateInfo TestPlayStart
        {
            get => _testPlayStart;
            private set => SetProperty(ref _testPlayStart, value);
        }

        /// <summary>
        /// テスト再生の終了基体を取得する
        /// </summary>
        private ObservableCollection<OperateInfo> TestPlayStopsBase =>
            _testPlayStopsBase ?? (_testPlayStopsBase = new ObservableCollection<OperateInfo>());

        /// <summary>
        /// テスト再生の終了を取得、設定する
        /// </summary>
        public ReadOnlyObservableCollection<OperateInfo> TestPlayStops =>
            _testPlayStops ?? (_testPlayStops = new ReadOnlyObservableCollection<OperateInfo>(TestPlayStopsBase));

        /// <summary>
        /// 再生のキャンセルトークンを取得する
        /// </summary>
        public CancellationTokenSource PlayCancellationTokenSource { get; private set; }

        #endregion

        #region パブリックメソッド

        /// <summary>
        /// 更新情報を保存する
        /// </summary>
        /// <returns>処理の結果</returns>
        public bool Save() => SaveAs(Plan.Value.PlanFilePath);

        /// <summary>
        /// 更新情報を指定したパスで保存する
        /// </summary>
        /// <param name="filePath">プランを保存する出力パスを指定する</param>
        /// <returns>処理の結果</returns>
        public bool SaveAs(string filePath)
        {
            // The plan file is written first. When OperationPlan.SaveAs returns false, no
            // operation is saved. Any exception, from the plan or from an operation, is logged and
            // turned into false, so callers only ever see a bool.
            try
            {
                if (!Plan.Value.SaveAs(filePath))
                {
                    return false;
                }

                // The operation Save calls run one after another over a snapshot of Operations. An
                // exception from one skips the rest and lands in the catch below, even though the
                // plan file has already been written.
                Operations.ToList().ForEach(o =>
                {
                    o.Save();
                });

                return true;
            }
            catch (Exception ex)
            {
                OsLogger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// プランを終了する
        /// </summary>
        public void ClosePlan()
        {
            // Release is handed to PlanManagers. This method does not dispose the manager itself.
            OsSingleton<PlanManagers>.Instance.ReleaseInstance(this);
        }

        /// <summary>
        /// マネージャーが管理するオペレーションを対象とした<see cref="IVariableParameter"/>を取得する
        /// </summary>
        /// <param name="targetOperations">指定したオペレーションから算出する</param>
        /// <returns>算出結果</returns>
        public IVariableParameter[] GetVariableCandidate(IList<OperateInfo> targetOperations = null)
        {
            // 対象により絞りこむ
            if (targetOperations == null)
            {
                // With no argument, every managed operation is searched, headers and footers
                // included, instead of a single path.
                targetOperations = OperationsBase;
            }

            // Readable properties of the target operations are scanned by reflection for single
            // parameters and parameter lists.
            var vars = targetOperations.Select(o => o.RecordData).OfType<IVariableParameterPluginRecord>()
                .SelectMany(r => r.GetType().GetProperties().Where(p => p.CanRead)
                    .Select(p => p.GetValue(r)));
            // Both values that are IVariableParameter and values that are sequences of
            // IVariableParameter are collected, single values first. Constants are dropped, and
            // Distinct with VariableParameterEquality keeps the first parameter seen for each
            // name. For example, two records that each expose a non-constant parameter named "X"
            // give one entry.
            return vars.OfType<IVariableParameter>()
                .Concat(vars.OfType<IEnumerable<IVariableParameter>>().SelectMany(l => l.ToArray()))
                .Where(p => !p.IsConst).Distinct(VariableParameterEquality).ToArray();
        }

        /// <summary>
        /// 特定のオペレーションを対象とした<see cref="IVariableParameter"/>を取得する
        /// </summary>
        /// <param name="op">指定したオペレーションから算出する</param>
        /// <returns>算出結果</returns>
        public IVariableParameter[] GetVariableCandidate(OperateInfo op)
        {
            // Walks from op up through each Parent, so only records on the path from op to the top
            // are searched and siblings are ignored. For example, op inside group G inside Route
            // gives [op, G, Route].
            var targetOperations = new List<OperateInfo>();
            for (var target = op; target != null; target = target.Parent)
            {
                targetOperations.Add(target);
            }

            return GetVariableCandidate(targetOperations);
        }

        /// <summary>
        /// ルートグループに<see cref="IStartupStatePlugin"/>実装クラスを関連づけた<see cref="OperateInfo"/>を追加する
        /// </summary>
        /// <returns>作成オペレーション</returns>
        internal OperateGroupInfo AddStartupState()
        {
            OperateGroupInfo ssGroup;
            // When Route has no first child, the startup group is appended. Otherwise it is
            // inserted before the first child, so it comes first in Route's order and takes over
            // the links that pointed to that child.
            var ssPlugin = PluginManager.Instance.GetPluginInstance<IStartupStatePlugin>();
            if (Plan.Value.Route.FirstChild == null)
            {
                ssGroup = AddGroup(ssPlugin, GroupType.Sequential);
            }
            else
            {
                ssGroup = InsertBeforeGroup(Plan.Value.Route.FirstChild ?? Plan.Value.Route, ssPlugin,
                    GroupType.Sequential);
            }

            // Each record from CreateStartupState goes through AddOperate, so the records end up
            // chained by Success in the order they are returned.
            ssPlugin.CreateStartupState().ToList().ForEach(r =>
            {
                AddOperate(ssGroup, r);
            });

            return ssGroup;
        }

        /// <summary>
        /// ルートグループにプラグインのオペレーションを追加する
        /// </summary>
        /// <param name="record">プラグインの情報</param>
        /// <returns>作成オペレーション</returns>
        public OperateInfo AddOperate(IPluginRecord record)
        {
            // Uses the plan's Route as the parent, so the new item goes last at top level and
            // becomes the old last item's Success.
            return AddOperate(Plan.Value.Route, record);
        }

        /// <summary>
        /// グループにプラグインのオペレーションを追加する
        /// </summary>
        /// <param name="parent">追加先のグループ</param>
        /// <param name="record">プラグインの情報</param>
        /// <returns>作成オペレーション</returns>
        public OperateInfo AddOperate(OperateGroupInfo parent, IPluginRecord record)
        {
            // A group record becomes an OperateGroupInfo with the record's own GroupType. Any
            // other record becomes a plain OperateInfo appended at the end of parent.
            using (var trn = PlanHistories.CreateTransaction)
            {
                if (record is IGroupPluginRecord gr)
                {
                    return AddGroup(parent, record, gr.Type);
                }

                return AddOperate<OperateInfo>(parent, record);
            }
        }

        /// <summary>
        /// 指定対象オペレーションの直前にプラグインのオペレーションを追加する
        /// </summary>
        /// <param name="nextViewInfo">追加オペレーションの直後となるアイテム</param>
        /// <param name="record">プラグインの情報</param>
        /// <returns>作成オペレーション</returns>
        public OperateInfo InsertBeforeOperate(OperateInfo nextViewInfo, IPluginRecord record)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                if (record is IGroupPluginRecord gr)
                {
                    return InsertBeforeGroup(nextViewInfo, record, gr.Type);
                }

                // The new item goes into nextViewInfo.Parent, so nextViewInfo must have a parent
                // group. Predecessors of nextViewInfo are redirected to the new item.
                return InsertBeforeOperate<OperateInfo>(nextViewInfo.Parent, nextViewInfo, record);
            }
        }

        /// <summary>
        /// 指定対象オペレーションの直後にプラグインのオペレーションを追加する
        /// </summary>
        /// <param name="operate">追加オペレーションの直前となるアイテム</param>
        /// <param name="record">プラグインの情報</param>
        /// <returns>作成オペレーション</returns>
        public OperateInfo InsertAfterOperate(OperateInfo operate, IPluginRecord record)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                if (record is IGroupPluginRecord gr)
                {
                    return InsertAfterGroup(operate, record, gr.Type);
                }

                // The new item joins operate.Parent and is linked between operate and operate's
                // old Success.
                return InsertAfterOperate<OperateInfo>(operate.Parent, operate, record);
            }
        }

        /// <summary>
        /// ルートグループに指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="plugin">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo AddGroup(IPlugin plugin, GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                // The plugin is wrapped in a DefaultPluginRecord so that plugin-based and
                // record-based calls share one construction path.
                return AddGroup(new DefaultPluginRecord(plugin), type);
            }
        }

        /// <summary>
        /// ルートグループに指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="recordData">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo AddGroup(IPluginRecord recordData, GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                return AddGroup(Plan.Value.Route, recordData, type);
            }
        }

        /// <summary>
        /// 指定したグループに指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="parent">追加するグループ</param>
        /// <param name="plugin">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo AddGroup(OperateGroupInfo parent, IPlugin plugin, GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                return AddGroup(parent, new DefaultPluginRecord(plugin), type);
            }
        }

        /// <summary>
        /// 指定したグループのに指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="parent">追加するグループ</param>
        /// <param name="recordData">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo AddGroup(OperateGroupInfo parent, IPluginRecord recordData,
            GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                // The GroupType is passed as a trailing constructor argument. CreateOperate
                // prepends the plan and the parent, so OperateGroupInfo is built from (plan,
                // parent, record, type).
                return AddOperate<OperateGroupInfo>(parent, recordData, type);
            }
        }

        /// <summary>
        /// 指定のオペレーションの直前に指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="nextInfo">追加対象オペレーションの直後のオペレーション</param>
        /// <param name="plugin">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo InsertBeforeGroup(OperateInfo nextInfo, IPlugin plugin,
            GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                return InsertBeforeOperate<OperateGroupInfo>(nextInfo.Parent, nextInfo,
                    new DefaultPluginRecord(plugin), type);
            }
        }

        /// <summary>
        /// 指定のオペレーションの直前に指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="nextInfo">追加対象オペレーションの直後のオペレーション</param>
        /// <param name="recordData">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo InsertBeforeGroup(OperateInfo nextInfo, IPluginRecord recordData,
            GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                return InsertBeforeOperate<OperateGroupInfo>(nextInfo.Parent, nextInfo, recordData, type);
            }
        }

        /// <summary>
        /// 指定のオペレーションの直前の起点子タイトルグループを追加する
        /// </summary>
        /// <param name="prevInfo">追加対象オペレーションの直前のオペレーション</param>
        /// <param name="recordData">プラグインの情報</param>
        public void InsertBeforeTitleGroup(OperateInfo prevInfo, IPluginRecord recordData)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                // グループのレコードはそのままグループとして追加する
                if (recordData is IGroupPluginRecord gr)
                {
                    // A record that is itself a group is inserted as a group of its own type, and
                    // nothing is wrapped around it.
                    InsertBeforeGroup(prevInfo, gr, gr.Type);
                    return;
                }

                // Any other record gets a new Sequential group built from its plugin, placed
                // before prevInfo, and is then appended as that group's first child. Both steps
                // fall inside one transaction.
                var gp = InsertBeforeGroup(prevInfo, recordData.Plugin, GroupType.Sequential);
                AddOperate(gp, recordData);
            }
        }

        /// <summary>
        /// 指定のオペレーションの直後に指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="prevInfo">追加対象オペレーションの直前のオペレーション</param>
        /// <param name="plugin">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo InsertAfterGroup(OperateInfo prevInfo, IPlugin plugin,
            GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                // prevInfo must have a parent group. The new group is placed in it and linked
                // after prevInfo.
                return AppendGroup(prevInfo.Parent, prevInfo, new DefaultPluginRecord(plugin), type);
            }
        }

        /// <summary>
        /// 指定のオペレーションの直後に指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="prevInfo">指定のオペレーション</param>
        /// <param name="recordData">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        public OperateGroupInfo InsertAfterGroup(OperateInfo prevInfo, IPluginRecord recordData,
            GroupType type = GroupType.Both)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                return AppendGroup(prevInfo.Parent, prevInfo, recordData, type);
            }
        }

        /// <summary>
        /// 指定のオペレーションの直後の起点子タイトルグループを追加する
        /// </summary>
        /// <param name="prevInfo">追加対象オペレーションの直前のオペレーション</param>
        /// <param name="recordData">プラグインの情報</param>
        public void InsertAfterTitleGroup(OperateInfo prevInfo, IPluginRecord recordData)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                // グループのレコードはそのままグループとして追加する
                if (recordData is IGroupPluginRecord gr)
                {
                    // Same as the branch in InsertBeforeTitleGroup: group records are inserted
                    // directly with their own GroupType.
                    InsertAfterGroup(prevInfo, recordData, gr.Type);
                    return;
                }

                // The wrapper group is Sequential and is linked after prevInfo. The record then
                // becomes its child through AddOperate.
                var gp = InsertAfterGroup(prevInfo, recordData.Plugin, GroupType.Sequential);
                AddOperate(gp, recordData);
            }
        }

        /// <summary>
        /// プラン内のオペレーション<see cref="OperateInfo"/>を削除する
        /// </summary>
        /// <param name="datas">削除対象のオペレーション</param>
        /// <returns>処理の結果</returns>
        public bool RemoveOperation(params OperateInfo[] datas)
        {
            // Returns false without opening a transaction when there is nothing to delete.
            if (datas == null || datas.Length == 0)
            {
                return false;
            }

            // Header and footer items map to their owning group through Owner, and anything not in
            // Operations is dropped. Intersect also removes duplicates. For example, [header of G,
            // G] becomes [G], so G is deleted once along with its whole content.
            var target = datas.Select(o => o.Owner ?? o).Intersect(Operations).ToList();
            if (target.Count <= 0)
            {
                return false;
            }

            // All deletions share one transaction, so several items are removed as one change.
            using (var trn = PlanHistories.CreateTransaction)
            {
                foreach (var del in target)
                {
                    Remove(del);
                }
            }

            return true;
        }

        /// <summary>
        /// Tears down an item and, for groups, everything inside it: footer first, then real
        /// children from last to first, then header. Only then is the item bridged out of the
        /// chain, unlinked, detached from its parent and dropped from management.
        /// </summary>
        private void Remove(OperateInfo op)
        {
            if (op is OperateGroupInfo gp)
            {
                if (gp.FooterItem != null)
                {
                    Remove(gp.FooterItem);
                }

                // グループはすべての子をループする
                gp.Children.Where(o => o.Owner == null).Reverse().ToList().ForEach(o =>
                {
                    Remove(o);
                    gp.RemoveChild(o);
                });

                if (gp.HeaderItem != null)
                {
                    Remove(gp.HeaderItem);
                }
            }

            // 自身を接続先とする前アイテムを次のアイテムにつなぎ替える
            if (op.Previews.Any())
            {
                // Previews is copied first because SetSuccess removes each predecessor from op's
                // PreviewsBase while this loop runs.
                op.Previews.ToList().ForEach(p =>
                {
                    if (op.Equals(p.Success))
                    {
                        SetSuccess(p, op.Success);
                    }

                    if (op.Equals(p.Failure))
                    {
                        SetFailure(p, op.Success);
                    }
                });
            }

            // 失敗時の連結先は解除する
            if (op.Failure != null)
            {
                // op's own Failure link is cleared here, before the Success link.
                SetFailure(op, null);
            }

            // 成功時の連結先は解除する
            SetSuccess(op, null);

            // op is detached from its group before UnsetInfoManagement removes op and its subtree
            // from OperationsBase and Connections and unhooks their handlers.
            op.Parent.RemoveChild(op);
            UnsetInfoManagement(op);
        }

        /// <summary>
        /// オペレーションの移動
        /// </summary>
        /// <param name="moveInfo">移動元オペレーション</param>
        /// <param name="targetGroup">移動先グループ オペレーション</param>
        public void MoveGroup(OperateInfo moveInfo, OperateGroupInfo targetGroup)
        {
            // Moves moveInfo to the end of targetGroup. Its predecessors are bridged to its
            // Success, its own links are cleared, it is removed from its group and added last, and
            // the group's previous last child is then linked to it.
            using (var trn = PlanHistories.CreateTransaction)
            {
                if (moveInfo.Previews.Any())
                {
                    moveInfo.Previews.ToList().ForEach(p =>
                    {
                        if (moveInfo.Equals(p.Success))
                        {
                            SetSuccess(p, moveInfo.Success);
                        }

                        if (moveInfo.Equals(p.Failure))
                        {
                            SetFailure(p, moveInfo.Success);
                        }
                    });
                }

                if (moveInfo.Failure != null)
                {
                    var stack = new Stack<(OperateInfo info, bool isNext)>();
                    stack.Push((moveInfo.Failure, true));
                    do
                    {
                        var (target, isNext) = stack.Pop();
                        var nextInfo = new[] { target.Success, target.Failure }.Where(n => n != null).ToList();
                        if (nextInfo?.Any() == true && isNext)
                        {
                            stack.Push((target, false));
                            nextInfo.ForEach(n => { stack.Push((n, true)); });
                        }
                    } while (stack.Any());

                    SetFailure(moveInfo, null);
                }

                // オペレーションの直前アイテムの接続が切り離されるように前アイテムの連結を未設定にする
                SetSuccess(moveInfo, null);
                moveInfo.Parent.RemoveChild(moveInfo);

                // グループの終端に追加する
                var targetPrev = targetGroup.LastChild;
                targetGroup.AddChild(moveInfo);

                // The Parent assignment goes through PlanHistories.Record with a reverse action
                // that restores the value read into oldParent.
                var oldParent = moveInfo.Parent;
                PlanHistories.Record(() =>
                {
                    moveInfo.Parent = targetGroup;
                }, () =>
                {
                    moveInfo.Parent = oldParent;
                });

                // 以前の終端アイテムを移動しアイテムとつなげる
                if (targetPrev != null)
                {
                    // An empty target group has no previous last child, so moveInfo ends up with
                    // no predecessor inside it.
                    SetSuccess(targetPrev, moveInfo);
                }
            }
        }

        /// <summary>
        /// オペレーションの移動
        /// </summary>
        /// <param name="targetType">移動する<see cref="OperationTarget"/>の状態を指定する</param>
        /// <param name="targetItem">ターゲットにしたオペレーション</param>
        /// <param name="moveItems">移動するアイテム</param>
        public void MoveItem(OperationTarget targetType, OperateInfo targetItem, params OperateInfo[] moveItems)
        {
            using (var trn = PlanHistories.CreateTransaction)
            {
                // A header or footer target stands for its owning group. The items are sorted by
                // Order so later steps can walk them in tree order, and the target itself is never
                // moved onto itself.
                var current = targetItem.Owner ?? targetItem;
                var targetItems = moveItems.Where(item => item != current).OrderBy(item => item.Order).ToList();

                // 親が対象の場合は、目標オペレーションの親に移動
                if (targetType == OperationTarget.InItem)
                {
                    // InItem only acts when the target is a group. Items not already in it are
                    // appended in Order order. A non-group target makes the call do nothing, and
                    // the method returns either way.
                    if (current is OperateGroupInfo gp)
                    {
                        targetItems
                            .Where(m => m.Parent != current)
                            .ToList().ForEach(item => { MoveGroup(item, gp); });
                    }
                    return;
                }

                // グループ以外が対象の場合は、目標オペレーションのグループに移動
                targetItems
                    .Where(m => m.Parent != current.Parent)
                    .ToList().ForEach(item => { MoveGroup(item, current.Parent); });

                switch (targetType)
                {
                    // Items are handled from highest Order to lowest. Each is placed right before
                    // current and then becomes current. For example, moving A(1) and B(2) before T
                    // gives B before T, then A before B, so the result is A→B→T.
                    case OperationTarget.InBefore:
                        // 対象前 : アイテムを逆順に列挙して入れ替えて最終的にシフトしたことにする
                        targetItems.OrderByDescending(item => item.Order).ToList().ForEach(item =>
                        {
                            // 失敗/成功の更新
                            item.Previews
                                .Where(p => p.Success == item)
                                .ToList()
                                .ForEach(p => SetSuccess(p, item.Success));
                            // Predecessors that reach item through Success are bridged to
                            // item.Success just above, and those that reach it through Failure are
                            // bridged to item.Failure here, so taking item out keeps its old chain
                            // connected.
                            item.Previews
                                .Where(p => p.Failure == item)
                                .ToList()
                                .ForEach(p => SetFailure(p, item.Failure));

                            // item now leads to current. current's other predecessors are then
                            // pointed at item, which places item between them and current.
                            SetSuccess(item, current);

                            // 自身を指定者していない場合は、更新する
                            current.Previews
                                .Where(p => p != item)
                                .ToList()
                                .ForEach(p => SetSuccess(p, item));

                            // 自身を指定者していない場合は、更新する
                            current.Previews
                                .Where(p => p != item)
                                .ToList()
                                .ForEach(p => SetSuccess(p, item));

                            // The next (lower-Order) item is inserted before this one.
                            current = item;
                        });
                        break;
                    // Items are handled in ascending Order, each placed right after current. For
                    // example, moving A and B after T when T→X gives T→A→X, then T→A→B→X.
                    case OperationTarget.InAfter:
                        // 対象後 : アイテムを順に列挙して入れ替えて最終的にシフトしたことにする
                        targetItems.ForEach(item =>
                        {
                            // 失敗/成功の更新
                            item.Previews
                                .Where(p => p.Success == item)
                                .ToList()
                                .ForEach(p => SetSuccess(p, item.Success));

                            // Order matters here: item takes current's old Success before
                            // current's Success is overwritten with item.
                            SetSuccess(item, current.Success);
                            SetSuccess(current, item);

                            current = item;
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// オペレーション<see cref="IOperation"/>の設定を変更する
        /// </summary>
        /// <remarks>
        /// <see cref="ICloneable.Clone"/>実装クラスはディープコピーを期待する
        /// </remarks>
        /// <param name="op">設定するオペレーション</param>
        /// <param name="rec">オペレーションに設定するプラグイン</param>
        public void SetOperateRecord(OperateInfo op, IPluginRecord rec)
        {
            // The old record is captured before the change so the recorded reverse action can
            // restore it.
            var orgRec = op.RecordData;
            using (var trn = PlanHistories.CreateTransaction)
            {
                PlanHistories.Record(() => op.RecordData = rec, () => op.RecordData = orgRec);
                if (rec is IFailurePluginRecord re)
                {
                    // Only records implementing IFailurePluginRecord change the Failure link, to
                    // FailureTo cast to OperateInfo. Other records leave the existing Failure link
                    // as it is.
                    SetFailure(op, (OperateInfo)re.FailureTo);
                }
            }

            // The notifications are raised after the transaction closes. A group's header and
            // footer are notified too, for the same property name.
            op.RaisePropertyChanged(nameof(op.RecordData));
            if (op is OperateGroupInfo gp)
            {
                if (gp.HeaderItem != null)
                {
                    gp.HeaderItem.RaisePropertyChanged(nameof(op.RecordData));
                }

                if (gp.FooterItem != null)
                {
                    gp.FooterItem.RaisePropertyChanged(nameof(op.RecordData));
                }
            }
        }

        /// <summary>
        /// オペレーションの無効状態を設定する
        /// </summary>
        /// <param name="targets">設定するオペレーション</param>
        /// <param name="isDisabled">無効にするか</param>
        public void SetDisabled(IEnumerable<OperateInfo> targets, bool isDisabled)
        {
            // Header and footer targets map to their owning group, and Distinct keeps ToDictionary
            // from throwing on repeated keys. The forward action sets IsDisabled on the targets as
            // given, while the reverse restores the values saved per mapped item.
            var dicBackup = targets.Select(t => t?.Owner ?? t).Distinct().ToDictionary(t => t, t => t.IsDisabled);
            using (var trn = PlanHistories.CreateTransaction)
            {
                PlanHistories.Record(() =>
                {
                    targets.ToList().ForEach(t => t.IsDisabled = isDisabled);
                }, () =>
                {
                    dicBackup.ToList().ForEach(p => p.Key.IsDisabled = p.Value);
                });
            }
        }

        /// <summary>
        /// プランのオペレーション<see cref="OperateInfo"/>の管理対象情報を行うために、マネージャーに付随づける
        /// </summary>
        /// <param name="topInfo">追加するオペレーション、子オペレーションを持つ場合は起点オペレーション</param>
        private void SetInfoManagement(OperateInfo topInfo)
        {
            // Walks the subtree breadth-first from topInfo. Each item gets the plan, is added to
            // OperationsBase, gets connections for its current Success and Failure, and has its
            // handlers attached. Groups also get group connections and child and property
            // handlers.
            var queue = new Queue<OperateInfo>();
            queue.Enqueue(topInfo);
            do
            {
                var info = queue.Dequeue();
                info.Plan = Plan.Value;

                if (info is OperateGroupInfo gp)
                {
                    // Group connections are applied before the children are queued, so a group's
                    // Self and SuccessGroup links are set before its children are managed.
                    ApplyGroupConnection(gp);
                    gp.Children.ToList().ForEach(queue.Enqueue);

                    gp.CollectionChanged += ChildrenCollectionChanged;
                    gp.PropertyChanged += GroupPropertyChanged;
                }

                OperationsBase.Add(info);

                ApplyConnection(info, info.Success, ConnectionType.Success);
                ApplyConnection(info, info.Failure, ConnectionType.Failure);

                // The Previews handler comes from the cache, so UnsetInfoManagement can detach the
                // very same delegate instance. A freshly built lambda would not match the
                // subscribed one.
                info.PropertyChanged += OperationPropertyChanged;
                ((INotifyCollectionChanged)info.Previews).CollectionChanged += OperationPrivewsCollectionChanged(info);
            } while (queue.Any());
        }

        /// <summary>
        /// プランのオペレーション<see cref="OperateInfo"/>の管理対象情報を止める
        /// </summary>
        /// <param name="topInfo">削除するオペレーション、子オペレーションを持つ場合は起点オペレーション</param>
        private void UnsetInfoManagement(OperateInfo topInfo)
        {
            // Walks the subtree depth-first. Each item leaves OperationsBase, loses every
            // connection touching it or its begin and end items, and has all the handlers attached
            // in SetInfoManagement detached.
            var stack = new Stack<OperateInfo>();
            stack.Push(topInfo);
            do
            {
                var info = stack.Pop();
                if (info is OperateGroupInfo gp)
                {
                    gp.Children.ToList().ForEach(stack.Push);

                    gp.CollectionChanged -= ChildrenCollectionChanged;
                    gp.PropertyChanged -= GroupPropertyChanged;
                }

                OperationsBase.Remove(info);
                RemoveConnections(info);

                info.PropertyChanged -= OperationPropertyChanged;
                ((INotifyCollectionChanged)info.Previews).CollectionChanged -= OperationPrivewsCollectionChanged(info);
                // The cache entry is dropped only after the handler has been detached, because the
                // detach call above looks the handler up in the cache.
                CacheOperationPreviewsCollectionChangedEventHandler.Remove(info);
            } while (stack.Any());
        }

        /// <summary>
        /// 前アイテムの変更を監視するハンドラーを取得する
        /// </summary>
        /// <param name="op">監視するオペレーション</param>
        /// <returns>キャッシュされたハンドラー</returns>
        private NotifyCollectionChangedEventHandler OperationPrivewsCollectionChanged(OperateInfo op)
        {
            // One handler is built per operation and kept in the cache. When predecessors leave
            // op's Previews, it removes their Success and Failure connections whose target is op.
            if (!CacheOperationPreviewsCollectionChangedEventHandler.ContainsKey(op))
            {
                CacheOperationPreviewsCollectionChangedEventHandler.Add(op, (sender, e) =>
                {
                    // 前アイテムから外れた接続情報を削除する
                    if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        e.OldItems.OfType<OperateInfo>().ToList().ForEach(r =>
                        {
                            ConnectionsBase.Where(c => c.Source == r && c.Target == op &&
                                    (c.Type == ConnectionType.Success || c.Type == ConnectionType.Failure))
                                .ToList()
                                .ForEach(RemoveConnection);
                        });
                    }
                });
            }

            return CacheOperationPreviewsCollectionChangedEventHandler[op];
        }

        #region プライベートプロパティ

        /// <summary>
        /// ディクショナリ定義を自動作成しないラッパー
        /// </summary>
        /// <typeparam name="T1">キーの型</typeparam>
        /// <typeparam name="T2">データの型</typeparam>
        private class NotificationDictionary<T1, T2> : Dictionary<T1, T2>
        {
        }

        /// <summary>
        /// 初期値比較実装クラス
        /// </summary>
        private class VariableParameterEqualityComparer : IEqualityComparer<IVariableParameter>
        {
            /// <summary>
            /// Two parameters count as equal when their Name values match, whatever their other
            /// properties.
            /// </summary>
            public bool Equals(IVariableParameter x, IVariableParameter y)
            {
                return x.Name == y.Name;
            }

            public int GetHashCode(IVariableParameter obj)
            {
                // The hash is the name's hash, so equal names hash alike. A null Name falls back
                // to the instance's own hash.
                return obj.Name?.GetHashCode() ?? obj.GetHashCode();
            }
        }

        // 変数名で比較する
        private VariableParameterEqualityComparer VariableParameterEquality { get; } =
            new VariableParameterEqualityComparer();

        // CollectionChanged の購読解除用にハンドラーをキャッシュする
        private Dictionary<OperateInfo, NotifyCollectionChangedEventHandler>
            CacheOperationPreviewsCollectionChangedEventHandler
        {
            get;
        } = new Dictionary<OperateInfo, NotifyCollectionChangedEventHandler>();

        private bool _isActive; // プランの有効状態
        private bool _isPlaying; // 再生状態

        private OperateInfo _testPlayStart; // テスト再生の起点
        private ObservableCollection<OperateInfo> _testPlayStopsBase; // テスト再生の終了ポイントを収めたコレクション
        private ReadOnlyObservableCollection<OperateInfo> _testPlayStops; // テスト再生の終了ポイントを収めたコレクション

        #endregion

        #region コンストラクタ

        /// <summary>
        /// The collections and reactive properties are built before the last statement subscribes
        /// to Plan. That subscription receives the current plan at once and calls SetInfoManagement
        /// on its Route, which needs OperationsBase, ConnectionsBase and the handlers to exist
        /// already. Everything is added to ReactiveDisposer so Dispose tears it down in one call.
        /// </summary>
        private PlanManager(OperationPlan plan)
        {
            // 実行履歴情報
            PlanHistories = PlanHistories.GetInstance(plan).AddTo(ReactiveDisposer);

            // プラン情報 
            PlanBase = new ReactivePropertySlim<OperationPlan>(plan).AddTo(ReactiveDisposer);
            Plan = PlanBase.ToReadOnlyReactivePropertySlim<OperationPlan>().AddTo(ReactiveDisposer);

            // 選択中のオペレーションデータ
            SelectedItem = new ReactivePropertySlim<OperateInfo>().AddTo(ReactiveDisposer);

            // 選択中グループの子
            SelectedItemChildren = SelectedItem.Select(s => (s as OperateGroupInfo)?.Children)
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            // プランが管理するオペレーションの基体情報を作成
            OperationsBase = new ReactiveCollection<OperateInfo>().AddTo(ReactiveDisposer);
            // Operations uses Scheduler.Immediate, so it mirrors OperationsBase on the calling
            // thread right away. Connections and FlowOperations are built with the library
            // default. RemoveOperation relies on this when it intersects with Operations right
            // after items are added.
            Operations = OperationsBase.ToReadOnlyReactiveCollection(Scheduler.Immediate).AddTo(ReactiveDisposer);

            // オペレーション実行順序を保持する
            FlowOperations = OperationsBase.ToFilteredReadOnlyObservableCollection(IsFlowOperation)
                .ToReadOnlyReactiveCollection()
                .AddTo(ReactiveDisposer);

            // プランが管理するコネクションのプロパティ
            ConnectionsBase = new ReactiveCollection<ConnectionData>().AddTo(ReactiveDisposer);
            Connections = ConnectionsBase.ToReadOnlyReactiveCollection().AddTo(ReactiveDisposer);

            // ViewDistance の順に FailureLevel を更新
            Connections
                .ObserveElementProperty(c => c.ViewDistance)
                .Subscribe(_ =>
                {
                    // Starting at -1 and pre-incrementing gives the smallest ViewDistance level 0.
                    // For example, distances 5, null and 2 give level 0 to the one at 2 and level
                    // 1 to the one at 5. The one with no distance keeps its old level.
                    var level = -1;
                    foreach (var conn in Connections.Where(c => c.ViewDistance.HasValue)
                                 .OrderBy(c => c.ViewDistance))
                    {
                        // The whole numbering is redone each time any connection's ViewDistance
                        // changes.
                        conn.FailureLevel = ++level;
                    }
                })
                .AddTo(ReactiveDisposer);

            // 変更監視
            HasChanged = OperationsBase.ObserveElementProperty(o => o.HasChanged)
                .Select(_ => OperationsBase.Any(o => o.HasChanged))
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);

            // バックグランド再生可能フラグ
            IsServiceMode = plan.ToReactivePropertySlimAsSynchronized(m => m.IsServicePlan).AddTo(ReactiveDisposer);
            // IsServiceMode is kept in sync both ways with the plan's IsServicePlan. Every value
            // it emits, the first one included, reruns UpdateServiceModeCheck, which marks or
            // clears the service-mode failures.
            IsServiceMode.Subscribe(b => UpdateServiceModeCheck()).AddTo(ReactiveDisposer);

            // メニュー制御
            IsSelectionTestStart = new[]
                {
                    SelectedItem.ToUnit(),
                    this.ObserveProperty(m => m.TestPlayStart).ToUnit()
                }.CombineLatest()
                .Select(_ =>
                    SelectedItem.Value != null && TestPlayStart == SelectedItem.Value
                ).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);
            // True only when a selected item exists and is one of TestPlayStops. It is recomputed
            // whenever the selection or the stop collection changes. The start flag above works
            // the same way against TestPlayStart.
            IsSelectionTestStop = new[]
                {
                    SelectedItem.ToUnit(),
                    TestPlayStops.ToCollectionChanged().ToUnit()
                }.CombineLatest()
                .Select(_ =>
                    SelectedItem.Value != null && TestPlayStops.Any(s => s == SelectedItem.Value)
                ).ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposer);

            // 初期化
            Plan.Subscribe(p => { SetInfoManagement(p.Route); }).AddTo(ReactiveDisposer);
        }

        #endregion

        #region 解放メソッド

        /// <summary>
        /// Disposeの実装メソッド
        /// </summary>
        public void Dispose()
        {
            // A snapshot is taken because UnsetInfoManagement removes items from OperationsBase.
            // Managed items are released and disposed before the reactive subscriptions and
            // collections are disposed.
            OperationsBase.ToList().ForEach(o =>
            {
                UnsetInfoManagement(o);
                o.Dispose();
            });

            ReactiveDisposer.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #endregion

        #region プライベートメソッド

        /// <summary>
        /// Added children are brought under management with their subtrees, and removed ones are
        /// released. The group and its parent then redo their group connections, since the first
        /// child, the last child and whether the group is empty may have changed.
        /// </summary>
        private void ChildrenCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender is OperateGroupInfo gp)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        e.NewItems?.Cast<OperateInfo>().ToList().ForEach(SetInfoManagement);
                        if (gp != null)
                        {
                            ApplyGroupConnection(gp);
                            ApplyGroupConnection(gp.Parent);
                        }

                        break;

                    case NotifyCollectionChangedAction.Remove:
                        e.OldItems?.Cast<OperateInfo>().ToList().ForEach(UnsetInfoManagement);
                        if (gp != null)
                        {
                            ApplyGroupConnection(gp);
                            ApplyGroupConnection(gp.Parent);
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// A change of first or last child moves the SuccessGroup connections that run from the
        /// header and into the footer.
        /// </summary>
        private void GroupPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (sender)
            {
                case OperateGroupInfo gp:
                    switch (e.PropertyName)
                    {
                        case nameof(gp.FirstChild):
                        case nameof(gp.LastChild):
                            ApplyGroupConnection(gp);
                            break;
                    }

                    break;
            }
        }

        /// <summary>
        /// Keeps connections in step with single-item changes. A group Type change redoes the group
        /// connections. A BeginItem change retargets predecessors' connections, since targets use
        /// to.BeginItem. An EndItem change redoes this item's own outgoing connections, since
        /// sources use from.EndItem. Success and Failure changes redo this item's connection and
        /// its parent's group connections.
        /// </summary>
        private void OperationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is OperateInfo op)
            {
                if (op is OperateGroupInfo gp)
                {
                    switch (e.PropertyName)
                    {
                        case nameof(gp.Type):
                            ApplyGroupConnection(gp);
                            break;
                    }
                }

                switch (e.PropertyName)
                {
                    case nameof(op.BeginItem):
                        op.Previews.ToList().ForEach(p =>
                        {
                            ApplyConnection(p, p.Success, ConnectionType.Success);
                            ApplyConnection(p, p.Failure, ConnectionType.Failure);
                        });
                        break;
                    case nameof(op.EndItem):
                        ApplyConnection(op, op.Success, ConnectionType.Success);
                        ApplyConnection(op, op.Failure, ConnectionType.Failure);
                        break;
                    case nameof(op.Success):
                        ApplyConnection(op, op.Success, ConnectionType.Success);
                        ApplyGroupConnection(op.Parent);
                        break;
                    case nameof(op.Failure):
                        ApplyConnection(op, op.Failure, ConnectionType.Failure);
                        ApplyGroupConnection(op.Parent);
                        break;
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the UI dispatcher and returns the previous state so the caller can
        /// restore it later. Without an Application, nothing changes and Normal is returned.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private WindowState SetWindowStateMyProcess(WindowState changeState)
        {
            var initState = WindowState.Normal;
            Application.Current?.Dispatcher.Invoke(() =>
            {
                initState = Application.Current.MainWindow.WindowState;
                Application.Current.MainWindow.WindowState = changeState;
            });
            return initState;
        }

        [ExcludeFromCodeCoverage]
        private void SetForegroundNextActivatableWindow()
        {
            // Does nothing when the process has no main window handle. Otherwise the next
            // activatable window is brought to the foreground, or the desktop window when there is
            // none.
            var hWnd = Process.GetCurrentProcess().MainWindowHandle;
            if (hWnd != IntPtr.Zero)
            {
                var nextWnd = Window32.GetNextActivableWindow((WelveMex.WinApi.HWND)hWnd);
                Window32.SetForeground(!nextWnd.IsNull ? nextWnd : Window32.GetDesktopWindow());
            }
        }

        [ExcludeFromCodeCoverage]
        private void SetSelection(OperateGroupInfo gp)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                SelectedItem.Value = gp;
            });
        }

        /// <summary>
        /// 指定のオペレーションの直後に指定したプラグインのグループを追加する
        /// </summary>
        /// <param name="parent">追加するグループ</param>
        /// <param name="previewViewInfo">追加オペレーションの直前となるアイテム</param>
        /// <param name="recordData">プラグインの情報</param>
        /// <param name="type">グループタイプを指定する</param>
        /// <returns>作成したグループ</returns>
        private OperateGroupInfo AppendGroup(OperateGroupInfo parent, OperateInfo previewViewInfo,
            IPluginRecord recordData, GroupType type = GroupType.Both)
        {
            // Wraps InsertAfterOperate for groups so that the InsertAfterGroup overloads share one
            // path.
            using (var trn = PlanHistories.CreateTransaction)
            {
                return InsertAfterOperate<OperateGroupInfo>(parent, previewViewInfo, recordData, type);
            }
        }

        /// <summary>
        /// 指定したプランの構造体をもとに連結情報を更新する
        /// </summary>
        /// <typeparam name="T">テンプレートOperateInfoを継承したクラス</typeparam>
        /// <param name="parent">追加するグループ</param>
        /// <param name="parameters">引数</param>
        /// <returns>作成したオペレーション</returns>
        private T AddOperate<T>(OperateGroupInfo parent, params object[] parameters)
            where T : OperateInfo
        {
            // The old last child is read before AddChild so it can be linked to the new child. The
            // new child is appended at the end of parent, and nothing is set as its own Success
            // here.
            var beforeChild = parent.LastChild;
            var child = CreateOperate<T>(parent, parameters);
            parent.AddChild(child);

            if (beforeChild != null)
            {
                SetSuccess(beforeChild, child);
            }

            // parameters can hold the record and, for groups, a GroupType. Only an
            // IFailurePluginRecord among them sets the new child's Failure to its FailureTo.
            parameters?.OfType<IFailurePluginRecord>().ToList().ForEach(r =>
            {
                SetFailure(child, (OperateInfo)r.FailureTo);
            });

            return child;
        }

        /// <summary>
        /// 指定したプランの構造体をもとに連結情報を更新する
        /// </summary>
        /// <typeparam name="T">テンプレートOperateInfoを継承したクラス</typeparam>
        /// <param name="parent">追加するグループ</param>
        /// <param name="nextViewInfo">追加オペレーションの直後となるアイテム</param>
        /// <param name="parameters">引数</param>
        /// <returns>作成したオペレーション</returns>
        private T InsertBeforeOperate<T>(OperateGroupInfo parent, OperateInfo nextViewInfo, params object[] parameters)
            where T : OperateInfo
        {
            // The new child is placed before nextViewInfo, every predecessor's link to
            // nextViewInfo, Success or Failure, is moved to the child, and the child then leads to
            // nextViewInfo. For example, A→N becomes A→C→N.
            var child = CreateOperate<T>(parent, parameters);
            parent.AddChild(child, nextViewInfo);
            // Previews is copied because SetSuccess removes each predecessor from nextViewInfo's
            // PreviewsBase during the loop.
            nextViewInfo.Previews.ToList().ForEach(p =>
            {
                if (nextViewInfo == p.Success)
                {
                    SetSuccess(p, child);
                }

                if (nextViewInfo == p.Failure)
                {
                    SetFailure(p, child);
                }
            });

            SetSuccess(child, nextViewInfo);
            parameters?.OfType<IFailurePluginRecord>().ToList().ForEach(r =>
            {
                SetFailure(child, (OperateInfo)r.FailureTo);
            });

            return child;
        }

        /// <summary>
        /// 指定したプランの構造体をもとに連結情報を更新する
        /// </summary>
        /// <typeparam name="T">テンプレートOperateInfoを継承したクラス</typeparam>
        /// <param name="parent">追加するグループ</param>
        /// <param name="previewViewInfo">追加オペレーションの直前となるアイテム</param>
        /// <param name="parameters">引数</param>
        /// <returns>作成したオペレーション</returns>
        private T InsertAfterOperate<T>(OperateGroupInfo parent, OperateInfo previewViewInfo, params object[] parameters)
            where T : OperateInfo
        {
            // With no previous item, the call falls back to appending at the end of parent.
            if (previewViewInfo == null)
            {
                return AddOperate<T>(parent, parameters);
            }

            var child = CreateOperate<T>(parent, parameters);
            // The child is positioned ahead of the previous item's successor, which may be null.
            parent.AddChild(child, previewViewInfo.Success);
            if (previewViewInfo.Success != null)
            {
                // The child takes the old successor first. Once the next line sets
                // previewViewInfo.Success to the child, the old successor could no longer be read.
                // For example, P→S becomes P→C→S.
                SetSuccess(child, previewViewInfo.Success);
            }

            SetSuccess(previewViewInfo, child);
            parameters?.OfType<IFailurePluginRecord>().ToList().ForEach(r =>
            {
                SetFailure(child, (OperateInfo)r.FailureTo);
            });

            return child;
        }

        /// <summary>
        /// プランのオペレーションを作成する
        /// </summary>
        /// <typeparam name="T">テンプレート作成するオペレーション</typeparam>
        /// <param name="parent">追加するグループ</param>
        /// <param name="parameters">オペレーションの引数</param>
        /// <returns>作成したオペレーション</returns>
        private T CreateOperate<T>(OperateGroupInfo parent, params object[] parameters) where T : OperateInfo
        {
            // Constructor arguments are always (plan, parent, ...parameters). A non-public
            // instance constructor is found by reflection, and Activator throws at runtime when no
            // constructor matches that argument list.
            var typeParameters = new List<object> { Plan.Value, parent };
            typeParameters.AddRange(parameters);

            // ひな形のクラスは一つにしたいので、型指定で処理を行う
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.NonPublic | BindingFlags.Instance, null,
                typeParameters.ToArray(), null);
        }

        #region 接続情報の作成

        /// <summary>
        /// オペレーションに連結情報を更新する
        /// </summary>
        /// <param name="from">一つ前のオペレーション</param>
        /// <param name="to">連結先のオペレーション</param>
        /// <param name="type">接続方向を指定する</param>
        private void ApplyConnection(OperateInfo from, OperateInfo to, ConnectionType type)
        {
            // Nothing is linked from a null source or from an OperateGroupSectionInfo.
            if (from == null || from is OperateGroupSectionInfo)
            {
                return;
            }

            OperateInfo fromItem = null;
            OperateInfo toItem = null;
            // Reverse types link the source's BeginItem to the target's EndItem. Every other type
            // links EndItem to BeginItem, so for a group the connection runs from its footer side
            // to the target's header side.
            switch (type)
            {
                case ConnectionType.SuccessReverse:
                case ConnectionType.FailureReverse:
                    fromItem = from.BeginItem;
                    toItem = to?.EndItem;
                    break;
                default:
                    fromItem = from.EndItem;
                    toItem = to?.BeginItem;
                    break;
            }

            // 実行順序に使われるもののみ
            if (!IsFlowOperation(fromItem))
            {
                return;
            }

            // At most one connection per source item and type is kept. A new one is added only
            // when none exists and the target takes part in the flow. An existing one is
            // retargeted when the new target flows and removed when it does not, for example when
            // Success is set to null.
            var conn = ConnectionsBase.FirstOrDefault(c => fromItem == c.Source && type == c.Type);
            if (conn == null && IsFlowOperation(toItem))
            {
                AddConnection(new ConnectionData(fromItem, toItem, type));
                return;
            }

            if (conn != null)
            {
                if (IsFlowOperation(toItem))
                {
                    var defTarget = conn.Target;
                    // Retargeting goes through Record so undo puts the previous target back.
                    PlanHistories.Record(() => conn.Target = toItem, () => conn.Target = defTarget);
                }
                else
                {
                    RemoveConnection(conn);
                }
            }
        }

        /// <summary>
        /// グループのオペレーションに連結情報を更新する
        /// </summary>
        /// <param name="gp">更新対象のグループ</param>
        private void ApplyGroupConnection(OperateGroupInfo gp)
        {
            // A null group, such as the parent of Route, is ignored so callers can pass gp.Parent
            // freely.
            if (gp == null)
            {
                return;
            }

            // A Self connection, built from EndItem to BeginItem, exists only for a Conditional
            // group that has at least one real child (Owner == null). Other group types and empty
            // Conditional groups lose any Self connection found.
            var selfConn = ConnectionsBase.FirstOrDefault(c =>
                gp.FooterItem == c.Source && ConnectionType.Self == c.Type);
            if (gp.Type == GroupType.Conditional)
            {
                if (gp.Children.Any(c => c.Owner == null))
                {
                    if (selfConn == null)
                    {
                        AddConnection(new ConnectionData(gp.EndItem, gp.BeginItem, ConnectionType.Self));
                    }
                }
                else if (selfConn != null)
                {
                    RemoveConnection(selfConn);
                }
            }
            else if (selfConn != null)
            {
                RemoveConnection(selfConn);
            }

            // SuccessGroup
            var beginConn = ConnectionsBase.Where(c =>
                gp.HeaderItem == c.Source && ConnectionType.SuccessGroup == c.Type).FirstOrDefault();
            var endConn = ConnectionsBase.Where(c =>
                gp.FooterItem == c.Target && ConnectionType.SuccessGroup == c.Type).FirstOrDefault();
            // Both and Conditional groups with real children get two SuccessGroup connections:
            // header to the first child's BeginItem, and the last child's EndItem to the footer.
            // Existing ones are retargeted instead of duplicated.
            switch (gp.Type)
            {
                case GroupType.Both:
                case GroupType.Conditional:
                    if (gp.Children.Any(c => c.Owner == null))
                    {
                        if (beginConn == null)
                        {
                            AddConnection(
                                new ConnectionData(gp.HeaderItem, gp.FirstChild.BeginItem, ConnectionType.SuccessGroup));
                        }
                        else
                        {
                            var defTarget = beginConn.Target;
                            PlanHistories.Record(() => beginConn.Target = gp.FirstChild?.BeginItem,
                                () => beginConn.Target = defTarget);
                        }

                        if (endConn == null)
                        {
                            AddConnection(new ConnectionData(gp.LastChild.EndItem, gp.FooterItem,
                                ConnectionType.SuccessGroup));
                        }
                        else
                        {
                            var defSource = endConn.Source;
                            PlanHistories.Record(() => endConn.Source = gp.LastChild?.EndItem,
                                () => endConn.Source = defSource);
                        }

                        break;
                    }

                    break;
            }
        }

        /// <summary>
        /// 接続情報を追加する
        /// </summary>
        /// <param name="conn">接続情報</param>
        private void AddConnection(ConnectionData conn)
        {
            // Every addition to ConnectionsBase goes through here, so it is recorded with a
            // reverse action that removes the same instance.
            PlanHistories.Record(() => ConnectionsBase.Add(conn), () => ConnectionsBase.Remove(conn));
        }

        /// <summary>
        /// 接続情報を削除する
        /// </summary>
        /// <param name="conn">接続情報</param>
        private void RemoveConnection(ConnectionData conn)
        {
            // The reverse action adds the same ConnectionData instance back, so undo restores its
            // source, target and type unchanged.
            PlanHistories.Record(() => ConnectionsBase.Remove(conn), () => ConnectionsBase.Add(conn));
        }

        /// <summary>
        /// 接続先にオペレーションがある接続情報を削除する
        /// </summary>
        /// <param name="to">対象のオペレーション</param>
        private void RemoveConnections(OperateInfo to)
        {
            // Connections are matched against the item itself and its begin and end items through
            // Exists, so a group's header-side and footer-side links go with it.
            var toItems = new[] { to, to.BeginItem, to.EndItem };
            ConnectionsBase.Where(c => c.Source.Exists(toItems) || c.Target.Exists((toItems)))
                .ToList()
                .ForEach(c => RemoveConnection(c));
        }

        /// <summary>
        /// オペレーションに連結情報を更新する
        /// </summary>
        /// <param name="op">設定をするオペレーション</param>
        /// <param name="success">成功時の連結先</param>
        private void SetSuccess(OperateInfo op, OperateInfo success)
        {
            // Returns early when nothing changes, so no history entry is recorded for a no-op.
            if (op.Success == success)
            {
                return;
            }

            // Both actions keep PreviewsBase in step: op leaves its old successor's predecessors
            // and joins the new one's. SetFailure leaves PreviewsBase untouched, so only Success
            // links change it here.
            var defSuccess = op.Success;
            PlanHistories.Record(() =>
            {
                op.Success?.PreviewsBase.Remove(op);
                op.Success = success;
                success?.PreviewsBase.Add(op);
            }, () =>
            {
                op.Success?.PreviewsBase.Remove(op);
                op.Success = defSuccess;
                defSuccess?.PreviewsBase.Add(op);
            });
        }

        /// <summary>
        /// オペレーションに連結情報を更新する
        /// </summary>
        /// <param name="op">設定をするオペレーション</param>
        /// <param name="failure">失敗時の連結先</param>
        public void SetFailure(OperateInfo op, OperateInfo failure)
        {
            // Unlike SetSuccess, this only swaps the link and records its reverse.
            if (op.Failure == failure)
            {
                return;
            }

            var defFailure = op.Failure;
            PlanHistories.Record(() => op.Failure = failure, () => op.Failure = defFailure);
        }

        #endregion

        #endregion

        #region プラン実行処理

        /// <summary>
        /// サービスからプランを実行する
        /// </summary>
        /// <param name="dialogService">ダイアログを操作するインスタンス</param>
        /// <param name="eventAggregator">イベント集約を実行するインスタンス</param>
        /// <param name="cancelTokenSource">キャンセルトークンソース</param>
        /// <returns>実行タスク</returns>
        public Task PlayPlanFromService(IDialogService dialogService, IEventAggregator eventAggregator,
            CancellationTokenSource cancelTokenSource)
        {
            // Forwards with isService set and no start, so the run begins at Route and follows
            // every link.
            return PlayPlan(dialogService, eventAggregator, isService: true, cancelTokenSource: cancelTokenSource);
        }

        /// <summary>
        /// プランの実行
        /// </summary>
        /// <param name="dialogService">ダイアログを操作するインスタンス</param>
        /// <param name="eventAggregator">イベント集約を実行するインスタンス</param>
        /// <param name="start">起点とするオペレーション</param>
        /// <param name="canNext">次の実行を許可するか</param>
        /// <param name="isTestPlay">テスト再生か</param>
        /// <param name="isService">サービスとして実行するか</param>
        /// <param name="cancelTokenSource">キャンセルトークンソース</param>
        /// <param name="playAction">再生アクション中のイベント通知</param>
        /// <returns>実行タスク</returns>
        public Task PlayPlan(IDialogService dialogService, IEventAggregator eventAggregator,
            OperateInfo start = null, Predicate<OperateInfo> canNext = null, bool isTestPlay = false,
            bool isService = false, CancellationTokenSource cancelTokenSource = null,
            Action<OperateInfo, string, OperationActionType> playAction = null)
        {
            // Earlier failure markers are cleared, and a token source is set for each call, either
            // the caller's or a new one.
            ClearPlayFailure();

            PlayCancellationTokenSource = cancelTokenSource ?? new CancellationTokenSource();
            // A service plan containing any IDisableServicePlugin operation is not played: those
            // operations are marked failed with NotSupportedServiceException and a completed task
            // is returned.
            if (Plan.Value.IsServicePlan && OperationsBase.Any(o => o.Plugin is IDisableServicePlugin))
            {
                OperationsBase.Where(o => o.Plugin is IDisableServicePlugin).ToList().ForEach(o =>
                {
                    o.SetPlayFailureOperate(o, new NotSupportedServiceException());
                });

                return Task.CompletedTask;
            }

            // The hook is installed on the UI thread. If that fails, the exception comes out of
            // this call before any worker task starts.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if (!Hook32.InstallLowLevelKeyboardHook(HookLowLevelKeyboardEvent))
                {
                    throw new Exception("停止イベントの準備に失敗しました。");
                }
            });

            // 別スレッドで実行する。
            var playTask = Task.Run(async () =>
            {
                // プレイ中は、メインスレッドに戻ろうとすると、マウスカーソルが消失する現象が発生するので
                // カーソルを戻す対策を行う
                var pos = Mouse32.GetCursorPos();
                // Window, keyboard and cursor state are captured before playing so the finally
                // block can restore them.
                var windowState = WindowState.Normal;
                var keyState = Keyboard32.GetKeyboardState();
                try
                {
                    // A normal run, with no test play and no playAction, minimizes the main window
                    // and later restores its previous state. Otherwise focus moves to the next
                    // activatable window and the window state is left alone.
                    if (!isTestPlay && playAction is null)
                    {
                        windowState = SetWindowStateMyProcess(WindowState.Minimized);
                    }
                    else
                    {
                        SetForegroundNextActivatableWindow();
                    }

                    IsPlaying = true;
                    // No token is passed, so ExecuteOperationAsync uses
                    // PlayCancellationTokenSource.Token, the same source the Esc handler cancels.
                    await ExecuteOperationAsync(dialogService, eventAggregator, start, canNext, isTestPlay, isService: isService, playAction: playAction);

                    // 最後の処理が終わるのを少し待つ
                    await Task.Delay(1000);
                }
                finally
                {
                    // Restoring the window applies only to the case that minimized it. Keyboard
                    // state, activation, cursor position and IsPlaying are restored on every exit,
                    // faulted or not.
                    if (!isTestPlay && playAction is null)
                    {
                        SetWindowStateMyProcess(windowState);
                    }
                    Keyboard32.SetKeyboardState(keyState);
                    Application.Current?.Dispatcher.Invoke(() => Application.Current.MainWindow.Activate());
                    Mouse32.SetCursorPos(pos);
                    IsPlaying = false;
                }
            });

            // The continuation runs however the task ends. It clears every item's running flag and
            // removes the hook on the UI thread.
            playTask.ContinueWith(t =>
            {
                OperationsBase.ToList().ForEach(o =>
                {
                    o.IsRunninng = false;
                });
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (!Hook32.UninstallLowLevelKeyboardHook(HookLowLevelKeyboardEvent))
                    {
                        throw new Exception("停止イベントの解除に失敗しました。");
                    }
                });
            });

            // The returned task is playTask and not its continuation, so awaiting it can finish
            // before the hook is removed.
            return playTask;

            bool HookLowLevelKeyboardEvent(object sender, Hook32.LowLevelKeyboardEventArgs e)
            {
                // 再生で送出したキー入力は対象外
                if (e.extraInfo == new IntPtr(1))
                {
                    return true;
                }

                // Esc キーで再生を停止する
                if ((short)e.vkCode == 27)
                {
                    // Cancels whatever source PlayCancellationTokenSource holds when the key
                    // arrives. The handler returns true on every path.
                    PlayCancellationTokenSource.Cancel();
                }

                return true;
            }
        }

        /// <summary>
        /// プランの実行
        /// </summary>
        /// <param name="dialogService">ダイアログを操作するインスタンス</param>
        /// <param name="eventAggregator">イベント集約を実行するインスタンス</param>
        /// <param name="start">起点とするオペレーション</param>
        /// <param name="canNext">次の実行を許可するか</param>
        /// <param name="isTestPlay">テスト再生か</param>
        /// <param name="cancellationToken">キャンセルトークン</param>
        /// <param name="variableParameters">変数パラメータ(Nullの場合は自動初期化)</param>
        /// <param name="isService">サービスモードか</param>
        /// <param name="playAction">再生アクション中のイベント通知</param>
        /// <returns>処理の結果</returns>
        public async Task ExecuteOperationAsync(IDialogService dialogService, IEventAggregator eventAggregator,
            OperateInfo start = null, Predicate<OperateInfo> canNext = null, bool isTestPlay = false,
            CancellationToken? cancellationToken = null, IDictionary<string, object> variableParameters = null,
            bool isService = false, Action<OperateInfo, string, OperationActionType> playAction = null)
        {
            // 初期化されているか
            var isInit = false;

            // 変数パラメータを初期化
            if (variableParameters == null)
            {
                // 初期化権限
                isInit = true;

                // 初期化
                var vps = new ObservableDictionary<string, object>();
                // Only a dictionary created here gets VariableCollectionChanged. isInit makes sure
                // the finally block detaches only this handler and leaves a caller's dictionary
                // alone.
                vps.CollectionChanged += VariableCollectionChanged;
                variableParameters = vps;
            }

            try
            {
                // 再生速度
                var playSpeed = GetPlaySpeed();
                // Both speeds are computed once before the loop and reused for every step.
                var playMoveSpeed = GetPlayMoveSpeed();

                // 開始オペレーション
                var current = start ?? Plan.Value.Route;
                // A header start runs its owning group. A footer start continues from the group's
                // Success. When that is null, the membership check below fails and nothing runs.
                switch (current)
                {
                    // 開始がグループヘッダーの場合は、親インスタンスを使用する
                    case OperateGroupHeaderInfo gh:
                        current = gh.Owner;
                        break;

                    // 開始がグループフッターの場合は、親とする成功インスタンスを使用する
                    case OperateGroupFooterInfo gf:
                        current = gf.Owner.Success;
                        break;
                }

                // マネージャに属さないオペレーションは実行させない
                if (!OperationsBase.Any(o => o == current))
                {
                    // A start item that is not in OperationsBase, null included, ends the run
                    // without playing anything.
                    return;
                }

                if (canNext == null)
                {
                    // Without a predicate, every item is allowed to continue.
                    canNext = _ => true;
                }

                // 実行しながら次を探す、Nullがきたときは終わり
                do
                {
                    try
                    {
                        // A new parameter object is built for each step with the same values, so
                        // all steps share the variable dictionary and the token.
                        var parameter = new OperateInfo.PlayParameter
                        {
                            DialogService = dialogService,
                            EventAggrigator = eventAggregator,
                            PlaySpeed = playSpeed,
                            PlayMoveSpeed = playMoveSpeed,
                            IsTestPlay = isTestPlay,
                            CanNext = canNext,
                            CancellationToken = cancellationToken ?? PlayCancellationTokenSource.Token,
                            VariableParameters = variableParameters,
                            IsService = isService
                        };

                        // 実行
                        var result = await current.PlayOperation(parameter, playAction);

                        // 結果に合わせて次アイテムを探す
                        switch (result)
                        {
                            // Success follows the Success link and Failure follows the Failure
                            // link. Any other result ends the loop.
                            case OperationResult.Success:
                                current = current.Success;
                                break;
                            case OperationResult.Failure:
                                current = current.Failure;
                                break;
                            default:
                                current = null;
                                break;
                        }
                    }
                    catch (OperationFailureException e)
                    {
                        // An OperationFailureException redirects the run to its FailureTo, and a
                        // null FailureTo ends it. Other exceptions leave the loop and pass through
                        // the finally block to the caller.
                        current = e.FailureTo;
                    }
                } while (current != null);
            }
            finally
            {
                // 初期化権限がある場合は解除する
                if (isInit)
                {
                    if (variableParameters is ObservableDictionary<string, object> vps)
                    {
                        vps.CollectionChanged -= VariableCollectionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Values leaving the dictionary through replace, remove or reset are disposed when they
        /// are IDisposable. Add is ignored.
        /// </summary>
        private void VariableCollectionChanged(in NotifyCollectionChangedEventArgs<KeyValuePair<string, object>> e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Replace:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Reset:
                    // A single-item change disposes just OldItem's value. Otherwise all old values
                    // are copied first and disposed.
                    if (e.IsSingleItem)
                    {
                        (e.OldItem.Value as IDisposable)?.Dispose();
                    }
                    else
                    {
                        e.OldItems.ToArray().Select(p => p.Value).OfType<IDisposable>().ToList()
                            .ForEach(d => d.Dispose());
                    }

                    break;
            }
        }

        private double GetPlaySpeed()
        {
            // 再生速度
            var runSpeed = GetRunSpeed();
            // Maps a negative n to n+1, 0 to 1, 1..9 to 1/(n+1), and 10 to -1. For example, -3
            // gives 4 and 3 gives 0.25.
            switch (Math.Sign(runSpeed))
            {
                case -1:
                    return Math.Abs(runSpeed) + 1;
                case 0:
                    return 1;
                case 1:
                    if (runSpeed == 10)
                    {
                        return -1;
                    }

                    return (double)1 / (runSpeed + 1);
            }

            return 1;
        }

        private double GetPlayMoveSpeed()
        {
            // マウス移動の再生速度
            var runMoveSpeed = GetRunMoveSpeed();
            // Same mapping as GetPlaySpeed. With no record, GetRunMoveSpeed returns 9, which gives
            // 1/(9+1) = 0.1.
            switch (Math.Sign(runMoveSpeed))
            {
                case -1:
                    return Math.Abs(runMoveSpeed) + 1;
                case 0:
                    return 1;
                case 1:
                    if (runMoveSpeed == 10)
                    {
                        return -1;
                    }

                    return (double)1 / (runMoveSpeed + 1);
            }

            return 1;
        }

        public int GetRunSpeed()
        {
            // Only the first startup record in the RunSpeed state is read. Without one the result
            // is 0, which GetPlaySpeed maps to 1.
            var record = Operations.Select(o => o.RecordData).OfType<IStartupStateRecord>()
                .FirstOrDefault(r => r.State == StartupStateTypes.RunSpeed);
            if (record != null)
            {
                return record.RunSpeed;
            }

            return 0;
        }

        public int GetRunMoveSpeed()
        {
            // The RunMoveSpeed record's value is read from its RunSpeed property, as the setter
            // stores it. Without a record the result is 9.
            var record = Operations.Select(o => o.RecordData).OfType<IStartupStateRecord>()
                .FirstOrDefault(r => r.State == StartupStateTypes.RunMoveSpeed);
            if (record != null)
            {
                return record.RunSpeed;
            }

            return 9;
        }

        public void SetRunSpeed(int runSpeed, int runMoveSpeed)
        {
            var speedSettings = new List<(int speed, StartupStateTypes state)>
            {
                (runSpeed, StartupStateTypes.RunSpeed),
                (runMoveSpeed, StartupStateTypes.RunMoveSpeed),
            };

            // Both speeds are written inside one transaction, so they are changed together.
            using (PlanHistories.CreateTransaction)
            {
                foreach (var (speed, state) in speedSettings)
                {
                    var record = Operations.Where(o => o.RecordData is IStartupStateRecord r && r.State == state)
                        .FirstOrDefault();
                    // When the state's record is missing, a new startup group is added at the top
                    // and the record is looked up again in OperationsBase. The startup operations
                    // that existed before are then removed, so the plan keeps only the new group.
                    if (record == null)
                    {
                        // The old startup operations are captured before AddStartupState, so the
                        // group created next is not among those removed.
                        var oldStates = Operations.Where(o => o.Plugin is IStartupStatePlugin)?.ToArray();
                        AddStartupState();
                        record = OperationsBase.Where(o => o.RecordData is IStartupStateRecord r && r.State == state)
                            .FirstOrDefault();
                        RemoveOperation(oldStates);
                    }

                    // The record is cloned and the clone is changed, so the original instance
                    // stays intact for the reverse action in SetOperateRecord.
                    var recordData = ((ICloneable)record.RecordData).Clone() as IStartupStateRecord;
                    recordData.RunSpeed = speed;
                    SetOperateRecord(record, recordData);
                }
            }
        }

        internal void UpdateServiceModeCheck()
        {
            // バックグランド再生の場合は、対応しないオペレーションをエラーにする
            if (IsServiceMode.Value)
            {
                OperationsBase.Where(o => o.Plugin is IDisableServicePlugin).ToList().ForEach(o =>
                {
                    o.SetPlayFailureOperate(o, new NotSupportedServiceException());
                });
            }
            else
            {
                OperationsBase.Where(o => o.IsPlayFailure)
                    .Where(o => o.PlayFailureException is NotSupportedServiceException).ToList().ForEach(o =>
                    {
                        o.IsPlayFailure = false;
                        o.PlayFailureException = null;
                    });
            }
        }

        /// <summary>
        /// 再生上のエラー状態をクリアする
        /// </summary>
        public void ClearPlayFailure()
        {
            // グループ以下に伝搬していることがあるので、すべてをクリアする
            if (Plan.Value.Route.IsPlayFailure)
            {
                var stack = new Stack<OperateGroupInfo>();
                stack.Push(Plan.Value.Route);
                do
                {
                    stack.Pop().Children.Where(o => o.IsPlayFailure).ToList().ForEach(c =>
                    {
                        if (c is OperateGroupInfo gp)
                        {
                            stack.Push(gp);

                            gp.IsPlayFailure = false;
                            gp.PlayFailureException = null;
                        }
                        else
                        {
                            c.IsPlayFailure = false;
                            c.PlayFailureException = null;
                        }
                    });
                } while (stack.Any());
            }
        }

        #region テスト再生専用

        public void SetTestPlayStart(OperateInfo start = null)
        {
            // Acts as a toggle: choosing the current start clears it, and any other item replaces
            // it. Passing null also leaves it null.
            if (start == TestPlayStart)
            {
                TestPlayStart = null;
            }
            else
            {
                TestPlayStart = start;
            }
        }

        public void SetTestPlayEnd(OperateInfo end, bool isSetOnly = false)
        {
            // Toggles membership unless isSetOnly, which always adds. With isSetOnly, an item that
            // is already a stop can be added twice, and a single Remove then takes out only one
            // copy.
            if (isSetOnly || !TestPlayStops.Any(s => s == end))
            {
                TestPlayStopsBase.Add(end);
            }
            else
            {
                TestPlayStopsBase.Remove(end);
            }
        }

        public void UnSetTestPlayEnd(OperateInfo end)
        {
            TestPlayStopsBase.Remove(end);
        }

        public void UnSetTestPlayEnd()
        {
            // A snapshot is taken because each call removes items from the collection being
            // listed.
            TestPlayStops.ToList().ForEach(s => { UnSetTestPlayEnd(s); });
        }

        /// <summary>
        /// テスト再生を行う
        /// </summary>
        /// <param name="dialogService">ダイアログサービス</param>
        /// <param name="eventAggregator">イベントアグレゲータ</param>
        public Task TestPlayPlan(IDialogService dialogService, IEventAggregator eventAggregator)
        {
            // Play starts from TestPlayStart, or Route when it is null. Each step's
            // PlayParameter.CanNext is false for any item in TestPlayStops, and isTestPlay is
            // true, so the window is not minimized.
            return PlayPlan(dialogService, eventAggregator, TestPlayStart,
                o => !TestPlayStops.Any(s => s == o), true);
        }

        #endregion

        #endregion

        #region プラン情報取得用インターフェース

        public bool IsFlowOperation(OperateInfo op)
        {
            // Decides which items take part in the run order and so may carry connections. Null
            // and Route never do.
            if (op == null || op == Plan.Value.Route)
            {
                return false;
            }

            // ヘッダー・フッターは所有グループが実行対象でない場合に実行対象とする
            if (op.Owner != null)
            {
                // A header or footer flows only when its owning group does not. For example, a
                // Both group with children does not flow itself, so its header and footer do.
                return !IsFlowOperation(op.Owner);
            }

            // 親グループがすべて実行順序を持つグループであること
            for (var parent = op.Parent; parent != null && parent != Plan.Value.Route; parent = parent.Parent)
            {
                // Every ancestor below Route must be Both or Conditional. For example, an item
                // anywhere inside a Sequential group does not flow.
                switch (parent.Type)
                {
                    case GroupType.Both:
                    case GroupType.Conditional:
                        break;
                    default:
                        return false;
                }
            }

            // 子を持つグループはヘッダー・フッターが実行対象となる
            if (op is OperateGroupInfo gp)
            {
                // A Both or Conditional group flows only while it has no real children. Other
                // group types flow as single items.
                switch (gp.Type)
                {
                    case GroupType.Both:
                    case GroupType.Conditional:
                        return !gp.Children.Any(c => c.Owner == null);
                    default:
                        return true;
                }
            }

            return true;
        }

        public override string ToString()
        {
            // Shows the type name, the plan title and the hash code of the Plan property object.
            return $"{GetType().Name}({Plan.Value.Title},{Plan.GetHashCode()})";
        }

        /// <summary>
        /// Set in the constructor from SelectedItem. It holds the selected group's Children, or
        /// null when the selection is not a group.
        /// </summary>
        public ReadOnlyReactivePropertySlim<ReadOnlyObservableCollection<OperateInfo>> SelectedItemChildren;

        #endregion

        /// <summary>
        /// 再生アクションの種類
        /// </summary>
        public enum OperationActionType
        {
            Header = 0,
            Operate = 1,
            Footer = 2,
        }
    }
}
