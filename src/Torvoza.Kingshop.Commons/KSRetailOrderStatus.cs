namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 零售单状态（KS2_RetailOrder.OrderStatusID）
    /// </summary>
    public enum KSRetailOrderStatus
    {
        /// <summary>
        /// 完成 = 8：淘宝控制器把状态 8、9 与 TRADE_FINISHED、TRADE_CLOSED 同样处理，8 为完成
        /// </summary>
        完成 = 8
    }
}
