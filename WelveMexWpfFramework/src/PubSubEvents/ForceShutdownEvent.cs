using Prism.Events;

namespace WelveMex.Wpf.Framework.PubSubEvents;

/// <summary>
/// システム終了時に利用するイベントパブリッシャーを提供します。
/// </summary>
public class ForceShutdownEvent : PubSubEvent<bool>
{
}
