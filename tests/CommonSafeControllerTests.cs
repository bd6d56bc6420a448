/*
 * Checks the receiver-masking rules of CommonSafeController and of the KuaiShou, TaoBao, YouZan
 * and YunMall controllers, and the empty receiver tables each controller builds. It also checks
 * how VirtualNumberReform rewrites virtual numbers that carry extensions, and how
 * DecryptToRefuseOrderSelectByID works across three platforms. The masking and table tests are
 * plain calls on literal values. The reform tests build small all-string tables through
 * ReceiverTable. Only the last test uses the database: it seeds ciphertext with each platform's
 * own EncryptReceiverInfo through Store, and plain values through PlatformOrderStore.
 */
using System;
using System.Data;
using System.Linq;
using PlatformStubs;
using Xunit;

namespace Torvoza.Kingshop.SafeController.Tests
{
    public class CommonSafeControllerTests
    {
        /// <summary>
        /// Order of the receiver columns after PlatformID in ReceiverTable and in the ItemArray
        /// assertions.
        /// </summary>
        private static readonly string[] ReceiverFields = { "ReceiverName", "ReceiverMobile", "ReceiverPhone", "ReceiverAddress" };

        [Fact]
        public void HideValue_MasksEachReceiverFieldByName()
        {
            // Names keep their first and last characters: 张三丰 gets one starred middle.
            Assert.Equal("张*丰", CommonSafeController.HideValue("ReceiverName", "张三丰"));
            // BuyerNo follows the same rule: buyer01 keeps b and 1, with five stars between.
            Assert.Equal("b*****1", CommonSafeController.HideValue("BuyerNo", "buyer01"));
            Assert.Equal("138****8000", CommonSafeController.HideValue("ReceiverMobile", "13800138000"));
            // The 11-digit mobile keeps 3 head and 4 tail digits. The 12-character phone
            // 010-88886666 keeps the same head and tail, so the dash and the next four digits
            // become five stars.
            Assert.Equal("010*****6666", CommonSafeController.HideValue("ReceiverPhone", "010-88886666"));
            // The 12-character address stars its first character and its last three, keeping the
            // eight between.
            Assert.Equal("*京市朝阳区建国路***", CommonSafeController.HideValue("ReceiverAddress", "北京市朝阳区建国路88号"));
            // A field outside the receiver and buyer names comes back unchanged.
            Assert.Equal("备注8", CommonSafeController.HideValue("SellerRemark", "备注8"));
        }

        [Fact]
        public void CommonMasks_ShortValues_Extension_AndBracketSuffix()
        {
            // The value is trimmed and then left whole, since seven digits are too short to mask;
            // null passes through as null.
            Assert.Equal("1234567", CommonSafeController.HideMobile(" 1234567 "));
            Assert.Null(CommonSafeController.HideMobile(null));
            // An extension after - or # stays visible; only the 11-digit part is masked.
            Assert.Equal("138****5678-1234", CommonSafeController.HideMobile("13812345678-1234"));
            Assert.Equal("138****5678#1234", CommonSafeController.HideMobile("13812345678#1234"));
            Assert.Equal("张", CommonSafeController.HideName("张"));
            Assert.Equal("张*", CommonSafeController.HideName("张三"));
            // A bracketed suffix is kept after the masked name, and the name before it follows the
            // first-and-last rule.
            Assert.Equal("张*[1234]", CommonSafeController.HideName("张三[1234]"));
            Assert.Equal("王*明[1234]", CommonSafeController.HideName("王小明[1234]"));
            // A blank address comes back as given, untrimmed, unlike the value passed to
            // HideMobile.
            Assert.Equal(" ", CommonSafeController.HideAddress(" "));
            // the "[1234]" extension that VirtualNumberReform appends stays whole, as in HideName
            Assert.Equal("*京市朝阳区建国路***[1234]", CommonSafeController.HideAddress("北京市朝阳区建国路88号[1234]"));
        }

        [Fact]
        public void KuaiShouMasks_KeepHeadOnly()
        {
            Assert.Equal("138****8000", KuaiShouSafeController.HideValue("ReceiverMobile", "13800138000"));
            // Unlike the common rule, the extension is masked too: the 16-character phone keeps
            // only its first three and last four characters, with nine stars between.
            Assert.Equal("138*********1234", KuaiShouSafeController.HideValue("ReceiverPhone", "13812345678-1234"));
            Assert.Equal("1234567", KuaiShouSafeController.HideMobile("1234567"));
            // Names keep only their head character; a one-character name is trimmed and left as
            // is.
            Assert.Equal("张**", KuaiShouSafeController.HideValue("ReceiverName", "张三丰"));
            Assert.Equal("张", KuaiShouSafeController.HideName(" 张 "));
            // The nine-character address stars its first character and its last three.
            Assert.Equal("*京市朝阳区***", KuaiShouSafeController.HideValue("ReceiverAddress", "北京市朝阳区88号"));
            Assert.Equal("buyer01", KuaiShouSafeController.HideValue("BuyerNo", "buyer01"));
        }

