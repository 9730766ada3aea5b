/*
 * Event data for one recording, holding a read-only id and record plus a settable group code and
 * flag.
 */
namespace WelveMex.ClickerAce.Interface.Builtin.Plugin.Recordings
{
    /// <remarks>Interface Builtin.Plugin.Recordings
    /// </remarks>
    public interface IRecordingEventArgs
    {
        ulong RecId { get; }

        IRecodableRecord RecordData { get; }

        string GroupCode { get; set; }

        bool ExceptMineProcess { get; set; }
    }
}
