/*
 * Reads stock figures from dbo.SPKCB and a stock table function, taking CKDM and SPDM codes either
 * from a RequestWrapper or as direct arguments. Each method runs one SQL string through db,
 * binding the codes positionally to @0 and @1. Row queries map results into SPKCB objects, while
 * the total queries return one summed decimal. The two GetInventory overloads run identical SQL,
 * so a change to one must be copied to the other.
 */
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
    /// <summary>
    /// 库存Service
    /// </summary>
    public class SPKCBService : ServiceBase<SPKCB>
    {
        #region 库存
        /// <summary>
        /// 库存
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetInventory(RequestWrapper request)
        {
            string ckdm = request["ckdm"];
            string spdm = request["spdm"];

            // SL_1 counts null columns as 0, so SL=10, SL1=3 and SL2=null gives 10-3+0=7. Only
            // rows with location KWDM '000' are read, and SPDM is not in the select list.
            string sql_query_spkcb = "SELECT GG1DM,GG2DM,SL,(isnull(SL, 0)-isnull(SL1, 0)+isnull(SL2, 0)) as SL_1 FROM dbo.SPKCB with (nolock) WHERE CKDM = @0 AND SPDM = @1 AND KWDM='000'";
            var list = db.Sql(sql_query_spkcb
                , ckdm, spdm)
                .QueryMany<SPKCB>();
            return list;
        }
        /// <summary>
        /// 库存
        /// </summary>
        /// <param name="ckdm"></param>
        /// <param name="spdm"></param>
        /// <returns></returns>
        public object GetInventory(string ckdm, string spdm)
        {
            // Same query as the request overload, with the codes passed directly instead of read
            // from the request.
            string sql_query_spkcb = "SELECT GG1DM,GG2DM,SL,(isnull(SL, 0)-isnull(SL1, 0)+isnull(SL2, 0)) as SL_1 FROM dbo.SPKCB with (nolock) WHERE CKDM = @0 AND SPDM = @1 AND KWDM='000'";
            var list = db.Sql(sql_query_spkcb
                , ckdm, spdm)
                .QueryMany<SPKCB>();
            return list;
        }

        /// <summary>
        /// 虚拟仓库存
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetVirtualInventory(RequestWrapper request)
        {
            string ckdm = request["ckdm"]; 
            string spdm = request["spdm"];

            // The function receives ckdm, the literal '000', spdm and '1', in that order. Rows are
            // summed per GG1DM/GG2DM pair, so rows with SL 5/SL1 1 and SL 4/SL1 0 give SL_1 = 8.
            // Without isnull, a row whose SL or SL1 is null adds nothing to the sum. SL itself is
            // not selected.
            string sql_query_spkcb =
                "SELECT SPKCB.GG1DM,SPKCB.GG2DM,SUM(SPKCB.SL-SPKCB.SL1) AS SL_1 " +
                " FROM   dbo.fun_GetCommodityStocks(@0,'000',@1,'1')    " +
                "AS SPKCB " +
                " WHERE 1=1 " +
                " GROUP BY SPKCB.GG1DM,SPKCB.GG2DM ";
            var list = db.Sql(sql_query_spkcb
                , ckdm, spdm)
                .QueryMany<SPKCB>();
            return list;
        }

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetTotalByCKDM(RequestWrapper request)
        {
            // Reads ckdm and spdm from the request and delegates to the private overload.
            return GetTotalByCKDM(request["ckdm"], request["spdm"]);
        }
        private object GetTotalByCKDM(string ckdm, string spdm)
        {
            // Sums SL over every location of the warehouse, because there is no KWDM filter, and
            // SQL SUM yields NULL when no rows match.
            string sql_query_spkcb
                = "select sum(sl) sl from dbo.SPKCB with (nolock) where CKDM = @0 AND SPDM = @1";
            var data = db.Sql(sql_query_spkcb, ckdm, spdm)
                .QuerySingle<decimal>();
            return data;
        }
        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetTotal(RequestWrapper request)
        {
            return GetTotal(request["spdm"]);
        }
        private object GetTotal(string spdm)
        {
            // Sums SL for the product across all warehouses and locations.
            string sql_query_spkcb
                = "select sum(sl) sl from dbo.SPKCB with (nolock) where SPDM = @0";
            var data = db.Sql(sql_query_spkcb, spdm)
                .QuerySingle<decimal>();
            return data;
        }
        #endregion
    }


    public class SPKCB : ModelBase
    {
        public string SPDM { get; set; }
        public string GG1DM { get; set; }
        public string GG2DM { get; set; }
        public decimal SL { get; set; }
        /// <summary>
        /// SL_1 is the computed alias from the queries above, not a stored SPKCB column.
        /// </summary>
        public decimal SL_1 { get; set; }
    }

}
