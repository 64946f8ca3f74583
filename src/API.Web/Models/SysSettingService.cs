/*
 * Builds a per-user settings snapshot. Set creates a new SysSetting and fills rights and price
 * privilege from RoleFuncsService. It then reads single-row configuration columns from MAIN,
 * MAIN2, ZXMAIN and the home-page config table through the inherited db helper, and takes the
 * SQLite URL from GenSQLite. Each call queries afresh and keeps no state between calls.
 * GetKCControl is the one step that writes into the object passed to it instead of returning a
 * value.
 */
using System.Linq;
using System.Web;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json;


namespace API.Web.Models
{
  /// <summary>
  /// 用于存储登录用户的信息
  /// </summary>
  public class SysSettingService : ServiceBase<SysSetting>
  {

    /// <summary>
    /// Returns a new SysSetting for userCode. The user code is used only for rights, price
    /// privilege and the home page; every other value comes from global configuration rows.
    /// </summary>
    public SysSetting Set(string userCode)
    {
      SysSetting sysSetting = new SysSetting();

      //获取权限控制
      RoleFuncsService roleFuncsService = new RoleFuncsService();

      sysSetting.UserRight = roleFuncsService.SetUserRight(userCode);

      sysSetting.PricePrivilege = roleFuncsService.SetPricePrivilege(userCode);



      sysSetting.GoodsAttriName = GetAttriNameOfGoods();
      sysSetting.HomePageIndex = GetHomePage(userCode);
      sysSetting.SQLiteUrl = GenSQLite.GetUrl(GenSQLite.DBName);
      sysSetting.UseFZ = GetUseFZ();
      sysSetting.AutoCodeForShangPin = GetShangPinAutoCodeFlag();
      sysSetting.UseFJSXMore = GetFJSXControl();
      sysSetting.BillDateLimit = GetBillDateLimit();



      //库存控制
      //采购库存控制
      GetKCControl(sysSetting);

      return sysSetting;
    }

    /// <summary>
    /// Fills the PF and DB stock-control fields from ZXMAIN rows ID '5' and '3', and the verify
    /// flag from MAIN2 row '0'. The work runs inside Logger, which is given a label and an error
    /// callback.
    /// </summary>
    private void GetKCControl(SysSetting sysSetting)
    {
      Logger("库存控制", () =>
      {
        // The three TZD columns are literal 0 in the query, while FLAG15 to FLAG17 fall back to
        // '0' through ISNULL when they are NULL.
        string sql = @"SELECT 0 AS IsAlertForPFTZD,0 as CanNotSaveForPFTZD,0 as CanNotYSForPFTZD,isnull(FLAG15,'0') as IsAlertForPF,Isnull(FLAG16,'0') as CanNotSaveForPF,Isnull(FLAG17,'0') as CanNotYSForPF FROM ZXMAIN WHERE ID='5'";
        sysSetting.KCControlForPF = db.Sql(sql).QuerySingle<dynamic>();
        sql = @"SELECT BYZD5 FROM ZXMAIN WHERE ID='5'";
        int tzd = db.Sql(sql).QuerySingle<int>();
        // Only the lowest bit of BYZD5 is tested. For example, BYZD5 = 3 gives 3 & 1 = 1 and sets
        // IsAlertForPFTZD to 1, while 2 gives 0 and leaves it at 0. The other two TZD fields are
        // not changed here.
        if ((tzd & 1) > 0)
        {
          sysSetting.KCControlForPF.IsAlertForPFTZD = 1;
        }

        //入库审核
        sql = "SELECT isnull(FLAG17,'0') as KCVerifyFlagForFHD FROM dbo.MAIN2 WHERE ID = '0'";

        sysSetting.KCVerifyFlagForFHD = db.Sql(sql).QuerySingle<int>();

        //调拨库存控制
        sql = @"SELECT 0 AS IsAlertForDBTZD,0 as CanNotSaveForDBTZD,0 as CanNotYSForDBTZD,isnull(FLAG15,'0') as IsAlertForDB,Isnull(FLAG16,'0') as CanNotSaveForDB,Isnull(FLAG17,'0') as CanNotYSForDB FROM ZXMAIN WHERE ID='3'";
        sysSetting.KCControlForDB = db.Sql(sql).QuerySingle<dynamic>();
        sql = @"SELECT BYZD5 FROM ZXMAIN WHERE ID='3'";
        // Applies the same lowest-bit test as the PF block, to row '3' and the DB fields.
        int tzdDB = db.Sql(sql).QuerySingle<int>();
        if ((tzdDB & 1) > 0)
        {
          sysSetting.KCControlForDB.IsAlertForDBTZD = 1;
        }

      }, ex =>
      {

      });
    }