        [Fact]
        public void TaoBaoMasks_LastFourKept_NameHead_AddressFirstThirdUpToEight()
        {
            Assert.Equal("138****8000", TaoBaoSafeController.HideValue("ReceiverMobile", "13800138000"));
            // Four stars sit just before the last four characters, and everything ahead of them
            // stays, so 010-88886666 keeps 010-.
            Assert.Equal("010-****6666", TaoBaoSafeController.HideValue("ReceiverPhone", "010-88886666"));
            Assert.Equal("1234567", TaoBaoSafeController.HideMobile("1234567"));
            // Names and BuyerNo star only their first character; a single character stays whole.
            Assert.Equal("*三丰", TaoBaoSafeController.HideValue("ReceiverName", "张三丰"));
            Assert.Equal("*uyer", TaoBaoSafeController.HideValue("BuyerNo", "buyer"));
            Assert.Equal("张", TaoBaoSafeController.HideName("张"));
            Assert.Equal("北京市", TaoBaoSafeController.HideAddress("北京市"));
            // Addresses keep their first third: 9 characters keep 3 and star 6, while a
            // 3-character address stays whole.
            Assert.Equal("北京市******", TaoBaoSafeController.HideValue("ReceiverAddress", "北京市朝阳区建国路"));
            // The 15-character email keeps 5 characters, matching the same first-third rule.
            Assert.Equal("abc@e**********", TaoBaoSafeController.HideValue("BuyerEmail", "abc@example.com"));
            string longAddress = new string('路', 30);
            // 30 characters would keep 10 by thirds, but the kept part stops at 8, which leaves 22
            // stars.
            Assert.Equal(new string('路', 8) + new string('*', 22), TaoBaoSafeController.HideAddress(longAddress));
        }

        [Fact]
        public void YouZanAndYunMallMasks_DigitsOfAddress_NameHead()
        {
            // Both controllers share the same expectations, so each assertion runs once for each
            // HideValue.
            Func<string, string, string>[] hideValues = { YouZanSafeController.HideValue, YunMallSafeController.HideValue };
            foreach (var hideValue in hideValues)
            {
                Assert.Equal("138****8000", hideValue("ReceiverMobile", "13800138000"));
                Assert.Equal("1234567", hideValue("ReceiverPhone", "1234567"));
                Assert.Equal("张**", hideValue("ReceiverName", "张三丰"));
                Assert.Equal("张", hideValue("ReceiverName", "张"));
                // The address is trimmed and each digit is starred while other characters stay, so
                // 88 becomes ** and 3 becomes *.
                Assert.Equal("建国路**号*单元", hideValue("ReceiverAddress", " 建国路88号3单元 "));
                Assert.Equal("buyer01", hideValue("BuyerNo", "buyer01"));
            }
            Assert.Null(YouZanSafeController.HideMobile(null));
            Assert.Null(YunMallSafeController.HideName(null));
        }

        [Fact]
        public void GetEmptyDataTableForReceiverInfo_GivesEachPlatformsColumns()
        {
            // Column order is asserted, not just membership.
            string[] receiverColumns = { "RetailOrderID", "ReceiverMobile", "ReceiverName", "ReceiverPhone", "ReceiverAddress" };
            string[] buyerColumns = receiverColumns.Concat(new[] { "BuyerNo", "BuyerAlipayNo", "BuyerEmail" }).ToArray();
            Func<DataTable>[] makeEmptyTables = { CommonSafeController.GetEmptyDataTableForReceiverInfo, KuaiShouSafeController.GetEmptyDataTableForReceiverInfo,
                XiaoDianSafeController.GetEmptyDataTableForReceiverInfo, YouZanSafeController.GetEmptyDataTableForReceiverInfo, YunMallSafeController.GetEmptyDataTableForReceiverInfo };
            foreach (var makeEmptyTable in makeEmptyTables)
            {
                AssertColumns(makeEmptyTable(), receiverColumns);
            }
            // SafeController and TaoBao add three buyer columns after the five receiver columns.
            AssertColumns(SafeController.GetEmptyDataTableForReceiverInfo(), buyerColumns);
            AssertColumns(TaoBaoSafeController.GetEmptyDataTableForReceiverInfo(), buyerColumns);
        }

