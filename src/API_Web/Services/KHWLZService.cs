/*
 * Builds two reports for the rq range, which arrives as one string with the two dates joined by 到.
 * GetWLZ writes per-KHDM opening, in-range and closing amounts from VW_KHYSMX_PM, plus FHJE and
 * THJE totals, into a uniquely named ## temp table. It then pages and totals that table through
 * ParamQuery. GetWLZMX has the procedure P_REPTKHWLLSZ_ALL fill another temp table, then reads its
 * detail rows and totals. Both methods switch on the shared connection before the temp table
 * exists, so the later reads and the DROP reach it.
 */
using System;
using System.Linq;
using System.Web;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;
using Grady.Utils;
using Grady.Core;
using Grady.Data;
using API.Web.Models;


namespace API.Web.Models
{
    public class KHWLZService : ServiceBase<ModelBase>
    {
        /// <summary>计算客户往来账</summary>
        /// <param name="request"></param>
        /// <returns>客户往来账</returns>
        public dynamic GetWLZ(RequestWrapper request)
        {
            //为了保持以前的接口兼容,接收到的参数里散列看为了，接收日期进行切开处理
            string[] rqs = request["rq"].Split("到".ToCharArray());
            // rq must contain 到: for "A到B" the split yields A and B, stored as rq_s and rq_e.
            // Without the separator, rqs has one element and reading rqs[1] throws
            // IndexOutOfRangeException.
            request.SetRequestData("rq_s", rqs[0]);
            request.SetRequestData("rq_e", rqs[1]);

            //>期初业务 <start_end
            //=期内业务 >= start <=end
            //<期末业务 >end
            db.UseSharedConnection(true);

            #region 获取所有客户的发货金额

            //获取所有客户的发货金额
            string sqlXSFH = @"SELECT XHJSD.DM1 AS KHDM, SUM(ISNULL(XHJSDMP.JE, 0)) AS FHJE FROM XHJSD 
                                         LEFT JOIN XHJSDMP ON DBO.XHJSD.DJBH = DBO.XHJSDMP.DJBH 
                                         WHERE XHJSDMP.DJXZ IN ( '0', '2', '4', '6', '8', 'A','C' ) AND (XHJSD.RQ >= @0 AND XHJSD.RQ <= @1) GROUP BY DM1
                                         UNION ALL 
                                         SELECT HXHJSD.DM1 AS KHDM, SUM(ISNULL(HXHJSDMM.JE, 0)) AS FHJE FROM HXHJSD 
                                         LEFT JOIN HXHJSDMM ON DBO.HXHJSD.DJBH = DBO.HXHJSDMM.DJBH
                                         WHERE HXHJSDMM.DJXZ = '0' AND (HXHJSD.RQ >= @0 AND HXHJSD.RQ <= @1) GROUP BY DM1
                                         UNION ALL 
                                         SELECT HXHJSD.DM1 AS KHDM, SUM(ISNULL(HXHJSDMF.JE, 0)) AS FHJE FROM HXHJSD 
                                         LEFT JOIN HXHJSDMF ON DBO.HXHJSD.DJBH = DBO.HXHJSDMF.DJBH 
                                         WHERE HXHJSDMF.DJXZ = '0' AND ( HXHJSD.RQ >= @0 AND HXHJSD.RQ <= @1) GROUP BY DM1
                                         UNION ALL 
                                         SELECT DXJSD.DM1 AS KHDM, SUM(ISNULL(DXJSDMP.JE, 0)) AS FHJE FROM DXJSD 
                                         LEFT JOIN DXJSDMP ON DBO.DXJSD.DJBH = DBO.DXJSDMP.DJBH 
                                         WHERE DXJSDMP.DJXZ = '1' AND ( DXJSD.RQ >= @0 AND DXJSD.RQ <= @1) GROUP BY DM1";




            #endregion

            #region 获取所有客户的退货金额
            //获取所有客户的退货金额
            String sqlXSTH = String.Format(@"SELECT XHJSD.DM1 AS KHDM, SUM(ISNULL(XHJSDMP.JE, 0)) AS THJE FROM XHJSD 
                                         LEFT JOIN XHJSDMP ON XHJSD.DJBH = XHJSDMP.DJBH 
                                         WHERE XHJSDMP.DJXZ IN ( '1', '3', '5', '7', '9', 'B' ) AND ( XHJSD.RQ >= @0 AND XHJSD.RQ <= @1) GROUP BY DM1 
                                         UNION ALL 
                                         SELECT HXHJSD.DM1 AS KHDM, SUM(ISNULL(HXHJSDMM.JE, 0)) AS THJE FROM HXHJSD
                                         LEFT JOIN HXHJSDMM ON HXHJSD.DJBH = HXHJSDMM.DJBH 
                                         WHERE HXHJSDMM.DJXZ = '1' AND ( HXHJSD.RQ >= @0 AND HXHJSD.RQ <= @1) GROUP BY DM1 
                                         UNION ALL
                                         SELECT HXHJSD.DM1 AS KHDM, SUM(ISNULL(HXHJSDMF.JE, 0)) AS THJE FROM HXHJSD 
                                         LEFT JOIN HXHJSDMF ON HXHJSD.DJBH = HXHJSDMF.DJBH 
                                         WHERE HXHJSDMF.DJXZ = '1' AND ( HXHJSD.RQ >= @0 AND HXHJSD.RQ <= @1) GROUP BY DM1
                                         UNION ALL
                                         SELECT DXJSD.DM1 AS KHDM, SUM(ISNULL(DXJSDMP.JE, 0)) AS THJE FROM DXJSD 
                                         LEFT JOIN DXJSDMP ON DXJSD.DJBH = DXJSDMP.DJBH
                                         WHERE DXJSDMP.DJXZ = '2' AND (DXJSD.RQ >= @0 AND DXJSD.RQ <= @1) GROUP BY DM1", request["rq_s"], request["rq_e"]);


            #endregion

            #region 获取所有客户往来账

            // Global ## temp table named with the 32 uppercase hex digits of a new Guid, so
            // concurrent calls each get their own table. It is created by one command and read and
            // dropped by later ones.
            String tmpTableName = String.Format("##BSTempTableName{0}", Guid.NewGuid().ToString("N").ToUpper());

            // One row per KHDM/KHMC. Rows with RQ before @0 (rq_s) feed the opening QC columns,
            // rows from @0 to @1 are split by DJXZ into the period columns, and rows up to @1 feed
            // the closing QM columns. Each balance is the JE1 sum minus the JE2 sum: JE1 100 and
            // JE2 30 before rq_s give QCYS 100, QCJY 30 and QCQK 70. YSSK negates JE1, so SKJE
            // equals JYSK + YSSK. F and T supply the FHJE and THJE sums, also bounded by @0 and
            // @1. Only KEHU rows with TZSY '0' count.
            String sql = @"SELECT KEHU.KHDM,KEHU.KHMC,
                                      SUM(CASE WHEN VW_KHYSMX_PM.RQ < @0 THEN VW_KHYSMX_PM.JE1 ELSE 0 END) AS QCYS,
                                      SUM(CASE WHEN VW_KHYSMX_PM.RQ < @0 THEN VW_KHYSMX_PM.JE2 ELSE 0 END) AS QCJY,
                                      SUM(CASE WHEN VW_KHYSMX_PM.RQ < @0 THEN VW_KHYSMX_PM.JE1 ELSE 0 END)-SUM(CASE WHEN VW_KHYSMX_PM.RQ < @0 THEN VW_KHYSMX_PM.JE2 ELSE 0 END) AS QCQK,
                                      SUM(CASE WHEN ( VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1) AND ( VW_KHYSMX_PM.DJXZ = '0' OR VW_KHYSMX_PM.DJXZ = '5' OR VW_KHYSMX_PM.DJXZ = '11') THEN VW_KHYSMX_PM.JE1 ELSE 0 END) AS JSJE,
                                      ISNULL(F.FHJE, 0) FHJE, ISNULL(T.THJE, 0) THJE,
                                      SUM(CASE WHEN (VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1) AND VW_KHYSMX_PM.DJXZ = '2' THEN VW_KHYSMX_PM.JE1 ELSE 0 END) AS FYJE,
                                      SUM(CASE WHEN (VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1) AND VW_KHYSMX_PM.DJXZ = '1' THEN VW_KHYSMX_PM.JE1 ELSE 0 END) AS TZJE,
                                      SUM(CASE WHEN (VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1 ) AND VW_KHYSMX_PM.DJXZ = '3' THEN -VW_KHYSMX_PM.JE1 ELSE 0 END) AS YSSK,
                                      SUM(CASE WHEN (VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1 ) AND VW_KHYSMX_PM.DJXZ = '3' THEN VW_KHYSMX_PM.JE2 ELSE 0  END) AS JYSK,
                                      SUM(CASE WHEN (VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1 ) AND VW_KHYSMX_PM.DJXZ = '3' THEN VW_KHYSMX_PM.JE2 ELSE 0 END) - SUM(CASE WHEN ( VW_KHYSMX_PM.RQ >= @0 AND VW_KHYSMX_PM.RQ <= @1 ) AND VW_KHYSMX_PM.DJXZ = '3' THEN VW_KHYSMX_PM.JE1 ELSE 0 END) AS SKJE,
                                      SUM(CASE WHEN VW_KHYSMX_PM.RQ <= @1 THEN VW_KHYSMX_PM.JE1 ELSE 0 END) AS QMYS,
                                      SUM(CASE WHEN VW_KHYSMX_PM.RQ <= @1 THEN VW_KHYSMX_PM.JE2  ELSE 0 END) AS QMJY,
                                      SUM(CASE WHEN VW_KHYSMX_PM.RQ <= @1 THEN VW_KHYSMX_PM.JE1  ELSE 0 END) - SUM(CASE WHEN VW_KHYSMX_PM.RQ <= @1 THEN VW_KHYSMX_PM.JE2 ELSE 0 END) AS QMQK into " + tmpTableName + @" FROM VW_KHYSMX_PM 
                                      INNER JOIN KEHU ON VW_KHYSMX_PM.KHDM= KEHU.KHDM 
                                      LEFT JOIN (" + sqlXSFH + @") AS F ON VW_KHYSMX_PM.KHDM = F.KHDM LEFT JOIN (" + sqlXSTH + @") AS T ON VW_KHYSMX_PM.KHDM = T.KHDM WHERE KEHU.TZSY = '0'";

            // Positional parameters: rq_s is @0 and rq_e is @1. Each optional filter below takes
            // @{sqlParams.Count} just before adding its value, so placeholder numbers match list
            // positions; with qddm and khdm both set they become @2 and @3.
            List<object> sqlParams = new List<object> { request["rq_s"], request["rq_e"] };

            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                sql += String.Format(" AND KEHU.QDDM = @{0}", sqlParams.Count);
                sqlParams.Add(request["qddm"]);
            }
            if (!ValidateHelper.IsNull(request["khdm"]))
            {
                sql += String.Format(" AND KEHU.KHDM = @{0} ", sqlParams.Count);
                sqlParams.Add(request["khdm"]);
            }
            //权限
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                // When allareas is "0", only customers whose QYDM is linked to usercode in USERQY
                // are kept; any other value, or none, adds no area restriction.
                sql += String.Format(" and Exists(select top 1 1 from USERQY where USERQY.USERID=@{0} and USERQY.QYDM=KEHU.QYDM)", sqlParams.Count);
                sqlParams.Add(request["usercode"]);
            }
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                // Same rule for allcustomers through USERKH. If both restrictions apply, usercode
                // is added twice under two placeholder numbers.
                sql += String.Format(" and Exists(select top 1 1 from USERKH where USERKH.USERID=@{0} and USERKH.KHDM=KEHU.KHDM)", sqlParams.Count);
                sqlParams.Add(request["usercode"]);
            }

