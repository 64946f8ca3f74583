-- The app's own tables (PrineNex_*), beside the ERP's in its SQL Server database.
-- Run once on the ERP database when the app is installed; the ERP stand-in (stubs/ErpDb) loads this file too.

CREATE TABLE PrineNex_ParamSetting (
    ID int NOT NULL PRIMARY KEY,
    AutoJZForSKD int NOT NULL DEFAULT 0,
    UseWxPay int NOT NULL DEFAULT 0,
    AutoCodeForSupplier int NOT NULL DEFAULT 0,
    AutoCodeForCustomer int NOT NULL DEFAULT 0,
    OrderDetailsFoldingShow int NOT NULL DEFAULT 0,
    UseDiscountVerificationCode int NOT NULL DEFAULT 0,
    StrictlyControl int NOT NULL DEFAULT 0,
    VerifyPersonMobile nvarchar(50) NULL,
    UseFourCashier int NOT NULL DEFAULT 0,
    UseRepetitiveVerify int NOT NULL DEFAULT 0,
    UseOffLineSQLite int NOT NULL DEFAULT 0,
    UseBarCodeScan int NOT NULL DEFAULT 0,
    ChooseColorByGroup int NOT NULL DEFAULT 0,
    CreateDLSHD int NOT NULL DEFAULT 0,
    showBalance int NOT NULL DEFAULT 0
);
GO
CREATE TABLE PrineNex_Function (
    FuncCode varchar(50) NOT NULL PRIMARY KEY
);
GO
CREATE TABLE PrineNex_UIConfigure (
    TableName varchar(50) NOT NULL,
    NameKey varchar(50) NOT NULL,
    CaptionName nvarchar(100) NULL,
    IsVisible int NOT NULL DEFAULT 1,
    PRIMARY KEY (TableName, NameKey)
);
GO
CREATE TABLE PrineNex_HomePageConfig (
    UserCode varchar(20) NOT NULL PRIMARY KEY,
    HomePageIndex int NULL
);
GO
CREATE TABLE PrineNex_SmsVerificationCode (
    UserCode varchar(20) NOT NULL PRIMARY KEY,
    Mobile varchar(20) NULL,
    VerificationCode varchar(10) NULL,
    SendDate datetime NULL
);
GO
CREATE TABLE PrineNex_PayOrder (
    ID bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    OutTradeID varchar(32) NOT NULL,
    TransactionID varchar(64) NULL,
    BillName nvarchar(100) NULL,
    StartTime datetime NULL,
    FinishTime datetime NULL
);
GO
CREATE TABLE PrineNex_BarCodeRecord (
    BarCode varchar(50) NOT NULL PRIMARY KEY,
    GoodsCode varchar(20) NULL,
    ColorCode varchar(20) NULL,
    SizeCode varchar(20) NULL
);
GO
CREATE TABLE PrineNex_PurchasePlan (
    DJBH varchar(30) NOT NULL PRIMARY KEY,
    YGDM varchar(20) NULL,
    GHSX nvarchar(100) NULL,
    GoodsCount decimal(18,4) NULL,
    SKC decimal(18,4) NULL,
    SKU decimal(18,4) NULL,
    SL decimal(18,4) NULL,
    JE decimal(18,4) NULL
);
GO
CREATE TABLE PrineNex_PurchasePlanDetails (
    DJBH varchar(30) NOT NULL,
    SXDM varchar(20) NOT NULL,
    SXMC nvarchar(100) NULL,
    GoodsCount decimal(18,4) NULL,
    SKC decimal(18,4) NULL,
    SL decimal(18,4) NULL,
    JE decimal(18,4) NULL,
    PRIMARY KEY (DJBH, SXDM)
);
GO
INSERT INTO PrineNex_ParamSetting (ID) VALUES (1);
GO
