using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 进程内共享的接口日志状态
    /// </summary>
    public static class SingleInstanceVariable
    {
        /// <summary>
        /// 待写入的接口日志（初始为空列表）
        /// </summary>
        public static List<ApiLogModel> ApiLogs { get; set; } = new List<ApiLogModel>();

        /// <summary>
        /// 当前请求的接口日志 ID
        /// </summary>
        public static Guid ApiGuID { get; set; }
    }
}