            if (!ValidateHelper.IsNull(request["fzxx"]))
            {
                // fzxx is bound as a parameter here, not spliced in as text.
                sql += String.Format(" and FZXX=@{0}", sqlParams.Count);
                sqlParams.Add(request["fzxx"]);
            }

            // T.THJE and F.FHJE are selected without an aggregate, so they must appear in the
            // GROUP BY with the customer columns.
            String sqlNoSummary = @" group by KEHU.KHDM, KEHU.KHMC, T.THJE, F.FHJE";

            #region---为了增加查询条件解决 合计是否前提问题
            // Runs the SELECT ... INTO, creating and filling the temp table. The filters are
            // already applied inside it, so the paging and totals below see only matching
            // customers.
            db.Sql(sql + sqlNoSummary, sqlParams.ToArray()).Execute();

            // Paging settings: the select list mirrors the temp table's columns and results
            // default to KHDM ascending. The from element is left empty and filled in below.
            String sSetting = @"<settings defaultOrderBy='KHDM Asc'>
                            <select>
                                 KHDM,KHMC,QCYS,QCJY,QCQK,JSJE,FHJE,THJE,FYJE,TZJE,YSSK,JYSK,SKJE,QMYS,QMJY,QMQK
                            </select>
                            <from>
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(sSetting);

