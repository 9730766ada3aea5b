/*
 * Installs and uninstalls the Windows service at the request of a client on the named pipe
 * ServicePipeName. Install first reads the plan list from the pipe. It copies files and registers
 * the service only when the installed copy is missing or older. It then syncs plan folders with
 * the list, starts the service, and answers on a second pipe connection with a bool. Uninstall
 * stops and unregisters the service, deletes the installed files and plan data, and replies the
 * same way. Plan syncing backs up the plan folder to a temp folder and copies it back on failure.
 */
using Newtonsoft.Json;
using WelveMex.Common;
using WelveMex.Logging;
using Prism.Events;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace WelveMex.ClickerAce.Library.Services
{
	/// <summary>
	/// Window サービス管理用クラス.<br/>
	/// 必要な情報を作成する
	/// </summary>
	public class ServiceInstallerManager : AbstractServiceDataManager<ServiceInstallerManager>
	{
		/// <summary>
		/// サービス本体の実行ファイル配置パス
		/// </summary>
		protected override string ServiceBaseFolderImpl => Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

		/// <summary>
		/// インストール
		/// </summary>
		/// <returns></returns>
		public async Task<bool> InstallServiceAsync()
		{
			var success = true;
			try
			{
				OsLogger.Info("Start register service.");

				var serviceList = default(ServiceData[]);
				var security = new PipeSecurity();
				// Grants the Users group ReadWrite so ordinary clients can open the pipe of this
				// process, which must run as administrator to install.
				security.AddAccessRule(new PipeAccessRule(@"Users", PipeAccessRights.ReadWrite, AccessControlType.Allow));
				// Inbound pipe in message mode; -1 allows the maximum number of server instances.
				using (var pipeServer = new NamedPipeServerStream(ServicePipeName, PipeDirection.In, -1, PipeTransmissionMode.Message, PipeOptions.None, 4096, 4096, security))
				using (var reader = new StreamReader(pipeServer, Encoding.UTF8))
				{
					// Blocks until a client connects. ReadToEndAsync completes only when the
					// client closes its end, so the client must close after writing the list.
					pipeServer.WaitForConnection();
					serviceList = OsUtils.Deserialize<IEnumerable<ServiceData>>(await reader.ReadToEndAsync()).ToArray();
				}

				try
				{
					// Files and registration are handled only when missing or outdated; plan
					// syncing and starting happen in either case.
					if (!CheckServiceInstalled())
					{
						if (!IsRunAsAdmin())
						{
							success = false;
							OsLogger.Error("Not run as admin user.");
						}
						else if (!InstallFiles())
						{
							success = false;
							OsLogger.Error("Failed install files.");
						}
						else if (!ExistService())
						{
							OsLogger.Info("Call install service.");
							ManagedInstallerClass.InstallHelper(new string[] { ServiceProgram });
							success = ExistService();
							OsLogger.Info(success ? "Success." : "Failure");
						}
					}

					// Plans are synced only when the preceding install steps succeeded.
					if (success)
						success = InstallPlan(serviceList);

					// Retries every second with no limit; a throw from StartService goes to the
					// catch below.
					while (!StartService())
					{
						Task.Delay(1000).Wait();
					}
				}
				catch
				{
					// Marks failure so the finally block replies false, then rethrows to the outer
					// catch for logging.
					success = false;
					throw;
				}
				finally
				{
					// The reply uses a new outbound pipe instance, so the client must connect
					// again to read it. If receiving the list failed earlier, no reply is sent.
					using (var pipeServer = new NamedPipeServerStream(ServicePipeName, PipeDirection.Out, -1, PipeTransmissionMode.Message, PipeOptions.None, 4096, 4096, security))
					using (var writer = new StreamWriter(pipeServer, Encoding.UTF8))
					{
						pipeServer.WaitForConnection();
						// Sends the result serialized as bool.
						await writer.WriteLineAsync(OsUtils.Serialize(typeof(bool), success));
						await writer.FlushAsync();
					}
				}
			}
			catch (Exception ex)
			{
				success = false;
				OsLogger.Warn(ex);
			}
			finally 
			{
				OsLogger.Info("End register service.");
			}

			return success;
		}

		/// <summary>
		/// アンインストール
		/// </summary>
		/// <returns></returns>
		public async Task<bool> UninstallServiceAsync()
		{
			var ret = true;
			try
			{
				try
				{
					if (!IsRunAsAdmin())
					{
						ret = false;
						OsLogger.Error("Not run as admin user.");
					}
					else if (!ExistService())
					{
						OsLogger.Info("Not exist service.");
						// Returning here still runs the finally block, which replies true to the
						// client.
						return true;
					}
					else
					{
						// Keeps retrying the stop every second until it reports Stopped.
						while (!StopService())
						{
							Task.Delay(1000).Wait();
						}

						OsLogger.Info("Call uninstall service.");
						// "/u" unregisters, using the program shipped beside the entry assembly.
						ManagedInstallerClass.InstallHelper(new string[] { "/u", ServiceBaseProgram });
						ret = !ExistService();
						OsLogger.Info(ret ? "Success." : "Failure");

						// Installed files are deleted only if unregistration succeeded.
						ret = ret && UninstallFiles();
					}

					// Plan data is kept when any earlier step failed.
					if (ret)
					{
						Directory.Delete(ServicePlanFolder, true);
						OsLogger.Info($"Delete service data : {!Directory.Exists(ServicePlanFolder)}");
					}
				}
				catch (Exception ex)
				{
					ret = false;
					OsLogger.Error(ex);
				}
			}
			finally
			{
				var security = new PipeSecurity();
				security.AddAccessRule(new PipeAccessRule(@"Users", PipeAccessRights.ReadWrite, AccessControlType.Allow));
				// Waits for the client and sends the result, also when the method returns early
				// above.
				using (var pipeServer = new NamedPipeServerStream(ServicePipeName, PipeDirection.Out))
				{
					await pipeServer.WaitForConnectionAsync();
					using (var pipeWriter = new StreamWriter(pipeServer, Encoding.UTF8) { AutoFlush = true })
					{
						await pipeWriter.WriteLineAsync(OsUtils.Serialize(ret));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// サービスファイルのインストール
		/// </summary>
		/// <returns></returns>
		private bool InstallFiles()
		{
			OsLogger.Info("Execute install files.");

			if (!Directory.Exists(ServiceInstallFolder))
			{
				Directory.CreateDirectory(ServiceInstallFolder);
			}

			if (!IsRunAsAdmin())
			{
				OsLogger.Error("Not run as admin user.");
				return false;
			}
			// The service must be stopped before its exe and other files are overwritten.
			if (!StopService())
			{
				OsLogger.Error("Could not stop service.");
				return false;
			}

			// Copies from the parent of ServiceBaseFolder. Example: a base folder C:\App\Bin
			// copies the whole C:\App tree into the install folder.
			string copyFrom = Path.GetDirectoryName(ServiceBaseFolder);
			string copyTo = ServiceInstallFolder;

			// Depth-first walk over paths relative to copyFrom; the empty string stands for the
			// root.
			var sp = new Stack<string>();
			sp.Push(string.Empty);

			do
			{
				string cur = sp.Pop();
				string from = Path.Combine(copyFrom, cur);
				string to = Path.Combine(copyTo, cur);

				if (Directory.Exists(from))
				{
					Directory.CreateDirectory(to);
					// Subfolders and files are both pushed as relative paths; each popped entry is
					// then tested as a directory or a file.
					Directory.GetDirectories(from)
						.Select(p => Path.Combine(cur, Path.GetFileName(p)))
						.ToList().ForEach(sp.Push);

                    Directory.GetFiles(from)
						.Select(p => Path.Combine(cur, Path.GetFileName(p)))
						.ToList().ForEach(sp.Push);
				}

                // WithoutFiles is matched against the relative path, so "ClickerAce.exe" at the
                // root is skipped but "Sub\ClickerAce.exe" is copied.
                if (File.Exists(from) && !WithoutFiles.Contains(cur))
				{
					File.Copy(from, to, true);
				}
			} while (sp.Any());

			// The exe and config from ServiceBaseFolder are copied last to the install root,
			// overwriting whatever the walk placed there.
			File.Copy(ServiceBaseProgram, ServiceProgram, true);
			File.Copy(ServiceBaseConfig, ServiceConfig, true);

			OsLogger.Info("Completed install files.");
			return true;
		}

		/// <summary>
		/// インストールファイルの削除
		/// </summary>
		/// <returns></returns>
		private static bool UninstallFiles()
		{
			// Requires administrator rights; a missing install folder counts as already
			// uninstalled.
			if (!IsRunAsAdmin())
			{
				return false;
			}

			if (!Directory.Exists(ServiceInstallFolder))
			{
				return true;
			}

			Directory.Delete(ServiceInstallFolder, true);
			return !Directory.Exists(ServiceInstallFolder);
		}

		/// <summary>
		/// サービス計画登録
		/// </summary>
		/// <returns></returns>
		private bool InstallPlan(IEnumerable<ServiceData> serviceList)
		{
			OsLogger.Info($"Registration plan count : {serviceList.Count()}");

			// Lazy query, evaluated again on each Contains call below.
			var idList = serviceList.Select(s => s.UniqueId);
			var success = true;

			var before = Path.Combine(ServicePlanFolder);
			var after = string.Empty;
			// Picks a temp folder name that does not exist yet for the backup.
			do
			{
				after = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			} while (Directory.Exists(after));

			Directory.CreateDirectory(after);

			try
			{
				success &= CopyFolder(before, after);

				// Unregisters stored plans whose id is not in the incoming list. ToList snapshots
				// them, because UnregisterPlan removes from TaskDatas.
				success &= TaskDatas.Where(t => !idList.Contains(t.UniqueId))
					.ToList().Select(UnregisterPlan).All(b => b);

				foreach (var service in serviceList)
				{
					var copies = TaskDatas.Where(t => service.UniqueId.Equals(t.UniqueId));
					// Replaces only when no stored copy is as new or newer. Example: stored time
					// 10, incoming 12, so the old copy is unregistered and the new one registered;
					// incoming 10 is left alone.
					if (!copies.Any(t => service.LastUpdateDateTime <= t.LastUpdateDateTime))
					{
						success &= copies.ToList().Select(UnregisterPlan).All(b => b);
						success &= RegisterPlan(service);
					}
				}

				if (success)
				{
					// Saves the incoming list, not TaskDatas, as the plan list file.
					return SaveServiceData(serviceList);
				}

			}
			catch
			{
				success = false;
				throw;
			}
			finally
			{
				// On failure the backup is copied back over the plan folder.
				if (!success)
				{
					CopyFolder(after, before);
				}

				// The temp backup is removed on every path.
				Directory.Delete(after, true);
			}

			// Reached only when some step reported failure.
			return false;
		}

		/// <summary>
		/// 管理者として実行されているかどうか
		/// </summary>
		/// <returns></returns>
		private static bool IsRunAsAdmin()
		{
			try
			{
				// Checks the current token for the built-in Administrators role; any exception
				// counts as not admin.
				return new WindowsPrincipal(WindowsIdentity.GetCurrent())
					.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// ジョブ登録
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private bool RegisterPlan(ServiceData data)
		{
			// Each plan lives in a folder named after its UniqueId under the plan folder.
			var folderPath = Path.Combine(ServicePlanFolder, data.UniqueId.ToString());

			// ディレクトリの作成
			if (!OsUtils.RepeatUntilSuccessfulWithSleep(() => Directory.CreateDirectory(folderPath), () => Directory.Exists(folderPath), 500, 100))
			{
				return false;
			}

			// ファイルの作成
			if (!data.Save(folderPath))
			{
				return false;
			}

			// 一覧に追加
			TaskDatas.Add(data);

			return true;
		}

		/// <summary>
		/// ジョブ計画登録解除
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		private bool UnregisterPlan(ServiceData data)
		{
			var folderPath = Path.Combine(ServicePlanFolder, data.UniqueId.ToString());

			// At most three delete attempts, stopping as soon as the folder is gone.
			var cnt = 3;
			while (--cnt >= 0 && Directory.Exists(folderPath))
			{
				Directory.Delete(folderPath, true);
			}

			// 一覧から削除
			return !Directory.Exists(folderPath) & TaskDatas.Remove(data);
		}


		/// <summary>
		/// ディレクトリ複製
		/// </summary>
		/// <param name="copyFrom"></param>
		/// <param name="copyTo"></param>
		/// <returns></returns>
		private bool CopyFolder(string copyFrom, string copyTo)
		{
			// Same relative-path depth-first walk as InstallFiles but without exclusions. It
			// always returns true; errors surface as exceptions.
			var sp = new Stack<string>();
			var cur = string.Empty;
			sp.Push(cur);

			do
			{
				cur = sp.Pop();
				string from = Path.Combine(copyFrom, cur);
				string to = Path.Combine(copyTo, cur);

				if (Directory.Exists(from))
				{
					Directory.GetDirectories(from)
						.Select(p => Path.GetFileName(p))
						.ToList().ForEach(p => sp.Push(Path.Combine(cur, p)));

					Directory.GetFiles(from)
						.Select(p => Path.GetFileName(p))
						.ToList().ForEach(p => sp.Push(Path.Combine(cur, p)));

					// The target folder is created before its children, because they are popped in
					// later iterations.
					Directory.CreateDirectory(to);
				}
				else if(File.Exists(from))
				{
					File.Copy(from, to, true);
				}
			} while(sp.Any());

			return true;
		}
	}
}
