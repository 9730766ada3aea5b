using System;
using System.Collections.Generic;
using System.Reflection;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;
using Unity;
using WelveMex.Wpf.Framework.DependencyInjections;
using WelveMex.Wpf.Framework.Services;

namespace WelveMex.Tests.Core
{
    /// <summary>
    /// The program's Unity container with the services every view model is injected with; the
    /// dialog service records what is shown and answers with an empty result.
    /// </summary>
    public static class CoreContainer
    {
        public static (IContainerProvider container, RecordingDialogService dialogs) Create()
        {
            var container = new UnityContainerExtension(new UnityContainer());
            var dialogs = new RecordingDialogService();
            container.RegisterInstance<IDialogService>(dialogs);
            container.RegisterInstance<IEventAggregator>(new EventAggregator());
            // Not used by the rules tested here; any call fails.
            container.RegisterInstance(Unused<IRegionManager>());
            container.RegisterInstance(Unused<ICommonDialogService>());
            container.RegisterInstance(Unused<IDispatcherWrapper>());
            return (container, dialogs);
        }

        private static T Unused<T>() => DispatchProxy.Create<T, UnusedService>();

        public class UnusedService : DispatchProxy
        {
            protected override object Invoke(MethodInfo targetMethod, object[] args)
                => throw new NotSupportedException(targetMethod.Name);
        }
    }

    public class RecordingDialogService : IDialogService
    {
        public List<(string name, IDialogParameters parameters)> Shown { get; } = new List<(string, IDialogParameters)>();

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            Shown.Add((name, parameters));
            callback(new DialogResult());
        }
    }
}
