// Stand-in for Prism's IDialogWindow, written for this project from its callers.
using System;
using System.ComponentModel;
using System.Windows;

namespace Prism.Services.Dialogs
{
    /// <summary>The window a dialog is hosted in (a Window implements all but Result).</summary>
    public interface IDialogWindow
    {
        object Content { get; set; }

        Window Owner { get; set; }

        object DataContext { get; set; }

        Style Style { get; set; }

        IDialogResult Result { get; set; }

        event RoutedEventHandler Loaded;

        event CancelEventHandler Closing;

        event EventHandler Closed;

        void Close();

        void Show();

        bool? ShowDialog();
    }
}
