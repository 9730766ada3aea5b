/*
 * Lists mail match conditions; each attribute holds a display label and a flag that is true for
 * Same and Contains and false for their negations.
 */
namespace WelveMex.PausePlugin.Models {
    /// <summary>
    /// メール条件種別
    /// </summary>
    public enum MailConditionTypes {

        [MailCondition("一致する", true)]
        Same,

        [MailCondition("一致しない", false)]
        NotSame,

        [MailCondition("含まれる", true)]
        Contains,

        [MailCondition("含まれない", false)]
        NotContains,
    }
}