            ParamQuery pq = request.ToParamQuery();
            // Points the generated query at the temp table in place of the settings' empty from
            // element.
            pq.From(tmpTableName);
            // ISNULL around each SUM makes the totals 0 rather than NULL when the temp table has
            // no rows.
            String sqlSummary = "Isnull(sum(QCYS),0) AS QCYS,Isnull(sum(QCJY),0) AS QCJY,Isnull(sum(QCQK),0) AS QCQK,Isnull(sum(JSJE),0) AS JSJE,Isnull(sum(FHJE),0) AS FHJE,Isnull(sum(THJE),0) AS THJE,Isnull(sum(FYJE),0) AS FYJE,Isnull(sum(TZJE),0) AS TZJE,Isnull(sum(YSSK),0) AS YSSK,Isnull(sum(JYSK),0) AS JYSK,Isnull(sum(SKJE),0) AS SKJE,Isnull(sum(QMYS),0) AS QMYS,Isnull(sum(QMJY),0) AS QMJY,Isnull(sum(QMQK),0) AS QMQK";

            pq.Summary(sqlSummary);

            var result = base.GetDynamicListWithPaging(pq);
            // The table is dropped only after the paged result is fetched. The tempdb sysobjects
            // check keeps the DROP from failing if the table is already gone.
            sql = String.Format("IF (EXISTS(SELECT TOP 1 1 FROM tempdb.dbo.sysobjects WHERE name='{0}')) DROP TABLE {0}", tmpTableName);
            db.Sql(sql).Execute();

