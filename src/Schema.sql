-- Tables and columns used by the safe controllers and their data access (SQL Server and SQLite).

-- 零售订单
CREATE TABLE KS2_RetailOrder (
    RetailOrderID NVARCHAR(50) NOT NULL PRIMARY KEY,
    KSCustomer_ID NVARCHAR(50),
    EOrderID NVARCHAR(500),
    OldEOrderID NVARCHAR(500),
    SplitRetailOrderID NVARCHAR(50),
    MergeRetailOrderID NVARCHAR(50),
    IsSplit BIT,
    IsMerge BIT,
    OrderType INT,
    OrderStatusID INT,
    IsManual BIT,
    IsManualUpdateReceiverInfo BIT,
    OAID NVARCHAR(500),
    RetailOrderDate DATETIME,
    PayTime DATETIME,
    PaymentAmount DECIMAL(18,2),
    SellerRemark NVARCHAR(1000),
    BuyerRemark NVARCHAR(1000),
    Warehouse_No NVARCHAR(50),
    ReceiverState NVARCHAR(100),
    ReceiverCity NVARCHAR(100),
    ReceiverDistrict NVARCHAR(100),
    ReceiverName NVARCHAR(500),
    ReceiverMobile NVARCHAR(500),
    ReceiverPhone NVARCHAR(500),
    ReceiverAddress NVARCHAR(1000),
    ReceiverNameEncrypt NVARCHAR(1000),
    ReceiverMobileEncrypt NVARCHAR(1000),
    ReceiverPhoneEncrypt NVARCHAR(1000),
    ReceiverAddressEncrypt NVARCHAR(2000),
    ReceiverNameStringIndex NVARCHAR(1000),
    ReceiverMobileStringIndex NVARCHAR(1000),
    ReceiverPhoneStringIndex NVARCHAR(1000),
    ReceiverAddressStringIndex NVARCHAR(2000),
    BuyerNo NVARCHAR(500),
    BuyerAlipayNo NVARCHAR(500),
    BuyerEmail NVARCHAR(500),
    BuyerNoEncrypt NVARCHAR(1000),
    BuyerAlipayNoEncrypt NVARCHAR(1000),
    BuyerEmailEncrypt NVARCHAR(1000),
    BuyerNoStringIndex NVARCHAR(1000),
    BuyerAlipayNoStringIndex NVARCHAR(1000),
    BuyerEmailStringIndex NVARCHAR(1000)
);

-- 店铺（平台、凭据与按店铺的选项）
CREATE TABLE KS2_Customer (
    KSCustomer_ID NVARCHAR(50) NOT NULL PRIMARY KEY,
    PlatformID INT,
    AppKey NVARCHAR(500),
    AppSecret NVARCHAR(500),
    SessionKey NVARCHAR(1000),
    SessionKeyOverdue DATETIME,
    SellerNo NVARCHAR(200),
    IsOMSEncryption BIT,
    KS2_JDAlwaysDecryptMobile BIT,
    KS2_PDDNewServiceUrl NVARCHAR(500),
    KS2_VIPMarketPlaceAppKey NVARCHAR(500),
    KS2_VIPMarketPlaceAppSecret NVARCHAR(500),
    KS2_VIPMarketPlaceServiceUrl NVARCHAR(500)
);

-- 选项：KSCustomer_ID 为空的是系统选项（如 SystemCustomerID、PDDServiceUrl）
CREATE TABLE KS2_Options (
    KSCustomer_ID NVARCHAR(50),
    [Key] NVARCHAR(100) NOT NULL,
    [Data] NVARCHAR(2000)
);

-- 零售订单商品
CREATE TABLE KS2_RetailOrderGoods (
    RetailOrderID NVARCHAR(50) NOT NULL,
    BarCode NVARCHAR(100),
    Quantity INT,
    DiscountPrice DECIMAL(18,2)
);

-- 订单秘号（隐私/虚拟号）
CREATE TABLE KS2_RetailOrderSecretNo (
    RetailOrderID NVARCHAR(50) NOT NULL,
    EOrderID NVARCHAR(500),
    PlatformID INT,
    Scene NVARCHAR(50),
    Secret_no NVARCHAR(100),
    Secret_no_days INT,
    Secret_no_expire_time DATETIME,
    Privacy_protection NVARCHAR(50)
);

-- 推送 WMS 订单的索引
CREATE TABLE KS2_RetailOrderSendIndex (
    RetailOrderID NVARCHAR(50) NOT NULL,
    ReceiverNameStringIndex NVARCHAR(1000),
    ReceiverPhoneStringIndex NVARCHAR(1000),
    ReceiverMobileStringIndex NVARCHAR(1000),
    ReceiverAddressStringIndex NVARCHAR(2000)
);
