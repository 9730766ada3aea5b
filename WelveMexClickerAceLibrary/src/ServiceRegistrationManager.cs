/*
 * Tracks whether the background service is installed and loads its task data. Live data read over
 * a named pipe from a running service process is preferred, and the base loader is used otherwise.
 * Installing first rewrites relative image paths in each plan against that plan's file location.
 * Install and uninstall then start the installer program elevated with an option letter, may send
 * it a serialized payload over a pipe, read back a boolean result over the same pipe name, and
 * finally refresh IsServiceInstalled.
 */
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Interface.Markups;
using WelveMex.Common;
using WelveMex.ClickerAce.Library.Services;
using WelveMex.Logging;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

public class ServiceRegistrationManager : AbstractServiceDataManager<ServiceRegistrationManager>
{
    protected override string ServiceBaseFolderImpl
    {
        // Resolves to the lib folder next to the entry assembly.
        get => Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "lib");
    }
    public ReactivePropertySlim<bool> IsServiceInstalled { get; private set; }

    private ServiceRegistrationManager()
    {
        IsServiceInstalled = new ReactivePropertySlim<bool>(ExistService());
    }

    public override bool LoadServiceData()
    {
        // Cleared before either source fills it.
        TaskDatas.Clear();
        // サービスプロセスが動いているときはサービスから今動いているデータを取得する。
        if (GetServerProcessData())
        {
            return true;
        }
        return base.LoadServiceData();
    }

    private bool GetServerProcessData()
    {
        try
        {
            // No pipe whose name ends in SendingPipeName means no running service process, so the
            // base loader is used.
            if (!Directory.GetFiles(@"\\.\pipe\").Any(s => s.EndsWith(SendingPipeName)))
            {
                return false;
            }
            using (var pipeClient = new NamedPipeClientStream(".", SendingPipeName, PipeDirection.In))
            using (var reader = new StreamReader(pipeClient, Encoding.UTF8))
            {
                // ReadToEnd returns once the service closes its end, giving the whole serialized
                // list.
                pipeClient.Connect();
                var serviceDatas = reader.ReadToEnd().Deserialize<IEnumerable<ServiceData>>();
                this.ResetServiceData(serviceDatas);
            }
        }
        catch (Exception ex)
        {
            OsLogger.Warn(ex);
        }
        // True is returned even when the read failed and was logged, so once the pipe exists the
        // base loader is skipped.
        return true;
    }

    public async Task<bool> InstallServiceAsync(IEnumerable<ServiceData> serviceList, CancellationToken cancellationToken)
    {
        foreach (var service in serviceList)
        {
            // ファイル名から参照相対パスを抽出するため保存しておく。
            var planFileName = service.Plan.PlanFilePath;
            // A serialize and deserialize round trip gives a separate plan object for the rewrite
            // below.
            var plan = service.Plan.Serialize().Deserialize<OperationPlan>();

            var stack = new Stack<OperateGroupInfo>();
            // Depth-first walk of the group tree from Route, using a stack instead of recursion.
            stack.Push(plan.Route);
            do
            {
                var currentGroup = stack.Pop();
                foreach (var op in currentGroup.Children)
                {
                    // 画像参照が相対パスの場合、ファイル名から抽出した親パスと照合して絶対パスに変換する。
                    if (op.RecordData?.GetType().GetClassAttribute<UseRelativePathRecordAttribute>(true) is UseRelativePathRecordAttribute relativeAtt
                        && op.RecordData.GetType().GetProperties().Where(p => p.CustomAttributes.Any(a => a.AttributeType == typeof(RelativePathAttribute)))
                            is IEnumerable<PropertyInfo> pList)
                    {
                        foreach (var p in pList)
                        {
                            var oldPath = p.GetValue(op.RecordData) as string ?? string.Empty;
                            // Values beginning with % and values that already parse as absolute
                            // URIs are left unchanged.
                            if (!oldPath.StartsWith("%")
                                && !Uri.TryCreate(oldPath, UriKind.Absolute, out _))
                            {
                                // Resolved against the plan file, not its folder: with
                                // C:\plans\a.plan and img\b.png the result is C:\plans\img\b.png.
                                var newPath = new Uri(new Uri(planFileName), oldPath);
                                p.SetValue(op.RecordData, newPath.LocalPath);
                                // 絶対パスに変換したので、 UseRelativePathAttribute が付いたプロパティを false にしておく。
                                op.RecordData.GetType().GetProperties()
                                    .Where(p2 => p2.CustomAttributes.Any(a2 => a2.AttributeType == typeof(UseRelativePathAttribute)))
                                    .ToList().ForEach(p2 => p2.SetValue(op.RecordData, false));
                            }
                        }
                    }
                    // グループであれば、スタックに追加する。
                    if (op is OperateGroupInfo nextGroup)
                    {
                        stack.Push(nextGroup);
                    }
                }
            } while (stack.Any());
        }

        // Option I, with the service array sent to the installer as the pipe payload.
        return await CallServiceInstallerAsync("I", serviceList.ToArray(), cancellationToken);
    }
    public async Task<bool> UninstallService(CancellationToken cancellationToken) => await CallServiceInstallerAsync("U", cancellationToken);
    private async Task<bool> CallServiceInstallerAsync(string installOption, CancellationToken cancellationToken)
    {
        return await this.CallServiceInstallerAsync<object>(installOption, null, cancellationToken);
    }
    private async Task<bool> CallServiceInstallerAsync<T>(string installOption, T argument, CancellationToken cancellationToken) where T : class
    {
        try
        {
            // Shell execute with the RunAs verb asks Windows for elevation.
            var start = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ServiceBaseProgram,
                WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                Arguments = "/" + installOption,
                UseShellExecute = true,
                CreateNoWindow = true,
                Verb = "RunAs",
            };
            // Not awaited; the pipe connects below wait for the installer instead, and the token
            // can cancel them.
            System.Diagnostics.Process.Start(start);
            if (argument is not null)
            {
                // The payload goes out on one connection and the result comes back on a second one
                // to the same pipe name, so the installer must serve them in that order.
                using (var pipeClient = new NamedPipeClientStream(".", ServicePipeName, PipeDirection.Out))
                using (var writer = new StreamWriter(pipeClient, Encoding.UTF8))
                {
                    await pipeClient.ConnectAsync(cancellationToken);
                    await writer.WriteAsync(argument.Serialize());
                    await writer.FlushAsync();
                }
            }
            using (var pipeClient = new NamedPipeClientStream(".", ServicePipeName, PipeDirection.In))
            using (var reader = new StreamReader(pipeClient, Encoding.UTF8))
            {
                await pipeClient.ConnectAsync(cancellationToken);
                // Only the first line is read and deserialized as the boolean result.
                return reader.ReadLine().Deserialize<bool>();
            }
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation while connecting, is logged and reported as
            // false.
            OsLogger.Error(ex);
            return false;
        }
        finally
        {
            // Runs whether the call succeeded or failed, re-querying ExistService so the bound
            // flag follows the real state.
            Dispatcher.CurrentDispatcher.Invoke(IsServiceInstalledCheck<T>);
        }
    }
    private void IsServiceInstalledCheck<T>() where T : class
    {
        this.IsServiceInstalled.Value = this.ExistService();
    }
}
