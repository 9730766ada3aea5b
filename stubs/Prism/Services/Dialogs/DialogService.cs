// Stand-in for Prism's DialogService, written for this project from its callers.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Prism.Common;
using Prism.Ioc;

namespace Prism.Services.Dialogs
{
    /// <summary>
    /// Shows the view registered under a name in a dialog window: the view's view model must be
    /// IDialogAware; it gets OnDialogOpened before the window shows, closes it by RequestClose,
    /// may refuse closing through CanCloseDialog, and gets OnDialogClosed before the caller's
    /// callback receives the result (an empty DialogResult when the window was closed otherwise).
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly IContainerExtension _container;

        public DialogService(IContainerExtension container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            // Windows live on the UI thread; a call from another thread waits there for the dialog.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ShowDialog(name, parameters, callback));
                return;
            }

            var view = ViewFactory.CreateView(_container, name);
            if (!(MvvmHelpers.GetDataContext(view) is IDialogAware viewModel))
                throw new InvalidOperationException($"The view model of the dialog '{name}' must implement IDialogAware.");

            var window = CreateDialogWindow();
            if (view is DependencyObject d && Dialog.GetWindowStyle(d) is Style style)
                window.Style = style;

            window.Content = view;
            window.DataContext = viewModel;
            var owner = FindOwner();
            if (owner != null && !ReferenceEquals(owner, window))
                window.Owner = owner;

            ConfigureLifetime(window, viewModel, callback);
            viewModel.OnDialogOpened(parameters ?? new DialogParameters());

            window.ShowDialog();
        }

        /// <summary>The window registered with RegisterDialogWindow without a name; there is no default.</summary>
        private IDialogWindow CreateDialogWindow()
        {
            if (!_container.IsRegistered(typeof(IDialogWindow)))
                throw new InvalidOperationException("No dialog window is registered.");
            return (IDialogWindow)_container.Resolve(typeof(IDialogWindow));
        }

        /// <summary>The application's active window, else its main window when it is shown.</summary>
        private static Window FindOwner()
        {
            var application = Application.Current;
            if (application == null)
                return null;

            return application.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                ?? (application.MainWindow != null && application.MainWindow.IsVisible ? application.MainWindow : null);
        }

        private static void ConfigureLifetime(IDialogWindow window, IDialogAware viewModel, Action<IDialogResult> callback)
        {
            var loaded = false;
            var closeRequested = false;
            Action<IDialogResult> requestClose = null;
            RoutedEventHandler onLoaded = null;
            CancelEventHandler onClosing = null;
            EventHandler onClosed = null;

            requestClose = result =>
            {
                window.Result = result;
                // A request made before the window is up (from OnDialogOpened) closes it once loaded.
                if (loaded)
                    window.Close();
                else
                    closeRequested = true;
            };

            onLoaded = (s, e) =>
            {
                window.Loaded -= onLoaded;
                loaded = true;
                if (closeRequested)
                    window.Close();
            };

            onClosing = (s, e) =>
            {
                if (!viewModel.CanCloseDialog())
                    e.Cancel = true;
            };

            onClosed = (s, e) =>
            {
                window.Loaded -= onLoaded;
                window.Closing -= onClosing;
                window.Closed -= onClosed;
                viewModel.RequestClose -= requestClose;

                viewModel.OnDialogClosed();
                var result = window.Result ?? new DialogResult();
                callback?.Invoke(result);

                window.DataContext = null;
                window.Content = null;
            };

            viewModel.RequestClose += requestClose;
            window.Loaded += onLoaded;
            window.Closing += onClosing;
            window.Closed += onClosed;
        }
    }
}
