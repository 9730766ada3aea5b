/*
 * Models a group node in an operation plan: an observable list of child operations, header and
 * footer section items for grouped loops, and playback of the children as a linked chain. Playback
 * starts at FirstChild, a child with no Owner and no Previews, and follows each child's Success
 * link until it is null. A Failure result jumps to the failure target when that target's Parent is
 * this group, and otherwise the jump is passed up to an enclosing group. The ChildrenBase change
 * handler subscribes to each added child so that FirstChild, IsPlayFailure and the
 * BeginItem/EndItem notifications stay current. AddChild and RemoveChild record undoable commands
 * in PlanHistories when a plan exists, and SetType adds or drops the section items whenever Parent
 * or Type changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WelveMex.Common;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Exceptions;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.ClickerAce.Library.Plugins;
using static WelveMex.ClickerAce.Library.PlanManager;

namespace WelveMex.ClickerAce.Library.Operations
{
    /// <summary>
    /// Type and the Child array are the data members declared in this class; the child list is
    /// rebuilt through the Child setter when read back.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(OperateInfo))]
    public class OperateGroupInfo : OperateInfo, INotifyCollectionChanged
    {
        #region プロパティ変数

        /// <summary>
        /// Only GotoTimes and Loop groups that have a parent get header and footer section items;
        /// Normal groups get none.
        /// </summary>
        private GroupType _type = GroupType.Normal;
        /// <summary>
        /// Parent at this level; while null, the Parent getter falls back to base.Parent.
        /// </summary>
        private OperateGroupInfo _parent = null;
        /// <summary>
        /// Created lazily by the ChildrenBase getter so that the change handler is attached exactly
        /// once, when the list is created.
        /// </summary>
        private ObservableCollection<OperateInfo> _childrenBase = null;
        /// <summary>
        /// Read-only view handed out to callers; the list itself changes only through AddCommand,
        /// RemoveCommand and the Child setter.
        /// </summary>
        private ReadOnlyObservableCollection<OperateInfo> _children;
        private OperateGroupSectionInfo _headerItem = null;
        private OperateGroupSectionInfo _footerItem = null;
        /// <summary>
        /// Cached chain start; null means the FirstChild getter recomputes it on the next read.
        /// </summary>
        private OperateInfo _firstChild = null;
        /// <summary>
        /// Null means the default title pattern returned by StartTitleFormat is used.
        /// </summary>
        private string _startTitleFormat = null;
        private string _endTitleFormat = null;
        /// <summary>
        /// Combined failure flag; the setter keeps it true while any child reports a failure.
        /// </summary>
        private bool _isPlayFailure = false;

        #endregion

        #region イベント

        /// <summary>
        /// Re-raises every ChildrenBase change with this group as the sender.
        /// </summary>
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        #endregion

        #region コンストラクタ

        /// <summary>
        /// Convenience overload for a group that carries no plugin record.
        /// </summary>
        protected internal OperateGroupInfo(OperationPlan plan, OperateGroupInfo parent, GroupType type)
            : this(plan, parent, null, type)
        { }

        protected internal OperateGroupInfo(OperationPlan plan, OperateGroupInfo parent, IPluginRecord record, GroupType type)
            : base(plan, parent, record)
        {
            // Assigned through the property so that SetProperty receives SetType as its callback
            // and can build the section items for the given type.
            this.Type = type;
        }

        #endregion

        #region プロパティ

        [ChangeTarget]
        public override OperateGroupInfo Parent
        {
            get
            {
                // A parent set on this level takes precedence; otherwise the base class's parent
                // is used.
                return this._parent ?? base.Parent;
            }
            internal set
            {
                // SetType follows a parent change because section items exist only while the group
                // has a parent.
                SetProperty(ref this._parent, value, this.SetType);
            }
        }

        public override OperateInfo BeginItem
        {
            get
            {
                // The header is offered only while at least one child has no Owner; with no
                // children, or when every child has an Owner, the base BeginItem is returned.
                return (Children.Any(c => c.Owner == null) ? this.HeaderItem : null) ?? base.BeginItem;
            }
        }

        public override OperateInfo EndItem
        {
            get
            {
                // Same rule as BeginItem: the footer is returned only while some child has no
                // Owner, otherwise the base EndItem.
                return (Children.Any(c => c.Owner == null) ? this.FooterItem : null) ?? base.EndItem;
            }
        }

        [DataMember]
        [ChangeTarget]
        public GroupType Type
        {
            get
            {
                return this._type;
            }
            internal set
            {
                // Changing the type can add or remove the header and footer through SetType.
                SetProperty(ref this._type, value, this.SetType);
            }
        }

        private ObservableCollection<OperateInfo> ChildrenBase
        {
            get
            {
                if (this._childrenBase == null)
                {
                    this._childrenBase = new ObservableCollection<OperateInfo>();
                    // One handler forwards the change, recomputes the failure flag, refreshes
                    // BeginItem and EndItem (which depend on child Owners) and keeps child
                    // subscriptions in step with the list.
                    this._childrenBase.CollectionChanged += delegate(object s, NotifyCollectionChangedEventArgs e)
                    {
                        this.CollectionChanged?.Invoke(this, e);
                        // The value passed in is derived from the children alone, so after any
                        // list change the group's flag mirrors whether some child has failed.
                        this.IsPlayFailure = this.Children.Any(c => c.IsPlayFailure);
                        RaisePropertyChanged("BeginItem");
                        RaisePropertyChanged("EndItem");

                        // Only Add and Remove adjust subscriptions; Insert raises an Add action,
                        // and this class changes the list only through Add, Insert and Remove.
                        switch (e.Action)
                        {
                            case NotifyCollectionChangedAction.Add:
                                e.NewItems.OfType<OperateInfo>().ToList()
                                    .ForEach(delegate (OperateInfo item)
                                    {
                                        // Success or Failure changes on a child can move the chain
                                        // start, so they are routed to Child_PropertyChanged.
                                        item.PropertyChanged += this.Child_PropertyChanged;
                                        // A change in a child's Previews can also make it or
                                        // another child the chain start.
                                        item.PreviewsBase.CollectionChanged += this.PreviewsBase_CollectionChanged;
                                    });
                                break;
                            case NotifyCollectionChangedAction.Remove:
                                e.OldItems.OfType<OperateInfo>().ToList()
                                    .ForEach(delegate (OperateInfo item)
                                    {
                                        // Detaching here keeps a removed child from re-evaluating
                                        // this group's FirstChild.
                                        item.PropertyChanged -= this.Child_PropertyChanged;
                                        item.PreviewsBase.CollectionChanged -= this.PreviewsBase_CollectionChanged;
                                    });
                                break;
                        }
                    };
                }
                return this._childrenBase;
            }
        }

        [ChangeTarget]
        public ReadOnlyObservableCollection<OperateInfo> Children
        {
            get
            {
                // The wrapper is built once over ChildrenBase, so the first read of Children also
                // creates the list and its handler.
                return this._children ?? (this._children = new ReadOnlyObservableCollection<OperateInfo>(ChildrenBase));
            }
        }

        public OperateGroupSectionInfo HeaderItem
        {
            get
            {
                return this._headerItem;
            }
            private set
            {
                // BeginItem depends on HeaderItem, so a header change also announces BeginItem.
                SetProperty(ref this._headerItem, value, delegate () { RaisePropertyChanged("BeginItem"); });
            }
        }

        public OperateGroupSectionInfo FooterItem
        {
            get
            {
                return this._footerItem;
            }
            private set
            {
                // EndItem depends on FooterItem, so a footer change also announces EndItem.
                SetProperty(ref this._footerItem, value, delegate () { RaisePropertyChanged("EndItem"); });
            }
        }

        public OperateInfo FirstChild
        {
            get
            {
                // The chain start is the first child that has no Owner and that nothing leads to
                // (empty Previews); while the cache is null it is recomputed on every read.
                return this._firstChild ?? (this._firstChild = this.Children.FirstOrDefault(c => c.Owner == null && !c.Previews.Any()));
            }
            private set
            {
                this._firstChild = value;
            }
        }

        public OperateInfo LastChild
        {
            get
            {
                // Walks Success links from FirstChild; for example, A.Success = B and B.Success =
                // null gives B.
                OperateInfo operation = this.FirstChild;
                if (operation == null)
                {
                    return null;
                }
                while (operation.Success != null)
                {
                    operation = operation.Success;
                }
                return operation;
            }
        }

        [ChangeTarget]
        public string StartTitleFormat
        {
            get
            {
                // When no format is set, a default pattern is returned; its {0} is filled with
                // FlowTitle when a header title is reported during playback.
                return this._startTitleFormat ?? "{0}の開始";
            }
            set
            {
                SetProperty(ref this._startTitleFormat, value);
            }
        }

        [ChangeTarget]
        public string EndTitleFormat
        {
            get
            {
                // Default end pattern, also filled with FlowTitle, for the footer title reported
                // during playback.
                return this._endTitleFormat ?? "{0}の終了";
            }
            set
            {
                SetProperty(ref this._endTitleFormat, value);
            }
        }

        public override bool IsPlayFailure
        {
            get
            {
                return this._isPlayFailure;
            }
            internal set
            {
                // A child failure keeps the flag raised: passing false while one child has failed
                // still yields true.
                bool result = value || this.Children.Any(v => v.IsPlayFailure);
                if (this._isPlayFailure != result)
                {
                    this._isPlayFailure = result;
                    RaisePropertyChanged("IsPlayFailure");
                    // The base implementation receives the same value only when the flag actually
                    // changes.
                    base.IsPlayFailure = result;
                }
            }
        }

        /// <summary>
        /// Serialization view of the children; the getter writes only children whose runtime type
        /// carries DataContractAttribute, inherited ones included.
        /// </summary>
        [DataMember]
        private OperateInfo[] Child
        {
            get
            {
                return this.Children.Where(
                    c => OsAttribute.GetClassAttribute<DataContractAttribute>(c.GetType(), true) != null
                ).ToArray();
            }
            set
            {
                if (value != null)
                {
                    // Children are added straight to ChildrenBase, bypassing AddChild, so no
                    // history entry is made; FirstChild is worked out lazily on its next read.
                    value.ToList().ForEach(delegate (OperateInfo c)
                    {
                        // The parent link is set before the add so that the change handler sees a
                        // child that already belongs to this group.
                        c.Parent = this;
                        this.ChildrenBase.Add(c);
                    });
                }
            }
        }

        #endregion

        #region メソッド

        /// <summary>
        /// Waits the record's delays, then plays the children between the plugin's prepare and
        /// cleanup steps, or reports titles to playAction instead; it returns Success, Failure,
        /// Cancel, Error or the cleanup result, and a Reset from cleanup plays the group again.
        /// </summary>
        public override async Task<OperationResult> PlayOperation(PlayParameter playParameter, Action<OperateInfo, string, OperationActionType> playAction = null)
        {
            try
            {
                // Cleared in the outer finally, so the flag drops on every exit, including early
                // returns.
                this.IsRunninng = true;
                // A PlaySpeed of -1 skips the wait; otherwise WaitTime is scaled by it, for
                // example 2 s at 0.5 gives a 1 s delay.
                if (playParameter.PlaySpeed != -1)
                {
                    {
                        var pluginRecord = this.RecordData as IWaitablePluginRecord;
                        if (pluginRecord != null)
                        {
                            if (pluginRecord.WaitTime.Ticks > 0)
                            {
                                // A delay cancelled through the token is swallowed here; the
                                // cancellation is acted on by the check after both waits.
                                try { await Task.Delay(new TimeSpan((long)(pluginRecord.WaitTime.Ticks * playParameter.PlaySpeed)), playParameter.CancellationToken); }
                                catch { }
                            }
                        }
                    }
                }

                if (playParameter.PlayMoveSpeed != -1)
                {
                    {
                        var pluginRecord = this.RecordData as IMouseMovePluginRecord;
                        if (pluginRecord != null)
                        {
                            if (pluginRecord.MoveWaitTime.Ticks > 0)
                            {
                                // Same scheme for the mouse-move wait, scaled by PlayMoveSpeed and
                                // skipped when it is -1.
                                try { await Task.Delay(new TimeSpan((long)(pluginRecord.MoveWaitTime.Ticks * playParameter.PlayMoveSpeed)), playParameter.CancellationToken); }
                                catch { }
                            }
                        }
                    }
                }

                if (playParameter.CancellationToken.IsCancellationRequested)
                {
                    // A cancelled run is recorded as a break on the group itself before Cancel is
                    // returned.
                    this.SetPlayFailureOperate(this, new OperateBreakException());
                    return OperationResult.Cancel;
                }
                IGroupPlugin gpPlugin = Plugin as IGroupPlugin;
                OperationResult gpResult = OperationResult.Success;
                // Parameter object shared by PrepareAction, the CanNext check and CleanupAction;
                // PrepareAction may replace it.
                IOperateParameter opParam = new OperateParameter(this.Plan.PlanFilePath, this.RecordData, playParameter.IsTestPlay, playParameter.CancellationToken, playParameter.VariableParameters)
                {
                    DialogService = playParameter.DialogService
                };

                try
                {
                    // Outside service mode a disabled action throws, and the outer catch records
                    // the failure and returns Error.
                    if (!playParameter.IsService && !this.EnableAction.Value)
                    {
                        throw new RequireLicensePluginException(this.Plugin);
                    }

                    // The body repeats while CleanupAction returns Reset.
                    do
                    {
                        // In test play a disabled group skips the plugin; GotoTimes and Loop
                        // groups still walk their chain once, other group types skip their
                        // children, and Success is returned.
                        if (playParameter.IsTestPlay && this.IsDisabled)
                        {
                            if (OsUtils.Exists(this.Type, new[] { GroupType.GotoTimes, GroupType.Loop }))
                            {
                                var operation = this.FirstChild;
                                while (operation != null)
                                {
                                    try
                                    {
                                        OperationResult result = await operation.PlayOperation(playParameter, playAction);
                                        switch (result)
                                        {
                                            // Any other result leaves operation unchanged, so the
                                            // same child is played again.
                                            default: continue;
                                            case OperationResult.Success: operation = operation.Success; continue;
                                            // Thrown so that the catch below, or an enclosing
                                            // group's, can route play to the Failure target.
                                            case OperationResult.Failure: throw new OperationFailureException(operation.Failure);
                                            case OperationResult.Cancel:
                                            case OperationResult.Error:
                                                this.SetPlayFailureOperate(this, operation.PlayFailureException);
                                                return result;
                                        }
                                    }
                                    catch (OperationFailureException ex)
                                    {
                                        // The jump is taken only if the target belongs to this
                                        // group; otherwise it is rethrown for the group that owns
                                        // it.
                                        if (this == ex.FailureTo.Parent)
                                        {
                                            operation = ex.FailureTo;
                                            continue;
                                        }
                                        throw;
                                    }
                                }
                            }
                            return OperationResult.Success;
                        }

                        try
                        {
                            // With playAction supplied the plugin is not prepared; instead the
                            // header title, formatted from StartTitleFormat and FlowTitle, is
                            // reported.
                            if (gpPlugin != null)
                            {
                                if (playAction == null)
                                {
                                    opParam = gpPlugin.PrepareAction(opParam);
                                }
                                else
                                {
                                    playAction(this, string.Format(this.StartTitleFormat, this.FlowTitle), OperationActionType.Header);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A prepare failure is recorded on the header item when there is one,
                            // else on the group itself.
                            this.SetPlayFailureOperate((OperateInfo)this?.HeaderItem ?? this, ex);
                            return OperationResult.Error;
                        }

                        try
                        {
                            // Children are walked when executing, or when reporting a group that
                            // contains nested groups; otherwise the whole group is reported as a
                            // single Operate entry.
                            if (playAction == null || Children.Any(c => c is OperateGroupInfo))
                            {
                                // The header item is checked before any child runs, and a refusal
                                // cancels the group.
                                if (!playParameter.CanNext(this.HeaderItem)) { return OperationResult.Cancel; }
                                // The prepared parameters can stop the children from running; a
                                // null parameter counts as allowed, and cleanup still runs in
                                // either case.
                                if (opParam?.CanNext ?? true)
                                {
                                    var operation = this.FirstChild;
                                    while (operation != null)
                                    {
                                        try
                                        {
                                            // Same chain walk as in test play: Success advances,
                                            // Failure jumps, and Cancel or Error ends the group
                                            // with the child's failure recorded on it.
                                            OperationResult result = await operation.PlayOperation(playParameter, playAction);
                                            switch (result)
                                            {
                                                default: continue;
                                                case OperationResult.Success: operation = operation.Success; continue;
                                                case OperationResult.Failure: throw new OperationFailureException(operation.Failure);
                                                case OperationResult.Cancel:
                                                case OperationResult.Error:
                                                    this.SetPlayFailureOperate(this, operation.PlayFailureException);
                                                    return result;
                                            }
                                        }
                                        catch (OperationFailureException ex)
                                        {
                                            if (this == ex.FailureTo.Parent)
                                            {
                                                operation = ex.FailureTo;
                                                continue;
                                            }
                                            throw;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                playAction(this, this.FlowTitle, OperationActionType.Operate);
                            }
                        }
                        finally
                        {
                            // Cleanup runs even when the child loop returns or throws; after an
                            // early return, a changed gpResult no longer affects the value already
                            // returned.
                            try
                            {
                                if (gpPlugin != null)
                                {
                                    if (playAction == null)
                                    {
                                        // The cleanup result becomes the group's result; Reset
                                        // sends control back to the top of the do loop.
                                        gpResult = gpPlugin?.CleanupAction(opParam) ?? gpResult;
                                    }
                                    else
                                    {
                                        // In reporting mode the footer title, formatted from
                                        // EndTitleFormat and FlowTitle, stands in for the plugin's
                                        // cleanup step.
                                        playAction(this, string.Format(this.EndTitleFormat, this.FlowTitle), OperationActionType.Footer);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A cleanup failure is recorded on the footer item when there is
                                // one, and the group ends with Error.
                                this.SetPlayFailureOperate((OperateInfo)this?.FooterItem ?? this, ex);
                                gpResult = OperationResult.Error;
                            }
                        }
                        // An Error from cleanup returns at once, before the footer and group
                        // CanNext checks.
                        if (gpResult == OperationResult.Error)
                        {
                            return gpResult;
                        }
                    } while (gpResult == OperationResult.Reset);

                    // The footer and then the group itself may still cancel a run that otherwise
                    // completed.
                    if (!playParameter.CanNext(this.FooterItem)) { return OperationResult.Cancel; }
                    if (!playParameter.CanNext(this)) { return OperationResult.Cancel; }
                    return gpResult;
                }
                catch (OperationFailureException)
                {
                    // Failure jumps are rethrown untouched so that an enclosing group can route
                    // them.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other exception, including the license exception above, is recorded on
                    // the group and turned into Error.
                    this.SetPlayFailureOperate(this, ex);
                    return OperationResult.Error;
                }
            }
            finally
            {
                this.IsRunninng = false;
            }
        }

        /// <summary>
        /// Called after Parent or Type changes: a GotoTimes or Loop group with a parent ensures one
        /// header and one footer exist, while every other case removes any that exist.
        /// </summary>
        private void SetType()
        {
            if (this.Parent != null)
            {
                switch (this.Type)
                {
                    case GroupType.GotoTimes:
                    case GroupType.Loop:
                        if (this.HeaderItem == null)
                        {
                            // The section item is stored before AddChild so that AddCommand can
                            // notify it along with the other section item.
                            OperateGroupSectionInfo item = this.HeaderItem = new OperateGroupHeaderInfo(this);
                            this.AddChild(item);
                            RaisePropertyChanged("BeginItem");
                        }
                        if (this.FooterItem == null)
                        {
                            OperateGroupSectionInfo item = this.FooterItem = new OperateGroupFooterInfo(this);
                            this.AddChild(item);
                            RaisePropertyChanged("EndItem");
                        }
                        // Returning here skips the removal code below, which applies to groups
                        // without a parent and to other group types.
                        return;
                }
            }
            if (this.HeaderItem != null)
            {
                this.RemoveChild(this.HeaderItem);
                this.HeaderItem = null;
                RaisePropertyChanged("BeginItem");
            }
            if (this.FooterItem != null)
            {
                this.RemoveChild(this.FooterItem);
                this.FooterItem = null;
                RaisePropertyChanged("EndItem");
            }
        }

        internal void AddChild(OperateInfo child, OperateInfo previewInfo = null)
        {
            // Adding a child that is already in the list does nothing.
            if (!this.ChildrenBase.Contains(child))
            {
                // Without a plan the add is applied directly and no undo step is recorded.
                if (this.Plan == null)
                {
                    AddCommand(child);
                    return;
                }
                var histories = PlanHistories.GetInstance(this.Plan);
                // The first delegate adds the child and the second undoes it by removing it.
                histories.Record(() => {
                    // With a known previewInfo the child goes at previewInfo's index when the
                    // command runs: adding X before B in [A, B, C] gives [A, X, B, C]; otherwise
                    // it is appended.
                    if (previewInfo != null && this.ChildrenBase.Contains(previewInfo))
                    {
                        AddCommand(child, this.ChildrenBase.IndexOf(previewInfo));
                    } else
                    {
                        AddCommand(child);
                    }
                }, () => { RemoveCommand(child); });
            }
        }

        internal void RemoveChild(OperateInfo child)
        {
            // Removing a child that is not in the list does nothing.
            if (this.ChildrenBase.Contains(child))
            {
                if (this.Plan == null)
                {
                    RemoveCommand(child);
                    return;
                }
                var histories = PlanHistories.GetInstance(this.Plan);
                // The index is captured now so that undo reinserts at the original place: removing
                // B from [A, B, C] records 1, and undo restores [A, B, C].
                int index = this.ChildrenBase.IndexOf(child);
                histories.Record(() => { RemoveCommand(child); }, () => { AddCommand(child, index); });
            }
        }

        private void AddCommand(OperateInfo child, int index = -1)
        {
            // A negative or out-of-range index appends: index 5 with three children adds at the
            // end.
            if (index < 0 || this.Children.Count <= index)
            {
                this.ChildrenBase.Add(child);

            } else
            {
                this.ChildrenBase.Insert(index, child);
            }
            // A new child can change the chain start and end, so both are refreshed and the
            // section items are notified.
            CheckFirstChild();
            RaisePropertyChanged("LastChild");
            this.HeaderItem?.RaisePropertyChanged("AddCommand");
            this.FooterItem?.RaisePropertyChanged("AddCommand");
        }

        private void RemoveCommand(OperateInfo child)
        {
            // Notifications are raised only when the child was actually present and removed.
            if (this.ChildrenBase.Remove(child))
            {
                CheckFirstChild();
                RaisePropertyChanged("LastChild");
                this.HeaderItem?.RaisePropertyChanged("RemoveCommand");
                this.FooterItem?.RaisePropertyChanged("RemoveCommand");
            }
        }

        private void CheckFirstChild()
        {
            // Uses the same rule as the FirstChild getter and raises FirstChild only when the
            // result is a different object.
            OperateInfo firstChild = this.Children.FirstOrDefault(c => c.Owner == null && !c.Previews.Any());
            if (!object.ReferenceEquals(firstChild, this.FirstChild))
            {
                this.FirstChild = firstChild;
                RaisePropertyChanged("FirstChild");
            }
        }

        private void PreviewsBase_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any change to a child's Previews may change which child nothing leads to.
            this.CheckFirstChild();
        }

        private void Child_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is OperateInfo)
            {
                switch (e.PropertyName)
                {
                    // Only changes to a child's links can move the chain start; other property
                    // changes are ignored.
                    case "Success":
                    case "Failure":
                        this.CheckFirstChild();
                        break;
                }
            }
        }

        public override string ToString()
        {
            // Debug text with type name, group type, list title, record and child count.
            return string.Format("{0}({1}) - {2}({3}), Children Count = {4}", GetType().Name, Type.ToString(), ListTitle, RecordData, Children.Count);
        }

        #endregion
    }
}
