using System.Data;

namespace Torvoza.Core
{
    /// <summary>
    /// 服务入口的返回结果
    /// </summary>
    public class ResultDataSet
    {
        /// <summary>
        /// 查询结果
        /// </summary>
        public DataSet Result { get; set; }
    }
}
