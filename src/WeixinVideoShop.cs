/*
 * Fills in the receiver details of retail order rows for one platform. Encrypted receiver data
 * comes from SafeRetailOrder, and a decryption API is called only for rows that still hold masked
 * values. DecryptReceiverInfo returns a table of receiver fields keyed by RetailOrderID.
 * DecryptDataTableReceiverInfo copies those fields back into the caller's DataTable by
 * RetailOrderID. Every decryption attempt is added to a shared API log entry in
 * SingleInstanceVariable.ApiLogs. The log is written once after all customer groups are processed,
 * and is cleared afterwards only if this code created the entry.
 */
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.WeixinVideoShopSafe;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal.Safe;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.SafeController
{
    public class WeixinVideoShop
    {
        /// <summary>
        /// Platform identifier used both to check that the input holds rows for this platform and
        /// to look up the encrypted order info.
        /// </summary>
        static readonly int PlatformID = 44;

        #region   1、订单相关接口

        #region 解密订单业务逻辑

        #region 解密订单的收货人信息并填充到传进来的RetailOrderData中（因为存在买家可以自主去修改自己的收货人信息，所以具体解密业务逻辑为：在解密前，务必判断收货人姓名、收货人手机、收货人座机、收货人地址是否为脱敏价，不是脱敏价则不请求接口解密，如果存在脱敏价，才进行请求接口。注意被修改的收货人姓名只保留收货人姓名，而不包含脱敏价）
        /// <summary>
        /// 解密订单的收货人信息并填充到传进来的RetailOrderData中（因为存在买家可以自主去修改自己的收货人信息，
        /// 所以具体解密业务逻辑为：在解密前，务必判断收货人姓名、收货人手机、收货人座机、收货人地址是否为脱敏价，
        /// 不是脱敏价则不请求接口解密，如果存在脱敏价，才进行请求接口。注意被修改的收货人姓名只保留收货人姓名，而不包含脱敏价）
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="notProcessAddress">true不处理收货人地址，false处理</param>
        /// <param name="isSensitive">敏感字段是否脱敏 true不脱敏，false脱敏</param>
        /// <param name="para">之前请求接口Dictionary{ string, object }，无特殊可以为null</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, 
            bool isSensitive, Dictionary<string, object> para)
        {
            // Passing null for db and conn makes DecryptReceiverInfo use the GetOrderEncryptInfo
            // overload that takes no connection.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, para, null,null,null);
        }

        /// <summary>
        /// 解密订单的收货人信息并填充到传进来的RetailOrderData中（因为存在买家可以自主去修改自己的收货人信息，
        /// 所以具体解密业务逻辑为：在解密前，务必判断收货人姓名、收货人手机、收货人座机、收货人地址是否为脱敏价，
        /// 不是脱敏价则不请求接口解密，如果存在脱敏价，才进行请求接口。注意被修改的收货人姓名只保留收货人姓名，而不包含脱敏价）
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="notProcessAddress">true不处理收货人地址，false处理</param>
        /// <param name="isSensitive">敏感字段是否脱敏 true不脱敏，false脱敏</param>
        /// <param name="para">之前请求接口Dictionary{ string, object }，无特殊可以为null</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress,
            bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            // If the table has no PlatformID column, every row is treated as belonging to this
            // platform and the lookup always runs.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] drp = retailOrderData.Select("PlatformID='" + PlatformID + "'");
                // If no row carries this platform's ID, the method returns before any lookup or
                // API call and the table is left unchanged.
                if (drp.Length == 0)
                    return;
            }

            // encryptDt holds one row per order, with receiver fields already replaced by stored
            // or decrypted values.
            DataTable encryptDt = DecryptReceiverInfo(retailOrderData, isSensitive, para,db,conn,trans);

            if (encryptDt != null && encryptDt.Rows.Count > 0)
            {
                foreach (DataRow item in encryptDt.Rows)
                {
                    string RetailOrderID = ConvertService.ConvertToString(item["RetailOrderID"]);
                    // All input rows with the same RetailOrderID get the same values, so duplicate
                    // order rows stay consistent.
                    DataRow[] drow = retailOrderData.Select("RetailOrderID='" + RetailOrderID + "'");
                    foreach (DataRow dr in drow)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                            dr["ReceiverName"] = item["ReceiverName"];
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                            dr["ReceiverMobile"] = item["ReceiverMobile"];
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                            dr["ReceiverPhone"] = item["ReceiverPhone"];
                        // Each field is copied only if the caller's table has that column. The
                        // address is also skipped when notProcessAddress is true, so the caller's
                        // own address value is kept.
                        if (retailOrderData.Columns.Contains("ReceiverAddress")&&notProcessAddress ==false)
                            dr["ReceiverAddress"] = item["ReceiverAddress"];
                    }
                }
            }
        }
        #endregion

        #region 解密订单收货人信息
        /// <summary>
        /// 解密订单收货人信息
        /// (因为存在买家可以自主去修改自己的收货人信息，
        /// 所以具体解密业务逻辑为：在解密前，务必判断收货人姓名、收货人手机、收货人座机、收货人地址是否为脱敏价，
        /// 不是脱敏价则不请求接口解密，如果存在脱敏价，才进行请求接口。注意被修改的收货人姓名只保留收货人姓名，而不包含脱敏价）
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="isSensitive">敏感字段是否脱敏 true不脱敏，false脱敏</param>
        ///<param name="para">之前请求接口Dictionary{ string, object }，无特殊可以为null</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para)
        {
            // Same as the full overload, but with no database, connection or transaction, so the
            // lookup does not use the caller's transaction.
            return DecryptReceiverInfo(retailOrderData, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// 解密订单收货人信息
        /// (因为存在买家可以自主去修改自己的收货人信息，
        /// 所以具体解密业务逻辑为：在解密前，务必判断收货人姓名、收货人手机、收货人座机、收货人地址是否为脱敏价，
        /// 不是脱敏价则不请求接口解密，如果存在脱敏价，才进行请求接口。注意被修改的收货人姓名只保留收货人姓名，而不包含脱敏价）
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="isSensitive">敏感字段是否脱敏 true不脱敏，false脱敏</param>
        ///<param name="para">之前请求接口Dictionary{ string, object }，无特殊可以为null</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, 
            bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder safeRetailOrder = new SafeRetailOrder();
            // The caller's db and conn are used only when both are non-null. trans is passed
            // through even if it is null.
            DataTable encryptDt = (db != null && conn != null) ? safeRetailOrder.GetOrderEncryptInfo(PlatformID, retailOrderData, db,conn,trans) : safeRetailOrder.GetOrderEncryptInfo(PlatformID, retailOrderData);
            bool isClearLog = false;
            if (encryptDt != null && encryptDt.Rows.Count > 0)
            {
                // The pattern is not anchored, so it matches an 11-digit number starting with 1, a
                // hyphen and four digits anywhere in the string.
                string phoneConst = @"(1[0-9]{10})-([0-9]{4})";
                foreach (DataRow item in encryptDt.Rows)
                {
                    // Values are trimmed before use, so a whitespace-only stored value does not
                    // replace the existing ReceiverPhone or ReceiverMobile.
                    string receiverMobile = ConvertService.ConvertToString(item["ReceiverMobileEncrypt"]).Trim();
                    string receiverPhone = ConvertService.ConvertToString(item["ReceiverPhoneEncrypt"]).Trim();
                    //视频号数据库传电话，EDP从接口按照中台模式获取电话
                    if (!string.IsNullOrWhiteSpace(receiverPhone))
                    {
                        item["ReceiverPhone"] = receiverPhone;
                    }

                    if (!string.IsNullOrWhiteSpace(receiverMobile))
                    {
                        item["ReceiverMobile"] = receiverMobile;
                    }

                    //手机匹配
                    if (Regex.IsMatch(receiverMobile, phoneConst))
                    {
                        // For example, "13800000000-1234" gives "1234". A name "A" becomes
                        // "A[1234]", and the address also gets the "[1234]" suffix.
                        string mobile = receiverMobile.Split('-').LastOrDefault();
                        // The regex can match a longer value such as "13800000000-1234-56". There
                        // the last segment is "56", so the length check stops anything from being
                        // appended.
                        if (mobile.Length == 4)
                        {
                            if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(item["ReceiverName"])))
                            {
                                item["ReceiverName"] = ConvertService.ConvertToString(item["ReceiverName"]) + "[" + mobile + "]";
                            }

                            if (!string.IsNullOrWhiteSpace(ConvertService.ConvertToString(item["ReceiverAddress"])))
                            {
                                item["ReceiverAddress"] = ConvertService.ConvertToString(item["ReceiverAddress"]) + "[" + mobile + "]";
                            }
                        }
                    }
                }
                #region 敏感数据处理
                // The decryption API is called only when isSensitive is false. Otherwise encryptDt
                // is returned with only the stored values and suffixes applied.
                if (isSensitive == false)
                {
                    var ie = encryptDt.AsEnumerable();
                    // Rows are grouped by trimmed KSCustomer_ID so that a single ApiEncryptClient
                    // serves all orders of one customer.
                    var grp = ie.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                    foreach (var gitem in grp)
                    {
                        // Rows with a blank customer ID are never decrypted and keep their stored
                        // values.
                        if (string.IsNullOrWhiteSpace(gitem.Key))
                            continue;
                        ApiEncryptClient client = new ApiEncryptClient(gitem.Key);
                        #region 解密接口
                        foreach (DataRow RetailOrder in gitem)
                        {
                            // These values already include the mobile taken from
                            // ReceiverMobileEncrypt and any "[xxxx]" suffix added above.
                            string receiverName = RetailOrder["ReceiverName"].ToString().Trim();
                            string receiverMobile = RetailOrder["ReceiverMobile"].ToString().Trim();
                            string receiverAddress = RetailOrder["ReceiverAddress"].ToString().Trim();
                            bool permission = false;
                            // The API is called only if a field still contains the '*' mask and
                            // the caller's table has that column. ReceiverPhone is not part of
                            // this check.
                            if (!string.IsNullOrWhiteSpace(receiverName) && retailOrderData.Columns.Contains("ReceiverName") && receiverName.Contains("*"))
                            {
                                permission = true;
                            }
                            if (!string.IsNullOrWhiteSpace(receiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile") && receiverMobile.Contains("*"))
                            {
                                permission = true;
                            }
                            if (!string.IsNullOrWhiteSpace(receiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress") && receiverAddress.Contains("*"))
                            {
                                permission = true;
                            }
                            // Rows with no masked field that the caller can use are skipped, which
                            // avoids an API call.
                            if (permission == false)
                                continue;

                            //加密ID 或 加密id
                            string[] encryptIds = ConvertService.ConvertToString(RetailOrder["EOrderID"]).Split(',');
                            //OAID
                            string oaid = ConvertService.ConvertToString(RetailOrder["OAID"]);
                            // EOrderID may hold several IDs separated by commas. They are tried in
                            // order until one returns a result.
                            foreach (string encryptId in encryptIds)
                            {
                                var result = client.Decrypt(encryptId);                              

                                // The log entry is looked up by the current
                                // SingleInstanceVariable.ApiGuID. If there is none, one is created
                                // with GetApiLog, and isClearLog records that this code should
                                // clear the logs afterwards.
                                ApiLogModel apiLognew = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                if (apiLognew == null)
                                {
                                    apiLognew = Commons.Common.GetApiLog("");
                                    isClearLog = true;
                                }

                                // One parameter record is added per decryption attempt, successful
                                // or not. IsSuccess is set by whether the result is non-null.
                                if (apiLognew != null)
                                {
                                    // Each call is added to the entry's parameter list.
                                    (apiLognew.Parameter ??= new List<ApiParameterModel>()).Add(
                            new ApiParameterModel{
                            EOrderID = encryptId,
                            KSCustomer_ID = gitem.Key,
                            PlatformID =  PlatformID.ToString(),
                            RetailOrderID = CustomConvert.ToString(RetailOrder["RetailOrderID"], null),
                            IsSuccess = result != null,
                            RequestDateTime = DateTime.Now,
                            RequestParam = "{\"order_id\":\""+ encryptId + "\"}",
                            Result = result.ToJson(),
                            ThirdApiName = "channels/ec/order/sensitiveinfo/decode"
                            });
                                }

                                // The first successful result overwrites all four fields, which
                                // also replaces any "[xxxx]" suffixes. break stops the remaining
                                // IDs from being called.
                                if (result != null)
                                {
                                    RetailOrder["ReceiverMobile"] = result.ReceiverMobile;
                                    RetailOrder["ReceiverPhone"] = result.ReceiverPhone;
                                    RetailOrder["ReceiverAddress"] = result.ReceiverAddress;
                                    RetailOrder["ReceiverName"] = result.ReceiverName;
                                    break;
                                }
                            }
                        } 
                        #endregion
                    }

                    // The log is written once after all customer groups, not once per call.
                    Log.AsynWriteApiLog();
                    // The shared log list is cleared only when this method created the entry, so a
                    // log owned by an outer request is kept.
                    if (isClearLog)
                        SingleInstanceVariable.ApiLogs?.Clear();
                }
                #endregion
            }
            // The result may be null or empty when no encrypted info was found.
            // DecryptDataTableReceiverInfo checks for both.
            return encryptDt;
        }
        #endregion

        #endregion
        #endregion
    }
}
