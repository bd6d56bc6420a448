/*
 * Masks, decrypts and encrypts order receiver details (name, mobile, phone and address) held in
 * DataTables, for rows whose PlatformID equals one fixed value. Masking is plain string work:
 * HideValue picks a helper by column name. Decryption reads the encrypted columns through
 * SafeRetailOrder and groups the rows by trimmed KSCustomer_ID. It sends each group to
 * OrderDecrypt in batches of at most ten and writes the plain values back through SetReceiverInfo.
 * DecryptDataTableReceiverInfo then copies those values onto the caller's table by RetailOrderID.
 * Encryption follows the same grouping and batching on a copy of the input, storing ciphertext and
 * a derived index through SetEnCryptInfo. Decryption also appends each order it sends to the
 * shared API log in SingleInstanceVariable and writes that log after each customer group.
 */
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal.Safe;
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Torvoza.Kingshop.NewDal.Safe;
using Torvoza.Kingshop.NewDal;
using System.Collections.Generic;
using Torvoza.Kingshop.Api.CentralSafe;

namespace Torvoza.Kingshop.SafeController
{
    /// <summary>
    /// 快手安全控制器
    /// </summary>
    public class KuaiShouSafeController
    {
        /// <summary>
        /// Platform value used to pick the rows and customer groups to process, and passed to every
        /// OrderDecrypt call. Groups whose first row carries any other PlatformID are skipped.
        /// </summary>
        private static readonly int PlatformID = 39;

        #region 脱密

        #region 用户信息脱密

        /// <summary>
        /// Chooses a masking rule by column name, and mobile and phone share the same rule. Any
        /// other name, including null, returns the value unchanged.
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
        /// 电话号码脱密
        /// </summary>
        /// <param name="mobile"></param>
        /// <returns></returns>
        public static string HideMobile(string mobile)
        {
            // Trim runs before the blank check, so callers must pass a non-null string.
            mobile = mobile.Trim();

            // Values shorter than 8 characters after trimming are returned unmasked.
            if (string.IsNullOrWhiteSpace(mobile) || mobile.Length < 8)
            {
                return mobile;
            }

            char[] array = mobile.ToCharArray();

            // Keeps the first three and last four characters and stars the rest. For "12345678901"
            // (11 characters), indexes 3 to 6 are masked, giving "123****8901". An 8-character
            // value has only index 3 masked.
            for (int i = 3; i < mobile.Length - 4; i++)
            {
                array[i] = '*';
            }

            return new string(array);
        }

        /// <summary>
        /// 收货人姓名脱密
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string HideName(string name)
        {
            // As in HideMobile, Trim comes before the blank check, so a null name cannot be
            // passed.
            name = name.Trim();

            // Single-character names are returned as they are.
            if (string.IsNullOrWhiteSpace(name) || name.Length < 2)
            {
                return name;
            }

            char[] array = name.ToCharArray();

            // Keeps only the first character. A three-character name becomes that character
            // followed by "**".
            for (int i = 1; i < name.Length; i++)
            {
                array[i] = '*';
            }

            return new string(array);
        }

        /// <summary>
        /// 收货地址脱密
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static string HideAddress(string address)
        {
            // Unlike the other helpers, this checks for null and blank before trimming, so both
            // come back untouched.
            if (string.IsNullOrWhiteSpace(address))
            {
                return address;
            }

            address = address.Trim();

            //将中文数字及阿拉伯数字全部替换为**后再施加脱密规则
            address = Regex.Replace(address, @"((?:[\u4e00\u4e8c\u4e09\u56db\u4e94\u516d\u4e03\u516b\u4e5d\u5341])|(\d)|[a-zA-Z])+", "**");

            // At this point every run of the listed Chinese numeral characters, ASCII digits or
            // Latin letters has become "**", so the length of a number is not revealed. The first
            // and last characters are then starred too: "A栋3楼" becomes "**栋**楼" and then "**栋***".
            // The string can't be empty here, because a non-blank input either keeps a character
            // or is replaced by "**".
            char[] array = address.ToCharArray();
            array[0] = '*';
            array[address.Length - 1] = '*';

            return new string(array);
        }

