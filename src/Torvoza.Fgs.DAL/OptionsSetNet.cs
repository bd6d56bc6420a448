using System;

namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 系统选项
    /// </summary>
    public static class OptionsSetNet
    {
        /// <summary>
        /// 系统选项的值（KS2_Options 中 KSCustomer_ID 为空的行）；没有或出错时为 ""，从不抛异常
        /// </summary>
        /// <param name="name">选项名，如 PDDServiceUrl</param>
        public static string GetOptionDataByName(string name)
        {
            try
            {
                return Torvoza.Common.Dal.Commons.GetOptionData(name);
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
