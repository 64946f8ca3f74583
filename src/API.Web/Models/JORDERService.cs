/*
 * Reads and writes the JORDER header and JORDERMX detail tables and turns a JORDER bill into a new
 * JSEND/JSENDMX bill. GetDetails and GetDetailsOfGoods return the bill's lines grouped by SPDM,
 * and GetDetailsByGoods lists each SPDM/GG1DM/GG2DM line that still has quantity left, with linked
 * JSEND and stock figures. EditJS looks up the debt amount and a new JA2 key, then does all its
 * writes in one transaction on db: the header, then the chosen lines, then removing empty lines,
 * then recomputing totals. Edit goes through the base class with XML table settings, and the two
 * OnBefor hooks assign the JA1 key and DJBH. Results and errors go to the shared Msg object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    public partial class JORDERService : ServiceBase<JORDER>
    {
        /// <summary>
        /// Needs "dm1" in the request for the debt amount and "djbh" for the goods lines.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic data = new System.Dynamic.ExpandoObject();
            data.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            data.DetailsOfGoods = GetDetailsOfGoods(request);
            // Receipt and cost details are set to null, so these members exist on the result but
            // carry no data.
            data.DetailsOfReceipt = null;
            data.DetailsOfCost = null;
            return data;
        }

        /// <summary>
        /// Builds a two-level list with one OrderFirst per distinct SPDM/SPMC/ZJF key, each holding
        /// that product's detail rows.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> OrderFirstList = new List<OrderFirst>();

            // The inner joins drop any detail row whose SPDM, GG1DM or GG2DM has no match in
            // SHANGPIN, GuiGe1 or GuiGe2. A null HH reads as 0, and SL_2N is SL minus SL_2, with a
            // null SL_2 counted as 0.
            var sql = @"select JORDERMX.DJBH, JORDERMX.MIBH, Isnull(JORDERMX.HH,0) as HH,JORDERMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        JORDERMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, JORDERMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        JORDERMX.CKJ, JORDERMX.ZK, JORDERMX.DJ, JORDERMX.DJ_1, JORDERMX.DJ_2, JORDERMX.DJ_3,
                        JORDERMX.SL, isnull(JORDERMX.SL_1,0) AS SL_1, isnull(JORDERMX.SL_2,0) AS SL_2,(JORDERMX.SL-IsNull(JORDERMX.SL_2, 0)) as SL_2N,
                        JORDERMX.JE, JORDERMX.BZJE,
                        JORDERMX.BZ from JORDERMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON JORDERMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON JORDERMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON JORDERMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE JORDERMX.DJBH = @0 
                        Order By JORDERMX.HH,JORDERMX.SPDM,JORDERMX.GG1DM,JORDERMX.GG2DM";

            // @0 is bound to request["djbh"], so only lines of that bill come back.
            List<OrderDetails> DetailsOfGoods = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // LINQ-to-objects grouping keeps groups in the order their first row appears, so
            // products follow the SQL ordering by HH. For example, two rows of one SPDM with SL 3
            // and 5 and JE 30 and 50 become a single group with SL 8 and JE 80.
            var rows =
                from details in DetailsOfGoods
                group details by new { details.SPDM, details.SPMC, details.ZJF } into grouping
                select new
                {
                    grouping.Key.SPDM,
                    grouping.Key.SPMC,
                    grouping.Key.ZJF,
                    SL = grouping.Sum(details => details.SL),
                    JE = grouping.Sum(details => details.JE)
                };

            foreach (var row in rows)
            {
                // Details scans the full row list again for the same SPDM and sorts it by GG1DM,
                // then GG2DM, which replaces the HH-first order from the query.
                OrderFirst of = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF,
                    Details = DetailsOfGoods.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList()
                };

                OrderFirstList.Add(of);
            }

            return OrderFirstList;
        }

        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // SLL counts JSEND rows linked by LXDJ with YS='0' and is the same on every row. SL_1N
            // sums linked JSEND lines with JZ='1', JS='0' and SP='0'. SL_3 and SL_3N are stock SL
            // and SL minus SL1 at location '000'.
            var sql = @"SELECT DISTINCT JORDERMX.DJBH,JORDERMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM JSEND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, JORDERMX.GG1DM,JORDERMX.GG2DM, ISNULL(SUM(JORDERMX.SL),0) AS SL,ISNULL(SUM(JORDERMX.SL_1),0) AS SL_1,ISNULL(SUM(JORDERMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(JSENDMX.SL) FROM JSEND,JSENDMX WHERE JSEND.DJBH=JSENDMX.DJBH AND JSEND.JZ='1' AND JSEND.JS='0' AND JSEND.SP='0'  AND JSENDMX.SPDM=JORDERMX.SPDM AND JSEND.LXDJ=@0 AND JSENDMX.GG1DM=JORDERMX.GG1DM AND JSENDMX.GG2DM=JORDERMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=JORDERMX.SPDM AND SPKCB.GG1DM=JORDERMX.GG1DM AND SPKCB.GG2DM=JORDERMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=JORDERMX.SPDM AND SPKCB.GG1DM=JORDERMX.GG1DM AND SPKCB.GG2DM=JORDERMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(JORDERMX.SL),0)-ISNULL(SUM(JORDERMX.SL_2),0) as SL_2N  FROM JORDERMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE JORDERMX.SPDM=SHANGPIN.SPDM AND JORDERMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM JORDERMX  A WHERE DJBH=JORDERMX.DJBH AND SPDM=JORDERMX.SPDM AND GG1DM=JORDERMX.GG1DM AND GG2DM=JORDERMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY JORDERMX.DJBH,JORDERMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,JORDERMX.GG1DM,JORDERMX.GG2DM 
                        ";
            return db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<dynamic>();
        }

        /// <summary>
        /// Creates one JSEND bill from JORDER bill "djbh". The customer code, the debt and the new
        /// JA2 key are read before any write, and a duplicate key returns an error without touching
        /// the database. The bill number is returned together with Msg whether the transaction
        /// committed or rolled back.
        /// </summary>
        public dynamic EditJS(JObject data)
        {
            string jsendBillNo;
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            // gentype picks both the SELECT built below and the rule for each line's SL; values 0,
            // 8 and 9 insert no lines.
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            // 处理商品列表
            dynamic spList = data.Value<dynamic>("spArr");
            var sql = "SELECT DM1 FROM dbo.JORDER WHERE DJBH = @0";
            string khdm = db.Sql(sql, djbh).QuerySingle<string>(); // 客户代码
            var f = RequestWrapper.Instance().SetRequestData("dm1", khdm);
            // The debt is read once, outside the transaction, and written into JE_2 of the new
            // header.
            decimal scqk = GetDebtMoney(f); // 获取客户欠款
            // Uniqueness is checked only when the key is generated, not again at insert time.
            var id = GetNewKey("JA2", "JSEND");
            if (!id.Item1) return GenRet.Error(id.Item2, "");
            jsendBillNo = id.Item2;

            Logger("进货订单执行", () =>
            {
                // Every statement from here until Commit, or until the error handler's Rollback,
                // runs in one transaction.
                db.UseTransaction(true);
                #region 添加进货记录头表
                // Copies header fields from JORDER @7 (djbh) and stores that bill number in LXDJ
                // as the link back. DM2 is set to ckdm, DM2_1 to '000', and all status flags to 0.
                // Quantity and amount totals start at 0 and are filled in by the UPDATE at the
                // end.
                sql = @"INSERT INTO JSEND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4, DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4, DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.JORDER WHERE DJBH = @7";
                db.Sql(sql, jsendBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime(), djbh).Execute();
                #endregion
                #region 添加进货记录明细表
                // Line template where @1 becomes SL and @2 becomes SL_1, and the other fields are
                // copied from the matching JORDERMX rows. If several order rows match one SKU,
                // each is copied with the same quantities.
                sql = @"INSERT INTO JSENDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM JORDERMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";

                // Tag is 1 when any JSEND row has LXDJ equal to djbh, and reads as 0 when no row
                // is found. The count runs inside the transaction after the header insert, so the
                // header just written, whose LXDJ is djbh, is included.
                var checkSql = @"SELECT TOP 1 1 A FROM JSEND WHERE LXDJ = @0";
                int Tag = db.Sql(checkSql, djbh).QuerySingle<int>();
                // Correlated subqueries over linked JSEND lines for the same SKU. SL_3 sums lines
                // whose header has JZ='1', and SL_4 sums those with YS='1'; both require JS='0'
                // and SP='0'.
                string SL_3 = @"(SELECT SUM(JSENDMX.SL) FROM JSEND, JSENDMX WHERE JSEND.DJBH=JSENDMX.DJBH AND JSEND .JZ='1' AND JSEND.JS='0' AND JSEND.SP='0' AND JSENDMX.GG1DM = JORDERMX.GG1DM AND JSENDMX.GG2DM = JORDERMX.GG2DM AND JSEND.LXDJ = @0 AND JSENDMX.SPDM = JORDERMX.SPDM )";
                string SL_4 = @"(SELECT SUM(JSENDMX.SL) FROM JSEND, JSENDMX WHERE JSEND.DJBH=JSENDMX.DJBH AND JSEND .YS='1' AND JSEND.JS='0' AND JSEND.SP='0' AND JSENDMX.GG1DM = JORDERMX.GG1DM AND JSENDMX.GG2DM = JORDERMX.GG2DM AND JSEND.LXDJ = @0 AND JSENDMX.SPDM = JORDERMX.SPDM )";
                checkSql = "SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                int flag13 = db.Sql(checkSql).QuerySingle<int>();
                // When FLAG13 in MAIN2 row '3' is 1, the YS-based sum replaces the JZ-based one as
                // SL_3.
                if (flag13 == 1)
                {
                    SL_3 = SL_4;
                }
                // With no linked JSEND, the literal "0" makes SL_3 zero in the query.
                if (Tag == 0)
                {
                    SL_3 = "0";
                }
                string select = "";
                // Gentype 3 adds SL_4 as stock SL in warehouse @4 at location '000', and 4 uses SL
                // minus SL1 instead. Gentype 5 sets SL_4 to SL minus SL_2 minus the YS-based sum.
                // Gentype 6 adds that same SL_4 plus SL_5 as stock SL minus SL1.
                switch (gentype)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 8:
                    case 9:
                        select = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3:
                        select = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_3 + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ ,(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = JORDERMX.SPDM 
                            AND SPKCB.GG1DM = JORDERMX.GG1DM AND SPKCB.GG2DM = JORDERMX.GG2DM AND SPKCB.CKDM = @4 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4:
                        select = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_3 + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = JORDERMX.SPDM 
                            AND SPKCB.GG1DM = JORDERMX.GG1DM AND SPKCB.GG2DM = JORDERMX.GG2DM  AND SPKCB.CKDM=@4 AND SPKCB.KWDM = '000') AS SL_4 ";
                        break;
                    case 5:
                        select = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_3 + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + SL_4 + ",0) AS SL_4 ";
                        break;
                    case 6:
                        select = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_3 + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + SL_4 + @",0) AS SL_4  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = JORDERMX.SPDM 
                            AND SPKCB.GG1DM = JORDERMX.GG1DM AND SPKCB.GG2DM = JORDERMX.GG2DM  AND SPKCB.CKDM =@4 AND SPKCB.KWDM = '000') AS SL_5 ";
                        break;
                    case 7:
                        select = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    default:
                        break;
                }
                // Applied only to the new bill, this removes lines whose SL is null or at most 0.
                string deleteSql = @"DELETE FROM JSENDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                foreach (dynamic i in spList)
                {
                    string SPDM = (string)i.SPDM;
                    string GG1DM = (string)i.GG1DM;
                    string GG2DM = (string)i.GG2DM;
                    string querySql = select + @" FROM JORDERMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";
                    // Parameters bind @0 djbh, @1 SPDM, @2 GG1DM, @3 GG2DM and @4 ckdm; @4 is only
                    // referenced by the gentype 3, 4 and 6 column lists.
                    dynamic de = db.Sql(querySql, djbh, SPDM, GG1DM, GG2DM, ckdm).QuerySingle<dynamic>();
                    decimal Dsl = 0;
                    decimal Dsl_2 = 0;
                    decimal Dsl_4 = 0;
                    decimal Dsl_5 = 0;
                    decimal slTotal = de.SL == null ? 0 : de.SL;
                    decimal sl1Total = de.SL_1 == null ? 0 : de.SL_1;
                    decimal sl2Total = de.SL_2 == null ? 0 : de.SL_2;
                    decimal sl3Total = de.SL_3 == null ? 0 : de.SL_3;
                    if (de != null)
                    {
                        // For example, SL 10, SL_1 2, SL_2 3 and SL_3 4 give Dsl 8 and Dsl_2 3.
                        Dsl = slTotal - sl1Total;
                        Dsl_2 = slTotal - sl2Total - sl3Total;
                    }
                    // Every insert passes Dsl_2 as the new line's SL_1; only the SL argument
                    // differs between cases.
                    switch (gentype)
                    {
                        case 0:
                        case 8:
                            break;
                        case 1:
                            // Gentype 1 uses SL minus SL_1 as the line quantity.
                            db.Sql(sql, jsendBillNo, Dsl, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            break;
                        case 2:
                            db.Sql(sql, jsendBillNo, Dsl_2, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            break;
                        case 3:
                        // The quantity is the smaller of Dsl_2 and stock: Dsl_2 3 with stock 2
                        // gives SL 2, and with stock 5 gives SL 3.
                        case 4:
                            if (de != null)
                            {
                                Dsl_4 = de.SL_4 == null ? 0 : de.SL_4;
                            }
                            if (Dsl_2 > Dsl_4)
                            {
                                db.Sql(sql, jsendBillNo, Dsl_4, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            else
                            {
                                db.Sql(sql, jsendBillNo, Dsl_2, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            break;
                        case 5:
                            if (de != null)
                            {
                                Dsl_4 = de.SL_4 == null ? 0 : de.SL_4;
                            }
                            // Gentype 5 uses SL_4, the order quantity less SL_2 and the YS-linked
                            // quantity, without any stock cap.
                            db.Sql(sql, jsendBillNo, Dsl_4, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            break;
                        case 6:
                            if (de != null)
                            {
                                Dsl_4 = de.SL_4 == null ? 0 : de.SL_4;
                                Dsl_5 = de.SL_5 == null ? 0 : de.SL_5;
                            }
                            // Takes the smaller of SL_4 and SL_5; for example, SL_4 6 and SL_5 4
                            // gives SL 4.
                            if (Dsl_4 > Dsl_5)
                            {
                                db.Sql(sql, jsendBillNo, Dsl_5, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            else
                            {
                                db.Sql(sql, jsendBillNo, Dsl_4, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            break;
                        case 7:
                            // Gentype 7 reads available stock (SL minus SL1) from
                            // fun_GetCommodityStocks for warehouse ckdm, location '000' and this
                            // SPDM, filtered by size codes, and caps Dsl_2 by it.
                            var sql9 = @"SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            int sl9 = db.Sql(sql9, ckdm, SPDM, GG1DM, GG2DM).QuerySingle<int>();
                            if (Dsl_2 > sl9)
                            {
                                db.Sql(sql, jsendBillNo, sl9, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            else
                            {
                                db.Sql(sql, jsendBillNo, Dsl_2, Dsl_2, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            break;
                        case 9:
                            break;
                        default:
                            break;
                    }
                }
                // Lines whose chosen quantity came out zero or negative, such as those with no
                // stock, are removed before the totals are summed.
                db.Sql(deleteSql, jsendBillNo).Execute(); // 删除无数量记录
                #endregion
                #region 更新进货记录表
                // Header SL, SL_1, SL_2, JE and BZJE become sums over the remaining lines, and are
                // 0 if none remain. JE and BZJE on the lines are copied from the order rows, so
                // their sums come from there.
                sql = @"UPDATE JSEND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM JSENDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM JSENDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM JSENDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM JSENDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM JSENDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                db.Sql(sql, jsendBillNo).Execute();
                #endregion
                db.Commit();
                Msg.Set(MsgType.Success, "执行成功");
            }, (e) =>
            {
                // Any exception inside the action undoes the header, the lines and the totals
                // together.
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });
            return GenRet.Msg(Msg, jsendBillNo);
        }

        public int EditDelete(JObject data)
        {
            int result = 0;

            Logger("商品进货订单删除", () =>
            {
                string djbh = data.Value<string>("djbh");

                var sql = @"delete from JORDERMX where DJBH=@0;delete from JORDER where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });

            return result;
        }

        /// <summary>
        /// Adds count to BYZD9, with a null counted as 0: from null, count 2 gives 2, and a later
        /// count of 1 gives 3.
        /// </summary>
        public int EditPrint(JObject data)
        {
            int result = 0;
            Logger("进货订单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                var sql = @"update JORDER set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";

                result = db.Sql(sql, count, djbh).Execute();
            });

            return result;
        }

        public dynamic Edit(JObject data)
        {
            // The master is matched on DJBH and the details on DJBH, SPDM, GG1DM and GG2DM. The
            // detail ignore list names ZJF, SPMC, GG1MC and GG2MC, fields that GetDetailsOfGoods
            // reads from joined tables rather than from JORDERMX.
            string masterSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JORDER</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            string detailSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JORDERMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            RequestWrapper skuMasterSetting = RequestWrapper.Instance().LoadSettingXmlString(masterSettingXml);
            RequestWrapper skuDetailsSetting = RequestWrapper.Instance().LoadSettingXmlString(detailSettingXml);
            var effectiveRows = Edit(skuMasterSetting, skuDetailsSetting, data);
            // The returned DJBH is read from data["form"] after the base Edit call.
            var result = new { DJBH = data["form"].Value<string>("DJBH") };

            return GenRet.Msg(Msg, result);
        }

        /// <summary>
        /// Rejects bills already marked JZ='1', lets existing bills through unchanged, and gives
        /// new bills a JA1 key and a YXRQ value from GDateTime.GetDate(30).
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            bool ret = VerifyStatus(arg);
            if (!ret) return false;
            if (!arg.formIsNew) return true;

            var key = GetNewKey("JA1", "JORDER");

            if (!key.Item1)
            {
                Msg.Set(MsgType.Error, key.Item2);
                return false;
            }

            arg.form["DJBH"] = key.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate(30);

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// New detail rows take DJBH from arg.form; for a new bill OnBeforEditMaster writes the
        /// generated key into that form.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// Combines the prefix with the number from BillCodingRuleService, so "JA1" and "0005" give
        /// "JA10005". It returns false with a message if that DJBH already exists in tableName,
        /// which is formatted straight into the SQL.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var billCodingRuleService = new BillCodingRuleService();
            var num = billCodingRuleService.GetNewKey(tableName);
            var key = string.Format("{0}{1}", prefix, num);
            var sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            var hasSame = db.Sql(sql, key).QuerySingle<int>();

            if (hasSame == 0)
                return Tuple.Create(true, key);
            return Tuple.Create(false, string.Format("单号:{0}重复", key));
        }

        /// <summary>
        /// Counts JORDER rows with this DJBH whose JZ, read as '0' when null, is '1'; any such row
        /// blocks the edit.
        /// </summary>
        private bool VerifyStatus(EditEventArgs arg)
        {
            var sql = "select count(1) from JORDER where DJBH = @0 and Isnull(JZ,'0')='1'";
            var status = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (status > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取供应商应付款
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            // Passes data["dm1"] to YSYFService.GetDebtMoney as "khdm" with 0 as the second
            // argument, and converts the DebtMoney it returns with GConvert.ToDecimal.
            decimal debtMoney = 0;
            YSYFService ysyfService = new YSYFService();
            var form = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            var retDebt = ysyfService.GetDebtMoney(form, 0);
            return debtMoney = GConvert.ToDecimal(retDebt.DebtMoney);
        }
    }
}
