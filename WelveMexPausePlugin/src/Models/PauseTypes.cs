/*
 * Lists the ways mail reception can be paused; each attribute pairs a display label with a view
 * model type for that option.
 */
namespace WelveMex.PausePlugin.Models {
    /// <summary>
    /// メール受信の停止方法の種類
    /// </summary>
    public enum PauseTypes {

        [PauseTypeObject("一定時間", typeof(ViewModels.FixedTimeViewModel))]
        Fixed,

        [PauseTypeObject("指定時間", typeof(ViewModels.SpecifiedTimeViewModel))]
        Specified,

        [PauseTypeObject("メール受信", typeof(ViewModels.MailReceiveViewModel))]
        MailReceive,
    }
}
