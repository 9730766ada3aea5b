/*
 * A serializable address entry that holds either a literal mail address or, when IsVar is true,
 * the name of a variable whose value supplies the address.
 */
using Prism.Mvvm;
using System.Reactive.Disposables;
using System.Runtime.Serialization;
using WelveMex.ClickerAce.Plugin;
using Reactive.Bindings;

namespace SendMailPlugin.Commons
{
    [DataContract]
    public class MailAddressData
    {
        public MailAddressData(string value, bool isVar = false)
        {
            Value = value;
            IsVar = isVar;
        }

        [DataMember]
        public string Value { get; set; }
        /// <summary>
        /// With EmitDefaultValue false, IsVar is left out of the serialized data whenever it is
        /// false.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsVar { get; set; }
    }
}
