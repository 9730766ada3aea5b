using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Diagnostics;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commons;
using WelveMex.ClickerAce.Plugin.ViewModels;
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Microsoft.Win32.SafeHandles;
using WelveMex.Validator;
using System.Windows.Input;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Logging;
using Unity;

namespace WelveMex.DataBaseDefinitionPlugin.ViewModels
{
    public class EditViewModel : EditDialogBaseViewModel<PluginRecord>
    {
        public class ParameterData : BindableBase
        {
            private string _name;

            private string _value;

            public string Name
            {
                get
                {
                    return _name;
                }
                set
                {
                    SetProperty(ref _name, value, "Name");
                }
            }

            public string Value
            {
                get
                {
                    return _value;
                }
                set
                {
                    SetProperty(ref _value, value, "Value");
                }
            }

            public static implicit operator ParameterData((string, string) data)
            {
                return new ParameterData
                {
                    Name = data.Item1,
                    Value = data.Item2
                };
            }
        }
        /// <summary>
        /// The registry view follows the process bitness, so a 64-bit process lists 64-bit DSNs and
        /// a 32-bit process lists 32-bit ones.
        /// </summary>
        private static readonly RegistryView CurrentRegView = ((IntPtr.Size == 8) ? RegistryView.Registry64 : RegistryView.Registry32);
        private const string OpenOdbcSettingName = "<ODBC設定を開く>";
        /// <summary>
        /// Group 1 is greedy and runs to the last "PWD=", group 2 takes the value up to the next
        /// semicolon, and group 3 keeps the rest. For example, "DSN=a;PWD=x;UID=b" splits into
        /// "DSN=a;", "x" and ";UID=b".
        /// </summary>
        private static readonly Regex ConnectionStringPattern = new Regex("(.*)?PWD=([^;]*)?(.*)?", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        [Dependency]
        public IDialogService DialogService { get; set; }

        private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();


        /// <summary>
        /// This is a re-entrancy guard shared by the three update handlers. Without it, rebuilding
        /// ConnectionString from the fields would re-parse it back into the fields, which would
        /// rebuild it again, and so on.
        /// </summary>
        private bool IsUpdatingValue { get; set; }

        public bool IsServiceMode { get; private set; }

        [RequiredValidator(ErrorMessage = "必須入力")]
        [VariableNameValidator]
        public ReactiveProperty<string> VariableName { get; }

        public ReactivePropertySlim<List<KeyValuePair<string, bool>>> DataSourceNames { get; }

        public ReactivePropertySlim<string> SelectedDataSource { get; }

        public ReactiveProperty<string> UserName { get; }

        public ReactiveProperty<string> Password { get; }

        public ReactiveProperty<string> ConnectionString { get; }

        public ReactiveCollection<ParameterData> CSParameters { get; }

        public ReactiveCommand ConnectTestCommand { get; }

        public ReactiveCommand UpdatedConnectionStringCommand { get; }

        public ReactiveCollection<IVariableParameter> VariableCandidateList { get; }

        public EditViewModel()
        {
            HelpUrl = CAPluginUtils.ClickerAceUrl + "help/DataBaseDefinitionPlugin";
            VariableCandidateList = new ReactiveCollection<IVariableParameter>().AddTo(ReactiveDisposer);
            VariableName = new ReactiveProperty<string>("データベース接続").SetValidateAttribute(() => VariableName).AddTo(ReactiveDisposer);
            DataSourceNames = new ReactivePropertySlim<List<KeyValuePair<string, bool>>>();
            DataSourceNames.Value = GetDataSourceNames();
            SelectedDataSource = new ReactivePropertySlim<string>().AddTo(ReactiveDisposer);
            UserName = new ReactiveProperty<string>().SetValidateAttribute(() => UserName).AddTo(ReactiveDisposer);
            Password = new ReactiveProperty<string>().SetValidateAttribute(() => Password).AddTo(ReactiveDisposer);
            ConnectionString = new ReactiveProperty<string>().SetValidateAttribute(() => ConnectionString).AddTo(ReactiveDisposer);
            CSParameters = new ReactiveCollection<ParameterData>().AddTo(ReactiveDisposer);
            SelectedDataSource.Pairwise().Subscribe(OpenOdbcSettingNameEvent).AddTo(ReactiveDisposer);
            // Any change to the data source, user, password or a parameter's name or value
            // rebuilds the connection string.
            Observable.Merge(SelectedDataSource.ToUnit(), UserName.ToUnit(), Password.ToUnit(), CSParameters.ObserveElementPropertyChanged().ToUnit()).Subscribe(UpdatedParameterEvent).AddTo(ReactiveDisposer);
            ConnectionString.Subscribe(UpdateConnetionStringEvent).AddTo(ReactiveDisposer);
            UpdatedConnectionStringCommand = new ReactiveCommand().WithSubscribe(UpdatedConnectionStringEvent).AddTo(ReactiveDisposer);
            // The test command is enabled only while the connection string has non-blank text.
            ConnectTestCommand = (from s in ConnectionString
                                  select !string.IsNullOrWhiteSpace(s)).ToReactiveCommand().WithSubscribe(ConnectTestEvent).AddTo(ReactiveDisposer);
            CombineLatestEnumerableExtensions.CombineLatestValuesAreAllFalse(new IObservable<bool>[4]
            {
                VariableName.ObserveHasErrors,
                UserName.ObserveHasErrors,
                Password.ObserveHasErrors,
                ConnectionString.ObserveHasErrors
            }).Subscribe(delegate (bool hasNotErrors)
            {
                base.CanExecuteOk = hasNotErrors;
            });
        }

        public override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);
            if (parameters != null && parameters.ContainsKey("ParentVariableList"))
            {
                parameters.GetValue<IVariableParameter[]>("ParentVariableList").Where((IVariableParameter v) => v.ValueType == typeof(DbConnection)).ToList().ForEach(VariableCandidateList.Add);
            }

