/*
 * Reads balances from YSYF, where JE is the total and JE1 the settled amount, and reports debt as
 * JE - JE1. The debt is given either per party and SFLX or summed over all rows of one SFLX.
 */
using System.Linq;
using System.Web;
using Grady.Core;
using Grady.Data;
using Grady.Utils;

namespace API.Web.Models
{
  public class YSYFService : ServiceBase<YSYF>
  {
    /// <summary>
    /// 获取 往来单位的欠款金额，如果想获取单据的欠款金额的必须要传 fzxx（辅助信息：为单据的单据唯一标识）
    /// </summary>
    /// <param name="request">请求参数，khdm：客户编码</param>
    /// <returns>JE:欠款金额，JE1:已结算金额</returns>
    public dynamic GetDebtMoney(RequestWrapper request, int sflx = 1)
    {
      string sql = @"select isnull(SUM(JE), 0) as JE, isnull(SUM(JE1), 0) as JE1 from YSYF where DM=@0 and SFLX=@1";
      YSYF entity = db.Sql(sql, request["khdm"], sflx).QuerySingle<YSYF>();

      if (!request["fzxx"].IsNull())
      {
        sql = @"select isnull(JE, 0) as JE, isnull(JE1, 0) as JE1 from YSYF where DM=@0 and SFLX=@1 and FZXX=@2";
        entity = db.Sql(sql, request["khdm"], sflx, request["fzxx"]).QuerySingle<YSYF>();
      }
      if (entity == null)
        entity = new YSYF();

      var tdm = new
      {
        JE = entity.JE - entity.JE1,
        JE1 = entity.JE1,
        DebtMoney = entity.JE - entity.JE1,
      };
      return tdm;
    }

    /// <summary>
    /// 客户欠款统计
    /// </summary>
    /// <returns>总客户欠款</returns>
    public dynamic GetTotalDebtMoneyOfCustomer()
    {
      // Totals JE - JE1 over every row with SFLX '1'.
      var sql = @"SELECT SUM(JE - JE1) DebtMoney FROM YSYF WHERE SFLX = '1'";

      var dm = db.Sql(sql).QuerySingle<decimal>();

      return dm;
    }

    /// <summary>
    /// 供应商欠款统计
    /// </summary>
    /// <returns>总供应商欠款</returns>
    public dynamic GetTotalDebtMoneyOfVendors()
    {
      // Totals JE - JE1 over every row with SFLX '0'.
      var sql = @"SELECT SUM(JE - JE1) DebtMoney FROM YSYF WHERE SFLX = '0'";

      var dm = db.Sql(sql).QuerySingle<decimal>();

      return dm;
    }
  }

  public class YSYF : ModelBase
  {
  
    /// <summary>
    /// 总金额
    /// </summary>
    public decimal JE { get; set; }

    /// <summary>
    /// 结算金额
    /// </summary>
    public decimal JE1 { get; set; }
  }
}
