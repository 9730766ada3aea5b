/*
 * Wraps one address entry, literal or variable, in a single-item reactive collection and adds an
 * error flag for binding. The string and variable constructors both build a MailAddressData and
 * pass it to the third constructor.
 */
using System;
using System.Reactive.Disposables;
using WelveMex.ClickerAce.Plugin;
using Prism.Mvvm;
using Reactive.Bindings;
using SendMailPlugin.SendMail.Commons;

namespace SendMailPlugin.Commons
{
    public class VariableBinder : BindableBase, IDisposable
    {
        public VariableBinder(string value) : this(new MailAddressData(value))
        {
        }

        /// <summary>
        /// A variable parameter becomes an entry that holds the variable's name with IsVar set.
        /// </summary>
        public VariableBinder(VariableParameter value) : this(new MailAddressData(value.Name, true))
        {
        }

        public VariableBinder(MailAddressData value)
        {
            // collection bind
            Value = new ReactiveCollection<MailAddressData>
            {
                value
            }; 
            
            HasError = new ReactivePropertySlim<bool>();
        }

        public ReactiveCollection<MailAddressData> Value { get; }
        public ReactivePropertySlim<bool> HasError { get; }

        /// <summary>
        /// Releases both reactive members.
        /// </summary>
        public void Dispose()
        {
            HasError?.Dispose();
            Value?.Dispose();
        }
    }
}