            if (parameters != null && parameters.ContainsKey("IsServiceMode") && parameters.TryGetValue<bool>("IsServiceMode", out var value))
            {
                IsServiceMode = value;
            }
            if (base.IsNew)
            {
                // The first data source is selected; the open-settings entry is not, so a machine
                // without data sources starts with none selected rather than opening the tool.
                SelectedDataSource.Value = DataSourceNames.Value.FirstOrDefault(v => v.Key != OpenOdbcSettingName).Key;
            }
            else
            {
                if (base.Value == null)
                {
                    throw new ArgumentNullException();
                }
                // This guards against a load that is already running.
                if (IsUpdatingValue)
                {
                    return;
                }
                try
                {
                    IsUpdatingValue = true;
                    VariableName.Value = base.Value.VariableName.Name;
                    SelectedDataSource.Value = base.Value.DataSourceName;
                    UserName.Value = base.Value.UserName;
                    Password.Value = base.Value.Password;
                    if (base.Value.Parameters?.Any() ?? false)
                    {
                        foreach (var parameter in base.Value.Parameters)
                        {
                            CSParameters.Add(parameter);
                        }
                    }
                }
                finally
                {
                    IsUpdatingValue = false;
                    // Field changes were suppressed during the load, so the connection string is
                    // rebuilt once here from the loaded values.
                    UpdatedParameterEvent(Unit.Default);
                }
            }
            VariableName.ForceValidate();
            // A null property name refreshes every binding on the view.
            RaisePropertyChanged(null);
        }

        protected override PluginRecord Apply()
        {
            try
            {
                // Cloning an existing record keeps any fields this dialog does not edit.
                var pluginRecord = base.IsNew ? new PluginRecord() : (PluginRecord)base.Value.Clone();
                pluginRecord.VariableName = new VariableParameter(VariableName.Value, typeof(DbConnection));
                pluginRecord.DataSourceName = SelectedDataSource.Value;
                pluginRecord.UserName = UserName.Value;
                pluginRecord.Password = Password.Value;
                // The clone already holds the old parameters, which the grid replaces.
                pluginRecord.Parameters.Clear();
                if (CSParameters.Any())
                {
                    foreach (var item in CSParameters)
                    {
                        // The parameters are appended in their displayed order.
                        pluginRecord.Parameters.Add((item.Name, item.Value));
                    }
                }
                return pluginRecord;
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
                DialogService.ShowMessageDialog(ex.Message, "エラー");
                throw;
            }
        }

