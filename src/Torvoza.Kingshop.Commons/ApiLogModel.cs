using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Commons
{
    /// <summary>
    /// 一条接口调用日志
    /// </summary>
    public class ApiLogModel
    {
        /// <summary>
        /// 日志 ID（与 SingleInstanceVariable.ApiGuID 对应）
        /// </summary>
        public Guid ID { get; set; }

        /// <summary>
        /// 日志名称（Common.GetApiLog 的参数）
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 请求参数
        /// </summary>
        public List<ApiParameterModel> Parameter { get; set; }
    }
}
