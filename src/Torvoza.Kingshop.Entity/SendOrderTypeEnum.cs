namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// 发货单类型（OrderType 列）
    /// </summary>
    public enum SendOrderTypeEnum
    {
        /// <summary>
        /// 补发 = 1：与其它控制器的 OrderType 1（凭 OldEOrderID 找原单）同值
        /// </summary>
        ReDistribution = 1,

        /// <summary>
        /// 小店补发子单 = 2：单号即父单号，首次查询直接使用父单信息
        /// </summary>
        XiaoDianRepair = 2
    }
}
