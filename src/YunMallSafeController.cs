/*
 * Masks, decrypts and encrypts order receiver details (name, mobile, phone and address) for one
 * platform, the one whose ID is the PlatformID constant. Decryption reads ciphertext through
 * SafeRetailOrder and groups rows by trimmed KSCustomer_ID. Each group goes to OrderDecrypt in
 * batches of at most 100, XiaoDianSafeController.SetReceiverInfo fills in the results, and the
 * values are copied back onto the caller's table by RetailOrderID. Encryption works on a copy of
 * the caller's table and writes the returned ciphertext into the *Encrypt and *StringIndex
 * columns. Decryption also appends request parameters to the shared static
 * SingleInstanceVariable.ApiLogs list and flushes it when done.
 */
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;
using Torvoza.Kingshop.Api.CentralSafe;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Safe;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.NewDal.Safe;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// Stateless helper: every member is static, and the only shared data it touches is
    /// SingleInstanceVariable.ApiLogs during decryption.
    /// </summary>
    public class YunMallSafeController
    {
        /// <summary>
        /// Every query, group filter and OrderDecrypt call in this class is scoped to this platform
        /// ID. Groups or tables whose PlatformID differs are skipped.
        /// </summary>
        private static readonly int PlatformID = 42;

        #region 解密方法以列名为key，直接判断列名，采取掩码方式进行数据掩盖

        /// <summary>
        /// Chooses a masking rule from the column name. Both phone columns share the mobile rule,
        /// and any other column name returns the value unchanged.
        /// </summary>
        public static string HideValue(string moduleName, string value)
        {
            switch (moduleName)
            {
                case "ReceiverMobile":
                case "ReceiverPhone":
                    return HideMobile(value);
                case "ReceiverName":
                    return HideName(value);
                case "ReceiverAddress":
                    return HideAddress(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Keeps the first 3 and last 4 characters of the trimmed value and masks everything
        /// between them. For example, "12345678901" (11 chars) masks indices 3 to 6 and gives
        /// "123****8901".
        /// </summary>
        public static string HideMobile(string mobile)
        {
            mobile = mobile?.Trim();
            // Null, blank or values shorter than 8 characters come back trimmed but unmasked. A
            // null input therefore returns null.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }
            char[] mobileNew = mobile.ToCharArray();
            // With exactly 8 characters the loop masks only index 3, since it runs while i < 4.
            for (int i = 3; i < mobile.Length - 4; i++)
            {
                mobileNew[i] = '*';
            }

            return new string(mobileNew);
        }

        /// <summary>
        /// Keeps only the first character of the trimmed name. For example, "Anna" becomes "A***",
        /// while single-character names are returned as-is.
        /// </summary>
        public static string HideName(string name)
        {
            name = name?.Trim();
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                return name;
            }
            char[] nameNew = name.ToCharArray();
            for (int i = 1; i < name.Length; i++)
            {
                nameNew[i] = '*';
            }

            return new string(nameNew);
        }

        /// <summary>
        /// Masks only the characters that parse as an integer on their own, so "Room 12B" becomes
        /// "Room **B" and the letters and punctuation are kept.
        /// </summary>
        public static string HideAddress(string address)
        {
            // A blank address is returned untrimmed, exactly as given; only non-blank input is
            // trimmed first.
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }
            address = address.Trim();

            char[] addressNew = address.ToCharArray();

            for (int i = 0; i < address.Length; i++)
            {
                // Each character is tested by itself, so a multi-digit number is masked digit by
                // digit and its length is preserved.
                addressNew[i] = (int.TryParse(addressNew[i].ToString(), out int _) ? '*' : addressNew[i]);
            }


            return new string(addressNew);
        }


        #endregion 解密方法以列名为key，直接判断列名，采取掩码方式进行数据掩盖

        #region 订单列表收件人信息解密相关方法
        /// <summary>
        /// 获取一个新datatable给各平台获取收件人信息解密后的数据使用
        /// </summary>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            // Columns added by name only get the default string type. Callers fill one row per
            // order with the decrypted receiver values.
            DataTable da = new DataTable();
            da.Columns.Add("RetailOrderID");//系统订单号
            da.Columns.Add("ReceiverMobile");//收件人联系电话1
            da.Columns.Add("ReceiverName");//收件人姓名
            da.Columns.Add("ReceiverPhone");//收件人联系电话2
            da.Columns.Add("ReceiverAddress");//收件人地址
            return da;
        }

        /// <summary>
        /// 订单列表有收件人解密时，调用此方法进行解密 默认地址也解密
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, Dictionary<string, object> para)
        {
            // Convenience overload that has the lookup run without a caller-supplied connection or
            // transaction.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, isSensitive, para, null, null, null);
        }

        /// <summary>
        /// 订单列表有收件人解密时，调用此方法进行解密 默认地址也解密
        /// </summary>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, bool isSensitive, Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            // When the table carries a PlatformID column and no row belongs to this platform,
            // nothing is queried. Tables without that column always go on to decryption.
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                DataRow[] rows = retailOrderData.Select("PlatformID='" + PlatformID + "'");
                if (rows.Length == 0)
                {
                    return;
                }
            }
            // The returned table is the encrypt-info table; SetReceiverInfo has written its
            // receiver columns batch by batch.
            DataTable dtEncrypt = DecryptReceiverInfo(retailOrderData, isSensitive, para, db, conn, trans);
            if (dtEncrypt != null && dtEncrypt.Rows.Count > 0)
            {
                foreach (DataRow drEncrypt in dtEncrypt.Rows)
                {//加密信息
                    // Every row in the result is copied back, including rows for which nothing was
                    // sent to be decrypted.
                    string retailOrderId = ConvertService.ConvertToString(drEncrypt["RetailOrderID"]);
                    //根据单号，在原数据里找到对应行，以便赋值
                    DataRow[] drOriginal = retailOrderData.Select("RetailOrderID='" + retailOrderId + "'");
                    // Several original rows can share a RetailOrderID, and each of them receives
                    // the same values.
                    foreach (DataRow drOriginalItem in drOriginal)
                    {
                        // Each column is copied only if the caller's table has it. That keeps the
                        // assignment from throwing on tables that leave out some receiver columns.
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            drOriginalItem["ReceiverName"] = drEncrypt["ReceiverName"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            drOriginalItem["ReceiverMobile"] = drEncrypt["ReceiverMobile"];
                        }
                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            drOriginalItem["ReceiverPhone"] = drEncrypt["ReceiverPhone"];
                        }
                        // Setting notProcessAddress leaves the caller's address untouched even
                        // when a decrypted address is available.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            drOriginalItem["ReceiverAddress"] = drEncrypt["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive, Dictionary<string, object> para)
        {
            // Passes null for db, conn and trans, which sends the lookup through the
            // parameterless-connection DAL overload.
            return DecryptReceiverInfo(retailOrderData, isSensitive, para, null, null, null);
        }

        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, bool isSensitive,
            Dictionary<string, object> para, Database db, DbConnection conn, DbTransaction trans)
        {
            SafeRetailOrder dal = new SafeRetailOrder();

            //获取加密参数信息表
            DataTable dtOrderEncryptInfo = new DataTable();
            // The caller's connection and transaction are used only when both db and conn are
            // given; otherwise the DAL opens its own access.
            if (db != null && conn != null)
            {
                dtOrderEncryptInfo = dal.GetOrderEncryptInfo(PlatformID, retailOrderData, db, conn, trans);
            }
            else
            {
                dtOrderEncryptInfo = dal.GetOrderEncryptInfo(PlatformID, retailOrderData);
            }
            // Set when this call had to create the API log entry itself, so the shared log list is
            // cleared once the upload has been queued.
            bool isAddApiLog = false;
            if (dtOrderEncryptInfo != null && dtOrderEncryptInfo.Rows.Count > 0)
            {
                OrderDecrypt decrypt = new OrderDecrypt();
                EnumerableRowCollection<DataRow> encryptRow = dtOrderEncryptInfo.AsEnumerable();
                //按会话TOKEN 分组进行解密
                IEnumerable<IGrouping<string, DataRow>> groupByThirdTokenRow = encryptRow.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (var itemThirdToken in groupByThirdTokenRow)
                {
                    // Rows with a blank KSCustomer_ID are never decrypted, since there is no key
                    // to pass.
                    if (string.IsNullOrWhiteSpace(itemThirdToken.Key))
                    {
                        continue;
                    }
                    // Only the first row is checked, so the whole group is kept or skipped based
                    // on that row's PlatformID.
                    if (ConvertService.ConvertToInt(itemThirdToken.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }
                    //二合一 保存请求对象数据
                    List<orderSensitiveInfo> requestList = new List<orderSensitiveInfo>();

                    foreach (DataRow itemPacket in itemThirdToken)
                    {
                        string eOrderID = itemPacket["EOrderID"].ToString();
                        string retailOrderID = itemPacket["RetailOrderID"].ToString();
                        string receiverNameEncrypt = itemPacket["ReceiverNameEncrypt"].ToString();//收件人
                        string receiverMobileEncrypt = itemPacket["ReceiverMobileEncrypt"].ToString();//手机号
                        string receiverPhoneEncrypt = itemPacket["ReceiverPhoneEncrypt"].ToString();//电话号码
                        string receiverAddressEncrypt = itemPacket["ReceiverAddressEncrypt"].ToString();//地址

                        bool hasAny = false;
                        orderSensitiveInfo info = new orderSensitiveInfo();
                        // A field is requested only if it is non-blank, the caller's table has
                        // that column and the value looks like ciphertext. In sensitive mode the
                        // row's plain value must also be blank, so sensitive mode fills only
                        // missing plain values.
                        if (!string.IsNullOrWhiteSpace(receiverNameEncrypt) && retailOrderData.Columns.Contains("ReceiverName")
                          && isEncryptData(receiverNameEncrypt) && (!isSensitive || string.IsNullOrWhiteSpace(itemPacket["ReceiverName"].ToString())))
                        {
                            hasAny = true;
                            info.ReceiverName = receiverNameEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverMobileEncrypt) && retailOrderData.Columns.Contains("ReceiverMobile")
                            && isEncryptData(receiverMobileEncrypt) && (!isSensitive || string.IsNullOrWhiteSpace(itemPacket["ReceiverMobile"].ToString())))
                        {
                            hasAny = true;
                            info.ReceiverMobile = receiverMobileEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverPhoneEncrypt) && retailOrderData.Columns.Contains("ReceiverPhone")
                            && isEncryptData(receiverPhoneEncrypt) && (!isSensitive || string.IsNullOrWhiteSpace(itemPacket["ReceiverPhone"].ToString())))
                        {
                            hasAny = true;
                            info.ReceiverPhone = receiverPhoneEncrypt;
                        }
                        if (!string.IsNullOrWhiteSpace(receiverAddressEncrypt) && retailOrderData.Columns.Contains("ReceiverAddress")
                            && isEncryptData(receiverAddressEncrypt) && (!isSensitive || string.IsNullOrWhiteSpace(itemPacket["ReceiverAddress"].ToString())))
                        {
                            hasAny = true;
                            info.ReceiverAddress = receiverAddressEncrypt;
                        }
                        // Rows with no field that qualifies are left out of the request, and no
                        // log parameter is recorded for them.
                        if (hasAny)
                        {
                            info.OrderNo = retailOrderID;
                            info.EOrderID = retailOrderID;
                            requestList.Add(info);
                            // Parameters are appended to the shared log entry for the current
                            // ApiGuID. If there is none, Common.GetApiLog creates one and the flag
                            // is set for cleanup.
                            var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLog == null)
                            {
                                apiLog = Torvoza.Kingshop.Commons.Common.GetApiLog("");
                                isAddApiLog = true;
                            }
                            if (apiLog != null)
                            {
                                // Parameter may be null on a fresh entry, so the list is created
                                // before the first Add.
                                apiLog.Parameter ??= new List<ApiParameterModel>();
                                apiLog.Parameter.Add(new ApiParameterModel
                                {
                                    EOrderID = eOrderID,
                                    KSCustomer_ID = itemThirdToken.Key,
                                    PlatformID = PlatformID.ToString(),
                                    RetailOrderID = retailOrderID
                                });
                            }
                        }
                        //list数据已经满99条，立即掉用接口解密，然后将解密信息填充到dataTable中，决定用的哪个列，存放的哪条数据应该由消费级自行抉择
                        if (requestList.Count > 99)
                        {
                            List<orderSensitiveInfo> rspList;
                            // Sensitive mode calls InitializeSensitiveValue without a batch guid.
                            // Normal decryption tags the log parameters with a new guid.
                            if (isSensitive)
                            {
                                rspList = decrypt.InitializeSensitiveValue(itemThirdToken.Key, PlatformID, requestList);
                            }
                            else
                            {
                                Guid g = Guid.NewGuid();
                                var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                if (apiLog != null && apiLog.Parameter != null)
                                {
                                    // Only parameters whose guid is still empty get this batch's
                                    // guid. Entries from earlier batches keep their own, which
                                    // links each logged order to the call that sent it.
                                    apiLog.Parameter.ForEach(s =>
                                    {
                                        if (s.guid == Guid.Empty)
                                        {
                                            s.guid = g;
                                        }
                                    });
                                }
                                rspList = decrypt.DecryptValue(itemThirdToken.Key, PlatformID, requestList, g);
                            }
                            // Writes the response into this group's encrypt-info rows, matched by
                            // RetailOrderID. Clearing the list afterwards starts the next batch
                            // empty.
                            XiaoDianSafeController.SetReceiverInfo(itemThirdToken, rspList, "RetailOrderID");
                            requestList.Clear();
                        }

                    }
                    //如果循环完成后list数据还存在，则说明list数据没满99条，还没来得及解密，则在这里省缺地补齐一次解密
                    if (requestList.Count > 0)
                    {
                        List<orderSensitiveInfo> rspList;
                        if (isSensitive)
                        {
                            rspList = decrypt.InitializeSensitiveValue(itemThirdToken.Key, PlatformID, requestList);
                        }
                        else
                        {
                            Guid g = Guid.NewGuid();
                            var apiLog = SingleInstanceVariable.ApiLogs.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apiLog != null && apiLog.Parameter != null)
                            {
                                apiLog.Parameter.ForEach(s =>
                                {
                                    if (s.guid == Guid.Empty)
                                    {
                                        s.guid = g;
                                    }
                                });
                            }
                            rspList = decrypt.DecryptValue(itemThirdToken.Key, PlatformID, requestList, g);
                        }
                        XiaoDianSafeController.SetReceiverInfo(itemThirdToken, rspList, "RetailOrderID");
                    }
                }

                //上传解密日志
                Torvoza.Common.Dal.Log.AsynWriteApiLog();

                // A log entry created by this call is removed together with the rest of the shared
                // list, so later calls start from an empty ApiLogs.
                if (isAddApiLog)
                {
                    //清除非此次调用接口产生的相关日志
                    SingleInstanceVariable.ApiLogs?.Clear();
                }
            }

            // May be empty or null when the DAL found nothing; in that case the caller copies
            // nothing back.
            return dtOrderEncryptInfo;
        }

        #endregion 订单列表收件人信息解密相关方法

        #region 保存的时候收件人信息加密

        /// <summary>
        /// 订单列表保存时，将收件人信息加密后在调用保存方法
        /// </summary>
        public static DataTable EncryptReceiverInfo(DataTable retailOrderData)
        {
            //此时若调用其他平台方法会影响到外层父级对象数据
            //但需要加密后数据存储 由 加密收件人信息列组成的数据表对象 
            DataTable dt = retailOrderData.Copy();

            KS2_SafeLog dalInterface = new KS2_SafeLog();
            DataTable dt_KSCustomer_ID_EOrderID_PlatformID =
                dalInterface.GetKsCustomerSessionKeyByThird(PlatformID, retailOrderData);
            if (dt_KSCustomer_ID_EOrderID_PlatformID != null && dt_KSCustomer_ID_EOrderID_PlatformID.Rows.Count > 0)
            {
                OrderDecrypt decrypt = new OrderDecrypt();
                EnumerableRowCollection<DataRow> encryptRow = dt_KSCustomer_ID_EOrderID_PlatformID.AsEnumerable();
                IEnumerable<IGrouping<string, DataRow>> groupByThirdTokenRow = encryptRow.GroupBy(a => ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());
                foreach (var itemThirdToken in groupByThirdTokenRow)
                {
                    if (string.IsNullOrWhiteSpace(itemThirdToken.Key))
                    {
                        continue;
                    }
                    if (ConvertService.ConvertToInt(itemThirdToken.First()["PlatformID"]) != PlatformID)
                    {
                        continue;
                    }

                    // Selects rows from the copy by KSCustomer_ID, so the caller's table must
                    // carry that column.
                    DataRow[] groupThirdTokenOrder = dt.Select("KSCustomer_ID='" + itemThirdToken.Key + "'");

                    //二合一 保存请求对象数据
                    List<orderSensitiveInfo> requestList = new List<orderSensitiveInfo>();
                    foreach (DataRow dr in groupThirdTokenOrder)
                    {
                        bool addValue = false;
                        // OrderNo and EOrderID both hold RetailOrderID, and SetEnCryptInfo matches
                        // responses back to rows by OrderNo.
                        orderSensitiveInfo info = new orderSensitiveInfo
                        {
                            OrderNo = dr["RetailOrderID"].ToString(),
                            EOrderID = dr["RetailOrderID"].ToString(),
                        };
                        // Each field is sent unless the row's matching IsOriginal* flag reads
                        // true. A row contributes only if at least one field is sent.
                        if (!Extension.DataRowGetColValue(dr, "IsOriginalReceiverName", null).ToBool(false) && dt.Columns.Contains("ReceiverName"))
                        {
                            info.ReceiverName = dr["ReceiverName"].ToString();
                            addValue = true;
                        }

                        if (!Extension.DataRowGetColValue(dr, "IsOriginalReceiverMobile", null).ToBool(false) && dt.Columns.Contains("ReceiverMobile"))
                        {
                            info.ReceiverMobile = dr["ReceiverMobile"].ToString();
                            addValue = true;
                        }

                        if (!Extension.DataRowGetColValue(dr, "IsOriginalReceiverPhone", null).ToBool(false) && dt.Columns.Contains("ReceiverPhone"))
                        {
                            info.ReceiverPhone = dr["ReceiverPhone"].ToString();
                            addValue = true;
                        }

                        if (!Extension.DataRowGetColValue(dr, "IsOriginalAddress", null).ToBool(false) && dt.Columns.Contains("ReceiverAddress"))
                        {
                            info.ReceiverAddress = dr["ReceiverAddress"].ToString();
                            addValue = true;
                        }
                        if (addValue)
                        {
                            requestList.Add(info);
                        }
                        // The check runs after each row, so a batch is encrypted as soon as it
                        // reaches 100 entries. The remainder is sent after the loop.
                        if (requestList.Count > 99)
                        {
                            List<orderSensitiveInfo> lsGetDecryptRsp = decrypt.EncryptValue(itemThirdToken.Key, PlatformID, requestList);
                            // Receives every row in the group, not just the batch; rows without a
                            // response entry are skipped.
                            SetEnCryptInfo(groupThirdTokenOrder, lsGetDecryptRsp);
                            requestList.Clear();
                        }

                    }
                    if (requestList.Count > 0)
                    {
                        List<orderSensitiveInfo> lsGetDecryptRsp = decrypt.EncryptValue(itemThirdToken.Key, PlatformID, requestList);
                        SetEnCryptInfo(groupThirdTokenOrder, lsGetDecryptRsp);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Writes each returned ciphertext into both the *Encrypt column and the matching
        /// *StringIndex column. The rows' table must have all eight of these columns.
        /// </summary>
        private static void SetEnCryptInfo(DataRow[] groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (DataRow dr in groupOrder)
            {
                string strOrderNo = dr["RetailOrderID"].ToString();
                // Order numbers are compared after trimming on both sides, and the first matching
                // response wins.
                orderSensitiveInfo macthInfo = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (macthInfo != null)
                {
                    // A returned value that does not look like ciphertext is not written, so the
                    // existing column value stays in place.
                    if (!string.IsNullOrWhiteSpace(macthInfo.ReceiverAddress) && isEncryptData(macthInfo.ReceiverAddress))
                    {
                        dr["ReceiverAddressEncrypt"] = macthInfo.ReceiverAddress;
                        //天猫 提前复制加密字段
                        dr["ReceiverAddressStringIndex"] = macthInfo.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(macthInfo.ReceiverName) && isEncryptData(macthInfo.ReceiverName))
                    {
                        dr["ReceiverNameEncrypt"] = macthInfo.ReceiverName;
                        //天猫 提前复制加密字段
                        dr["ReceiverNameStringIndex"] = macthInfo.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(macthInfo.ReceiverPhone) && isEncryptData(macthInfo.ReceiverPhone))
                    {
                        dr["ReceiverPhoneEncrypt"] = macthInfo.ReceiverPhone;
                        //天猫 提前复制加密字段
                        dr["ReceiverPhoneStringIndex"] = macthInfo.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(macthInfo.ReceiverMobile) && isEncryptData(macthInfo.ReceiverMobile))
                    {
                        dr["ReceiverMobileEncrypt"] = macthInfo.ReceiverMobile;
                        //天猫 提前复制加密字段
                        dr["ReceiverMobileStringIndex"] = macthInfo.ReceiverMobile;
                    }
                }
            }
        }




        #endregion 保存的时候收件人信息加密

        /// <summary>
        /// 订单编辑窗口，
        /// </summary>
        public static orderSensitiveInfo EncryptReceiverInfo(string ksCustomer_ID, orderSensitiveInfo queryInfo)
        {
            // Without a KSCustomer_ID, the first row of the platform-wide lookup (no order filter)
            // supplies one.
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                KS2_SafeLog dalInterface = new KS2_SafeLog();
                DataTable dt_KSCustomer_ID_EOrderID_PlatformID =
                    dalInterface.GetKsCustomerSessionKeyByThird(PlatformID, null);
                if (dt_KSCustomer_ID_EOrderID_PlatformID != null && dt_KSCustomer_ID_EOrderID_PlatformID.Rows.Count > 0)
                {
                    ksCustomer_ID = ConvertService.ConvertToString(dt_KSCustomer_ID_EOrderID_PlatformID.Rows[0]["KSCustomer_ID"]);
                }
            }
            // With no key available, an empty result is returned instead of calling OrderDecrypt.
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                return new orderSensitiveInfo();
            }

            OrderDecrypt decrypt = new OrderDecrypt();
            // Sends the single info as a one-item batch and returns the first response, or an
            // empty info when the response list is empty.
            List<orderSensitiveInfo> lsGetDecryptRsp = decrypt.EncryptValue(ksCustomer_ID, PlatformID, new List<orderSensitiveInfo> { queryInfo });
            if (lsGetDecryptRsp.Count > 0)
            {
                return lsGetDecryptRsp[0];
            }
            return new orderSensitiveInfo();
        }

        /// <summary>
        /// 简单判断值是否未密文
        /// </summary>
        public static bool isEncryptData(string value)
        {
            // Values shorter than 24 characters after trimming are rejected up front. An 11-digit
            // mobile number, for example, is never treated as ciphertext.
            if (string.IsNullOrWhiteSpace(value) || value.Trim().Length < 24)
            {
                return false;
            }
            else
            {
                // Strict padded Base64: the whole string must be groups of four alphabet
                // characters, with "=" or "==" padding allowed only at the end. The regex runs on
                // the untrimmed value, so leading or trailing spaces make it fail.
                string pattern = "^([A-Za-z0-9+/]{4})*([A-Za-z0-9+/]{4}|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{2}==)$";
                if (Regex.IsMatch(value, pattern))
                {
                    return true;
                }
                else
                    return false;
            }

        }


    }

}
