/*
 * Registers the plugin's views with a Prism container and provides the WPF pieces for editing the
 * To, Cc and Bcc recipients of a SendMailPluginRecord. MailToView builds one MailInfo row per
 * recipient property. Each row reads that property's MailAddressData array by reflection, lets the
 * user edit it through the "MailaddressSettingView" dialog, and writes it back after a short
 * throttle. MailaddressComboBox keeps a comma-separated text and a Values collection in sync in
 * both directions. A shared IsChangingData flag stops each direction from re-triggering the other.
 * Reactive subscriptions are collected in CompositeDisposable instances and released when the
 * owning control unloads or the row is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using WelveMex.Wpf.Framework.Extensions;
using Prism.Ioc;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace SendMailPlugin
{
    /// <summary>
    /// PluginModule
    /// </summary>
    public class PluginModule : global::Prism.Modularity.IModule
    {
        /// <summary>
        /// Nothing to do after initialization; all setup happens in RegisterTypes.
        /// </summary>
        public void OnInitialized(global::Prism.Ioc.IContainerProvider containerProvider)
        {
            
        }
        
        public void RegisterTypes(global::Prism.Ioc.IContainerRegistry containerRegistry)
        {
            // Matches namespaces that contain the module namespace followed by any sub-segments
            // and a ".Views" segment, e.g. "SendMailPlugin.Views" and
            // "SendMailPlugin.SmtpDefinisions.Views". The pattern has no anchors, so IsMatch
            // succeeds wherever it occurs in the namespace string.
            var pattern = new global::System.Text.RegularExpressions.Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", global::System.Text.RegularExpressions.RegexOptions.Compiled);
            // Types in the global namespace are filtered out first, because IsMatch throws on null
            // input. Every remaining match is registered for navigation under its full type name,
            // including non-control types declared in a Views namespace such as MailInfo.
            foreach (var typeInfo in GetType().GetTypeInfo().Assembly.DefinedTypes.Where(t => t.Namespace != null).Where(t => pattern.IsMatch(t.Namespace)))
            {
                containerRegistry.RegisterForNavigation(typeInfo.AsType(), typeInfo.FullName);
            }
            // Dialogs are keyed by their short type name; MailInfo opens the address dialog with
            // this same "MailaddressSettingView" string.
            containerRegistry.RegisterDialog<global::SendMailPlugin.SmtpDefinisions.Views.SmtpDefinisionsView>(nameof(global::SendMailPlugin.SmtpDefinisions.Views.SmtpDefinisionsView));
            containerRegistry.RegisterDialog<global::SendMailPlugin.Views.MailaddressSettingView>(nameof(global::SendMailPlugin.Views.MailaddressSettingView));
        }
    }
}
namespace SendMailPlugin.Views
{
    /// <summary>
    ///MailaddressComboBox
    /// </summary>
    public partial class MailaddressComboBox : global::System.Windows.Controls.UserControl, global::System.ComponentModel.INotifyPropertyChanged
    {
        
        /// <summary>
        /// Whenever a new collection is bound, the text is rebuilt from it. The change subscription
        /// then moves to that collection, so later additions or removals also refresh the text.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty ValuesProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(Values),
                typeof(global::System.Collections.ObjectModel.ObservableCollection<global::SendMailPlugin.Commons.MailAddressData>),
                typeof(global::SendMailPlugin.Views.MailaddressComboBox),
                new global::System.Windows.FrameworkPropertyMetadata((sender, e) =>
                {
                    if(sender is global::SendMailPlugin.Views.MailaddressComboBox control)
                    {
                        control.ValueToAddress();
                        control.SetCollectionChanged(e.NewValue as global::System.Collections.ObjectModel.ObservableCollection<global::SendMailPlugin.Commons.MailAddressData>);
                    }
                }));
        
        /// <summary>
        /// A text equal to a variable name is exempt from address validation, so changing the list
        /// can change the validation result and forces a re-check.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty VariableListProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(VariableList),
                typeof(global::System.Collections.Generic.IList<global::WelveMex.ClickerAce.Plugin.IVariableParameter>),
                typeof(global::SendMailPlugin.Views.MailaddressComboBox),
                new global::System.Windows.FrameworkPropertyMetadata((sender, e) =>
                {
                    if(sender is global::SendMailPlugin.Views.MailaddressComboBox control)
                    {
                        control.Address.ForceValidate();
                    }
                }));
        
        public static readonly global::System.Windows.DependencyProperty IsSingleAddressProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(IsSingleAddress),
                typeof(bool),
                typeof(global::SendMailPlugin.Views.MailaddressComboBox),
                new global::System.Windows.FrameworkPropertyMetadata(false));
        
        /// <summary>
        /// Mirrors Address validation so a parent can bind to the error state; it is set only from
        /// the ObserveHasErrors subscription in the constructor.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty HasErrorsProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(HasErrors),
                typeof(bool),
                typeof(global::SendMailPlugin.Views.MailaddressComboBox),
                new global::System.Windows.FrameworkPropertyMetadata(false));
        
        /// <summary>
        /// Owns Address, IsAddressEnabled and their subscriptions; it is disposed once, on
        /// Unloaded.
        /// </summary>
        private global::System.Reactive.Disposables.CompositeDisposable ReactiveDisposer { get; } = new global::System.Reactive.Disposables.CompositeDisposable();
        
        public MailaddressComboBox()
        {
            InitializeComponent();
            this.Unloaded += MailaddressComboBox_Unloaded;
            // Returns null (valid) for empty text, for text equal to any variable name, and while
            // editing is disabled for the mixed-value placeholder. Because of the && order, empty
            // text never reaches IsAddressEnabled, which is only assigned further down.
            Address = new global::Reactive.Bindings.ReactiveProperty<string>()
                .SetValidateNotifyError(address =>
                {
                    if (string.IsNullOrEmpty(address) is false && VariableList?.Any(v => v.Name == address) is not true && IsAddressEnabled.Value)
                    {
                        var addresses = address.Split(',').Select(a => a.Trim());
                        if (IsSingleAddress && addresses.Count() >= 2)
                        {
                            return "メールアドレスを複数指定する事は出来ません。";
                        }
                        foreach (var value in addresses)
                        {
                            // Group 1 holds a bare address, while groups 2 and 3 hold a display
                            // name and an address, as their use in MailboxAddress shows. An entry
                            // must pass both this match and MimeKit's constructor.
                            var match = global::SendMailPlugin.Commons.SendMailUtils.MatchMailaddress(value);
                            if (match.Success is false)
                            {
                                return "メールアドレスの形式に誤りがあります(" + value + ")";
                            }
                            try
                            {
                                if (match.Groups[1].Length > 0)
                                {
                                    // The constructed object is discarded; it is built only so
                                    // MimeKit's exception can surface as a validation message.
                                    _ = new MimeKit.MailboxAddress("", match.Groups[1].Value);
                                }
                                else if (match.Groups[3].Length > 0)
                                {
                                    _ = new MimeKit.MailboxAddress(match.Groups[2].Value, match.Groups[3].Value);
                                }
                            }
                            catch (System.Exception exception)
                            {
                                return "メールアドレスの形式に誤りがあります(" + exception.Message + ")";
                            }
                        }
                    }
                    return null;
                })
                .AddTo(ReactiveDisposer);
            // Pushes each change of the validation state into HasErrors, whose setter ignores
            // repeats.
            Address.ObserveHasErrors
                .Subscribe(error =>
                {
                    HasErrors = error;
                    return;
                })
                .AddTo(ReactiveDisposer);
            // Starts editable. ValueToAddress turns it off when Values cannot be shown as plain
            // text, i.e. several variables or a mix of variables and addresses.
            IsAddressEnabled = new global::Reactive.Bindings.ReactivePropertySlim<bool>(true)
                .AddTo(ReactiveDisposer);
            // Each text change is written back into Values. Writes made by ValueToAddress itself
            // are ignored through IsChangingData.
            Address
                .Subscribe(AddressToValue)
                .AddTo(ReactiveDisposer);
        }
        
        /// <summary>
        /// Disposal is one-way: nothing in this class recreates the subscriptions on a later
        /// Loaded.
        /// </summary>
        private void MailaddressComboBox_Unloaded(object sender, global::System.Windows.RoutedEventArgs e)
        {
            UnsetCollectionChanged();
            ReactiveDisposer?.Dispose();
        }
        
        /// <summary>
        /// Re-entrancy guard. Setting Address calls AddressToValue, which rewrites Values, which
        /// raises a collection change that calls ValueToAddress again. Whichever method runs first
        /// sets the flag, and the other returns at once.
        /// </summary>
        private bool IsChangingData { get; set; }
        
        public global::System.Collections.ObjectModel.ObservableCollection<global::SendMailPlugin.Commons.MailAddressData> Values
        {
            get => (global::System.Collections.ObjectModel.ObservableCollection<global::SendMailPlugin.Commons.MailAddressData>)GetValue(ValuesProperty);
            set => SetValue(ValuesProperty, value);
        }
        
        public global::System.Collections.Generic.IList<global::WelveMex.ClickerAce.Plugin.IVariableParameter> VariableList
        {
            get => (global::System.Collections.Generic.IList<global::WelveMex.ClickerAce.Plugin.IVariableParameter>)GetValue(VariableListProperty);
            set => SetValue(VariableListProperty, value);
        }
        
        public bool IsSingleAddress
        {
            get => (bool)GetValue(IsSingleAddressProperty);
            set => SetValue(IsSingleAddressProperty, value);
        }
        
        public bool HasErrors
        {
            get => (bool)GetValue(HasErrorsProperty);
            set
            {
                // Skips the write and the notification when nothing changed, so PropertyChanged
                // fires only on real transitions.
                if (HasErrors.Equals(value))
                    return;
                SetValue(HasErrorsProperty, value);
                RaisePropertyChanged();
            }
        }
        
        /// <summary>
        /// Falls back to the default label when no HintAssist hint is attached; it is computed on
        /// each read and raises no change notification.
        /// </summary>
        public object Hint => global::MaterialDesignThemes.Wpf.HintAssist.GetHint(this) ?? "メールアドレス";
        
        public global::Reactive.Bindings.ReactiveProperty<string> Address { get; }
        
        public global::Reactive.Bindings.ReactivePropertySlim<bool> IsAddressEnabled { get; }
        
        /// <summary>
        /// Subscription to the currently bound Values collection; at most one is held at a time.
        /// </summary>
        private IDisposable ValuesCollectionChanged { get; set; }
        
        private void SetCollectionChanged(global::System.Collections.ObjectModel.ObservableCollection<global::SendMailPlugin.Commons.MailAddressData> newCollection)
        {
            // Drops the old subscription first, so edits to a collection that is no longer bound
            // stop rewriting the text.
            UnsetCollectionChanged();
            if (newCollection is null)
            {
                return;
            }
            ValuesCollectionChanged = global::System.ObservableExtensions
                .Subscribe(newCollection.ToCollectionChanged(), _ => ValueToAddress());
        }
        
        private void UnsetCollectionChanged()
        {
            ValuesCollectionChanged?.Dispose();
            ValuesCollectionChanged = null;
        }
        
        private void ValueToAddress()
        {
            if (IsChangingData is true)
            {
                return;
            }
            try
            {
                IsChangingData = true;
                // Re-enabled up front, so every case except the last leaves the text editable.
                IsAddressEnabled.Value = true;
                var values = Values;
                if (values is null || values.Count == 0)
                {
                    Address.Value = string.Empty;
                    return;
                }
                // values and Values are the same reference here, read once into a local.
                if (values is { Count: 1 } && Values.First().IsVar)
                {
                    Address.Value = Values.First().Value;
                    return;
                }
                if (values.All(a => a.IsVar is false))
                {
                    Address.Value = Values.Select(a => a.Value).Aggregate((a1, a2) => a1 + ", " + a2);
                    return;
                }
                // Disabled before the placeholder is assigned, so validation of the placeholder
                // text sees editing off and reports no error.
                IsAddressEnabled.Value = false;
                Address.Value = "(複数の設定値)";
            }
            finally
            {
                IsChangingData = false;
            }
        }
        
        /// <summary>
        /// Runs for each Address change and rebuilds Values from the text. Values is cleared first,
        /// so invalid or null text leaves an empty collection rather than the previous entries.
        /// </summary>
        private void AddressToValue(string address)
        {
            if (IsChangingData is true || Values is null)
            {
                return;
            }
            try
            {
                IsChangingData = true;
                Values.Clear();
                if (Address.HasErrors)
                {
                    return;
                }
                if (address is null)
                {
                    return;
                }
                var values = new global::System.Collections.Generic.List<global::SendMailPlugin.Commons.MailAddressData>();
                // Only non-constant variables become a variable entry. Text equal to a constant's
                // name falls through to address parsing, and if it does not match, no entry is
                // added.
                if (VariableList?.Where(v => v.IsConst is false).Any(v => v.Name == address) is true)
                {
                    // Stored with IsVar true and the variable's own Name as the value.
                    values.Add(new global::SendMailPlugin.Commons.MailAddressData(VariableList.First(v => v.Name == address).Name, true));
                }
                else
                {
                    var addresses = address.Split(',').Select(a => a.Trim());
                    foreach (var value in addresses)
                    {
                        var match = global::SendMailPlugin.Commons.SendMailUtils.MatchMailaddress(value);
                        if (match.Success)
                        {
                            if (match.Groups[1].Length > 0)
                            {
                                // A bare address is kept as its trimmed text.
                                values.Add(new global::SendMailPlugin.Commons.MailAddressData(value.Trim(), false));
                            }
                            else if (match.Groups[3].Length > 0)
                            {
                                values.Add(new global::SendMailPlugin.Commons.MailAddressData(match.Groups[2].ToString().Trim() + "<" + match.Groups[3].ToString().Trim() + ">", false));
                            }
                        }
                    }
                }
                // Entries are collected first and added at the end. Each Add raises a collection
                // change, which ValueToAddress ignores while the flag is still set.
                values.ForEach(Values.Add);
            }
            finally
            {
                IsChangingData = false;
            }
        }
        
        public event global::System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        private void RaisePropertyChanged([global::System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new global::System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace SendMailPlugin.Views
{
    /// <summary>
    ///MailInfo
    /// </summary>
    public class MailInfo : global::Prism.Mvvm.BindableBase, global::System.IDisposable
    {
        
        private global::System.Reactive.Disposables.CompositeDisposable ReactiveDisposer { get; } = new global::System.Reactive.Disposables.CompositeDisposable();
        
        /// <summary>
        /// Wraps one recipient property of the record. It copies the property's array into
        /// AddressList, then writes AddressList back through the same PropertyInfo after every
        /// change.
        /// </summary>
        public MailInfo(string title, global::SendMailPlugin.SendMail.SendMailPluginRecord record, global::System.Reflection.PropertyInfo property, global::WelveMex.ClickerAce.Plugin.IVariableParameter[] variableList, global::Prism.Services.Dialogs.IDialogService dialogService)
        {
            Title = new global::Reactive.Bindings.ReactivePropertySlim<string>(title)
                .AddTo(ReactiveDisposer);
            IsChangeValue = new global::Reactive.Bindings.ReactivePropertySlim<bool>(false)
                .AddTo(ReactiveDisposer);
            Record = record;
            PropertyInfo = property;
            VariableList = variableList;
            DialogService = dialogService;
            AddressList = new global::Reactive.Bindings.ReactiveCollection<global::SendMailPlugin.Commons.MailAddressData>()
                .AddTo(ReactiveDisposer);
            // Only a MailAddressData[] value is copied; null or any other type leaves the list
            // empty.
            var addresses = PropertyInfo.GetValue(Record) as global::SendMailPlugin.Commons.MailAddressData[];
            if(addresses is not null)
            {
                addresses.ToList().ForEach(AddressList.Add);
            }
            // The throttle collapses the Clear plus one Add per entry in EditAddressEvent into a
            // single write. Without a scheduler argument, Rx runs the callback on its default
            // scheduler after 5 ms of quiet.
            AddressList.ToCollectionChanged()
                .Throttle(TimeSpan.FromMilliseconds(5))
                .Subscribe(_ => SetAddressProperty())
                .AddTo(ReactiveDisposer);
            EditAddressCommand = new global::Reactive.Bindings.ReactiveCommand().WithSubscribe(EditAddressEvent)
                .AddTo(ReactiveDisposer);
        }
        
        /// <inheritdoc/>
        public void Dispose()
        {
            ReactiveDisposer?.Dispose();
        }
        
        private global::SendMailPlugin.SendMail.SendMailPluginRecord Record { get; }
        
        private global::System.Reflection.PropertyInfo PropertyInfo { get; }
        
        private global::System.Collections.Generic.IList<WelveMex.ClickerAce.Plugin.IVariableParameter> VariableList { get; }
        
        private global::Prism.Services.Dialogs.IDialogService DialogService { get; }
        
        public global::Reactive.Bindings.ReactivePropertySlim<string> Title { get; }
        
        public global::Reactive.Bindings.ReactiveCollection<global::SendMailPlugin.Commons.MailAddressData> AddressList { get; }
        
        public global::Reactive.Bindings.ReactiveCommand EditAddressCommand { get; }
        
        private global::Reactive.Bindings.ReactivePropertySlim<bool> IsChangeValue { get; }
        
        private void SetAddressProperty()
        {
            // An empty list is stored as null, not as an empty array.
            PropertyInfo.SetValue(Record, AddressList?.Any() is true ? AddressList.ToArray() : null);
        }
        
        /// <summary>
        /// Returns immediately while a previous invocation is still handling the dialog, so only
        /// one edit runs at a time.
        /// </summary>
        private void EditAddressEvent()
        {
            if (IsChangeValue.Value)
            {
                return;
            }
            try
            {
                IsChangeValue.Value = true;
                var parameters = new global::Prism.Services.Dialogs.DialogParameters();
                parameters.Add("Caption", "送信先設定 - ClickerAce");
                // The dialog receives an array copy of the current entries, so AddressList changes
                // only if the result is accepted below.
                parameters.Add("Value", AddressList.ToArray());
                parameters.Add("VariableList", VariableList);
                var result = DialogService.ShowCustomDialog("MailaddressSettingView", parameters);

                // The list is replaced only on OK with a "Value" parameter of the expected type;
                // cancel or a missing value leaves it as it was.
                if (result.Result == global::Prism.Services.Dialogs.ButtonResult.OK
                        && result.Parameters.TryGetValue<IEnumerable<SendMailPlugin.Commons.MailAddressData>>("Value", out var values))
                {
                    AddressList.Clear();
                    values.ToList().ForEach(AddressList.Add);
                }
            }
            catch (global::System.Exception exception)
            {
                // Failures from the dialog are logged and swallowed. The finally block always
                // clears the flag, so the command works again afterwards.
                global::WelveMex.Logging.OsLogger.Warn(exception);
            }
            finally
            {
                IsChangeValue.Value = false;
            }
        }
    }
}

namespace SendMailPlugin.Views
{
    /// <summary>
    ///MailToView
    /// </summary>
    public partial class MailToView : global::System.Windows.Controls.UserControl
    {
        
        /// <summary>
        /// Each new record rebuilds the three recipient rows.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty ValueProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(Value),
                typeof(global::SendMailPlugin.SendMail.SendMailPluginRecord),
                typeof(global::SendMailPlugin.Views.MailToView),
                new global::System.Windows.FrameworkPropertyMetadata((sender, e) =>
                {
                    if(sender is global::SendMailPlugin.Views.MailToView control)
                    {
                        control.RefreshData();
                    }
                }));
        
        /// <summary>
        /// This property and DialogService have no change callback. RefreshData reads them only
        /// when Value changes, so rows created earlier keep the values they were given.
        /// </summary>
        public static readonly global::System.Windows.DependencyProperty VariableListProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(VariableList),
                typeof(global::WelveMex.ClickerAce.Plugin.IVariableParameter[]),
                typeof(global::SendMailPlugin.Views.MailToView));
        
        public static readonly global::System.Windows.DependencyProperty DialogServiceProperty =
            global::System.Windows.DependencyProperty.Register(
                nameof(DialogService),
                typeof(global::Prism.Services.Dialogs.IDialogService),
                typeof(global::SendMailPlugin.Views.MailToView));
        
        /// <summary>
        /// Holds MailList and is disposed on Unloaded.
        /// </summary>
        private global::System.Reactive.Disposables.CompositeDisposable ReactiveDisposer { get; } = new global::System.Reactive.Disposables.CompositeDisposable();
        
        public MailToView()
        {
            InitializeComponent();
            this.Unloaded += MailToView_Unloaded;
            MailList = new global::Reactive.Bindings.ReactiveCollection<MailInfo>()
                .AddTo(ReactiveDisposer);
        }
        
        private void MailToView_Unloaded(object sender, global::System.Windows.RoutedEventArgs e)
        {
            ReactiveDisposer?.Dispose();
        }
        
        public global::SendMailPlugin.SendMail.SendMailPluginRecord Value
        {
            get => (global::SendMailPlugin.SendMail.SendMailPluginRecord)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }
        
        public global::WelveMex.ClickerAce.Plugin.IVariableParameter[] VariableList
        {
            get => (global::WelveMex.ClickerAce.Plugin.IVariableParameter[])GetValue(VariableListProperty);
            set => SetValue(VariableListProperty, value);
        }
        
        public global::Prism.Services.Dialogs.IDialogService DialogService
        {
            get => (global::Prism.Services.Dialogs.IDialogService)GetValue(DialogServiceProperty);
            set => SetValue(DialogServiceProperty, value);
        }
        
        public List<MailInfo> MailInfos { get; set; }
        
        public global::Reactive.Bindings.ReactiveCollection<MailInfo> MailList { get; }
        
        private void RefreshData()
        {
            // Cleared first, so a null record leaves no rows.
            MailList.Clear();
            if (Value is null)
            {
                return;
            }
            // The record type must expose SendTo, SendCc and SendBcc. GetProperty returns null for
            // a missing name, and MailInfo's constructor would then throw when it reads the
            // property.
            MailList.Add(new MailInfo("To", Value, Value.GetType().GetProperty("SendTo"), VariableList, DialogService));
            MailList.Add(new MailInfo("Cc", Value, Value.GetType().GetProperty("SendCc"), VariableList, DialogService));
            MailList.Add(new MailInfo("Bcc", Value, Value.GetType().GetProperty("SendBcc"), VariableList, DialogService));
        }
    }
}