        public override void OnDialogClosed()
        {
            base.OnDialogClosed();
            // The subscriptions are disposed when the dialog closes, so this instance stops
            // reacting after that.
            ReactiveDisposer?.Dispose();
        }

        private void OpenOdbcSettingNameEvent(OldNewPair<string> dataSourceName)
        {
            // Only the open-settings entry triggers this handler. Picking a real DSN does nothing
            // here.
            if (dataSourceName.NewItem == null || !dataSourceName.NewItem.Equals(OpenOdbcSettingName))
            {
                return;
            }
            try
            {
                Task.Run(delegate
                {
                    using (Process process = Process.Start(new ProcessStartInfo
                    {
                        FileName = "odbcad32.exe",
                        UseShellExecute = true
                    }))
                    {
                        // The wait is capped at 300000 ms, which is 5 minutes. If the settings
                        // tool is still open after that, the list is not refreshed.
                        if (process.WaitForExit(300000))
                        {
                            var oldNames = DataSourceNames.Value;
                            var newNames = GetDataSourceNames();
                            DataSourceNames.Value = newNames;
                            // The selection prefers a DSN that the settings tool just added.
                            // Otherwise it falls back to the previous selection if that still
                            // exists, and finally to the first entry. This keeps the selection
                            // from staying on the open-settings entry. Entries compare by both
                            // name and the machine/user flag.
                            SelectedDataSource.Value = newNames.Except(oldNames).FirstOrDefault().Key ?? (newNames.Any((KeyValuePair<string, bool> v) => v.Key == dataSourceName.OldItem) ? dataSourceName.OldItem : newNames.FirstOrDefault().Key);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
                DialogService.ShowMessageDialog(ex.Message, "エラー");
            }
        }


        private void UpdatedParameterEvent(Unit e)
        {
            if (IsUpdatingValue)
            {
                return;
            }

            try
            {

                IsUpdatingValue = true;
                // The displayed string is built with the last argument true, while the connection
                // test builds it with false.
                ConnectionString.Value = PluginRecord.GetConnectionString(SelectedDataSource.Value, UserName.Value, Password.Value, CSParameters.Select((ParameterData p) => (p.Name, p.Value)).ToArray(), true);
            }
            finally
            {
                IsUpdatingValue = false;
            }
        }
        private void UpdateConnetionStringEvent(string cs)
        {
            if (IsUpdatingValue)
            {
                return;
            }
            try
            {
                IsUpdatingValue = true;
                // Fields are cleared before parsing, so keys missing from the new text do not
                // survive from the old text. The password is neither cleared nor read from the
                // text; it keeps its field value.
                SelectedDataSource.Value = null;
                UserName.Value = null;
                CSParameters.Clear();
                var orderedDictionary = PluginRecord.SplitConnectionString(cs);
                // Empty or unparsable text leaves the fields cleared.
                if (orderedDictionary == null || orderedDictionary.Keys.Count <= 0)
                {
                    return;
                }
                foreach (object key in orderedDictionary.Keys)
                {
                    if (key is string keyName)
                    {
                        // Key names compare case-insensitively, so "dsn" and "Uid" are recognised.
                        if (keyName.Equals("DSN", StringComparison.OrdinalIgnoreCase))
                        {
                            SelectedDataSource.Value = orderedDictionary[key]?.ToString();
                            continue;
                        }
                        if (keyName.Equals("UID", StringComparison.OrdinalIgnoreCase))
                        {
                            UserName.Value = orderedDictionary[key]?.ToString();
                            continue;
                        }
                        if (keyName.Equals("PWD", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                    }
                    // Any key other than DSN, UID and PWD becomes an extra parameter, in the order
                    // it appears.
                    CSParameters.Add(new ValueTuple<string, string>(key?.ToString(), orderedDictionary[key?.ToString()]?.ToString()));
                }
            }
            finally
            {
                IsUpdatingValue = false;
            }
        }


        private void UpdatedConnectionStringEvent()
        {
            if (IsUpdatingValue)
            {
                return;
            }

            try
            {
                IsUpdatingValue = true;
                // The password is moved out of the edited text into Password, and the text keeps
                // an empty "PWD=". For example, "DSN=a;PWD=x;UID=b" becomes "DSN=a;PWD=;UID=b" and
                // Password becomes "x".
                var match = ConnectionStringPattern.Match(ConnectionString.Value);
                StringBuilder stringBuilder = new StringBuilder();
                if (match.Success)
                {
                    if (match.Groups[1].Success)
                    {
                        stringBuilder.Append(match.Groups[1].Value);
                    }
                    if (match.Groups[2].Success)
                    {
                        stringBuilder.Append("PWD=");
                        // An empty "PWD=" keeps the current password instead of blanking it.
                        if (!string.IsNullOrEmpty(match.Groups[2].Value))
                        {
                            Password.Value = match.Groups[2].Value;
                        }
                    }
                    if (match.Groups[3].Success)
                    {
                        stringBuilder.Append(match.Groups[3].Value);
                    }
                    // This is written while the guard is set, so the fields are not re-parsed from
                    // the masked text.
                    ConnectionString.Value = stringBuilder.ToString();
                }
            }
            finally
            {
                IsUpdatingValue = false;
            }
        }

        private void ConnectTestEvent()
        {
            // The test connects with the string built from the fields, not the edited text, so the
            // password from the Password field is included.
            var connectionString = PluginRecord.GetConnectionString(SelectedDataSource.Value, UserName.Value, Password.Value, CSParameters.Select((ParameterData p) => (p.Name, p.Value)).ToArray(), false);

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return;
            }
            try
            {
                using (var odbcConnection = new OdbcConnection(connectionString))
                {
                    odbcConnection.Open();
                    // Open and Close only prove that the connection works; nothing else is run
                    // against the database.
                    odbcConnection.Close();
                }
                DialogService.ShowMessageDialog("データベース接続が確認できました。", "接続成功 - ClickerAce");
            }
            catch (Exception ex)
            {
                OsLogger.Warn(ex);
                DialogService.ShowMessageDialog(ex.Message, "エラー");
            }
        }

        private List<KeyValuePair<string, bool>> GetDataSourceNames()
        {
            List<KeyValuePair<string, bool>> list = new List<KeyValuePair<string, bool>>();
            using (RegistryKey userKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, CurrentRegView))
            {
                using (RegistryKey machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, CurrentRegView))
                {
                    // Machine DSNs are listed first and flagged true; user DSNs follow and are
                    // flagged false.
                    foreach (var item in new KeyValuePair<RegistryKey, bool>[2]
                    {
                        new KeyValuePair<RegistryKey, bool>(machineKey, true),
                        new KeyValuePair<RegistryKey, bool>(userKey, false)
                    })
                    {
                        // A hive without an ODBC data sources key is skipped, not treated as an
                        // error.
                        using (RegistryKey dataSourcesKey = item.Key.OpenSubKey("SOFTWARE\\ODBC\\ODBC.INI\\ODBC Data Sources"))
                        {
                            if (dataSourcesKey == null)
                            {
                                continue;
                            }
                            foreach (string valueName in dataSourcesKey.GetValueNames())
                            {
                                if (valueName == null)
                                {
                                    continue;
                                }
                                // The value of each DSN entry is a driver name.
                                string driverName = dataSourcesKey.GetValue(valueName)?.ToString();
                                if (!string.IsNullOrEmpty(driverName))
                                {
                                    // The driver is always looked up under the machine hive. A DSN
                                    // is listed only when its driver is registered there.
                                    using (RegistryKey driverKey = machineKey.OpenSubKey("SOFTWARE\\ODBC\\ODBCINST.INI\\" + driverName))
                                    {
                                        if (driverKey != null)
                                        {
                                            list.Add(new KeyValuePair<string, bool>(valueName, item.Value));
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The open-settings entry is always last and always present, so callers can rely on
            // the list never being empty.
            list.Add(new KeyValuePair<string, bool>(OpenOdbcSettingName, true));
            return list;
        }
    }
}