    private object GetAttriNameOfGoods()
    {
      // Returns the sixteen FJMC name columns of MAIN row '0' as one dynamic row.
      string sql = "SELECT FJMC1,FJMC2,FJMC3,FJMC4,FJMC5,FJMC6,FJMC7,FJMC8,FJMC9,FJMC10,FJMC11,FJMC12,FJMC13,FJMC14,FJMC15,FJMC16 FROM MAIN WHERE ID = '0'";

      var names = db.Sql(sql).QuerySingle<dynamic>();

      return names;
    }

    private int GetHomePage(string userCode)
    {
      // Looks up the home page by user code, which is passed as parameter @0.
      string sql = @"SELECT HomePageIndex FROM dbo.PrineNex_HomePageConfig WHERE UserCode = @0";

      int homePageIndex = db.Sql(sql, userCode).QuerySingle<int>();

      return homePageIndex;
    }

    private int GetUseFZ()
    {
      string sql = "select BEIZ6 from MAIN2 where ID = '0'";
      int useFZ = db.Sql(sql).QuerySingle<int>();
      return useFZ;
    }

    /// <summary>
    /// 获取商品资料是否使用自动编码
    /// </summary>
    private int GetShangPinAutoCodeFlag()
    {
      string sql = @"SELECT BEIZ14 FROM MAIN2 WHERE ID='1'";
      int AutoCodeForShangPin = db.Sql(sql).QuerySingle<int>();
      return AutoCodeForShangPin;
    }

    /// <summary>
    /// 商品辅助属性控制
    /// </summary>
    private int GetFJSXControl()
    {
      string sql = @"SELECT LFJMCE  FROM MAIN WHERE ID='0'";
      int UseFJSXMore = db.Sql(sql).QuerySingle<int>();
      return UseFJSXMore;
    }

    private dynamic GetBillDateLimit()
    {
      // Maps BEIZ14, BFLT5 and BYZD14 of ZXMAIN row 5 to DateLimit, BeforeDays and AfterDays on
      // one dynamic row.
      string sql = "select BEIZ14 AS DateLimit,BFLT5 AS BeforeDays,BYZD14 AS AfterDays from zxmain where id=5";
      var billDateLimit = db.Sql(sql).QuerySingle<dynamic>();
      return billDateLimit;
    }
  }

  /// <summary>
  /// 系统配置：此类用于存储系统相关的设置、
  /// 例如库存不足提醒
  /// </summary>
  public class SysSetting : ModelBase
  {
    /// <summary>
    /// 采购库存控制
    /// </summary>
    public dynamic KCControlForPF { get; set; }

    public dynamic KCControlForDB { get; set; }

    /// <summary>
    /// 入库审核
    /// </summary>
    public int KCVerifyFlagForFHD { get; set; }

    public dynamic PricePrivilege { get; set; }

    /// <summary>
    /// 单据日期控制
    /// </summary>
    public dynamic BillDateLimit { get; set; }

    public dynamic UserRight { get; set; }

    public dynamic GoodsAttriName { get; set; }
    /// <summary>
    /// 用户首页索引
    /// </summary>
    public int HomePageIndex { get; set; }
    /// <summary>
    /// SQLite数据库链接
    /// </summary>
    public string SQLiteUrl { get; set; }
    /// <summary>
    /// 是否启用柜台组，是否启用设置为1的时候启用，1的时候启用
    /// </summary>
    public int UseFZ { get; set; }
    /// <summary>
    /// 1为可用自动编码，0的时候为不启用，默认为0
    /// </summary>
    public int AutoCodeForShangPin { get; set; }
    /// <summary>
    /// 1为启用辅助属性多种定位的选项 0，则为启用 辅助属性一种定位的选项
    /// </summary>
    public int UseFJSXMore { get; set; }
  }
}
