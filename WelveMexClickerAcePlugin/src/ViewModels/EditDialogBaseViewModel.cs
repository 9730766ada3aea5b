using System;
using System.Diagnostics;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;

namespace WelveMex.ClickerAce.Plugin.ViewModels
{
    /// <summary>
    /// Base of the step editors. Parameters: "Caption" (the title), "Mode" ("New" when adding), "Value" (the record), "PlanFilePath".
    /// OK closes with the record Apply gives back under "Value"; a null from Apply keeps the dialog open.
    /// </summary>
    public abstract class EditDialogBaseViewModel<TRecord> : BindableBase, IDialogAware where TRecord : class, IPluginRecord
    {
        protected EditDialogBaseViewModel()
        {
            OkCommand = new DelegateCommand(OnOk, () => CanExecuteOk);
            CancelCommand = new DelegateCommand(OnCancel);
            HelpCommand = new DelegateCommand(() => Process.Start(HelpUrl), () => !string.IsNullOrEmpty(HelpUrl));
        }

        public event Action<IDialogResult> RequestClose;

        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private TRecord _value;
        public TRecord Value
        {
            get => _value;
            protected set => SetProperty(ref _value, value);
        }

        public bool IsNew { get; private set; }

        /// <summary>
        /// The path of the plan file being edited; null or empty for a plan not saved yet.
        /// </summary>
        public string EditingPlanFilePath { get; private set; }

        private string _helpUrl;
        public string HelpUrl
        {
            get => _helpUrl;
            set => SetProperty(ref _helpUrl, value, HelpCommand.RaiseCanExecuteChanged);
        }

        private bool _canExecuteOk = true;
        public bool CanExecuteOk
        {
            get => _canExecuteOk;
            set => SetProperty(ref _canExecuteOk, value, OkCommand.RaiseCanExecuteChanged);
        }

        public DelegateCommand OkCommand { get; }
        public DelegateCommand CancelCommand { get; }
        public DelegateCommand HelpCommand { get; }

        public virtual bool CanCloseDialog() => true;

        public virtual void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("Caption");
            IsNew = parameters.GetValue<string>("Mode") == "New";
            Value = parameters.GetValue<TRecord>("Value");
            EditingPlanFilePath = parameters.GetValue<string>("PlanFilePath");
        }

        public virtual void OnDialogClosed()
        {
        }

        /// <summary>
        /// The record built from the input, or null while the input is invalid.
        /// </summary>
        protected abstract TRecord Apply();

        protected virtual void OnOk()
        {
            var record = Apply();
            if (record == null) return;
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, new DialogParameters { { "Value", record } }));
        }

        protected virtual void OnCancel()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
    }
}