        private static void AssertColumns(DataTable table, string[] columns)
        {
            Assert.Equal(columns, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
            // Every column must be string-typed, and the table must start with no rows.
            Assert.All(table.Columns.Cast<DataColumn>(), c => Assert.Equal(typeof(string), c.DataType));
            Assert.Empty(table.Rows);
        }

        [Fact]
        public void VirtualNumberReform_Source2_MovesExtensionIntoNameAndAddress()
        {
            // The first row carries extension 1234 in its mobile, phone and address; the second
            // row has none.
            DataTable retailOrderData = ReceiverTable(new object[] { "39", "张三", "13812345678-1234", "13812345678-1234", "北京市朝阳区[1234]" },
                new object[] { "39", "李四", "13900139000", "", "上海市" });
            // With source 2 the extension leaves mobile and phone and is appended to the name in
            // brackets. The address's [1234] is replaced by a delivery note that names the bare
            // number and the extension, and the second row stays as it was.
            CommonSafeController.VirtualNumberReform(retailOrderData, "2");
            Assert.Equal(new object[] { "39", "张三[1234]", "13812345678", "13812345678", "北京市朝阳区[配送请拨打电话13812345678转1234]" }, retailOrderData.Rows[0].ItemArray);
            Assert.Equal(new object[] { "39", "李四", "13900139000", "", "上海市" }, retailOrderData.Rows[1].ItemArray);
        }

        [Fact]
        public void VirtualNumberReform_SkippedSourcePlatformPairs_OtherSourcesKeepMobile()
        {
            // Each pair is a source and a PlatformID for which the row must come back unchanged,
            // extension and all.
            object[][] skipped = { new object[] { "1", "1" }, new object[] { "1", "14" }, new object[] { "9", "36" }, new object[] { "10", "39" }, new object[] { "12", "44" }, new object[] { "16", "20" } };
            foreach (object[] pair in skipped)
            {
                DataTable skippedData = ReceiverTable(new object[] { pair[1], "张三", "13812345678-1234", "", "北京" });
                CommonSafeController.VirtualNumberReform(skippedData, pair[0] + " ");
                Assert.Equal(new object[] { pair[1], "张三", "13812345678-1234", "", "北京" }, skippedData.Rows[0].ItemArray);
            }

            // source 4 strips like 2 ("#"); source 1 on PDD and source 3 are not skipped but keep the extension in the mobile
            DataTable retailOrderData = ReceiverTable(new object[] { "29", "张三", "13812345678#1234", "", "北京" });
            // The address has no bracket here, so the note is appended to 北京.
            CommonSafeController.VirtualNumberReform(retailOrderData, "4");
            Assert.Equal(new object[] { "29", "张三[1234]", "13812345678", "", "北京[配送请拨打电话13812345678转1234]" }, retailOrderData.Rows[0].ItemArray);
            retailOrderData = ReceiverTable(new object[] { "29", "张三", "13812345678转1234", "", "北京" }, new object[] { "1", "李四", "13912345678-5678", "", "上海" });
            // With source 1 the PlatformID 29 row gets the bracketed name and the address note but
            // keeps 转1234 in its mobile. The PlatformID 1 row matches a skipped pair, so its name
            // stays 李四.
            CommonSafeController.VirtualNumberReform(retailOrderData, "1");
            Assert.Equal(new object[] { "29", "张三[1234]", "13812345678转1234", "", "北京[配送请拨打电话13812345678转1234]" }, retailOrderData.Rows[0].ItemArray);
            Assert.Equal("李四", retailOrderData.Rows[1]["ReceiverName"]);
            retailOrderData = ReceiverTable(new object[] { "39", "张三[1234]", "13812345678-1234", "", "北京" });
            // A name that already ends in [1234] is not given a second bracket.
            CommonSafeController.VirtualNumberReform(retailOrderData, "3");
            Assert.Equal(new object[] { "39", "张三[1234]", "13812345678-1234", "", "北京[配送请拨打电话13812345678转1234]" }, retailOrderData.Rows[0].ItemArray);
        }

        /// <summary>
        /// Builds an all-string table of PlatformID and the four receiver columns; each row array
        /// must list its values in that order.
        /// </summary>
        private static DataTable ReceiverTable(params object[][] rows)
        {
            DataTable dt = new DataTable();
            foreach (string columnName in new[] { "PlatformID" }.Concat(ReceiverFields))
            {
                dt.Columns.Add(columnName);
            }
            foreach (object[] row in rows)
            {
                dt.Rows.Add(row);
            }
            return dt;
        }

        [Fact]
        public void DecryptToRefuseOrderSelectByID_DecryptsYunMallAndXiaoDianRows_WeixinStaysMasked()
        {
            TestDb.Fresh();
            // Three shops, each with IsOMSEncryption 0, under PlatformIDs 42, 36 and 44; the
            // caller rows below carry the same ids.
            TestDb.Execute("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, IsOMSEncryption) VALUES ('YM1', 42, 0), ('XD1', 36, 0), ('WX1', 44, 0)");
            string[] yunMallPlain = { "王五", "13700137000", "021-66668888", "上海市浦东新区世纪大道100号" };
            string[] xiaoDianPlain = { "赵六", "13600136000", "", "广州市天河区体育西路1号" };
            string[] weixinPlain = { "钱七", "13500135000", "", "深圳市南山区科技园2号" };
            // R1 and R2 are stored with ciphertext only, made by their own platform's
            // EncryptReceiverInfo. Their caller rows have empty receiver values, so plain values
            // after the call must come from decryption.
            Store("R1", "YM1", "4200001", yunMallPlain, YunMallSafeController.EncryptReceiverInfo);
            Store("R2", "XD1", "3600001", xiaoDianPlain, XiaoDianSafeController.EncryptReceiverInfo);
            // R3 is stored with masked values, the masked mobile sitting in ReceiverMobileEncrypt;
            // its plain receiver exists only in PlatformOrderStore under order WX0001.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, OrderStatusID, ReceiverName, ReceiverAddress, ReceiverMobileEncrypt)"
                + " VALUES ('R3', 'WX1', 'WX0001', 1, '钱*', '深圳市****', '135****5000')");
            PlatformOrderStore.Add(new PlatformOrder { PlatformID = 44, OrderNo = "WX0001", KSCustomerID = "WX1", ReceiverName = weixinPlain[0], ReceiverMobile = weixinPlain[1], ReceiverPhone = weixinPlain[2], ReceiverAddress = weixinPlain[3] });

            DataTable orders = TestDb.Orders(new[] { "PlatformID", "EOrderID" }.Concat(ReceiverFields).ToArray(),
                new object[] { "R1", "42", "4200001", "", "", "", "" },
                new object[] { "R2", "36", "3600001", "", "", "", "" },
                new object[] { "R3", "44", "WX0001", "钱*", "135****5000", "", "深圳市****" });
            CommonSafeController.DecryptToRefuseOrderSelectByID(orders);

            Assert.Equal(yunMallPlain, ReceiverFields.Select(f => orders.Rows[0][f].ToString()).ToArray());
            Assert.Equal(xiaoDianPlain, ReceiverFields.Select(f => orders.Rows[1][f].ToString()).ToArray());
            // WeixinVideoShop is called with isSensitive true, which asks its platform nothing.
            Assert.Equal(new[] { "钱*", "135****5000", "", "深圳市****" }, ReceiverFields.Select(f => orders.Rows[2][f].ToString()).ToArray());
        }

