/*
 * One choice in the SMTP server list, which is either a named variable or an inline
 * SmtpDefinisionsPluginRecord, together with the label shown for it. Setting VariableName or Value
 * reruns UpdateDisplayName through the change callback of SetProperty, and only when the new value
 * differs from the stored one. A variable name always wins over the record when the label is
 * chosen.
 */
using Prism.Mvvm;
using SendMailPlugin.Commons;
using SendMailPlugin.SmtpDefinisions;
using WelveMex.Common;

namespace SendMailPlugin.SendMail.Commons
{
    public class ServerValue : BindableBase
    {
        public ServerValue(string variableName)
        {
            VariableName = variableName;
        }

        /// <summary>
        /// DisplayName is assigned last, so it overrides any label the change callbacks produced
        /// from key and value. With a null key and a null value, no callback fires at all.
        /// </summary>
        public ServerValue(string displayName , string key, SmtpDefinisionsPluginRecord value)
        {
            VariableName = key;
            Value = value;
            DisplayName = displayName;
        }

        private string _displayName = null;
        public string DisplayName
        {
            get => _displayName;
            private set => SetProperty(ref _displayName, value);
        }

        private string _variableName = null;
        public string VariableName
        {
            get => _variableName;
            private set => SetProperty(ref _variableName, value, UpdateDisplayName);
        }

        private SmtpDefinisionsPluginRecord _value = null;
        public SmtpDefinisionsPluginRecord Value
        {
            get => _value;
            set => SetProperty(ref _value, value, UpdateDisplayName);
        }

        public void UpdateDisplayName()
        {
            // Once a variable name is set, the record is ignored for display.
            if (VariableName is not null)
            {
                DisplayName = VariableName;

                return;
            }

            if (Value is not null)
            {
                // 認証方法 以外はメールアドレスを
                if (Value.AuthType is SmtpAuthTypes.Password)
                {
                    DisplayName = $"({Value.SmtpMailaddress})";
                }
                else
                {
                    DisplayName = Value.AuthType.GetEnumValueAttribute<StringAttribute>()?.Value;
                }
            }
            else
            {
                DisplayName = "(未設定)";
            }
        }
    }
}
