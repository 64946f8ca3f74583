/*
 * Runs two supplier account queries over the VW_GHSYFMX view and the GONGHUOSHANG table, returning
 * dynamic rows. Both first split the request's rq range on 到 into rq_s and rq_e. GetWLZ sums JE1
 * and JE2 per supplier before, within and up to the end of the range, with optional supplier,
 * region-grant and supplier-grant filters. GetWLZMX lists one supplier's documents in the range,
 * each with totals summed up to its own date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Grady.Core;
using Grady.Utils;
/** GHSWLZ Service定制代码入口 **/

namespace API.Web.Models
{
    public class GHSWLZService : ServiceBase<GHSWLZ>
    {
        #region 供货商往来帐报表
        /// <summary>
        /// 供货商往来帐报表主数据查询
        /// </summary>
        public object GetWLZ(RequestWrapper request)
        {
            // rq must read start到end. Without 到 the split yields one element, and strrq[1] throws
            // IndexOutOfRangeException.
            string[] strrq = request["rq"].Split('到');
            request.SetRequestData("rq_s", strrq[0]);
            request.SetRequestData("rq_e", strrq[1]);
            db.UseSharedConnection(true);

            // Here @0 is the start date and @1 the end date, and only view rows with JZ = '1'
            // count. QC columns sum rows dated before @0, QM columns sum rows up to @1, and the
            // middle columns split rows dated within [@0,@1] by DJXZ. For example, JE1 of 100
            // before @0 plus 30 on @1 gives QCJE1 100 and QMJE1 130.
            string sql = @"SELECT GONGHUOSHANG.GHSDM ,GONGHUOSHANG.GHSMC,ISNULL(SUM(CASE WHEN VW_GHSYFMX.RQ<@0 THEN VW_GHSYFMX.JE1 ELSE 0 END ),0) AS QCJE1,
                        ISNULL(SUM(CASE WHEN VW_GHSYFMX.RQ<@0 THEN VW_GHSYFMX.JE2 ELSE 0 END ),0) AS QCJE2,
                        ISNULL(SUM(CASE WHEN VW_GHSYFMX.RQ<@0 THEN VW_GHSYFMX.JE1 ELSE 0 END )-SUM(CASE WHEN VW_GHSYFMX.RQ<@0 THEN VW_GHSYFMX.JE2 ELSE 0 END ),0) AS QCJE3,
                        ISNULL(SUM(CASE WHEN (VW_GHSYFMX.RQ>=@0 AND VW_GHSYFMX.RQ<=@1) AND VW_GHSYFMX.DJXZ='0' THEN ISNULL(VW_GHSYFMX.JE1,0) ELSE 0 END ),0) AS JSJE,
                        ISNULL(SUM(CASE WHEN (VW_GHSYFMX.RQ>=@0 AND VW_GHSYFMX.RQ<=@1) AND VW_GHSYFMX.DJXZ='2' THEN VW_GHSYFMX.JE1 ELSE NULL END ),0) AS FYJE,
                        ISNULL(SUM(CASE WHEN (VW_GHSYFMX.RQ>=@0 AND VW_GHSYFMX.RQ<=@1) AND VW_GHSYFMX.DJXZ='1' THEN VW_GHSYFMX.JE1 ELSE NULL END ),0) AS TZJE,
                        ISNULL(SUM(CASE WHEN (VW_GHSYFMX.RQ>=@0 AND VW_GHSYFMX.RQ<=@1) AND VW_GHSYFMX.DJXZ='3' THEN -VW_GHSYFMX.JE1 ELSE NULL END ),0) AS FKJE1,
                        ISNULL(SUM(CASE WHEN (VW_GHSYFMX.RQ>=@0 AND VW_GHSYFMX.RQ<=@1) AND VW_GHSYFMX.DJXZ='3' THEN VW_GHSYFMX.JE2 ELSE NULL END ),0) AS FKJE2,
                        ISNULL(SUM(CASE WHEN (VW_GHSYFMX.RQ>=@0 AND VW_GHSYFMX.RQ<=@1) AND VW_GHSYFMX.DJXZ='3' THEN VW_GHSYFMX.JE2-VW_GHSYFMX.JE1 ELSE NULL END ),0) AS FKJE,
                        ISNULL(SUM(CASE WHEN VW_GHSYFMX.RQ<=@1 THEN ISNULL(VW_GHSYFMX.JE1,0) ELSE 0 END ),0) AS QMJE1,
                        ISNULL(SUM(CASE WHEN VW_GHSYFMX.RQ<=@1 THEN VW_GHSYFMX.JE2 ELSE 0 END ),0) AS QMJE2,
                        ISNULL(SUM(CASE WHEN VW_GHSYFMX.RQ<=@1 THEN ISNULL(VW_GHSYFMX.JE1,0) ELSE 0 END )-SUM(CASE WHEN VW_GHSYFMX.RQ<=@1 THEN ISNULL (VW_GHSYFMX.JE2,0) ELSE 0 END ),0) AS QMJE3  ,
                        0 AS DJJE,0 AS CDJE,0 AS JYJE , GONGHUOSHANG.GHSBZJ FROM  VW_GHSYFMX RIGHT JOIN GONGHUOSHANG ON VW_GHSYFMX.GHSDM=GONGHUOSHANG.GHSDM 
                        WHERE VW_GHSYFMX.JZ='1'";