        /// <summary>
        /// Builds an empty table with the key column and the four receiver columns. All of them are
        /// string-typed because no column type is given. The names match the columns that
        /// DecryptDataTableReceiverInfo copies back.
        /// </summary>
        public static DataTable GetEmptyDataTableForReceiverInfo()
        {
            DataTable dt = new DataTable();

            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ReceiverMobile");
            dt.Columns.Add("ReceiverName");
            dt.Columns.Add("ReceiverPhone");
            dt.Columns.Add("ReceiverAddress");
            return dt;
        }
        /// <summary>
        /// 从中台解密收货人信息
        /// </summary>
        /// <param name="retailOrderData">订单数据列表</param>
        /// <param name="notProcessAddress">是否不处理收货地址，如果为true，收货地址列会置为null</param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress = false)
        {
            // Null db and conn make DecryptReceiverInfo use its non-transactional queries.
            DecryptDataTableReceiverInfo(retailOrderData, notProcessAddress, null, null, null);
        }

        /// <summary>
        /// 同带trans同步方法，DecryptReceiverInfo（上个方法的底层方法）
        /// </summary>
        /// <param name="retailOrderData"></param>
        /// <param name="notProcessAddress"></param>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        public static void DecryptDataTableReceiverInfo(DataTable retailOrderData, bool notProcessAddress, Microsoft.Practices.EnterpriseLibrary.Data.Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            //无列，那么直接略过
            if (retailOrderData.Columns.Contains("PlatformID"))
            {
                // The platform check only applies when the table has a PlatformID column; without
                // that column, the whole table goes on to decryption. One matching row is enough
                // to continue, and rows of other platforms are not removed here.
                var rows = retailOrderData.Select("PlatformID='" + PlatformID + "'");

                //判断是否该平台的订单，如果不是，则略过流程
                if (rows.Length == 0)
                {
                    return;
                }
            }

