/*
 * Keeps one PlanManager per OperationPlan in a shared cache and tracks which of them is active.
 * Switching the active plan moves the property-change subscriptions to the new plan, so
 * IsTestPlayStart, IsTestPlayStop and IsServiceMode follow whichever plan is active. When the
 * active plan is cleared, the previously active plans are tried from a history stack. Plan files
 * are loaded from XML, checked for plugins, and either cached or handed to the caller to dispose.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using CAceUtils = WelveMex.ClickerAce.Library.Commons.CAceUtils;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Library.Commons;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.Common;

namespace WelveMex.ClickerAce.Library
{
	public class PlanManagers : SingletonModelBase<PlanManagers>
	{
		/// <summary>
		/// Locked while entries are added or removed and while the active plan switches.
		/// </summary>
		Dictionary<OperationPlan, PlanManager> CacheInstance { get; } = new Dictionary<OperationPlan, PlanManager>();
		/// <summary>
		/// Each switch pushes the previously active manager, including null, so clearing the active
		/// plan can fall back to an earlier one.
		/// </summary>
		Stack<PlanManager> ActivateManagerHistory { get; } = new Stack<PlanManager>();

		private PlanManagers()
		{
		}

		private PlanManager _activePlan;
		public PlanManager ActivePlan
		{
			get => _activePlan;
			set
			{
				try
				{
					// Stays true for the whole switch, including the early return, so
					// IsServiceMode writes caused by the notifications below are ignored; finally
					// always resets it.
					this.IsServiceModeBussy = true;

					if (Equals(_activePlan, value)) return;

					lock (CacheInstance)
					{
						if (_activePlan != null)
						{
							// Handlers come off the old plan first, so only the active plan's
							// changes are relayed.
							_activePlan.IsSelectionTestStop.PropertyChanged -= IsSelectionTestStopChanged;
							_activePlan.IsSelectionTestStart.PropertyChanged -= IsSelectionTestStartChanged;
							_activePlan.IsServiceMode.PropertyChanged -= IsServiceModeChanged;
						}

						var old = _activePlan;

						// ActivePlanに新規プランを登録する場合
						if (value != null)
						{
							_activePlan = value;
							// The old plan is deactivated only when a non-null plan replaces it.
							if (old != null) old.IsActive = false;
						}
						else
						{
							// ActivePlanが削除される場合 
							do
							{
								// Pops until an entry is still cached; released managers and
								// pushed nulls fail Plans.Contains. With history [A, B] where B
								// was released, B is skipped and A becomes active; an empty stack
								// leaves null.
								if (ActivateManagerHistory.Any()) _activePlan = ActivateManagerHistory.Pop();
								else
								{
									_activePlan = null;
									break;
								}
							} while (!Plans.Contains(_activePlan));
						}
						ActivateManagerHistory.Push(old);

						if (_activePlan != null)
						{
							_activePlan.IsSelectionTestStart.PropertyChanged += IsSelectionTestStartChanged;
							_activePlan.IsSelectionTestStop.PropertyChanged += IsSelectionTestStopChanged;
							_activePlan.IsServiceMode.PropertyChanged += IsServiceModeChanged;

							RaisePropertyChanged(nameof(IsTestPlayStop));
							RaisePropertyChanged(nameof(IsTestPlayStart));

							// サービスモードが変更された場合
							if (old?.IsServiceMode.Value != _activePlan?.IsServiceMode.Value)
							{
								RaisePropertyChanged(nameof(IsServiceMode));
								_activePlan.UpdateServiceModeCheck();
							}
						}
						RaisePropertyChanged(nameof(ActivePlan));
					}
				}
				finally
				{
					this.IsServiceModeBussy = false;
				}
			}
		}

		public bool IsTestPlayStart => ActivePlan?.IsSelectionTestStart.Value ?? false;

		public bool IsTestPlayStop => ActivePlan?.IsSelectionTestStop.Value ?? false;

		/// <summary>
		/// Builds a new array on each call, so callers can iterate it while the cache changes.
		/// </summary>
		public PlanManager[] Plans => CacheInstance.Values.ToArray();

		public bool IsPlaying => Plans.Any(p => p.IsPlaying);

		public bool IsServiceMode
		{
			get => ActivePlan?.IsServiceMode.Value ?? false;
			set
			{
				// Writes are ignored during an ActivePlan switch and when the value is unchanged.
				if (this.IsServiceModeBussy) return;
				if (value == this.IsServiceMode) return;
				ActivePlan.Plan.Value.IsServicePlan = value;
				RaisePropertyChanged(nameof(IsServiceMode));
			}
		}

		private static string[] _operationPlanTargetFileExtensions = null;
		/// <summary>
		/// Built on first use; OperationPlanFileExtension takes its first entry.
		/// </summary>
		public static string[] OperationPlanTargetFileExtensions => _operationPlanTargetFileExtensions ?? (_operationPlanTargetFileExtensions = new[] { ".capl" });

		#region private
		private bool IsServiceModeBussy { get; set; } = false;

		private void IsSelectionTestStartChanged(object sender, PropertyChangedEventArgs e)
			=> this.RaisePropertyChanged(nameof(this.IsTestPlayStart));
		private void IsSelectionTestStopChanged(object sender, PropertyChangedEventArgs e)
			=> this.RaisePropertyChanged(nameof(this.IsTestPlayStop));
		/// <summary>
		/// Lets other library code re-raise IsPlaying, which has no subscription of its own.
		/// </summary>
		internal void RefreshIsPlaying() => this.RaisePropertyChanged(nameof(this.IsPlaying));
		private void IsServiceModeChanged(object sender, PropertyChangedEventArgs e)
			=> this.RaisePropertyChanged(nameof(this.IsServiceMode));
		#endregion

		/// <summary>
		/// Registers a fresh plan and adds its startup state, then clears HasChanged on every
		/// operation so the new plan is not treated as unsaved.
		/// </summary>
		public PlanManager NewPlan(bool isActive = true)
		{
			// #168 コンストラクタを非パブリックにしても使用できるはず
			var plan = (OperationPlan)Activator.CreateInstance(typeof(OperationPlan), true);
			var manager = this.GetInstance(plan, isActive);
			// #743 新規操作プラン作成時に操作対象のメニューを追加
			manager.AddStartupState();
			// 保存確認が行われないように変更(状態を作成前の状態にする)
			manager.Operations.ToList().ForEach(o => o.HasChanged = false);
			return manager;
		}

		/// <summary>
		/// Throws on a null path, a missing file, or an extension other than the exact,
		/// case-sensitive ".capl" (so "x.CAPL" fails with FileFormatException).
		/// </summary>
		public PlanManager Load(string filePath, bool isActive = true, bool isRegisterInstance = true)
		{
			if (filePath == null)
				throw new ArgumentNullException();

			if (!File.Exists(filePath))
				throw new FileNotFoundException();

			OperationPlan plan = null;
			if (OperationPlanFileExtension.Equals(Path.GetExtension(filePath)))
			{
				plan = CAceUtils.LoadXmlFile<OperationPlan>(filePath,  true);

				// サンプルアプリケーション等、組み込みプラグインの場合は
				// 読み込みを失敗させる
				if (plan.UsingPluginList?.Any(p=> p.Key is Interface.Builtin.Plugin.IUnsupportedPlugin) == true)
				{
					throw new UnsupportedPluginException("非対応のプラグインが含まれた操作プランのため、読み込みに失敗しました。");
				}
			}
			else
			{
				throw new FileFormatException();
			}

			plan.PlanFilePath = filePath;

			// When not registering, the manager is not cached, isActive is ignored, and the caller
			// must dispose it.
			if (isRegisterInstance)
			{
				return this.GetInstance(plan, isActive);
			}
			else
			{
				// #168 コンストラクタを非パブリックにしても使用できるはず
				return (PlanManager)Activator.CreateInstance(typeof(PlanManager), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { plan }, null);
			}
		}

		/// <summary>
		/// Double-checked locking: the unlocked ContainsKey avoids taking the lock for plans that
		/// are already cached, and the second check inside the lock prevents a duplicate Add.
		/// </summary>
		public PlanManager GetInstance(OperationPlan plan, bool isActive = true)
		{
			if (!this.CacheInstance.ContainsKey(plan))
			{
				lock (this.CacheInstance)
				{
					if (!this.CacheInstance.ContainsKey(plan))
					{
						// #168 コンストラクタを非パブリックにしても使用できるはず
						var manager = (PlanManager)Activator.CreateInstance(typeof(PlanManager), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { plan }, null);
						this.CacheInstance.Add(plan, manager);
					}
				}
			}

			var target = this.CacheInstance[plan];

			if (isActive)
				target.IsActive = true;

			return target;
		}

		/// <summary>
		/// Managers that are not cached are left untouched; cached ones are removed by their plan,
		/// deactivated and disposed.
		/// </summary>
		public void ReleaseInstance(PlanManager planManager)
		{
			if (!this.CacheInstance.ContainsValue(planManager))
				return;

			lock (this.CacheInstance)
			{
				this.CacheInstance.Remove(planManager.Plan.Value);
				planManager.IsActive = false;
				planManager.Dispose();
			}
		}

		/// <summary>
		/// サービスで使用できないプラグインが含まれていないかチェックする
		/// </summary>
		/// <param name="planFilePath">操作プランのファイルパス</param>
		/// <returns>サービスで使用できないプラグインが含まれていなければtrue</returns>
		public static bool CheckServiceSupportedPlugin(string planFilePath)
		{
			// Loads without caching and disposes the result; returns false if any operation's
			// plugin implements IDisableServicePlugin.
			using (var loadResult = OsSingleton<PlanManagers>.Instance.Load(planFilePath, isActive: false, isRegisterInstance: false))
			{
				return !loadResult.Operations.Any(o => o.Plugin is IDisableServicePlugin);
			}
		}

		public static string OperationPlanFileExtension { get; } = OperationPlanTargetFileExtensions[0];
	}
}