            string groupby = " GROUP BY GONGHUOSHANG.GHSDM,GONGHUOSHANG.GHSMC,GONGHUOSHANG.GHSBZJ";
            // Each optional filter takes args.Count as its placeholder before adding its value.
            // With dm1 and both grant filters set, the placeholders become @2, @3 and @4.
            var args = new List<object> { request["rq_s"], request["rq_e"] };
            if (!ValidateHelper.IsNull(request["dm1"]))
            {
                sql += string.Format(" AND GONGHUOSHANG.GHSDM = @{0}", args.Count);
                args.Add(request["dm1"]);
            }

            //授权区域
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                // Applies only when allareas is given and equals "0"; otherwise every region is
                // kept.
                sql += string.Format(@" and Exists(select top 1 1 from USERQY where USERQY.USERID=@{0} and USERQY.QYDM=GONGHUOSHANG.QYDM)", args.Count);
                args.Add(request["usercode"]);
            }

            //授权供货商
            if (!ValidateHelper.IsNull(request["allvendors"]) && request["allvendors"] == "0")
            {
                //购货供货商
                sql += string.Format(@" and Exists(select top 1 1 from USERGHS where USERGHS.USERID=@{0} and USERGHS.GHSDM=GONGHUOSHANG.GHSDM)", args.Count);
                // Adds usercode again at its own index, because each placeholder needs its own
                // value.
                args.Add(request["usercode"]);
            }

            var list = db.Sql(sql + groupby, args.ToArray()).QueryMany<dynamic>();
            return list;
        }

        /// <summary>
        ///  供货商往来明细帐报表主数据查询
        /// </summary>
        public object GetWLZMX(RequestWrapper request)
        {
            string[] strrq = request["rq"].Split('到');
            request.SetRequestData("rq_s", strrq[0]);
            request.SetRequestData("rq_e", strrq[1]);
            db.UseSharedConnection(true);

            // Here @0 is GHSDM, @1 the start date and @2 the end date. For each document row T,
            // the subqueries sum all JZ = '1' rows of that supplier dated before T.RQ (QC) or up
            // to T.RQ (QM). With no earlier rows, the QC columns come back NULL rather than 0.
            string sql = @"SELECT RQ,DJXH,DJBH,DJMC,LXDJ,T.BZ,(SELECT SUM(JE1) FROM VW_GHSYFMX 
                        WHERE VW_GHSYFMX.GHSDM=@0 AND VW_GHSYFMX.GHSDM=@0 AND RQ<T.RQ  AND VW_GHSYFMX.JZ='1' ) AS QCJE1,
                        (SELECT SUM(JE2) FROM VW_GHSYFMX WHERE VW_GHSYFMX.GHSDM=@0 AND RQ<T.RQ  AND VW_GHSYFMX.JZ='1' ) AS QCJE2,
                        (SELECT SUM(JE1)-SUM(JE2) FROM VW_GHSYFMX WHERE VW_GHSYFMX.GHSDM=@0 AND RQ<T.RQ  AND VW_GHSYFMX.JZ='1' ) AS QCJE3,
                        SUM(CASE WHEN DJXZ='0' THEN JE1 ELSE NULL END ) AS JSJE,
                        SUM(CASE WHEN DJXZ='2' THEN JE1 ELSE NULL END ) AS FYJE,
                        SUM(CASE WHEN DJXZ='1' THEN JE1 ELSE NULL END ) AS TZJE,
                        SUM(CASE WHEN DJXZ='3' THEN -JE1 ELSE NULL END ) AS FKJE1,
                        SUM(CASE WHEN DJXZ='3' THEN JE2 ELSE NULL END ) AS FKJE2,
                        SUM(CASE WHEN DJXZ='3' THEN JE2-JE1 ELSE NULL END ) AS FKJE,
                        (SELECT SUM(JE1) FROM VW_GHSYFMX 
                        WHERE VW_GHSYFMX.GHSDM=@0 AND RQ<=T.RQ  AND VW_GHSYFMX.JZ='1' ) AS QMJE1,
                        (SELECT SUM(JE2) FROM VW_GHSYFMX WHERE VW_GHSYFMX.GHSDM=@0 AND RQ<=T.RQ  AND VW_GHSYFMX.JZ='1' ) AS QMJE2,
                        (SELECT SUM(JE1)-SUM(JE2) FROM VW_GHSYFMX WHERE VW_GHSYFMX.GHSDM=@0 AND RQ<=T.RQ  AND VW_GHSYFMX.JZ='1' ) AS QMJE3  ,
                        0 AS DJJE,0 AS CDJE,0 AS JYJE FROM  VW_GHSYFMX AS T  ,GONGHUOSHANG WHERE  T.GHSDM=GONGHUOSHANG.GHSDM  AND T.JZ='1' AND T.RQ>=@1 
                        AND T.RQ<=@2 AND GONGHUOSHANG.GHSDM=@0 GROUP BY  RQ,DJXH,DJBH,DJMC,LXDJ,T.BZ";
            // Arguments map in order to @0, @1 and @2. Unlike GetWLZ, no region or supplier grant
            // filter is added.
            var list = db.Sql(sql, request["GHSDM"], request["rq_s"], request["rq_e"]).QueryMany<dynamic>();
            return list;
        }
        #endregion
    }
}
