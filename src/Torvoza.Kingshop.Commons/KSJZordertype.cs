namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 零售单订单类型（OrderType 列）
    /// </summary>
    public enum KSJZordertype
    {
        /// <summary>
        /// 整单退款转货单 = 1：与其它控制器的 OrderType 1（带 OldEOrderID 的换货/补寄单）同值
        /// </summary>
        整单退款转货单 = 1
    }
}
