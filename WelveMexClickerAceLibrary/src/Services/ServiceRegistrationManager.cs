/*
 * Manages installing, uninstalling and loading of services that run operation plans. Loading first
 * asks a running server process for its service list over a named pipe, and uses the base class
 * only when that pipe is not present. Installing makes a deep copy of each plan and rewrites
 * relative record paths in the copy to absolute ones. It then launches the installer program
 * elevated with an option switch, optionally sends it a serialized argument over one pipe
 * connection and reads its boolean result over a second. After each installer call, whether it
 * succeeds or fails, IsServiceInstalled is refreshed from ExistService.
 */
using WelveMex.ClickerAce.Interface.Markups;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.Common;
using WelveMex.Logging;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace WelveMex.ClickerAce.Library.Services
{
    public class ServiceRegistrationManager :
        AbstractServiceDataManager<ServiceRegistrationManager>
    {
        private ServiceRegistrationManager() : base()
        {
            // The initial installed state is read once here. After that it changes only through
            // UpdateIsServiceInstalled.
            IsServiceInstalled = new ReactivePropertySlim<bool>(ExistService());
        }

        protected override string ServiceBaseFolderImpl
        {
            get
            {
                // Resolves to a "lib" folder beside the entry assembly; for example, an entry
                // assembly at C:\App\X.exe gives C:\App\lib.
                return Path.Combine(
                    Path.GetDirectoryName(
                        Assembly.GetEntryAssembly().Location), "lib");
            }
        }


        public ReactivePropertySlim<bool> IsServiceInstalled { get;
            private set;
        }

        public override bool LoadServiceData()
        {
            // Clearing comes first so that neither source appends to entries left from an earlier
            // load.
            TaskDatas.Clear();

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
                // Listing the pipe namespace before connecting matters because Connect() without a
                // timeout would block until a server appears.
                if (!Directory.GetFiles(@"\\.\pipe\")
                    .Any(s => s.EndsWith(SendingPipeName)))
                {
                    // False here is the only path that sends LoadServiceData on to the base
                    // implementation.
                    return false;
                }

                using (NamedPipeClientStream
                   pipeClient = new NamedPipeClientStream(
                        ".",
                        SendingPipeName,
                        PipeDirection.In))
                using (StreamReader reader = new StreamReader(
                    pipeClient, Encoding.UTF8))
                {
                    pipeClient.Connect();
                    // ReadToEnd returns only when the server closes its end, so the server must
                    // write the whole list and then disconnect.
                    IEnumerable<ServiceData> serviceDatas =
                        OsUtils.Deserialize<IEnumerable<ServiceData>>(
                            reader.ReadToEnd());

                    ResetServiceData(serviceDatas);
                }
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
            }

            // Once the pipe was found, the result is true even if connecting or reading threw, so
            // a failed read leaves TaskDatas empty rather than falling back.
            return true;
        }

        private void UpdateIsServiceInstalled()
        {
            IsServiceInstalled.Value = ExistService();
        }

        public async Task<bool> InstallServiceAsync(
            IEnumerable<ServiceData> serviceList,
            CancellationToken cancellationToken)
        {

            foreach (ServiceData serviceData in serviceList)
            {
                string serviceFilePath =
                    serviceData.Plan.PlanFilePath;

                // Serializing and deserializing gives a deep copy, so the path rewriting below
                // changes only newServicePlan and not serviceData.Plan.
                OperationPlan newServicePlan = OsUtils.Deserialize<OperationPlan>(
                    OsUtils.Serialize(serviceData.Plan));

                // The stack walks the operation tree depth first without recursion. Each group is
                // popped once, and nested groups are pushed for later.
                Stack<OperateGroupInfo> stack = new Stack<OperateGroupInfo>();
                stack.Push(newServicePlan.Route);

                do
                {
                    OperateGroupInfo newOperateGroup = stack.Pop();
                    foreach (OperateInfo op in newOperateGroup.Children)
                    {
                        if (OsAttribute.GetClassAttribute<UseRelativePathRecordAttribute>(
                            op.RecordData?.GetType(), true) != null)
                        {
                            foreach (PropertyInfo p in op.RecordData.GetType().GetProperties()
                                .Where(p => (p.CustomAttributes.Any(a =>
                                    a.AttributeType == typeof(RelativePathAttribute)))))
                            {
                                string value = p.GetValue(op.RecordData) as string ?? string.Empty;
                                // Values starting with "%" and values that already parse as
                                // absolute URIs are left as they are.
                                if (!value.StartsWith("%") &&
                                    !Uri.TryCreate(value, UriKind.Absolute, out _))
                                {
                                    // Resolves against the plan file's location: with a plan at
                                    // C:\plans\a.xml and value rec\m.dat, LocalPath gives
                                    // C:\plans\rec\m.dat.
                                    Uri absoluteUri = new Uri(new Uri(serviceFilePath), value);
                                    p.SetValue(op.RecordData, absoluteUri.LocalPath);

                                    //@ ReplayMouseマクロの場合、ディレクトリが切り替わると相対パスが機能しないので、相対パスの利用を無効状態にしておく。
                                    op.RecordData.GetType().GetProperties()
                                       .Where(p2 => (p2.CustomAttributes.Any(a2 =>
                                           a2.AttributeType == typeof(UseRelativePathAttribute))))
                                       .ToList().ForEach(p2 => p2.SetValue(op.RecordData, false));
                                }
                            }
                        }

                        // A group's own RecordData has already been checked above before its
                        // children are queued.
                        if (op is OperateGroupInfo groupInfo)
                        {
                            stack.Push(groupInfo);
                        }
                    }
                }
                while (stack.Any());
            }

            return await CallServiceInstallerAsync(
                "I", serviceList.ToArray(), cancellationToken
            );
        }

        public async Task<bool> UninstallService(
            CancellationToken cancellationToken)
        {
            // No argument is passed, so only the result pipe is used.
            return await CallServiceInstallerAsync("U", cancellationToken);
        }

        private async Task<bool> CallServiceInstallerAsync(
            string installOption,
            CancellationToken cancellationToken)
        {
            // A null argument makes the generic overload skip the sending connection.
            return await CallServiceInstallerAsync<object>(
                installOption, null,
                cancellationToken
            );
        }

        private async Task<bool> CallServiceInstallerAsync<T>(
            string installOption,
            T argument,
            CancellationToken cancellationToken) where T : class
        {
            try
            {
                // The "RunAs" verb requires UseShellExecute to be true and asks for elevation. The
                // option becomes a switch such as "/I" or "/U".
                ProcessStartInfo processStartInfo =
                    new ProcessStartInfo
                    {
                        FileName = ServiceBaseProgram,
                        WorkingDirectory =
                            Path.GetDirectoryName(Assembly.GetEntryAssembly().Location),
                        Arguments = "/" + installOption,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        Verb = "RunAs"
                    };

                // The process is not awaited. The pipe connections below wait until the installer
                // creates ServicePipeName.
                System.Diagnostics.Process.Start(processStartInfo);

                NamedPipeClientStream pipeClient;

                // The argument is written on its own outbound connection, which is closed before
                // the result connection opens. The installer has to serve the two in that order.
                if (argument != null)
                {
                    using (pipeClient =
                        new NamedPipeClientStream(
                            ".",
                            ServicePipeName,
                            PipeDirection.Out))
                    using (StreamWriter writer =
                        new StreamWriter(pipeClient, Encoding.UTF8))
                    {
                        await pipeClient.ConnectAsync(cancellationToken);
                        await writer.WriteAsync(
                            OsUtils.Serialize(argument));
                        await writer.FlushAsync();
                    }
                }

                using (pipeClient =
                    new NamedPipeClientStream(
                        ".",
                        ServicePipeName,
                        PipeDirection.In))
                using (StreamReader reader =
                    new StreamReader(pipeClient, Encoding.UTF8))
                {
                    await pipeClient.ConnectAsync(cancellationToken);

                    // The result is expected as a single line holding a serialized bool.
                    return OsUtils.Deserialize<bool>(reader.ReadLine());
                }
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation of a ConnectAsync, is logged and reported
                // as false.
                OsLogger.Error(ex);
                return false;
            }
            finally
            {
                // This runs on every path, so IsServiceInstalled reflects the real state even
                // after a failed or cancelled call. The invoke goes through the dispatcher of
                // whichever thread resumes here after the awaits.
                Dispatcher.CurrentDispatcher.Invoke(UpdateIsServiceInstalled);
            }
        }
    }
}
