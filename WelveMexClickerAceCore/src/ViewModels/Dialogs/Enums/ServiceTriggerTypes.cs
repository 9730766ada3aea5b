/*
 * Lists four service trigger kinds, numbered 0 to 3 in declared order.
 */
namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs.Enums
{
    /// <summary>
    /// 服务触发类型
    /// </summary>
    public enum ServiceTriggerTypes
    {
        Once,
        Day,
        Week,
        Month
    }
}
