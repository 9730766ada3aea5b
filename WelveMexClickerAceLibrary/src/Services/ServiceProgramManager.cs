/*
 * Runs saved plans as unattended background tasks and publishes their state. The constructor loads
 * the service data, watches the settings file and starts a loop that rewrites a status file every
 * minute. Start hooks the task list and the ExecutePlanData event, launches one ServiceTask per
 * entry and opens the status pipe; Stop undoes this in order: pipe, event, running tasks, then
 * saving. DicServiceTask, guarded by EditTaskLock, holds the running tasks, which remove
 * themselves through Disposed.
 */
using WelveMex.ClickerAce.Interface.Events;
using WelveMex.ClickerAce.Library.Exceptions;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Common;
using WelveMex.Logging;
using Prism.Events;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelveMex.ClickerAce.Library.Services
{
    public class ServiceProgramManager : AbstractServiceDataManager<ServiceProgramManager>
    {
        /// <summary>
        /// One run of one ServiceData entry. ExecuteAsync sets the entry's status, times and error
        /// message around the play and calls Dispose from finally, whose Disposed event makes the
        /// manager drop the entry. CancellationTokenSource is null outside a run, so callers must
        /// null-check it.
        /// </summary>
        class ServiceTask : IDisposable
        {
            public ServiceTask(ServiceData data)
            {
                Data = data;
            }

            public event EventHandler Disposed;

            public ServiceData Data { get; }

            public CancellationTokenSource CancellationTokenSource { get; private set; }

            public async Task<bool> ExecuteAsync()
            {
                try
                {
                    OsLogger.Info("Start task. [" + Data.Name + "]");

                    CancellationTokenSource = new CancellationTokenSource();
                    Data.Status = ServiceStatus.Running;
                    Data.LastStartDateTime = DateTime.Now;
                    Data.LastStopDateTime = null;
                    Data.ErrorMessage = null;
                    
                    // The using block disposes the loaded plan on every exit, including the
                    // refusal below.
                    using (var pm = Common.OsSingleton<PlanManagers>.Instance.Load(Data.FilePath, false, false))
                    {
                        // A plan containing any operation whose plugin implements
                        // IDisableServicePlugin is refused; the catch below logs it and the run
                        // returns false.
                        if (pm.Operations.Any(o => o?.Plugin is IDisableServicePlugin))
                        {
                            throw new NotSupportedServiceException();
                        }

                        await pm.PlayPlanFromService(DialogService, EventAggregator, CancellationTokenSource);
                        // A failed play does not throw here: the message and exception are read
                        // from the plan's route, so such a run still returns true with
                        // ErrorMessage set.
                        Data.ErrorMessage = pm.Plan.Value.Route.PlayFailureMessage;
                        if (pm.Plan.Value.Route.PlayFailureException != null)
                        {
                            OsLogger.Warn("[" + Data.Name + "] is play failed.");
                            OsLogger.Warn(pm.Plan.Value.Route.PlayFailureException);
                        }
                    }
                }
                catch (Exception ex)
                {
                    OsLogger.Warn(ex);
                    return false;
                }
                finally
                {
                    OsLogger.Info("Exit task. [" + Data.Name + "]");
                    // Dispose comes before the status change, so the manager has already removed
                    // this run from its table when Status turns Stopped.
                    Dispose();
                    Data.Status = ServiceStatus.Stopped;
                    Data.LastStopDateTime = DateTime.Now;
                }
                return true;
            }

            /// <summary>
            /// Only clears the token source and raises Disposed; ExecuteAsync calls it once per run
            /// from its finally block.
            /// </summary>
            public void Dispose()
            {
                CancellationTokenSource = null;
                Disposed?.Invoke(this, new EventArgs());
            }
        }

        // 静的フィールド
        private static IDialogService DialogService { get; } = new StubDialogService();
        /// <summary>
        /// Static and shared by all service runs: the stub dialog service answers dialogs without a
        /// window, and this aggregator carries the ExecutePlanData events that Start subscribes to.
        /// </summary>
        private static EventAggregator EventAggregator { get; } = new EventAggregator();

        private Dictionary<ServiceTask, Task> DicServiceTask { get; } = new Dictionary<ServiceTask, Task>();

        // インスタンス フィールド
        private CancellationTokenSource SendTaskCancellationTokenSource { get; } = new CancellationTokenSource();

        private ServiceProgramManager()
        {
            InitServiceData();
            // The loop deletes any old status file, then rewrites it every 60 seconds (60 * 1000
            // ms); it has no exit condition, and the first write comes a minute after
            // construction.
            Task.Run(async () =>
            {
                if (File.Exists(PlogFilePath))
                {
                    File.Delete(PlogFilePath);
                }

                while (true)
                {
                    await Task.Delay(60 * 1000);
                    UpdateProcessLogFile();
                }
            });
        }

        private void SettingFileWatcher_Reload(object sender, FileSystemEventArgs e)
        {
            // Raised for creation, change and deletion of the settings file; each one reloads the
            // service data.
            OsLogger.Info("Reload plan.");
            LoadServiceData();
        }

        private void TaskCollectionChanged(CollectionChanged<ServiceData> change)
        {
            // Add starts runs, Replace stops the run with the same UniqueId before starting the
            // new data, Remove stops it; Move and Reset are only logged.
            switch (change.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (ServiceData v in change.Values)
                    {
                        AddTask(v);
                    }
                    break;

                case NotifyCollectionChangedAction.Replace:
                    foreach (ServiceData v in change.Values)
                    {
                        // KillServiceProcess blocks until the old run has ended, so it is finished
                        // before AddTask starts the replacement.
                        KillServiceProcess(v);
                        AddTask(v);
                    }
                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (ServiceData v in change.Values)
                    {
                        KillServiceProcess(v);
                    }
                    break;

                default:
                    OsLogger.Info($"{change.Action}");
                    break;
            }
        }

        // 起動準備
        public bool InitServiceData()
        {
            // Returns true only when the data loads and the plan folder exists; only then is a
            // watcher created, otherwise later edits to the settings file are not picked up.
            if (LoadServiceData() && Directory.Exists(ServicePlanFolder))
            {
                SettingFileWatcher = new FileSystemWatcher
                {
                    Path = ServicePlanFolder,
                    Filter = ServiceSettingsFileName,
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                };
                SettingFileWatcher.Created += SettingFileWatcher_Reload;
                SettingFileWatcher.Changed += SettingFileWatcher_Reload;
                SettingFileWatcher.Deleted += SettingFileWatcher_Reload;
                SettingFileWatcher.EnableRaisingEvents = true;
                return true;
            }           
            return false;
        }

        // 起動
        public void Start()
        {
            try
            {
                // Later changes to the list arrive through TaskCollectionChanged; the loop below
                // starts the entries already present.
                TaskDatas.ToCollectionChanged().Subscribe(TaskCollectionChanged);

                // The true argument keeps a strong reference to the handler; Stop removes it with
                // Unsubscribe.
                EventAggregator.GetEvent<PubSubEvent<ExecutePlanData>>().Subscribe(ExecutePlan, true);

                foreach (ServiceData v in TaskDatas)
                {
                    AddTask(v);
                }

                SendServiceServerTask = SendServiceServer();
            }
            catch (Exception ex)
            {
                OsLogger.Error(ex);
            }
        }

        // 終了
        public void Stop()
        {
            try
            {
                // 転送用に実行中のパイプをキャンセルする
                SendTaskCancellationTokenSource.Cancel();
                // Polls once a second until the pipe loop's task has ended: cancelled while it
                // waits for a client, or ended through its loop condition or break.
                while (!SendServiceServerTask.IsCompleted)
                {
                    // タスクのキャンセルを待機
                    Task.Delay(1000).Wait();
                }

                EventAggregator.GetEvent<PubSubEvent<ExecutePlanData>>().Unsubscribe(ExecutePlan);

                // The running tasks are taken once under EditTaskLock, since cancelled runs remove
                // themselves from the table; a run that ends before its cancel has cleared its token.
                List<KeyValuePair<ServiceTask, Task>> runningTasks;
                lock (EditTaskLock)
                {
                    runningTasks = (from t in DicServiceTask
                                    where !t.Value.Status.Exists(TaskStatus.RanToCompletion, TaskStatus.Canceled, TaskStatus.Faulted)
                                    select t).ToList();
                }
                runningTasks.Select(t => t.Key).ToList().ForEach(t => t.CancellationTokenSource?.Cancel()); // キャンセル
                // WaitAll returns once every cancelled run has finished its finally block, so the
                // statuses saved below read Stopped.
                Task.WaitAll(runningTasks.Select(t => t.Value).ToArray());

                SaveServiceData(null);
            }
            catch (Exception ex)
            {
                OsLogger.Error(ex);
            }
        }

        // 現在稼働しているタスクのデータを送信する
        private Task SendServiceServer()
        {
            return Task.Run(async () => {
                // Grants the local Users group read and write access, so processes without
                // elevation can connect.
                PipeSecurity pipeSecurity = new PipeSecurity();
                // Usersに読み書きを許可
                pipeSecurity.AddAccessRule(new PipeAccessRule("Users", PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                // Each pass creates a pipe instance, waits for one client, writes a single message
                // and disposes the instance; MaxAllowedServerInstances lets a new instance open
                // while others still exist.
                while (!SendTaskCancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        // パイプを作成する
                        using (var pipeServer = new NamedPipeServerStream(SendingPipeName, PipeDirection.Out,
                            NamedPipeServerStream.MaxAllowedServerInstances,
                            PipeTransmissionMode.Message, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity))
                        {
                            // Cancelling the token ends this wait with OperationCanceledException;
                            // the check after it covers a cancel that lands just as a client
                            // connects.
                            await pipeServer.WaitForConnectionAsync(SendTaskCancellationTokenSource.Token);
                            if (SendTaskCancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                            // Disposing the writer also closes the pipe. Encoding.UTF8 makes the
                            // writer emit a byte-order mark first, so clients must accept one.
                            using (var writer = new StreamWriter(pipeServer, Encoding.UTF8))
                            {
                                await writer.WriteAsync(OsUtils.Serialize(TaskDatas.ToArray()));
                                await writer.FlushAsync();
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so the task ends as Canceled, which ends the loop.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        OsLogger.Warn(ex);
                    }
                }
            });
        }

        /// <summary>
        /// The event handler runs the plan as a service: no dialog service is passed, the manager's
        /// shared aggregator is used, and plans containing an IDisableServicePlugin are refused.
        /// </summary>
        private void ExecutePlan(ExecutePlanData planData) => ExecutePlan(planData, null, EventAggregator, true);

        /// <summary>
        /// Runs one plan in response to an ExecutePlanData event. SetResultAction always receives
        /// the outcome, even when an exception is thrown. The program plays it as a normal run
        /// (isService false), with its own dialog service and aggregator.
        /// </summary>
        public static void ExecutePlan(ExecutePlanData planData, IDialogService dialogService, IEventAggregator eventAggregator, bool isService)
        {
            OperateInfo failOperate = null;
            var isSuccess = true;
            try
            {
                var filePath = planData.FilePath;
                if (planData.IsUseRelative)
                {
                    // With IsUseRelative, FilePath is resolved against the calling plan's own
                    // file: PlanFilePath C:\plans\main.xml and FilePath sub\child.xml give
                    // C:\plans\sub\child.xml.
                    var current = new Uri(planData.PlanFilePath);
                    var relative = new Uri(current, planData.FilePath);
                    filePath = relative.LocalPath;
                }
                using (var pm = OsSingleton<PlanManagers>.Instance.Load(filePath, false, false))
                {
                    if (isService && pm.Operations.Any(o => o?.Plugin is IDisableServicePlugin))
                    {
                        throw new NotSupportedServiceException();
                    }

                    // Wait blocks this thread; a cancelled token makes it throw
                    // OperationCanceledException and a faulted run an AggregateException, both
                    // handled by the catch below.
                    pm
                        .ExecuteOperationAsync(
                            dialogService: dialogService,
                            eventAggregator: eventAggregator,
                            cancellationToken: planData.CancellationToken,
                            variableParameters: planData.VariableParameters,
                            isService: isService)
                        .Wait(planData.CancellationToken);
                    // After the play, the first operation that recorded a failure exception is
                    // rethrown so it takes the same catch path as a thrown error.
                    failOperate = pm.Operations.FirstOrDefault(o => o.PlayFailureException != null);

                    if (failOperate != null)
                    {
                        isSuccess = false;
                        throw failOperate?.PlayFailureException;
                    }
                    isSuccess = true;
                }
                // Reached only on success; any exception skips the collection.
                GC.Collect();
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
                isSuccess = false;
                // With IsFailEvenContinue the error is wrapped in OperationContinueException,
                // otherwise in a plain Exception; both keep the original as inner exception and
                // its message in brackets.
                if (planData.IsFailEvenContinue)
                {
                    throw new OperationContinueException(new Exception("操作プランでエラーが発生しましたが操作を続行しました。[" + ex.Message + "]", ex));
                }
                throw new Exception("操作プランの実行中にエラーが発生しました。[" + ex.Message + "]", ex);
            }
            finally
            {
                // finally runs before the exception leaves this method, so SetResultAction
                // receives false first.
                planData.SetResultAction?.Invoke(isSuccess);
            }
        }

        /// <summary>
        /// Guards every read and write of DicServiceTask in this class.
        /// </summary>
        private static object EditTaskLock { get; } = new object();

        private void AddTask(ServiceData sd)
        {
            // Disabled entries never get a run or a table entry, so KillServiceProcess later finds
            // nothing for them.
            if (sd.Status == ServiceStatus.Disabled)
            {
                OsLogger.Info("Append service is marked as disabled. : " + sd.Name);
                return;
            }
            lock (EditTaskLock)
            {
                OsLogger.Info($"Append service task : [{sd.Name}] (Count : {DicServiceTask.Count})");

                var t = new ServiceTask(sd);
                t.Disposed += St_Disposed;
                // ExecuteAsync starts running at once. If it completes synchronously, its Disposed
                // handler needs EditTaskLock. That lock is re-entrant on the same thread, so the
                // removal happens before this entry could be stored: a run that has already ended
                // is not stored.
                var task = t.ExecuteAsync();
                if (!task.IsCompleted)
                {
                    DicServiceTask[t] = task;
                }
            }
        }

        private void RemoveTask(ServiceTask st)
        {
            lock (EditTaskLock)
            {
                // A run may be removed twice, once through its own Disposed event and once by
                // KillServiceProcess; the second call returns here.
                if (!DicServiceTask.ContainsKey(st))
                {
                    return;
                }
                DicServiceTask.Remove(st);
                st.Disposed -= St_Disposed;
                OsLogger.Info($"Remove service task : [{st.Data.Name}] (Count : {DicServiceTask.Count})");
            }
        }

        private void St_Disposed(object sender, EventArgs e)
        {
            if (sender is ServiceTask st)
            {
                RemoveTask(st);
            }
        }

        private void KillServiceProcess(ServiceData service)
        {
            ServiceTask st;
            Task task = null;
            // The run is looked up under EditTaskLock, since runs remove themselves as they end; it
            // may end before the cancel, which clears its token.
            lock (EditTaskLock)
            {
                st = DicServiceTask.Keys.FirstOrDefault(d => d.Data.UniqueId == service.UniqueId);
                if (st != null)
                {
                    task = DicServiceTask[st];
                }
            }
            if (st != null)
            {
                // Wait blocks the caller, here the collection-change handler, until the run's
                // finally block has completed.
                st.CancellationTokenSource?.Cancel();
                task.Wait();

                // Usually does nothing, since the finished run has already removed itself.
                RemoveTask(st);
            }
        }

        private void UpdateProcessLogFile()
        {
            if (!Directory.Exists(ServiceDataFolder))
            {
                Directory.CreateDirectory(ServiceDataFolder);
            }

            // 排他で処理されるまで書き込みを無限リトライ
            while (true)
            {
                try
                {
                    // FileMode.Create truncates the previous content, and FileShare.Read lets
                    // readers open the file while it is written; a failure is logged and retried
                    // at once with no delay.
                    using (var fs = new FileStream(PlogFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    using (var sw = new StreamWriter(fs))
                    {
                        // One line per entry, sorted by name, as Name,Status,ErrorMessage; commas
                        // in the message become underscores so each line keeps three fields, and a
                        // null message leaves the third field empty.
                        TaskDatas.OrderBy(s => s.Name).Select(k => $"{k.Name},{k.Status},{k.ErrorMessage?.Replace("\\n", "\\\\n")?.Replace(",", "_")}").ToList().ForEach(sw.WriteLine);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    OsLogger.Warn(ex);
                    continue;
                }
            }
        }

        /// <summary>
        /// タスクのデータをパイプで送信するタスク
        /// </summary>
        private Task SendServiceServerTask { get; set; }

        /// <summary>
        /// 更新監視をするファイル
        /// </summary>
        private FileSystemWatcher SettingFileWatcher { get; set; }

        protected override string ServiceBaseFolderImpl
        {
            // The base folder is the directory of the entry assembly, the executable that started
            // the process.
            get { return Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location); }
        }

        private PlanManagers PlanManagers { get { return OsSingleton<PlanManagers>.Instance; } }
    }
}