        /// <summary>Encrypts the plain fields with the platform's own encrypt and stores only the ciphertext.</summary>
        private static void Store(string retailOrderID, string ksCustomerID, string eOrderID, string[] plain, Func<DataTable, DataTable> encrypt)
        {
            // The order row is inserted first, so the UPDATEs at the end find it.
            TestDb.Execute("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID, OrderStatusID) VALUES (@p0, @p1, @p2, 1)", retailOrderID, ksCustomerID, eOrderID);
            // Columns are RetailOrderID, the two ids, four plain fields, four Encrypt and four
            // StringIndex. The eight trailing nulls fill the last two groups, giving 15 values.
            DataTable retailOrderData = TestDb.Orders(new[] { "KSCustomer_ID", "EOrderID" }.Concat(ReceiverFields).Concat(ReceiverFields.Select(f => f + "Encrypt")).Concat(ReceiverFields.Select(f => f + "StringIndex")).ToArray(),
                new object[] { retailOrderID, ksCustomerID, eOrderID }.Concat(plain).Concat(new object[8]).ToArray());
            DataRow row = encrypt(retailOrderData).Rows[0];
            foreach (string fieldName in ReceiverFields)
            {
                // plain is indexed like ReceiverFields. Only nonempty plain fields must yield
                // ciphertext, so an empty field such as XiaoDian's phone is not checked.
                if (plain[ReceiverFields.ToList().IndexOf(fieldName)] != "")
                {
                    Assert.NotEqual("", row[fieldName + "Encrypt"].ToString());
                }
                // The column name is built from the fixed ReceiverFields array, and every Encrypt
                // column is written, empty or not.
                TestDb.Execute("UPDATE KS2_RetailOrder SET " + fieldName + "Encrypt = @p0 WHERE RetailOrderID = @p1", row[fieldName + "Encrypt"], retailOrderID);
            }
        }
    }
}
