/*
 * Manages a Windows service's fixed install and data locations and the plan list it works from.
 * The plan list is a gzip-compressed file under common application data. Derived classes supply
 * ServiceBaseFolderImpl, the folder holding the service copy shipped with the program.
 * CheckServiceInstalled compares that copy with the installed one. StartService and StopService
 * drive ServiceController until a stable state is reached. Loading merges file contents into
 * TaskDatas through ResetServiceData instead of replacing the collection, so the same
 * ReactiveCollection instance stays valid for anything bound to it.
 */
using Newtonsoft.Json;
using WelveMex.Common;
using WelveMex.Logging;
using Prism.Events;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.ServiceProcess;

namespace WelveMex.ClickerAce.Library.Services
{
	/// <summary>
	/// Window サービス管理用クラス.<br/>
	/// 必要な情報を作成する
	/// </summary>
	public abstract class AbstractServiceDataManager<T> : OsSingleton<T>
		where T : class
	{
		/// <summary>
		/// サービス名
		/// </summary>
		public static string ServiceName { get; } = "ClickerAceService";

		/// <summary>
		/// GUIからインストール時に使用する名前付きパイプ名
		/// </summary>
		protected static string ServicePipeName { get; } = "ClickerAce service install pipe";

		/// <summary>
		/// CUIから送信用として使用する名前付きパイプ名
		/// </summary>
		protected static string SendingPipeName { get; } = "ClickerAce service data sending pipe";

		/// <summary>
		/// サービスの実行ファイル名
		/// </summary>
		public static string ServiceExeName { get; } = "ClickerAceService.exe";

		/// <summary>
		/// サービスの設定ファイル名
		/// </summary>
		public static string ServiceConfigName { get; } = "ClickerAceService.exe.config";

		/// <summary>
		/// インストール時にサービス配下に配置しないファイル
		/// </summary>
		protected static string[] WithoutFiles { get; } =
			new string[]
		{
			"ClickerAce.exe",
			"ClickerAce.exe.config"
		};

		/// <summary>
		/// サービス本体のインストール・ディレクトリ
		/// </summary>
		public static string ServiceInstallFolder { get; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WelveMex", "ClickerAce", "Service");

		/// <summary>
		/// サービス本体のインストールプログラムパス
		/// </summary>
		public static string ServiceProgram { get; } =
			Path.Combine(ServiceInstallFolder, ServiceExeName);

		/// <summary>
		/// サービス本体の設定ファイルパス
		/// </summary>
		public static string ServiceConfig { get; } =
			Path.Combine(ServiceInstallFolder, ServiceConfigName);

		/// <summary>
		/// サービスデータフォルダ
		/// </summary>
		public static string ServiceDataFolder { get; } =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WelveMex", "ClickerAce", "Service");

		/// <summary>
		/// ログファイルパス
		/// </summary>
		public static string PlogFilePath { get; } =
			Path.Combine(ServiceDataFolder, "plog.data");

		/// <summary>
		/// サービスプランデータフォルダ
		/// </summary>
		public static string ServicePlanFolder { get; } =
			Path.Combine(ServiceDataFolder, "Data");

		/// <summary>
		/// プラン一覧ファイル名
		/// </summary>
		public static string ServiceSettingsFileName { get; } =
			"ClickerAceService.casv";

		/// <summary>
		/// プラン一覧ファイル
		/// </summary>
		public static string ServiceDataFile { get; } =
			Path.Combine(ServicePlanFolder, ServiceSettingsFileName);

		/// <summary>
		/// サービス本体の実行ファイル配置パス
		/// </summary>
		protected abstract string ServiceBaseFolderImpl { get; }

		/// <summary>
		/// コンストラクタ
		/// </summary>
		protected AbstractServiceDataManager()
		{
			// Created once and never reassigned, since TaskDatas has no setter; every later load
			// or registration mutates this instance.
			TaskDatas = new ReactiveCollection<ServiceData>();
		}

		/// <summary>
		/// サービス本体の実行ファイル配置パス
		/// </summary>
		protected virtual string ServiceBaseFolder => ServiceBaseFolderImpl;

		/// <summary>
		/// サービス本体の実行ファイル配置パス
		/// </summary>
		protected string ServiceBaseProgram => Path.Combine(ServiceBaseFolder, ServiceExeName);

		/// <summary>
		/// サービス本体の設定ファイル配置パス
		/// </summary>
		protected string ServiceBaseConfig => Path.Combine(ServiceBaseFolder, ServiceConfigName);

		/// <summary>
		/// プラン一覧
		/// </summary>
		public ReactiveCollection<ServiceData> TaskDatas { get; }

		/// <summary>
		/// サービスがインストールされているかどうか
		/// </summary>
		/// <returns></returns>
		protected bool CheckServiceInstalled()
		{
			try
			{
				if (File.Exists(ServiceProgram))
				{
					var build = FileVersionInfo.GetVersionInfo(ServiceProgram);
					var provide = FileVersionInfo.GetVersionInfo(ServiceBaseProgram);
					if (new Version(build.ProductMajorPart, build.ProductMinorPart, build.ProductBuildPart, build.ProductPrivatePart) >=
						new Version(provide.ProductMajorPart, provide.ProductMinorPart, provide.ProductBuildPart, provide.ProductPrivatePart))
					{
						return ExistService();
					}
				}
				return false;
			}
			catch (Exception)
			{
				// Exceptions, such as from reading version info of the provided program, reach the
				// caller with their original stack.
				throw;
			}
		}

		/// <summary>
		/// サービスの起動
		/// </summary>
		protected static bool StartService()
		{
			var service = new ServiceController(ServiceName);
			// Only Stopped, StopPending, StartPending, Running and ContinuePending are handled;
			// paused states throw.
			switch (service.Status)
			{
				case ServiceControllerStatus.Stopped:
					service.Start();
					// Falls into the waiting branch, so the method returns only after the service
					// reaches Running.
					goto case ServiceControllerStatus.StartPending;
				case ServiceControllerStatus.StopPending:
					service.WaitForStatus(ServiceControllerStatus.Stopped);
					// Recursion reads the status again with a new controller; after the stop
					// completes it takes the Stopped branch and starts the service.
					return StartService();
				case ServiceControllerStatus.StartPending:
				case ServiceControllerStatus.Running:
				case ServiceControllerStatus.ContinuePending:
					service.WaitForStatus(ServiceControllerStatus.Running);
					// WaitForStatus with no timeout blocks until the state is reached.
					return service.Status == ServiceControllerStatus.Running;
				default:
					throw new NotSupportedException($"Not supported status : [{service.Status}]");
			}
		}

		/// <summary>
		/// サービスのストップ
		/// </summary>
		/// <returns></returns>
		protected static bool StopService()
		{
			// An unregistered service counts as stopped, so install and uninstall flows can
			// continue.
			if (!ExistService())
			{
				return true;
			}

			var service = new ServiceController(ServiceName);
			switch (service.Status)
			{
				// A pending start is waited out first; the recursive call then sees Running and
				// issues the stop.
				case ServiceControllerStatus.StartPending:
				case ServiceControllerStatus.ContinuePending:
					service.WaitForStatus(ServiceControllerStatus.Running);
					return StopService();
				case ServiceControllerStatus.Running:
					service.Stop();
					goto case ServiceControllerStatus.Stopped;
				case ServiceControllerStatus.Stopped:
				case ServiceControllerStatus.StopPending:
					service.WaitForStatus(ServiceControllerStatus.Stopped);
					return service.Status == ServiceControllerStatus.Stopped;
				default:
					throw new NotSupportedException($"Not supported status : [{service.Status}]");
			}
		}

		/// <summary>
		/// サービスが登録されているかどうか
		/// </summary>
		/// <returns></returns>
		protected static bool ExistService()
		{
			// Matches the registered service name exactly, with ordinal string equality.
			return ServiceController.GetServices().Any(s => s.ServiceName == ServiceName);
		}

		/// <summary>
		/// サービスの計画リストファイルから計画リストを返す
		/// </summary>
		/// <returns></returns>
		public virtual bool LoadServiceData()
		{
			// With no file, merging an empty list removes every entry from TaskDatas, then false
			// is returned.
			if (!File.Exists(ServiceDataFile))
			{
				ResetServiceData(Array.Empty<ServiceData>());
				return false;
			}

			try
			{
				// Sharing ReadWrite lets the read proceed while another handle has the file open.
				using (var file = new FileStream(ServiceDataFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Decompress))
				using (var reader = new StreamReader(gzip))
				{
					// The text is whatever OsUtils.Serialize wrote in SaveServiceData,
					// decompressed.
					var list = OsUtils.Deserialize<ServiceData[]>(reader.ReadToEnd());
					ResetServiceData(list);
				}
				return true;
			}
			catch (Exception ex)
			{
				// Any read or parse failure is only logged; TaskDatas keeps its previous contents.
				OsLogger.Warn(ex);
				return false;
			}
		}

		/// <summary>
		/// 一覧の保存
		/// </summary>
		protected bool SaveServiceData(IEnumerable<ServiceData> serviceList = null)
		{
			// Retries creating the plan folder until it exists; if it never appears, the save
			// throws instead of returning false.
			if (!OsUtils.RepeatUntilSuccessfulWithSleep(() => Directory.CreateDirectory(ServicePlanFolder), () => Directory.Exists(ServicePlanFolder), 500, 100))
			{
				throw new DirectoryNotFoundException();
			}

			// FileMode.Create truncates, so the whole list is rewritten on each save.
			using (var file = new FileStream(ServiceDataFile, FileMode.Create, FileAccess.Write, FileShare.Read))
			using (var gzip = new System.IO.Compression.GZipStream(file, System.IO.Compression.CompressionMode.Compress))
			using (var writer = new StreamWriter(gzip))
			{
				// A null argument saves the current TaskDatas.
				writer.Write(OsUtils.Serialize(serviceList ?? TaskDatas));
			}

			return true;
		}

		/// <summary>
		/// 自身の登録一覧と渡された一覧を突き合わせて、同一IDかつ更新日次が違う場合は差し替え、
		/// 存在しない場合はそのまま格納。存在したまま含まれないIDは削除する
		/// </summary>
		/// <param name="tasks"></param>
		public void ResetServiceData(IEnumerable<ServiceData> tasks)
		{
			// Step one drops entries whose id is absent from tasks. ToList takes a snapshot first,
			// because removing while enumerating the collection would throw.
			TaskDatas.Where(t => !tasks.Any(d => t.UniqueId == d.UniqueId)).ToList()
				.ForEach(t => TaskDatas.Remove(t));

			foreach (var task in tasks)
			{
				var val = TaskDatas.FirstOrDefault(t => t.UniqueId == task.UniqueId);
				// ReRun entries always replace the stored one and are moved to the end of the
				// collection.
				if (task.Status == ServiceStatus.ReRun)
				{
					var index = TaskDatas.IndexOf(val);
					if (index != -1)
					{
						TaskDatas.RemoveAt(index);
					}
					TaskDatas.Add(task);
				}
				else if (val != null)
				{
					var index = TaskDatas.IndexOf(val);
					// Replaces the entry when the incoming one is newer or its Disabled state
					// differs. Example: stored Disabled, incoming Running with the same timestamp,
					// so it is replaced.
					if (task.LastUpdateDateTime > val.LastUpdateDateTime || val.Status == ServiceStatus.Disabled != (task.Status == ServiceStatus.Disabled))
					{
						TaskDatas[index] = task;
					}
					else
					{
						// Otherwise the existing object is kept and only its Name is refreshed,
						// preserving its other fields.
						TaskDatas[index].Name = task.Name;
					}
				}
				else
				{
					// Unknown ids are appended.
					TaskDatas.Add(task);
				}
			}
		}
	}
}
