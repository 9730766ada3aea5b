using System.Runtime.Serialization;

namespace WelveMex.PausePlugin.Models
{
    /// <summary>
    /// 受信メールの検索条件
    /// </summary>
    [DataContract]
    public class MailFilterData
    {
        [DataMember]
        public MailTargetTypes FilterType { get; set; }

        [DataMember]
        public MailConditionTypes ConditionType { get; set; }

        /// <summary>
        /// 比較する値(%変数名%を展開)
        /// </summary>
        [DataMember]
        public string Value { get; set; }
    }
}
