/*
 * OperateInfo is one node in an operation flow. It holds its plan, its parent group, its success
 * and failure links, and the plugin and record data it runs. It is saved with DataContract
 * serialization: the plugin is stored by its unique name, and the record data is stored as JSON in
 * one of two members. Reactive properties built on the plugin and the license settings decide
 * whether the action may run. PlayOperation waits any scaled delays, checks cancellation and
 * licensing, calls the plugin's Action, and returns a result. Failure flags and exceptions are
 * pushed up through the chain of parent groups.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Common;
using WelveMex.ClickerAce.Plugin.Exceptions;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Plugin.Operations;
using WelveMex.ClickerAce.Library.Plugins;
using Prism.Events;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Library.Operations {
	/// <summary>
	/// OperateInfo
	/// </summary>
	[DataContract(Namespace = "")]
	[KnownType(typeof(OperateGroupInfo))]
	public class OperateInfo : OperationStateChange, IOperateInfo, IExtensibleDataObject, IDisposable {

		/// <summary>
		/// OperateInfo生成・
		/// </summary>
		public class PlayParameter {

			public IDialogService DialogService { get; set; }

			public IEventAggregator EventAggrigator { get; set; }

			/// <summary>
			/// Multiplies the record's WaitTime ticks before the wait; a value of -1 skips the wait
			/// entirely.
			/// </summary>
			public double PlaySpeed { get; set; }

			/// <summary>
			/// Scales MoveWaitTime in the same way as PlaySpeed; -1 skips the move wait.
			/// </summary>
			public double PlayMoveSpeed { get; set; }

			public bool IsTestPlay { get; set; }

			/// <summary>
			/// Checked after the plugin action runs; a false result turns the returned result into
			/// Cancel.
			/// </summary>
			public Predicate<OperateInfo> CanNext { get; set; }

			public CancellationToken CancellationToken { get; set; }

			public IDictionary<string, object> VariableParameters { get; set; }
			/// <summary>
			/// When true, PlayOperation skips the EnableAction license check.
			/// </summary>
			public bool IsService { get; set; }
		}


		/// <summary>
		/// ctor
		/// </summary>
		protected OperateInfo(OperationPlan plan, OperateGroupInfo parent, IPluginRecord recordData) {
			Plan = plan;
			Parent = parent;
			// Goes through the RecordData setter, so the record's PropertyChanged is subscribed
			// from construction on.
			RecordData = recordData;

			// Runs after the fields are set, so the first value pushed from Plugin is the current
			// one.
			InitializeReactive();
		}

		#region Deserialize用

		/// <summary>
		/// Deserialize.
		/// </summary>
		/// <remarks>
		/// KnownType未対応。
		/// </remarks>
		[OnDeserialized]
		void OnDeserialized(StreamingContext sc) {
			// Rebuilds the back-link by adding this node to its Success target's Previews, because
			// PreviewsBase is not a data member.
			Success?.PreviewsBase.Add(this);

			// Copies the legacy Delay value into WaitTime, but only if one was read and the record
			// supports waits.
			if (RecordData is IWaitablePluginRecord waitRec && _delay.HasValue) {
				waitRec.WaitTime = _delay ?? default;
			}

			// DataContractSerializer does not run constructors, so the reactive properties must be
			// built here.
			InitializeReactive();
		}

		#endregion


		#region Initialize

		void InitializeReactive() {
			// This is true only when Plugin is non-null and its IsLicensedUserOnly property, read
			// by reflection, is true. A missing property or a null value falls back to true.
			IsLicensedOnly = this.ObserveProperty(m => m.Plugin, isPushCurrentValueAtFirst: true) // Pluginに変更が加えられたら処理を実行
				.Select(p => p != null && (p?.GetType()?.GetProperty("IsLicensedUserOnly")?.GetValue(p) ?? true).IsTrue()) // Pluginのプロパティから使用ライセンスを判断
				.ToReadOnlyReactivePropertySlim()
				.AddTo(this.ReactiveDisposer);

			// This is true only while the plugin is licensed-only and the LicenseType is
			// CheckingLicense.
			IsConsideration = IsLicensedOnly // Pluginの使用ライセンスが
				.CombineLatest( // LicenseTypeの変更と
					SettingManager.LicenseSetting.ObserveProperty(m => m.LicenseType, isPushCurrentValueAtFirst: true), // LicenseTypeに変更が加えられたら処理を実行
					(o1, o2) => o1 && o2 == LicenseSetting.LicenseTypes.CheckingLicense) // LicenseTypeが検討中であれば
				.ToReadOnlyReactivePropertySlim()
				.AddTo(ReactiveDisposer); // メモリリーク防止

			// This is true if either source is true. For example, a licensed-only plugin with
			// EnableLicense false gives false, while a plugin that is not licensed-only gives true
			// whatever the license state.
			EnableAction = new[] { // (無条件に有効なPluginか
					IsLicensedOnly.Inverse(), 
					SettingManager.LicenseSetting.ObserveProperty(m => m.EnableLicense, true) // もしくはライセンスに問題がなければ
				}
				.CombineLatest(ls => ls.Any(b => b))
				.ToReadOnlyReactivePropertySlim()
				.AddTo(ReactiveDisposer); // メモリリーク防止
		}

		#endregion


		#region IDispose

		public void Dispose() {
			// Ends every reactive subscription, after which IsConsideration and EnableAction stop
			// updating.
			ReactiveDisposer?.Dispose();
			GC.SuppressFinalize(this);
		}

		#endregion // IDispose


		#region Properties

		/// <summary>
		/// PluginModel.
		/// </summary>
		PluginManager PluginModel => PluginManager.Instance;
		
		SettingManager SettingManager => OsSingleton<SettingManager>.Instance;

		/// <summary>
		/// 操作情報プロパティ情報一覧。
		/// </summary>
		public OperationPlan Plan {
			get => _plan;
			internal set => SetProperty(ref _plan, value);
		}
		OperationPlan _plan;

		/// <summary>
		/// 操作情報の親。
		/// </summary>
		[ChangeTarget]
		public virtual OperateGroupInfo Parent {
			get => _parent;
			internal set => SetProperty(ref _parent, value);
		}
		OperateGroupInfo _parent;

		/// <summary>
		/// 内部操作情報親。
		/// </summary>
		/// <remarks>
		/// リーフ情報、グループ情報の終端(endOpration)の親。
		/// </remarks>
		public virtual OperateGroupInfo Owner { get; protected set; }

		/// <summary>
		/// 操作成功時の移動先操作情報。
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[ChangeTarget]
		public OperateInfo Success {
			get => _success;
			internal set => SetProperty(ref _success, value);
		}
		OperateInfo _success;

		/// <summary>
		/// 操作失敗時の移動先操作情報。
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[ChangeTarget]
		public OperateInfo Failure {
			get => _failure;
			internal set => SetProperty(ref _failure, value);
		}
		OperateInfo _failure;

		/// <summary>
		/// オペレーション実行前処理リスト。
		/// </summary>
		internal ObservableCollection<OperateInfo> PreviewsBase => _previewsBase ?? (_previewsBase = new ObservableCollection<OperateInfo>());
		ObservableCollection<OperateInfo> _previewsBase;

		/// <summary>
		/// オペレーション実行前処理リスト。
		/// </summary>
		[ChangeTarget]
		public ReadOnlyObservableCollection<OperateInfo> Previews => _previews ?? (_previews = new ReadOnlyObservableCollection<OperateInfo>(PreviewsBase));
		ReadOnlyObservableCollection<OperateInfo> _previews;

		/// <summary>
		/// 操作実行時の開始位置情報。
		/// </summary>
		public virtual OperateInfo BeginItem => this;

		/// <summary>
		/// 操作実行時の最終位置情報。
		/// </summary>
		public virtual OperateInfo EndItem => this;

		/// <summary>
		/// 操作無効フラグ。
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		[ChangeTarget]
		public virtual bool IsDisabled {
			get => _isDisabled;
			set => SetProperty(ref _isDisabled, value);
		}
		bool _isDisabled;

		/// <summary>
		/// フロー上で表示するタイトル。
		/// </summary>
		public virtual string FlowTitle => RecordData?.FlowTitle ?? Plugin?.Title;

		/// <summary>
		/// リストビュー上で表示するタイトル。
		/// </summary>
		public string ListTitle => RecordData?.ListTitle ?? Plugin?.Title;

		/// <summary>
		/// 実行するPlugin。
		/// </summary>
		[ChangeTarget]
		public virtual IPlugin Plugin {
			// Taken lazily from the stored record on the first read and then cached, so a later
			// record change does not replace a non-null plugin.
			get => _plugin ?? (_plugin = _record?.Plugin);
			private set => SetProperty(ref _plugin, value);
		}
		IPlugin _plugin;

		/// <summary>
		/// 操作データ。
		/// </summary>
		[ChangeTarget]
		public virtual IPluginRecord RecordData {
			// Each read without a stored record builds a new DefaultPluginRecord. That object is
			// not stored, so its identity changes between reads and no PropertyChanged handler is
			// attached to it.
			get => _record ?? new DefaultPluginRecord(Plugin);
			internal set {
				// Moves the handler from the old record to the new one, so only the current record
				// can raise title changes.
				SetProperty(ref _record, value, (src, dst) => {
					if (src != null) src.PropertyChanged -= RecordDataPropertyChanged;
					if (dst != null) {
						dst.PropertyChanged += RecordDataPropertyChanged;
						RaisePropertyChanged(nameof(FlowTitle));
						RaisePropertyChanged(nameof(ListTitle));
					}
				});
			}
		}
		IPluginRecord _record;

		/// <summary>
		/// 実行失敗フラグ。
		/// </summary>
		public virtual bool IsPlayFailure {
			get => _isPlayFailure;
			internal set {
				// Copies the new value to every ancestor. Each ancestor's own setter also walks
				// further up when its value changes, and clearing the flag clears it up the chain
				// as well.
				SetProperty(ref _isPlayFailure, value, () => {
					// 親もIsPlayFailureを伝える。
					var parent = Parent;
					while (parent != null) {
						parent.IsPlayFailure = _isPlayFailure;
						parent = parent.Parent;
					}
				});
			}
		}
		bool _isPlayFailure;

		/// <summary>
		/// 実行中フラグ。
		/// </summary>
		public bool IsRunninng {
			// A null backing value means the node has never run, which reads as false.
			get => _isRunning ?? false;
			set => SetProperty(ref _isRunning, value);
		}
		bool? _isRunning;

		/// <summary>
		/// 操作実行時のPlugin実行失敗で発生した挙動。
		/// </summary>
		public virtual Exception PlayFailureException {
			get {
				// A group reports the exception of its first failing child, found recursively,
				// instead of its own field.
				if (this is OperateGroupInfo group)
					return group.Children.FirstOrDefault(v => v.IsPlayFailure)?.PlayFailureException;
				return _playFailureException;
			}
			internal set {
				SetProperty(ref _playFailureException, value, () => {
					// Clears the cached message so the getter rebuilds it from the new exception.
					_playFailureMessage = null;
					RaisePropertyChanged(nameof(PlayFailureMessage));

					// 親も置換操作への例外変更を伝える。
					var parent = Parent;
					// Ancestors are notified and their caches cleared, since a group's exception
					// and message are derived from its children.
					while (parent != null) {
						parent.RaisePropertyChanged(nameof(PlayFailureException));
						parent._playFailureMessage = null;
						parent.RaisePropertyChanged(nameof(PlayFailureMessage));
						parent = parent.Parent;
					}
				});
			}
		}
		Exception _playFailureException;

		/// <summary>
		/// 操作実行時のPlugin実行失敗時のメッセージ。
		/// </summary>
		public virtual string PlayFailureMessage {
			get {
				if (PlayFailureException == null) return null;

				// The plugin's own message is tried first, then the exception's Message; the
				// result is cached until the exception changes.
				if (_playFailureMessage == null) {
					_playFailureMessage = this.Plugin?.GetErrorMessage(PlayFailureException);
					if (_playFailureMessage == null) {
						_playFailureMessage = PlayFailureException.Message;
					}
				}
				return _playFailureMessage;
			}
		}
		string _playFailureMessage;

		/// <summary>
		/// 表示位置オーダー。
		/// </summary>
		public virtual int Order => Previews.Any() ? Previews.Max(p => p.EndItem.Order) + 1 :
				(Parent != null && Parent.Type != GroupType.Option) ? Parent.Order + 1 : 0;

		/// <summary>
		/// ライセンスを判断し、プラグインが実行可能か。
		/// </summary>
		public virtual bool CanPlay => Plugin != null && RecordData != null;

		ReadOnlyReactivePropertySlim<bool> IsLicensedOnly { get; set; }

		public ReadOnlyReactivePropertySlim<bool> IsConsideration { get; private set; }

		public ReadOnlyReactivePropertySlim<bool> EnableAction { get; private set; }

		/// <summary>
		/// メモリリーク防止
		/// </summary>
		CompositeDisposable ReactiveDisposer => _reactiveDisposer 
			?? (_reactiveDisposer = new CompositeDisposable());
		CompositeDisposable _reactiveDisposer;

		/// <summary>
		/// Pluginのユニーククラス名。シリアライズ用。
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		string PluginClass {
			// Plugin is stored as its unique name and resolved through PluginManager on read.
			// DataContract reads members in alphabetical order by default, so PluginClass is set
			// before PluginValue needs Plugin.RecordType.
			get => Plugin?.UniqueName;
			set => Plugin = PluginModel.GetPlugin(value);
		}

		/// <summary>
		/// RecordDataデータ。シリアライズ用。
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		string PluginValue {
			// Default records are written by DefaultPluginValue instead, so at most one of the two
			// members is non-null, and the null one is omitted.
			get => (RecordData is DefaultPluginRecord) ? null : OsUtils.SerializeJson(Plugin.RecordType, RecordData);
			set
			{
				// If the plugin could not be resolved or has no record type, the record is cleared
				// and the getter falls back to a default record.
				RecordData = (Plugin?.RecordType != null)
					? (IPluginRecord)OsUtils.DeserializeJson(Plugin.RecordType, value)
					: null;
			}
		}

		/// <summary>
		/// DefaultPluginRecordデータ。シリアライズ用。
		/// </summary>
		[DataMember(EmitDefaultValue = false)]
		string DefaultPluginValue {
			get => !(RecordData is DefaultPluginRecord) ? null
				: OsUtils.SerializeJson(typeof(DefaultPluginRecord), RecordData);
			set {
				// An absent or null member leaves the current record untouched.
				if (value != null)
					RecordData = (IPluginRecord)OsUtils.DeserializeJson(typeof(DefaultPluginRecord), value);
			}
		}
		#endregion // Properties


		#region OperateInfo RecordData 処理

		/// <summary>
		/// RecordData変更イベント。
		/// </summary>
		void RecordDataPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
			// Only the title properties are forwarded, because those are the only ones derived
			// from the record.
			switch (e.PropertyName) {
				case nameof(FlowTitle):
					RaisePropertyChanged(nameof(FlowTitle));
					break;
				case nameof(ListTitle):
					RaisePropertyChanged(nameof(ListTitle));
					break;
			}
		}

		public virtual async Task<OperationResult> PlayOperation(PlayParameter playParameter, Action<OperateInfo, string, PlanManager.OperationActionType> playAction = null) {
			try {
				// The finally block resets this flag on every return path, including the early
				// ones.
				IsRunninng = true;

				// Example: a WaitTime of 2 s and a PlaySpeed of 0.5 give a 1 s delay.
				if (playParameter.PlaySpeed != -1) {
					if (RecordData is IWaitablePluginRecord record) {
						if (record.WaitTime.Ticks > 0) {
							try {
								// A cancelled delay throws; that is swallowed here, and the
								// cancellation check below ends the run.
								await Task.Delay(new TimeSpan((long)(record.WaitTime.Ticks * playParameter.PlaySpeed)), playParameter.CancellationToken);
							} catch { }
						}
					}
				}

				if (playParameter.PlayMoveSpeed != -1) {
					if (RecordData is IMouseMovePluginRecord moveRecord) {
						if (moveRecord.MoveWaitTime.Ticks > 0) {
							try {
								await Task.Delay(new TimeSpan((long)(moveRecord.MoveWaitTime.Ticks * playParameter.PlayMoveSpeed)), playParameter.CancellationToken);
							} catch { }
						}
					}
				}

				// キャンセルされていて次へ進まなかった場合、その地点で処理を終了する。
				if (playParameter.CancellationToken.IsCancellationRequested) {
					// Cancellation is recorded as a failure carrying OperateBreakException, so the
					// node shows where the run stopped.
					SetPlayFailureOperate(this, new OperateBreakException());
					return OperationResult.Cancel;
				}
				try {
					// テスト中で処理無効であれば飛ばして次へ。
					if (playParameter.IsTestPlay && IsDisabled) return OperationResult.Next;

					if (!playParameter.IsService && !EnableAction.Value) throw new RequireLicensePluginException(Plugin);

					OperationResult result;
					// オペレーションを実行し、実行失敗した場合
					if (!Plugin.Action(new OperateParameter(
							Plan.PlanFilePath, RecordData, playParameter.IsTestPlay, playParameter.CancellationToken, playParameter.VariableParameters) {
							DialogService = playParameter.DialogService,
							EventAggregator = playParameter.EventAggrigator,
						})) {
						// A plugin that returns false is marked failed with no exception, so
						// PlayFailureMessage stays null.
						SetPlayFailureOperate(this, null);
						result = OperationResult.Failure;
					} else {
						result = OperationResult.Next;
					}
					// This applies even after a failure, replacing Failure with Cancel.
					if (!playParameter.CanNext(this)) result = OperationResult.Cancel;
					return result;
				} catch (OperationContinueException e) {
					// Marks this node and every ancestor as failed with the inner exception, yet
					// the flow still continues with Next.
					var item = this;
					OperateGroupInfo parent;
					do {
						item.SetPlayFailureOperate(item, e.InnerException);
						parent = item.Parent;
						item = parent;
					} while (parent != null);
					return OperationResult.Next;
				} catch (Exception e) {
					// Any other exception marks only this node and ends the flow with Break.
					SetPlayFailureOperate(this, e);
				}
				return OperationResult.Break;
			} finally {
				IsRunninng = false;
			}
		}

		/// <summary>
		/// Sets the flags on the node passed in, which may be another node than this one.
		/// </summary>
		public void SetPlayFailureOperate(OperateInfo operate, Exception e) {
			operate.IsPlayFailure = true;
			operate.PlayFailureException = e;
		}

		#endregion


		#region IExtensibleDataObject

		/// <summary>
		/// Holds unknown serialized members so they survive a round trip.
		/// </summary>
		public ExtensionDataObject ExtensionData { get; set; }

		#endregion


		#region Data Serializer 互換用

		// 1.0.9.088 -> 1.0.9.089
		[DataMember(EmitDefaultValue = false)]
		[Obsolete]
		TimeSpan Delay {
			// Always returns default, so with EmitDefaultValue false this member is only read,
			// never written.
			get => default;
			set => _delay = value;
		}
		TimeSpan? _delay;

		#endregion


		public override string ToString() => $"{GetType().Name}({ListTitle},{RecordData})";
	}
}