            // dt holds the rows returned by SafeRetailOrder. SetReceiverInfo has already written
            // the decrypted values into their receiver columns.
            DataTable dt = DecryptReceiverInfo(retailOrderData, db, conn, trans);

            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (DataRow row in dt.Rows)
                {
                    string retailOrderId = Torvoza.Core.ConvertService.ConvertToString(row["RetailOrderID"]);     //从中台解密出来的订单条码为准

                    // Every row of dt is copied back, whether or not decryption changed it, onto
                    // each input row that shares its RetailOrderID. Each receiver column is copied
                    // only if the input table has it.
                    var or = retailOrderData.Select("RetailOrderID='" + retailOrderId + "'");

                    foreach (DataRow r in or)
                    {
                        if (retailOrderData.Columns.Contains("ReceiverName"))
                        {
                            r["ReceiverName"] = row["ReceiverName"];
                        }

                        if (retailOrderData.Columns.Contains("ReceiverMobile"))
                        {
                            r["ReceiverMobile"] = row["ReceiverMobile"];
                        }

                        if (retailOrderData.Columns.Contains("ReceiverPhone"))
                        {
                            r["ReceiverPhone"] = row["ReceiverPhone"];
                        }

                        // When notProcessAddress is true, the address column keeps the value the
                        // input row already had.
                        if (retailOrderData.Columns.Contains("ReceiverAddress") && !notProcessAddress)
                        {
                            r["ReceiverAddress"] = row["ReceiverAddress"];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 解密订单信息
        /// </summary>
        /// <param name="retailOrderData">要解密的订单列表</param>
        /// <returns></returns>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData)
        {
            // Same as passing null db, conn and trans, so the queries run outside any transaction.
            return DecryptReceiverInfo(retailOrderData, null, null, null);
        }

        /// <summary>
        /// 解密订单信息
        /// </summary>
        /// <param name="retailOrderData">要解密的订单列表</param>
        /// <returns></returns>
        public static DataTable DecryptReceiverInfo(DataTable retailOrderData, Microsoft.Practices.EnterpriseLibrary.Data.Database db, System.Data.Common.DbConnection conn, System.Data.Common.DbTransaction trans)
        {
            SafeRetailOrder safeRetail = new SafeRetailOrder();
            DataTable dt = new DataTable();
            // The transactional path needs both db and conn; trans may still be null.
            if (db != null && conn != null)
            {
                dt = safeRetail.GetOrderEncryptInfo(PlatformID, retailOrderData, db, conn, trans);
            }
            else
            {
                dt = safeRetail.GetOrderEncryptInfo(PlatformID, retailOrderData);
            }

            // Set when no API log matched the current ApiGuID and one had to be fetched through
            // GetApiLog. The shared log list is then cleared after it has been written.
            bool autoClearApiLog = false;
            if (dt != null && dt.Rows.Count > 0)
            {
                OrderDecrypt OrderApi = new OrderDecrypt();

                // Orders are grouped by trimmed KSCustomer_ID because each OrderDecrypt call is
                // made for one customer. Rows with a blank customer ID land in a group that is
                // skipped.
                var groupOrders = dt.AsEnumerable().GroupBy(a => Torvoza.Core.ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in groupOrders)
                {
                    if (!string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        //判断平台ID是否已快手为准
                        if (Torvoza.Core.ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID)
                        {
                            // Only the group's first row is checked, so the whole group is taken
                            // or skipped on that one PlatformID.
                            continue;
                        }

                        // Requests waiting for this customer. The list is sent and cleared
                        // whenever it reaches ten.
                        List<orderSensitiveInfo> para = new List<orderSensitiveInfo>();

                        foreach (var order in groupOrder)
                        {
                            string eOrderId = order["EOrderID"].ToString();
                            string retailOrderId = order["RetailOrderID"].ToString();
                            string receiverName = order["ReceiverNameEncrypt"].ToString();
                            string receiverMobile = order["ReceiverMobileEncrypt"].ToString();
                            string receiverPhone = order["ReceiverPhoneEncrypt"].ToString();
                            string receiverAddress = order["ReceiverAddressEncrypt"].ToString();

                            bool hasEncryptData = false;
                            orderSensitiveInfo p = new orderSensitiveInfo();

                            // A field is requested only when its encrypted value is non-blank and
                            // the caller's table has the matching plain column, so nothing is
                            // decrypted that could not be copied back.
                            if (!string.IsNullOrWhiteSpace(receiverName) && retailOrderData.Columns.Contains("ReceiverName"))
                            {
                                hasEncryptData = true;
                                p.ReceiverName = receiverName;
                            }
                            if (!string.IsNullOrWhiteSpace(receiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile"))
                            {
                                hasEncryptData = true;
                                p.ReceiverMobile = receiverMobile;
                            }

                            if (!string.IsNullOrWhiteSpace(receiverPhone) && retailOrderData.Columns.Contains("ReceiverPhone"))
                            {
                                hasEncryptData = true;
                                p.ReceiverPhone = receiverPhone;
                            }

                            if (!string.IsNullOrWhiteSpace(receiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress"))
                            {
                                hasEncryptData = true;
                                p.ReceiverAddress = receiverAddress;
                            }

                            if (hasEncryptData)
                            {
                                p.OrderNo = retailOrderId;
                                // For rows with OrderType 1 and a non-empty OldEOrderID, the
                                // lookup uses only the first comma-separated OldEOrderID instead
                                // of the row's own EOrderID list.
                                if (CustomConvert.ToInt32(order["OrderType"], 0) == 1 && !string.IsNullOrEmpty(order["OldEOrderID"]?.ToString()))
                                {
                                    eOrderId = order["OldEOrderID"].ToString().Split(',')[0];
                                }
                                // Candidate keys are tried in order, and the first one that
                                // resolves to an all-digit order ID is sent. For "abc,456", if no
                                // KS2_RetailOrder row exists for "abc" but one exists for "456"
                                // with an empty OldEOrderID, "456" is sent. If no key qualifies,
                                // the order is never queued and stays encrypted.
                                var keys = eOrderId.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string key in keys)
                                {
                                    if (!string.IsNullOrWhiteSpace(key))
                                    {
                                        eOrderId = key;
                                        // Writes the key being tried back into the dt row. After
                                        // the loop, EOrderID holds the last key tried rather than
                                        // the full list.
                                        order["EOrderID"] = key;
                                        DataTable safelogData;
                                        if (db != null && conn != null)
                                        {
                                            // Quotes in the key are doubled before it goes into
                                            // the SQL literal. The transactional overload is
                                            // chosen by the same db and conn rule as above.
                                            safelogData = Tool.GetTableBySql(db, conn, trans, "SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + key.Replace("'", "''") + "'").Tables[0];
                                        }
                                        else
                                        {
                                            safelogData = Tool.GetTableBySql("SELECT TOP 1 * FROM KS2_RetailOrder WITH(NOLOCK) WHERE EOrderID = '" + key.Replace("'", "''") + "'").Tables[0];
                                        }
                                        if (safelogData != null && safelogData.Rows.Count > 0)
                                        {
                                            // Encrypted values from the KS2_RetailOrder row
                                            // replace the ones read from dt, but only where they
                                            // are non-blank. A blank column keeps the value set
                                            // earlier.
                                            receiverName = safelogData.Rows[0]["ReceiverNameEncrypt"].ToString();
                                            receiverMobile = safelogData.Rows[0]["ReceiverMobileEncrypt"].ToString();
                                            receiverPhone = safelogData.Rows[0]["ReceiverPhoneEncrypt"].ToString();
                                            receiverAddress = safelogData.Rows[0]["ReceiverAddressEncrypt"].ToString();
                                            var oldEOrderID = safelogData.Rows[0]["OldEOrderID"].ToString();
                                            // An all-digit OldEOrderID on that row replaces the
                                            // key as the order ID sent for decryption.
                                            if (!string.IsNullOrEmpty(oldEOrderID) && oldEOrderID.IsMatch("^[0-9]+$"))
                                            {
                                                eOrderId = oldEOrderID;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverName) && retailOrderData.Columns.Contains("ReceiverName"))
                                            {
                                                hasEncryptData = true;
                                                p.ReceiverName = receiverName;
                                            }
                                            if (!string.IsNullOrWhiteSpace(receiverMobile) && retailOrderData.Columns.Contains("ReceiverMobile"))
                                            {
                                                hasEncryptData = true;
                                                p.ReceiverMobile = receiverMobile;
                                            }

                                            if (!string.IsNullOrWhiteSpace(receiverPhone) && retailOrderData.Columns.Contains("ReceiverPhone"))
                                            {
                                                hasEncryptData = true;
                                                p.ReceiverPhone = receiverPhone;
                                            }

                                            if (!string.IsNullOrWhiteSpace(receiverAddress) && retailOrderData.Columns.Contains("ReceiverAddress"))
                                            {
                                                hasEncryptData = true;
                                                p.ReceiverAddress = receiverAddress;
                                            }
                                            // Only all-digit order IDs are sent. Otherwise the
                                            // next key is tried with the same request object.
                                            if (eOrderId.IsMatch("^[0-9]+$"))
                                            {
                                                p.EOrderID = eOrderId;
                                                para.Add(p);

                                                // Records the order in the log whose ID equals
                                                // SingleInstanceVariable.ApiGuID. The customer ID,
                                                // platform and both order IDs are kept with it for
                                                // the log write.
                                                var apilog = SingleInstanceVariable.ApiLogs?.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                                if (apilog == null)
                                                {
                                                    apilog = Torvoza.Kingshop.Commons.Common.GetApiLog(String.Empty);
                                                    autoClearApiLog = true; // 这种情况下用完需要清除缓存
                                                }
                                                if (apilog != null)
                                                {
                                                    apilog.Parameter ??= new List<ApiParameterModel>();
                                                    apilog.Parameter.Add(new ApiParameterModel
                                                    {
                                                        EOrderID = eOrderId,
                                                        KSCustomer_ID = groupOrder.Key,
                                                        PlatformID = PlatformID.ToString(),
                                                        RetailOrderID = retailOrderId
                                                    });
                                                }
                                                // Stops trying further keys once the order has been
                                                // queued.
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            // Sends as soon as ten requests are pending. With 23 queued orders,
                            // this sends 10 and then 10, and the last 3 go out after the loop.
                            if (para.Count > 9)
                            {
                                // The new batch guid is stamped on every log parameter that still
                                // holds Guid.Empty. This ties the parameters queued since the
                                // previous batch to this call.
                                Guid guid = Guid.NewGuid();
                                var apilog = SingleInstanceVariable.ApiLogs?.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                                if (apilog != null && apilog.Parameter != null)
                                {
                                    apilog.Parameter.ForEach(s =>
                                    {
                                        if (s.guid == Guid.Empty)
                                        {
                                            s.guid = guid;
                                        }
                                    });
                                }
                                var lsGetDecryptRsp = OrderApi.DecryptValue(groupOrder.Key, PlatformID, para, guid);
                                // Decrypted values are matched back to the group's rows by
                                // RetailOrderID, which was sent as OrderNo.
                                SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                                para.Clear();
                            }
                        }

                        // Sends the remainder of fewer than ten left after the last full batch,
                        // using the same guid stamping.
                        if (para.Count > 0)
                        {
                            Guid guid = Guid.NewGuid();
                            var apilog = SingleInstanceVariable.ApiLogs?.FirstOrDefault(s => s.ID == SingleInstanceVariable.ApiGuID);
                            if (apilog != null && apilog.Parameter != null)
                            {
                                apilog.Parameter.ForEach(s =>
                                {
                                    if (s.guid == Guid.Empty)
                                    {
                                        s.guid = guid;
                                    }
                                });
                            }
                            var lsGetDecryptRsp = OrderApi.DecryptValue(groupOrder.Key, PlatformID, para, guid);
                            SetReceiverInfo(groupOrder, lsGetDecryptRsp, "RetailOrderID");
                        }

                        // The log is written after each customer group. The shared list is cleared
                        // only once autoClearApiLog has been set during this call.
                        Torvoza.Common.Dal.Log.AsynWriteApiLog();

                        if (autoClearApiLog)
                        {
                            SingleInstanceVariable.ApiLogs?.Clear();
                        }
                    }
                }
            }

            // Returns dt with decrypted receiver values and rewritten EOrderID values. A null or
            // empty result from SafeRetailOrder is returned as it came.
            return dt;
        }

        /// <summary>
        /// 加密订单信息
        /// </summary>
        /// <param name="retailOrderData">要加密的订单列表</param>
        /// <returns></returns>
        public static DataTable EncryptReceiverInfo(DataTable retailOrderData)
        {
            // Works on a copy: ciphertext and index columns are written into dtOrder, and the
            // caller's table is not changed.
            DataTable dtOrder = retailOrderData.Copy();
            KS2_SafeLog log = new KS2_SafeLog();
            DataTable dt = new DataTable();
            // Supplies the customer rows (KSCustomer_ID, PlatformID, IsOMSEncryption) that decide
            // which orders are encrypted here.
            dt = log.GetKsCustomerSessionKeyByThird(PlatformID, retailOrderData);

            if (dt != null && dt.Rows.Count > 0)
            {
                OrderDecrypt OrderApi = new OrderDecrypt();

                var groupOrders = dt.AsEnumerable().GroupBy(a => Torvoza.Core.ConvertService.ConvertToString(a["KSCustomer_ID"]).Trim());

                foreach (var groupOrder in groupOrders)
                {
                    if (!string.IsNullOrWhiteSpace(groupOrder.Key))
                    {
                        //判断平台ID是否已快手为准
                        if (Torvoza.Core.ConvertService.ConvertToInt(groupOrder.First()["PlatformID"]) != PlatformID)
                        {
                            continue;
                        }

                        if (Torvoza.Core.ConvertService.ConvertToBool(groupOrder.First()["IsOMSEncryption"]))
                        {
                            // Groups flagged IsOMSEncryption are skipped, so their orders come
                            // back unchanged in the copy.
                            continue;
                        }

                        // Orders are picked from the copy by this customer ID, so the input must
                        // have a KSCustomer_ID column.
                        DataRow[] row = dtOrder.Select("KSCustomer_ID='" + groupOrder.Key + "'");

                        List<orderSensitiveInfo> para = new List<orderSensitiveInfo>();

                        foreach (DataRow r in row)
                        {
                            bool hasEncryptData = false;
                            orderSensitiveInfo o = new orderSensitiveInfo()
                            {
                                OrderNo = r["RetailOrderID"].ToString(),
                                EOrderID = r["EOrderID"].ToString()
                            };
                            // Each plain field is sent only when its IsOriginal flag does not read
                            // as true and the table has the column.
                            if (!CustomConvert.ToBool(r.DataRowGetColValue("IsOriginalReceiverName"), false))
                            {
                                if (dtOrder.Columns.Contains("ReceiverName"))
                                {
                                    o.ReceiverName = r["ReceiverName"].ToString();
                                    hasEncryptData = true;
                                }
                            }
                            if (!CustomConvert.ToBool(r.DataRowGetColValue("IsOriginalReceiverMobile"), false))
                            {
                                if (dtOrder.Columns.Contains("ReceiverMobile"))
                                {
                                    o.ReceiverMobile = r["ReceiverMobile"].ToString();
                                    hasEncryptData = true;
                                }
                            }

                            if (!CustomConvert.ToBool(r.DataRowGetColValue("IsOriginalReceiverPhone"), false))
                            {
                                if (dtOrder.Columns.Contains("ReceiverPhone"))
                                {
                                    o.ReceiverPhone = r["ReceiverPhone"].ToString();
                                    hasEncryptData = true;
                                }
                            }

                            if (!CustomConvert.ToBool(r.DataRowGetColValue("IsOriginalAddress"), false))
                            {
                                if (dtOrder.Columns.Contains("ReceiverAddress"))
                                {
                                    o.ReceiverAddress = r["ReceiverAddress"].ToString();
                                    hasEncryptData = true;
                                }
                            }

                            // Rows with no field to send are left out of the request.
                            if (hasEncryptData)
                            {
                                para.Add(o);
                            }


                            // Batches of ten, the same as in decryption.
                            if (para.Count > 9)
                            {
                                var lsGetDecryptRsp = OrderApi.EncryptValue(groupOrder.Key, PlatformID, para);
                                // The whole row array is passed, but only rows whose RetailOrderID
                                // appears in the response are updated.
                                SetEnCryptInfo(row, lsGetDecryptRsp);
                                para.Clear();
                            }
                        }

                        if (para.Count > 0)
                        {
                            var lsGetDecryptRsp = OrderApi.EncryptValue(groupOrder.Key, PlatformID, para);
                            SetEnCryptInfo(row, lsGetDecryptRsp);
                        }
                    }
                }
            }

            return dtOrder;
        }

        /// <summary>
        /// Resolves a customer ID if none is given, then sends the single query to
        /// OrderDecrypt.SearchValue and returns the first entry of the response. An empty
        /// orderSensitiveInfo comes back when no customer ID can be found or the response is empty.
        /// </summary>
        public static orderSensitiveInfo CalculateStringIndex(string ksCustomer_ID, orderSensitiveInfo queryInfo)
        {
            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                KS2_SafeLog log = new KS2_SafeLog();
                //没有拿到KSCustomerId，需要重新获取一次
                DataTable dt = log.GetKsCustomerSessionKeyByThird(PlatformID, null);

                if (dt != null && dt.Rows.Count > 0)
                {
                    // When several customer rows are returned, only the first is used.
                    ksCustomer_ID = ConvertService.ConvertToString(dt.Rows[0]["KSCustomer_ID"]);
                }
            }

            if (string.IsNullOrWhiteSpace(ksCustomer_ID))
            {
                return new orderSensitiveInfo();
            }

            OrderDecrypt OrderApi = new OrderDecrypt();

            var lsGetDecryptRsp = OrderApi.SearchValue(ksCustomer_ID, PlatformID, new List<orderSensitiveInfo>() { queryInfo });

            if (lsGetDecryptRsp.Count > 0)
            {
                return lsGetDecryptRsp[0];
            }

            return new orderSensitiveInfo();
        }

        #endregion

        /// <summary>
        /// Splits the value on its own first character. "$abc$def$" splits into "abc" and "def" and
        /// yields "abc". With one part or none, the whole value is returned unchanged. Callers pass
        /// only non-blank values, which keeps encryptCode[0] in range.
        /// </summary>
        private static string GetIndexData(string encryptCode)
        {
            string[] array = encryptCode.Split(new char[] { encryptCode[0] }, StringSplitOptions.RemoveEmptyEntries);
            if (array.Length > 1)
                return array[0];
            return encryptCode;
        }

        /// <summary>
        /// Writes non-blank decrypted fields onto every group row whose trimmed ColumnName value
        /// equals a response OrderNo. Blank response fields keep the row's current value, and when
        /// several responses share an OrderNo, only the first is used.
        /// </summary>
        private static void SetReceiverInfo(IGrouping<string, DataRow> groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp, string ColumnName)
        {
            foreach (var order in groupOrder)
            {
                string strOrderNo = order[ColumnName].ToString();
                var getRsp = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (getRsp != null)
                {
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverAddress))
                    {
                        order["ReceiverAddress"] = getRsp.ReceiverAddress;
                    }
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverName))
                    {
                        order["ReceiverName"] = getRsp.ReceiverName;
                    }
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverPhone))
                    {
                        order["ReceiverPhone"] = getRsp.ReceiverPhone;
                    }
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverMobile))
                    {
                        order["ReceiverMobile"] = getRsp.ReceiverMobile;
                    }
                }
            }
        }

        /// <summary>
        /// Stores each non-blank encrypted field in its Encrypt column and the part returned by
        /// GetIndexData in its StringIndex column, matching rows by trimmed RetailOrderID. Writing
        /// a field whose column the table lacks throws, so those columns must exist for every field
        /// that comes back.
        /// </summary>
        private static void SetEnCryptInfo(DataRow[] groupOrder, List<orderSensitiveInfo> lsGetDecryptRsp)
        {
            foreach (var order in groupOrder)
            {
                string strOrderNo = order["RetailOrderID"].ToString();
                var getRsp = lsGetDecryptRsp.Find(a => a.OrderNo.Trim() == strOrderNo.Trim());
                if (getRsp != null)
                {
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverAddress))
                    {
                        order["ReceiverAddressEncrypt"] = getRsp.ReceiverAddress;
                        order["ReceiverAddressStringIndex"] = GetIndexData(getRsp.ReceiverAddress);
                    }
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverName))
                    {
                        order["ReceiverNameEncrypt"] = getRsp.ReceiverName;
                        order["ReceiverNameStringIndex"] = GetIndexData(getRsp.ReceiverName);
                    }
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverPhone))
                    {
                        order["ReceiverPhoneEncrypt"] = getRsp.ReceiverPhone;
                        order["ReceiverPhoneStringIndex"] = GetIndexData(getRsp.ReceiverPhone);
                    }
                    if (!string.IsNullOrWhiteSpace(getRsp.ReceiverMobile))
                    {
                        order["ReceiverMobileEncrypt"] = getRsp.ReceiverMobile;
                        order["ReceiverMobileStringIndex"] = GetIndexData(getRsp.ReceiverMobile);
                    }
                }
            }
        }

        #endregion
    }
}
