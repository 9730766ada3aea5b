using MailKit.Security;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelveMex.Common;
using WelveMex.PausePlugin.Models;

namespace WelveMex.PausePlugin.ViewModels
{
    /// <summary>
    /// メール受信の設定 (Record.ProviderType, MailAddress, MailHostName, MailPort, MailUserName, MailPassword,
    /// SecureSocket, MailCheckInterval, MailFilterData)
    /// </summary>
    public class MailReceiveViewModel : PauseTypeViewModelBase
    {
        public MailReceiveViewModel(PluginRecord record) : base(record)
        {
            record.ProviderType = record.ProviderType ?? ProviderTypes[0];
            if (record.MailCheckInterval == TimeSpan.Zero)
            {
                record.MailCheckInterval = TimeSpan.FromMinutes(1);
            }
            Filters = new ObservableCollection<MailFilterData>(record.MailFilterData ?? Enumerable.Empty<MailFilterData>());
            AddFilterCommand = new DelegateCommand(() => Filters.Add(new MailFilterData()));
            RemoveFilterCommand = new DelegateCommand<MailFilterData>(f => Filters.Remove(f));
        }

        public string[] ProviderTypes { get; } = { "POP3", "IMAP" };

        public Dictionary<string, SecureSocketOptions> SecureSocketTypes { get; } = new Dictionary<string, SecureSocketOptions>()
        {
            { "自動", SecureSocketOptions.Auto },
            { "STARTTLS", SecureSocketOptions.StartTls },
            { "可能ならSTARTTLS", SecureSocketOptions.StartTlsWhenAvailable },
            { "SSL/TLS", SecureSocketOptions.SslOnConnect },
            { "なし", SecureSocketOptions.None },
        };

        public Dictionary<string, MailTargetTypes> FilterTypes { get; } = Enum.GetValues(typeof(MailTargetTypes)).OfType<MailTargetTypes>()
            .ToDictionary(t => t.GetEnumValueAttribute<StringAttribute>().Value);

        public Dictionary<string, MailConditionTypes> ConditionTypes { get; } = Enum.GetValues(typeof(MailConditionTypes)).OfType<MailConditionTypes>()
            .ToDictionary(t => t.GetEnumValueAttribute<MailConditionAttribute>().Label);

        /// <summary>
        /// パスワード(レコードには暗号化して保存)
        /// </summary>
        public string MailPassword
        {
            get => Record.MailPassword;
            set => Record.MailPassword = value;
        }

        public ObservableCollection<MailFilterData> Filters { get; }

        public DelegateCommand AddFilterCommand { get; }

        public DelegateCommand<MailFilterData> RemoveFilterCommand { get; }

        public override void Apply()
        {
            Record.MailFilterData = Filters.ToArray();
        }
    }
}