            return result;
            #endregion
            #endregion
        }

        /// <summary>计算客户往来账明细</summary>
        /// <param name="request"></param>
        /// <returns>客户往来账明细</returns>
        public dynamic GetWLZMX(RequestWrapper request)
        {
            //为了保持以前的接口兼容,接收到的参数里散列看为了，接收日期进行切开处理
            string[] rqs = request["rq"].Split("到".ToCharArray());
            // Same "A到B" split as GetWLZ, with the same exception when 到 is missing.
            request.SetRequestData("rq_s", rqs[0]);
            request.SetRequestData("rq_e", rqs[1]);

            //>期初业务 <start_end
            //=期内业务 >= start <=end
            //<期末业务 >end

            //##PRO_ 前缀加随机串作为临时表名，每次请求唯一
            string tmpTableName = String.Format("##PRO_{0}", Guid.NewGuid().ToString("N").Substring(0, 21).ToUpper());
            // The shared connection is switched on before the procedure runs, so the table it
            // fills stays reachable for the two SELECTs and the DROP.
            db.UseSharedConnection(true);
            string keywords = "";
            if (!ValidateHelper.IsNull(request["fzxx"]))
            {
                // fzxx reaches the procedure as SQL text, so its single quotes are doubled: a'b
                // becomes (FZXX='a''b'). Without fzxx the procedure gets an empty string.
                keywords = String.Format("(FZXX='{0}')", request["fzxx"].Replace("'", "''"));
            }
            string sql = "EXEC P_REPTKHWLLSZ_ALL @0,@1,@2,@3,@4,@5,@6,@7,@8,@9,@10,@11";
            // Arguments map by position: @0 khdm, @1 rq_s, @2 rq_e, @9 the temp table name and @11
            // the keyword filter, with fixed literals in the other slots.
            db.Sql(sql, request["khdm"], request["rq_s"], request["rq_e"], "0", "1", "1", "0", "1", "", tmpTableName, "0", keywords).Execute();

            // Detail rows come back ordered by KHDM, with SPMC renamed DJMC.
            sql = string.Format("SELECT NOID,DJLX,RQ,DJBH,YDJH,SPMC AS DJMC,SL,JE_DEC,JE_ADD,JE_JYSK,ZJE,QMJE3 FROM {0} ORDER BY KHDM", tmpTableName);
            var objs = db.Sql(sql).QueryMany<object>();
            sql = string.Format("SELECT sum(SL) as SL,sum(JE_ADD) as JE_ADD,sum(ZJE) as ZJE FROM {0}", tmpTableName);
            // There is no ISNULL here, so with no detail rows the three sums come back as NULL.
            var summary = db.Sql(sql).QuerySingle<object>();
            var ret = new { detail = objs, summary = summary };
            //---临时表仅仅是本次共享连接有效
            sql = string.Format("IF (EXISTS(SELECT TOP 1 1 FROM tempdb.dbo.sysobjects WHERE name='{0}')) DROP TABLE {0}", tmpTableName);

            // Dropped after both reads; the tempdb check keeps the DROP from failing if the
            // procedure did not create the table.
            db.Sql(sql).Execute();

            return ret;
        }
    }
}
