/*
 * Reads, decrypts and encrypts the receiver name, mobile, phone and address on retail order
 * DataTables for platform IDs 2 and 43, and computes string indexes for them. The
 * DecryptDataTableReceiverInfo overloads all forward to one worker, which calls
 * DecryptReceiverInfo and then copies the decrypted values back into the caller's rows by
 * RetailOrderID. DecryptReceiverInfo loads stored ciphertext through KS2_JDSafe and groups the
 * rows by customer. It sorts each row into request lists, calls the matching OrderDecrypt methods
 * per list, and writes the answers back through SetReceiverInfo. Along the way it appends entries
 * to the process-wide SingleInstanceVariable.ApiLogs list and flushes it once at the end.
 */
using Jd.ACES;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.DataTableEx;
using Torvoza.Json;
using Torvoza.Kingshop.Api.JDSafe;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.JDSafe;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.NewDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// Holds only static members, so all calls share the key constant, the column list and the
    /// global API log list used by DecryptReceiverInfo.
    /// </summary>
    public class SafeController
    {
        #region 京东设置加密索引
        /// <summary>
        /// Its UTF-8 bytes go, together with each value, into TDEClient.CalculateStringIndex here
        /// and in EncryptReceiverInfo. Indexes from the two paths are comparable only while both
        /// use this same constant.
        /// </summary>
        private const string _encryptKey = "PLACEHOLDER_KEY0";
        /// <summary>
        /// 京东设置加密索引
        /// </summary>
        /// <param name="ds"></param>
        public static void SetJDEncryptIndexFilter(DataSet ds)
        {
            // Only the first table is read. It needs "ID" and "Data" columns. The new rows are
            // added positionally, so the first three columns receive the index name, the index
            // string and 0.
            DataTable dt = ds.Tables[0];


            DataRow drow;
            // Each of the four IDs is handled on its own, and an ID missing from the table just
            // adds no row. Only the first matching row is indexed. For example, a row with ID
            // 'ReceiverMobile' produces one extra row named 'ReceiverMobileIndex'.
            if ((drow = dt.FirstRow("ID='ReceiverName'")) != null)
            {
                string strData = ConvertService.ConvertToString(drow["Data"]);
                // The index is taken over the UTF-8 bytes of the Data value, using the same key
                // bytes as the encryption path.
                string strIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(strData), Encoding.UTF8.GetBytes(_encryptKey));

                // The new row goes into the same table that is being searched. Its ID ends in
                // "Index", so it never matches the later lookups for the other three IDs.
                dt.Rows.Add("ReceiverNameIndex", strIndex, 0);
            }

            if ((drow = dt.FirstRow("ID='ReceiverMobile'")) != null)
            {
                string strData = ConvertService.ConvertToString(drow["Data"]);
                string strIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(strData), Encoding.UTF8.GetBytes(_encryptKey));

                dt.Rows.Add("ReceiverMobileIndex", strIndex, 0);
            }

            if ((drow = dt.FirstRow("ID='ReceiverPhone'")) != null)
            {
                string strData = ConvertService.ConvertToString(drow["Data"]);
                string strIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(strData), Encoding.UTF8.GetBytes(_encryptKey));

                dt.Rows.Add("ReceiverPhoneIndex", strIndex, 0);
            }

            if ((drow = dt.FirstRow("ID='Keyword'")) != null)
            {
                string strData = ConvertService.ConvertToString(drow["Data"]);
                string strIndex = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(strData), Encoding.UTF8.GetBytes(_encryptKey));

                dt.Rows.Add("KeywordIndex", strIndex, 0);
            }
        }
        #endregion
        /// <summary>
        /// 实体类中已加密的字段
        /// </summary>
        public static readonly List<string> _encryptColumns = new List<string>()
        {
            "ReceiverMobileEncrypt","ReceiverNameEncrypt","ReceiverNameStringIndex"
            ,"ReceiverAddressStringIndex","ReceiverMobileStringIndex","ReceiverPhoneEncrypt","ReceiverPhoneStringIndex","ReceiverAddressEncrypt"
        };
        #region 京东创建一个收件人信息空表
        /// <summary>
        /// 京东创建一个收件人信息空表
        /// </summary>
        /// <returns></returns>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // Columns added by name only default to the string type. The table comes back with no
            // rows, and callers fill it by column name.
            DataTable tb = new DataTable();
            tb.Columns.Add("RetailOrderID");
            tb.Columns.Add("ReceiverMobile");
            tb.Columns.Add("ReceiverName");
            tb.Columns.Add("ReceiverPhone");
            tb.Columns.Add("ReceiverAddress");

            //京东
            tb.Columns.Add("BuyerNo");
            tb.Columns.Add("BuyerAlipayNo");
            tb.Columns.Add("BuyerEmail");

            // The result has eight columns: order ID, four receiver fields and three buyer fields.
            return tb;
        }
        #endregion

        #region 解密
        #region 解密订单平台购买人信息
        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData)
        {
            // Passing false means the address column is overwritten too. This and the following
            // overloads only fill in defaults, and the chain ends at the six-argument version.
            DecryptDataTableReceiverInfo(retailOrderData, false);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, Dictionary<string, object> pairs)
        {
            // Passes the options dictionary through with addresses still processed and no
            // connection.
            DecryptDataTableReceiverInfo(retailOrderData, false, pairs);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, Database db, DbConnection conn)
        {
            // Uses the caller's database and connection without a transaction, so the lookup runs
            // on that connection.
            DecryptDataTableReceiverInfo(retailOrderData, false, db, conn);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress)
        {
            // Null db and conn make DecryptReceiverInfo use the KS2_JDSafe lookup that takes no
            // connection arguments.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Dictionary<string, object> pairs)
        {
            // Null db, conn and trans send the lookup down the no-connection branch, while pairs
            // still reaches the flag checks in DecryptReceiverInfo.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null, null, pairs);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress,
          Database db, DbConnection conn)
        {
            // Forwards with no transaction and no options dictionary.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, null);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress,
            Database db, DbConnection conn, DbTransaction trans)
        {
            // A null pairs leaves IsDecryptMobile and IsDecryptByAPI unset, so the per-customer
            // column decides the new-mobile path.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, db, conn, trans, null);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress,
            Database db, DbConnection conn, DbTransaction trans, Dictionary<string, object> pairs)
        {
            // Returns early, with no lookup and no API call, when a PlatformID column exists and
            // no row holds 2 or 43. Without that column, every row goes on to DecryptReceiverInfo,
            // which then skips other platforms customer by customer.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] drs = retailOrderData.Select("PlatformID in ('2','43')");
                if (drs.Length == 0)
                { return; }
            }
            //处理接单
            var retDecrypt = DecryptReceiverInfo(retailOrderData, db, conn, trans, pairs);

            // retDecrypt can be null or empty when the lookup found nothing. In that case the
            // caller's table is left unchanged.
            if (retDecrypt != null && retDecrypt.Rows.Count > 0)
            {
                foreach (DataRow dr in retDecrypt.Rows)
                {
                    string strRetailOrderID = ConvertService.ConvertToString(dr["RetailOrderID"]);
                    // The ID is placed inside quotes in the filter text. Every caller row with the
                    // same RetailOrderID receives the same values.
                    DataRow[] dArr2 = retailOrderData.Select("RetailOrderID='" + strRetailOrderID + "'");

                    foreach (DataRow item in dArr2)
                    {
                        //京东、淘宝等平台解密后，数据赋值
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            // Each receiver column is copied only if the caller's table has it.
                            // The decrypted row holds plain text where decryption succeeded and
                            // the stored value where it did not, so stored values can also
                            // overwrite the caller's.
                            item["ReceiverName"] = dr["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            item["ReceiverMobile"] = dr["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            item["ReceiverPhone"] = dr["ReceiverPhone"];
                        }
                        // With notProcessAddress true, the caller's own address value is kept,
                        // while name, mobile and phone are still replaced.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            item["ReceiverAddress"] = dr["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData">零售单数据</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
        {
            // Runs the full decryption with no connection, transaction or options.
            return DecryptReceiverInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData">零售单数据</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Dictionary<string, object> pairs)
        {
            // Same as above but passes the options dictionary.
            return DecryptReceiverInfo(retailOrderData, null, null, null, pairs);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData">零售单数据</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData,
            Database db, DbConnection conn, DbTransaction trans)
        {
            // Uses the caller's connection and transaction and no options.
            return DecryptReceiverInfo(retailOrderData, db, conn, trans, null);
        }

        /// <summary>
        /// 解密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData">零售单数据</param>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData,
            Database db, DbConnection conn, DbTransaction trans, Dictionary<string, object> pairs)
        {
            // This is the worker. The table it loads is both the source of ciphertext and
            // credentials and the table that gets decrypted and returned.
            KS2_JDSafe ksJdSafe = new KS2_JDSafe();
            DataTable dtDecrypt = new DataTable();

            // Both db and conn must be set for the lookup to run on the caller's connection and
            // transaction. If either is null, the lookup overload without connection arguments is
            // used.
            if (db != null && conn != null)
            {
                dtDecrypt = ksJdSafe.GetOrderEncryptInfo(retailOrderData, db, conn, trans);
            }
            else
            {
                dtDecrypt = ksJdSafe.GetOrderEncryptInfo(retailOrderData);
            }

            //用于记录是否新增的
            bool isNew = false;

            // Nothing below runs when the lookup returns null or no rows, and that table is
            // returned unchanged.
            if (dtDecrypt != null && dtDecrypt.Rows.Count > 0)
            {
                OrderDecrypt api = new OrderDecrypt();

                var keyQuery = dtDecrypt.AsEnumerable();
                // Rows are grouped by trimmed customer ID. Credentials, session key, platform and
                // the mobile flag are read from the first row of each group and used for every row
                // in it.
                var group = keyQuery.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in group)
                {
                    // A blank customer ID or a blank session key skips the whole group, and those
                    // rows keep their stored values.
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                        continue;

                    //获取SessionKey
                    string strSessionKey = ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(strSessionKey))
                        continue;

                    //获取平台ID
                    int platformID = ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);

                    //判断是不是京东或抖音平台
                    // 京东 || 抖音
                    if (platformID != 2 && platformID != 43)
                        continue;

                    // The app key, secret and seller number are needed only by the OAID and
                    // new-mobile calls. The plain decrypt calls pass just the session key.
                    string strAppKey = ConvertService.ConvertToString(groupOrder.First()["AppKey"]);
                    string strAppSecret = ConvertService.ConvertToString(groupOrder.First()["AppSecret"]);
                    // IsNewMobileEncrypt is true when pairs holds IsDecryptMobile converting to
                    // true. Otherwise the customer's KS2_JDAlwaysDecryptMobile column decides. For
                    // example, pairs {IsDecryptMobile:false} with the column true still gives
                    // true.
                    string strSellerNo = ConvertService.ConvertToString(groupOrder.First()["SellerNo"]);
                    //是否需要获取最新版加密的手机号
                    bool IsNewMobileEncrypt =
                        pairs?.ContainsKey("IsDecryptMobile") == true && ConvertService.ConvertToBool(pairs?["IsDecryptMobile"])
                        ? true : ConvertService.ConvertToBool(groupOrder.First()["KS2_JDAlwaysDecryptMobile"]);

                    // For platform 43, the key, secret and session key are stored encoded and are
                    // decoded with the global key and IV first. Platform 2 uses them as stored.
                    if (platformID == 43)
                    {
                        strAppKey = Commons.Common.Decode(strAppKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                        strAppSecret = Commons.Common.Decode(strAppSecret, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                        strSessionKey = Commons.Common.Decode(strSessionKey, GlobalStaticVariable.SetKEY, GlobalStaticVariable.SetVI);
                    }
                    #region 解密

                    List<string> lsEOrderIDs = new List<string>();//存储有平台单号EOrderID的List
                    List<orderSensitiveInfo> lsDecryptData = new List<orderSensitiveInfo>();//存储加密数据
                    List<long> listNewMobileDecrypt = new List<long>();//存储需要开启最新加密手机号的订单
                    // Maps a row's current EOrderID to the numeric platform number actually
                    // queried, so mobile responses can be renamed back to the row's key.
                    Dictionary<string, long> newMoblieKey = new Dictionary<string, long>();//存储需要开启最新加密手机号的订单
                    //京东需要调用接口获取oaid解密的信息
                    List<orderSensitiveInfo> lsGetOAIdSensitiveInfo = new List<orderSensitiveInfo>();

                    //京东需要调用接口获取解密地址的信息

                    foreach (DataRow item in groupOrder)
                    {
                        // EOrderID can hold several comma-separated numbers. Each path below
                        // reduces it differently.
                        string strEOrderID = item["EOrderID"].ToString();
                        string strRetailOrderID = item["RetailOrderID"].ToString();
                        orderSensitiveInfo decryptReq = new orderSensitiveInfo();

                        string strEncryptReceiverName = item["ReceiverNameEncrypt"].ToString();
                        string strEncryptReceiverMobile = item["ReceiverMobileEncrypt"].ToString();
                        string strEncryptReceiverPhone = item["ReceiverPhoneEncrypt"].ToString();
                        string strEncryptReceiverAddress = item["ReceiverAddressEncrypt"].ToString();
                        bool isEncryt = false;//判断是否存在加密的信息
                        bool bNotDecryptCase = false;//判断不是有新版本的加密地址
                        string strOAID = string.Empty;
                        // OAID is optional. Without the column, strOAID stays empty and the OAID
                        // path is never taken.
                        if (item.Table.Columns.Contains("OAID"))
                            strOAID = ConvertService.ConvertToString(item["OAID"]);

                        // A row with an OAID, when the new-mobile flag is on, goes only to the
                        // OAID lookup, using its first comma-separated EOrderID. Its encrypted
                        // columns are not inspected, so isEncryt and bNotDecryptCase stay false
                        // for it.
                        if (!string.IsNullOrWhiteSpace(strOAID) & IsNewMobileEncrypt)
                        {
                            orderSensitiveInfo info = new orderSensitiveInfo();
                            info.orders_no = strRetailOrderID;
                            info.eorderid = strEOrderID.Split(',').FirstOrDefault();
                            info.oaid = strOAID;
                            lsGetOAIdSensitiveInfo.Add(info);
                        }
                        else
                        {
                            //用于判断是新加密的还是、旧的加密方式（有部分地址是最新加密，部分地址是没有最新版本加密的）
                            if (!string.IsNullOrWhiteSpace(strEncryptReceiverName))
                            {
                                // A field joins the decrypt request only when
                                // TDEClient.isEncryptData accepts it. A single accepted field is
                                // enough to send the row, with its other fields left unset.
                                if (TDEClient.isEncryptData(strEncryptReceiverName))
                                {
                                    //判断收件人同一加密，1、排除最新与旧式版本，2、加密数据
                                    isEncryt = true;
                                    decryptReq.receiver_name = strEncryptReceiverName;
                                }

                            }
                            if (!string.IsNullOrWhiteSpace(strEncryptReceiverMobile))
                            {
                                if (TDEClient.isEncryptData(strEncryptReceiverMobile))
                                {
                                    //判断收件人同一加密，1、排除最新与旧式版本，2、加密数据
                                    isEncryt = true;
                                    decryptReq.receiver_mobile = strEncryptReceiverMobile;
                                }
                                else if (strEncryptReceiverMobile.Trim().Length == 70)
                                {
                                    bNotDecryptCase = true;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(strEncryptReceiverPhone))
                            {
                                if (TDEClient.isEncryptData(strEncryptReceiverPhone))
                                {
                                    //判断收件人同一加密，1、排除最新与旧式版本，2、加密数据
                                    isEncryt = true;
                                    decryptReq.receiver_telephone = strEncryptReceiverPhone;
                                }
                                else if (strEncryptReceiverPhone.Trim().Length == 70)
                                {
                                    bNotDecryptCase = true;
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(strEncryptReceiverAddress))
                            {
                                if (TDEClient.isEncryptData(strEncryptReceiverAddress))
                                {
                                    isEncryt = true;
                                    decryptReq.receiver_address = strEncryptReceiverAddress;
                                }

                            }
                        }

                        //排除新最新加密的地址 并且大于长度老版本的，是不允许解密的长度，转而解密最新的版本
                        if (isEncryt)
                        {
                            //加密数据添加多一个：OrderNo
                            decryptReq.orders_no = strRetailOrderID;
                            // The request is keyed by RetailOrderID, which is why its
                            // SetReceiverInfo call below matches on that column.
                            lsDecryptData.Add(decryptReq);
                        }
                        //判断收件人，还没有加密
                        else
                        {
                            //只有最新版的，才需要扣积分，才需要加新的接口
                            if (!string.IsNullOrWhiteSpace(item["ReceiverNameStringIndex"].ToString()) ||
                                !string.IsNullOrWhiteSpace(item["ReceiverMobileStringIndex"].ToString()) ||
                                !string.IsNullOrWhiteSpace(item["ReceiverPhoneStringIndex"].ToString()) ||
                                !string.IsNullOrWhiteSpace(item["ReceiverAddressStringIndex"].ToString()))
                            {
                                // This branch handles rows with no accepted ciphertext but at
                                // least one StringIndex. Such rows are fetched by platform order
                                // number, and rows with neither are sent nowhere on this branch.
                                // The loop keeps the last non-blank entry. For example, "111,222"
                                // rewrites the row's EOrderID to "222", and "222" is queried. This
                                // also changes the returned table and the number used below.
                                var arrr = strEOrderID.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var itemArrr in arrr)
                                {
                                    if (!string.IsNullOrWhiteSpace(itemArrr))
                                    {
                                        strEOrderID = itemArrr;
                                        item["EOrderID"] = itemArrr;
                                    }
                                }

                                lsEOrderIDs.Add(item["EOrderID"].ToString());
                            }
                        }


                        #region 需要获取最新版加密的手机号
                        // The row needs the IsSplit and OrderType columns here. The DataRow name
                        // indexer throws if a column is absent.
                        if (bNotDecryptCase)
                        {
                            //判断是否需要拆分
                            bool IsSplit = CustomConvert.ToBool(item["IsSplit"], false);
                            //订单类型
                            int OrderType = CustomConvert.ToInt32(item["OrderType"], 0);

                            //  判断拆分订单平台订单号是否是拆分父订单 平台操作
                            if (OrderType == 1 && !string.IsNullOrEmpty(item["OldEOrderID"]?.ToString()))
                            {
                                // OrderType 1 with an OldEOrderID queries the first entry of
                                // OldEOrderID.
                                strEOrderID = item["OldEOrderID"]?.ToString().Split(',')[0];
                            }
                            else if (IsSplit && OrderType == 1 && string.IsNullOrEmpty(item["OldEOrderID"]?.ToString()))
                            {
                                // A split row of type 1 with no OldEOrderID looks up the order it
                                // was split from.
                                string strSpliltEOrderID = string.Empty;

                                //succeed 手工拆分时订单信息中OldEOrderID为空，需根据手工拆分父单取子订单（取一个子单）的EOrderID查询曾经拆分成功的订单中的EOrderID
                                //当该EOrderID不为空时，取其该EOrderID发布订单。（取到一个即可，手工拆分父单最少会有2个子单，而子单所属平台订单号一定相同）
                                //如果为空，则与“拆分订单”一样进行处理

                                //判断新建订单的OldEOrderID是否为空，不为空则取到父级订单套用原有设定值，为空即新建订单取父级的EOrderID解密mobile 2021/3/23
                                //处理select '' 转NULL
                                if (db != null && conn != null)
                                {
                                    // The subquery takes the SplitRetailOrderID of this order, and
                                    // the outer query returns that order's OldEOrderID. Single
                                    // quotes in the ID are doubled before it is put into the
                                    // literal. The caller's connection and transaction are used
                                    // when both db and conn are given.
                                    strSpliltEOrderID =
                                        Tool.GetScalar(db, conn, trans,
                                        "SELECT TOP 1 OldEOrderID" +
                                        "  FROM KS2_RetailOrder CA WHERE CA.RetailOrderID=(SELECT TOP 1 SplitRetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID='" + strRetailOrderID.Replace("'", "''") + "')"
                                        , null)?.ToString();
                                }
                                else
                                {
                                    strSpliltEOrderID =
                                        Tool.GetScalar(
                                        "SELECT TOP 1 OldEOrderID" +
                                        "  FROM KS2_RetailOrder CA WHERE CA.RetailOrderID=(SELECT TOP 1 SplitRetailOrderID FROM KS2_RetailOrder WHERE RetailOrderID='" + strRetailOrderID.Replace("'", "''") + "')"
                                        , null)?.ToString();
                                }

                                // If the parent order has an OldEOrderID, its first entry is
                                // queried. Otherwise the row's own first entry is queried.
                                if (!string.IsNullOrEmpty(strSpliltEOrderID))
                                {
                                    strEOrderID = strSpliltEOrderID.Split(',')[0];
                                }
                                else
                                {
                                    //平台单号为#42578661702535,42578586291724#时,应该#截取第一个#42578661702535#
                                    strEOrderID = strEOrderID.Split(',')[0];
                                    //#未取到平台订单号则拆分父单的子单订单
                                    //下单传递给平台的单号为父级平台订单号
                                }
                            }
                            else
                            {
                                //是拆分订单，才有截取1个记录，否则不用截取
                                //平台单号为#42578661702535,42578586291724#時，应该#截取第一个#42578661702535#
                                strEOrderID = strEOrderID.Split(',')[0];//解密时欺#42578661702535,42578586291724#诈解密平台订单号暂时截取第一个#42578661702535#
                            }

                            // The map key is the row's current EOrderID, possibly rewritten above.
                            // A later row with the same key replaces the earlier one, while the
                            // list keeps both. Numbers converting to 0 are removed before the
                            // mobile calls.
                            newMoblieKey[item["EOrderID"].ToString()] = ConvertService.ConvertToInt64(strEOrderID);
                            listNewMobileDecrypt.Add(ConvertService.ConvertToInt64(strEOrderID));
                            //日志添加订单
                            //平台单号为#42578661702535,42578586291724#，应该#截取第一个#42578661702535#
                            var logApi = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID.Equals(SingleInstanceVariable.ApiGuID));
                            if (logApi == null)
                            {
                                logApi = Commons.Common.GetApiLog("");
                                isNew = true;
                            }

                            if (logApi != null)
                            {
                                // Each row's order is added to the log's parameter list.
                                logApi.Parameter ??= new List<ApiParameterModel>();
                                // One parameter entry is added for each row on the new-mobile
                                // path. It records the number actually queried, not the row's
                                // stored EOrderID.
                                logApi.Parameter.Add(new ApiParameterModel()
                                {
                                    EOrderID = strEOrderID,
                                    KSCustomer_ID = groupOrder.Key,
                                    PlatformID = platformID.ToString(),
                                    RetailOrderID = strRetailOrderID
                                });
                            }
                        }
                        #endregion
                    }

                    #region 获取OAID的地址信息
                    // OrderType defaults to "POP" and ScenesType to "1004" when pairs lacks them,
                    // with keys matched case-insensitively. Each response is copied into a request
                    // and appended to lsDecryptData, so its values also go through DecryptValue
                    // and are matched on RetailOrderID.
                    if (lsGetOAIdSensitiveInfo.Count > 0)
                    {
                        var orderType = Extension.GetDicValueCaseInsensitive(pairs, "OrderType", "POP");
                        string orderTypestr = ConvertService.ConvertToString(orderType);
                        var scenesType = Extension.GetDicValueCaseInsensitive(pairs, "ScenesType", "1004");
                        string scenesTypestr = ConvertService.ConvertToString(scenesType);

                        var lsGetDecryptRsp = api.GetOAIDAddressList(lsGetOAIdSensitiveInfo, strAppKey, strAppSecret, strSessionKey, strSellerNo, orderTypestr, scenesTypestr);
                        if (lsGetDecryptRsp != null && lsGetDecryptRsp.Count > 0)
                        {
                            foreach (var item in lsGetDecryptRsp)
                            {
                                orderSensitiveInfo decryptReq = new orderSensitiveInfo();
                                decryptReq.orders_no = ConvertService.ConvertToString(item.orders_no);
                                decryptReq.receiver_address = ConvertService.ConvertToString(item.receiver_address);
                                decryptReq.receiver_name = ConvertService.ConvertToString(item.receiver_name);
                                decryptReq.receiver_telephone = ConvertService.ConvertToString(item.receiver_telephone);
                                decryptReq.receiver_mobile = ConvertService.ConvertToString(item.receiver_mobile);
                                lsDecryptData.Add(decryptReq);
                            }
                        }
                    }
                    #endregion

                    #region 地址解密
                    //正常的地址解密
                    if (lsDecryptData.Count > 0)
                    {
                        // Answers are matched to rows by RetailOrderID.
                        var lsGetDecryptRsp = api.DecryptValue(lsDecryptData, strSessionKey);
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                    }
                    //处理最近版的加密收件人信息，PS:最新的解密，每次只能解密 < 10条平台订单号，否则订单的收件人信息为空
                    if (lsEOrderIDs.Count > 0)
                    {
                        // Answers are matched by EOrderID, which for these rows was reduced above
                        // to a single number.
                        var lsGetDecryptRsp = api.GetOrderSensit(lsEOrderIDs, strSessionKey);
                        SetReceiverInfo(groupOrder, lsGetDecryptRsp, "EOrderID");
                    }
                    // Zeros are removed before any new-mobile call, so a number that failed to
                    // convert is never sent.
                    listNewMobileDecrypt.RemoveAll(x => x == 0);
                    #endregion
                    #region 最新版加密手机号接口获取
                    if (IsNewMobileEncrypt == true && listNewMobileDecrypt.Count > 0)
                    {
                        // Sends pages of ten. For example, 23 numbers give pages at total 0, 1 and
                        // 2, holding 10, 10 and 3 numbers. The loop stops at total 3, because 3 ×
                        // 10 is not less than 23.
                        var total = 0;
                        var limit = 10;
                        while (total * limit < listNewMobileDecrypt.Count)
                        {
                            var orderIDs = listNewMobileDecrypt.Skip(total * limit).Take(limit).ToList();
                            // Each page gets a fresh guid, which is passed to GetMobileList. It is
                            // stamped only onto log parameters that have none yet, so each
                            // parameter keeps the guid of the first page after it was added.
                            Guid guid = Guid.NewGuid();
                            var log = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (log != null && log.Parameter != null)
                            {
                                // On each page, if the log already has entries, a copy of the
                                // first entry's order numbers is appended with this group's
                                // customer and platform.
                                if (log.Parameter.Count > 0)
                                {
                                    log.Parameter.Add(new ApiParameterModel()
                                    {
                                        EOrderID = log.Parameter[0].EOrderID,
                                        KSCustomer_ID = groupOrder.Key,
                                        PlatformID = platformID.ToString(),
                                        RetailOrderID = log.Parameter[0].RetailOrderID
                                    });
                                }
                                log.Parameter.ForEach(s =>
                                {
                                    if (s.guid == Guid.Empty)
                                    {
                                        s.guid = guid;
                                    }
                                });
                            }

                            var mobiles = api.GetMobileList(orderIDs, strAppKey, strAppSecret, strSessionKey, strSellerNo, guid);
                            // Responses carry the queried number. For example, a row whose
                            // EOrderID is "222" but which was queried by parent "111" has its
                            // response renamed from "111" to "222", so the EOrderID match in
                            // SetReceiverInfo finds the row. The map covers every row in the
                            // group, not only this page.
                            mobiles.ForEach(x =>
                            {
                                if (newMoblieKey.Values.Contains(ConvertService.ConvertToInt64(x.orders_no)))//如果新订单 订单号替换
                                {
                                    x.orders_no = newMoblieKey.Where(s => s.Value == ConvertService.ConvertToInt64(x.orders_no)).First().Key;
                                }
                            });
                            // Passing true limits the mobile and phone writes to rows whose stored
                            // encrypted value is 70 characters long.
                            SetReceiverInfo(groupOrder, mobiles, "EOrderID", true);
                            total++;
                        }
                    }
                    #endregion
                    #region 处理加密的收件人信息
                    // Applies only when the new-mobile flag is off and pairs holds IsDecryptByAPI
                    // set to true. Then each 70-character encrypted phone or mobile is copied
                    // unchanged into the plain column instead of being decrypted.
                    var IsDecryptByAPI = IsNewMobileEncrypt == false && ConvertService.ConvertToBool(pairs?.ContainsKey("IsDecryptByAPI")) ? ConvertService.ConvertToBool(pairs?["IsDecryptByAPI"]) : false;
                    if (IsDecryptByAPI)
                    {
                        foreach (DataRow item in groupOrder)
                        {
                            string strEncryptReceiverPhone = item["ReceiverPhoneEncrypt"].ToString();
                            if (strEncryptReceiverPhone.Trim().Length == 70)
                            {
                                item["ReceiverPhone"] = strEncryptReceiverPhone;
                            }

                            string strEncryptReceiverMobile = item["ReceiverMobileEncrypt"].ToString();
                            if (strEncryptReceiverMobile.Trim().Length == 70)
                            {
                                item["ReceiverMobile"] = strEncryptReceiverMobile;
                            }
                        }
                    }
                    #endregion
                    #endregion
                }
                // Runs once after all groups, and only when the lookup returned rows. If this call
                // created the log entry, the shared list is emptied afterwards.
                Log.AsynWriteApiLog(); //异步再保存一次
                if (isNew)
                {
                    SingleInstanceVariable.ApiLogs?.Clear();
                }
            }

            // Returns the lookup table, not the caller's. Receiver columns are replaced where an
            // answer arrived, and everything else keeps its stored values.
            return dtDecrypt;
        }

        /// <summary>
        /// 设置解密后的收件人信息
        /// </summary>
        /// <param name="groupOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        private static void SetReceiverInfo(IGrouping<String, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName, bool isNew = false)
        {
            // For each row in the group, the first response whose trimmed orders_no equals the
            // trimmed value in ColumnName is applied. Rows without a response are left alone.
            foreach (DataRow item in groupOrder)
            {
                string strEOrderID = item[ColumnName].ToString();

                orderSensitiveInfo decryptRsp = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (decryptRsp != null)
                {
                    // A blank response field never overwrites a column, so a partial answer keeps
                    // the other stored values.
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_address))
                    {
                        item["ReceiverAddress"] = decryptRsp.receiver_address;
                    }

                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_name))
                    {
                        item["ReceiverName"] = decryptRsp.receiver_name;
                    }
                    
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_telephone))
                    {
                        string strEncryptReceiverPhone = item["ReceiverPhoneEncrypt"].ToString();
                        
                        // With isNew false, the phone is always written. With isNew true, it is
                        // written only if the stored encrypted phone is 70 characters long. For
                        // example, isNew with a 64-character value skips it.
                        if ((isNew && strEncryptReceiverPhone.Trim().Length == 70) || !isNew)
                        {
                            item["ReceiverPhone"] = decryptRsp.receiver_telephone;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_mobile))
                    {
                        string strEncryptReceiverMobile = item["ReceiverMobileEncrypt"].ToString();

                        // Same rule for the mobile, checked against the stored encrypted mobile.
                        if ((isNew && strEncryptReceiverMobile.Trim().Length == 70) || !isNew)
                        {
                            item["ReceiverMobile"] = decryptRsp.receiver_mobile;
                        }
                    }
                }
            }
        }
        #endregion
        #endregion

        #region 加密
        /// <summary>
        /// 加密订单平台购买人信息
        /// </summary>
        /// <param name="retailOrderData">零售单数据</param>
        private static DataTable EncryptReceiverInfo(DataTable retailOrderData)
        {
            //加密，原数据中加密字段为空，会写入空的加密数值！后续需要判断 #logic:同一个字段，如果非空才写入加密数据！
            DataTable retOrderData = retailOrderData.Copy();

            // Works on a copy, so the input table is never changed. The credential lookup,
            // however, is given the original table.
            KS2_JDSafe ksJdSafe = new KS2_JDSafe();
            DataTable dtDecrypt = ksJdSafe.GetKsCustomerSessionKey(retailOrderData);

            if (dtDecrypt != null)
            {
                OrderDecrypt api = new OrderDecrypt();
                var keyQuery = dtDecrypt.AsEnumerable();
                // Groups by customer as in decryption, skipping blank customers, blank session
                // keys and platforms other than 2 and 43.
                var group = keyQuery.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in group)
                {
                    if (string.IsNullOrWhiteSpace(groupOrder.Key))
                        continue;

                    string strSessionKey = ConvertService.ConvertToString(groupOrder.First()["SessionKey"]);
                    if (string.IsNullOrWhiteSpace(strSessionKey))
                        continue;

                    int platformID = ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]);

                    if (platformID != 2 && platformID != 43)
                        continue;

                    // Rows come from the copy by customer ID placed in a quoted filter, so the
                    // copy needs a KSCustomer_ID column.
                    DataRow[] drArr = retOrderData.Select("KSCustomer_ID='" + groupOrder.Key + "'");

                    //#加密
                    List<string> lsEOrderIDs = new List<string>();
                    List<orderSensitiveInfo> lsEncryptData = new List<orderSensitiveInfo>();
                    foreach (DataRow item in drArr)
                    {
                        orderSensitiveInfo encryptReq = new orderSensitiveInfo();
                        encryptReq.orders_no = item["RetailOrderID"].ToString();

                        if (retOrderData.Columns.Contains("ReceiverName"))
                        {
                            encryptReq.receiver_name = item["ReceiverName"].ToString();
                            // The index is computed even for an empty name. The plain value is
                            // cleared only when it is non-blank. The StringIndex column must exist
                            // whenever the plain column does, or the indexer throws.
                            item["ReceiverNameStringIndex"] = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(encryptReq.receiver_name), Encoding.UTF8.GetBytes(_encryptKey));

                            if (!string.IsNullOrWhiteSpace(encryptReq.receiver_name))
                            { item["ReceiverName"] = null; }
                        }
                        if (retOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            encryptReq.receiver_mobile = item["ReceiverMobile"].ToString();
                            // Mobile follows the same pattern: index always set, plain value
                            // cleared only when non-blank.
                            item["ReceiverMobileStringIndex"] = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(encryptReq.receiver_mobile), Encoding.UTF8.GetBytes(_encryptKey));

                            if (!string.IsNullOrWhiteSpace(encryptReq.receiver_mobile))
                            { item["ReceiverMobile"] = null; }
                        }
                        if (retOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            encryptReq.receiver_telephone = item["ReceiverPhone"].ToString();
                            // Phone follows the same pattern.
                            item["ReceiverPhoneStringIndex"] = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(encryptReq.receiver_telephone), Encoding.UTF8.GetBytes(_encryptKey));

                            if (!string.IsNullOrWhiteSpace(encryptReq.receiver_telephone))
                            { item["ReceiverPhone"] = null; }
                        }
                        if (retOrderData.Columns.Contains("ReceiverAddress"))
                        {
                            encryptReq.receiver_address = item["ReceiverAddress"].ToString();
                            // Address follows the same pattern. Columns missing from the copy
                            // leave their request fields null.
                            item["ReceiverAddressStringIndex"] = TDEClient.CalculateStringIndex(Encoding.UTF8.GetBytes(encryptReq.receiver_address), Encoding.UTF8.GetBytes(_encryptKey));

                            if (!string.IsNullOrWhiteSpace(encryptReq.receiver_address))
                            { item["ReceiverAddress"] = null; }
                        }
                        // A request is sent for every row, even one whose fields are all blank.
                        lsEncryptData.Add(encryptReq);
                    }

                    if (lsEncryptData.Count > 0)
                    {
                        // Ciphertexts come back keyed by RetailOrderID. SetEnCryptInfo writes them
                        // into the Encrypt columns of the copied rows.
                        var lsGetEncrypt = api.EncryptValue(lsEncryptData, strSessionKey);
                        SetEnCryptInfo(drArr, lsGetEncrypt);
                    }
                }
            }

            return retOrderData;
        }

        /// <summary>
        /// 设置加密收件人信息
        /// </summary>
        /// <param name="groupOrder"></param>
        /// <param name="lsGetDecryptRsp"></param>
        private static void SetEnCryptInfo(DataRow[] groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            // Matches on trimmed RetailOrderID. A blank ciphertext never overwrites, and rows
            // without a response keep their Encrypt columns.
            foreach (DataRow item in groupOrder)
            {
                string strEOrderID = item["RetailOrderID"].ToString();

                orderSensitiveInfo decryptRsp = lsGetDecryptRsp.Find(a => a.orders_no.Trim() == strEOrderID.Trim());
                if (decryptRsp != null)
                {
                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_address))
                    {
                        item["ReceiverAddressEncrypt"] = decryptRsp.receiver_address;
                    }

                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_name))
                    {
                        item["ReceiverNameEncrypt"] = decryptRsp.receiver_name;
                    }

                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_telephone))
                    {
                        item["ReceiverPhoneEncrypt"] = decryptRsp.receiver_telephone;
                    }

                    if (!string.IsNullOrWhiteSpace(decryptRsp.receiver_mobile))
                    {
                        item["ReceiverMobileEncrypt"] = decryptRsp.receiver_mobile;
                    }
                }
            }
        }

        #endregion

        #region 获取简易的订单加密
        /// <summary>
        /// 获取加密的订单信息
        /// </summary>
        /// <param name="json"></param>
        public static ResultDataSet GetOrderEncryptInfo(string json)
        {
            // The JSON must supply platformID and a dtOrderID table with a RetailOrderID column.
            // Every step below runs on this one open connection, which the using block closes on
            // return or error.
            JsonParams jp = new JsonParams(json);
            int intOrderPlatformID = jp.GetInt("platformID");
            DataTable dtOrderID = jp.GetDataTable("dtOrderID");
            ResultDataSet rds = new ResultDataSet();

            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();

                try
                {
                    StringBuilder sbSql = new StringBuilder();
                    // Passing true makes the table distinct, so a duplicate order ID is loaded
                    // only once.
                    DataTable dtRetailOrderID = dtOrderID.DefaultView.ToTable(true, "RetailOrderID");

                    string tmpTableName = DatabaseService.DataTableToSqlTmpTable(db, conn, dtRetailOrderID);
                    sbSql.Length = 0;
                    // Indexes the loaded IDs to support the EXISTS filter below.
                    sbSql.AppendLine(string.Format(
                        "CREATE CLUSTERED INDEX {1} ON [{0}]({2})",
                        tmpTableName, "IX_RetailOrderID", "RetailOrderID"));

                    using (DbCommand cmd = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }

                    sbSql.Clear();
                    // EOrderID is computed per row by a database function. The selected columns
                    // give the customer credentials and both the plain and encrypted receiver
                    // fields.
                    sbSql.AppendLine(" SELECT A.RetailOrderID,B.PlatformID,B.KSCustomer_ID,B.AppKey,B.AppSecret,B.SessionKey,A.RetailOrderID,DBO.GetEOrderIDByRetailOrderID(A.RetailOrderID) EOrderID,A.ReceiverMobile,A.ReceiverPhone,A.ReceiverAddress,A.ReceiverName,A.ReceiverNameEncrypt,A.ReceiverMobileEncrypt,A.ReceiverPhoneEncrypt,A.ReceiverAddressEncrypt");
                    sbSql.AppendLine(" ,A.ReceiverNameStringIndex,A.ReceiverMobileStringIndex,A.ReceiverPhoneStringIndex,A.ReceiverAddressStringIndex,A.OldEOrderID");
                    sbSql.AppendLine(" , ISNULL(A.IsManual,0) IsManual"); //是否为订单工具测试订单(1:为订单工具订单,其它为正常订单【平台订单】)
                    sbSql.AppendLine(" FROM KS2_RetailOrder A WITH (NOLOCK)");
                    sbSql.AppendLine(" INNER JOIN KS2_Customer B ON A.KSCustomer_ID=B.KSCustomer_ID");
                    sbSql.AppendLine(" WHERE 1=1");
                    sbSql.AppendLine(" AND EXISTS(SELECT 1 FROM [" + tmpTableName + "] CA WHERE CA.RetailOrderID=A.RetailOrderID)");
                    // Keeps only orders whose customer is on the requested platform, passed as a
                    // 16-bit parameter.
                    sbSql.AppendLine(" AND B.PlatformID=@PlatformID");

                    using (DbCommand dc = db.GetSqlStringCommand(sbSql.ToString()))
                    {
                        db.AddInParameter(dc, "PlatformID", DbType.Int16, intOrderPlatformID);
                        dc.Connection = conn;
                        rds.Result = db.ExecuteDataSet(dc);
                        // The data set is returned from inside the using blocks, which dispose the
                        // command and connection on the way out.
                        return rds;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged under this method's name and then thrown again to the
                    // caller.
                    Log.Instance.SaveLog("SafeController(GetOrderEncryptInfo)", ex);
                    throw (ex);
                }
            }
        }
        #endregion

        /// <summary>
        /// 根据抖音的加密算法对手机号进行加密
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="AppKey"></param>
        /// <param name="AppSecret"></param>
        /// <param name="SessionKey"></param>
        /// <param name="SellerNo"></param>
        /// <returns></returns>
        public static string EncryptMobileNum(string mobile, string AppKey, string AppSecret, string SessionKey, string SellerNo)
        {
            // Hands the mobile number and credentials straight to OrderDecrypt and returns its
            // result unchanged.
            OrderDecrypt api = new OrderDecrypt();
            return api.EncryptMobileNum(mobile, AppKey, AppSecret, SessionKey, SellerNo);
        }
    }
}
