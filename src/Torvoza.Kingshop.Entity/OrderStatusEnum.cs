namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// 订单状态（KS2_RetailOrder.OrderStatusID）
    /// </summary>
    public enum OrderStatusEnum
    {
        /// <summary>
        /// 已取消 = 9：淘宝控制器把状态 8、9 与 TRADE_FINISHED、TRADE_CLOSED 同样处理，9 为关闭/取消
        /// </summary>
        CANCEL = 9
    }
}
