/*
 * Reads, edits and deletes bills stored in JTSQD with lines in JTSQDMX, and turns one such bill
 * into a new JTSND bill. GetDetails and EditJS both get a debt figure from GetDebtMoney, which is
 * keyed by the bill's DM1 value. EditJS, and new bills saved through Edit, take their numbers from
 * GetNewKey, which adds a prefix to a postfix from BillCodingRuleService and rejects any number
 * that already exists. EditJS does its header insert, line inserts, trim and totals inside one
 * transaction; it commits at the end, and the error callback passed to Logger rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grady.Core;
using Grady.Data;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using Grady.Utils;

namespace API.Web.Models
{
    public class JTSQDService : ServiceBase<JTSQD>
    {
        #region 订单详细
        /// <summary>
        /// The request must carry both "dm1", used for the MainInfo debt figure, and "djbh", used
        /// for the goods lines; the receipt and cost parts are always null.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            dynamic data = new ExpandoObject();
            data.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            data.DetailsOfGoods = GetDetailsOfGoods(request);
            data.DetailsOfReceipt = null;
            data.DetailsOfCost = null;
            return data;
        }
        //商品明细
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> list = new List<OrderFirst>();
            // The inner joins drop any line whose SPDM, GG1DM or GG2DM has no match in SHANGPIN,
            // GuiGe1 or GuiGe2. HH is returned as 0 when null, and SL_2N is SL minus SL_2, with a
            // null SL_2 counted as 0.
            string sql = @"select JTSQDMX.DJBH, JTSQDMX.MIBH, Isnull(JTSQDMX.HH,0) as HH,JTSQDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        JTSQDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, JTSQDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        JTSQDMX.CKJ, JTSQDMX.ZK, JTSQDMX.DJ, JTSQDMX.DJ_1, JTSQDMX.DJ_2, JTSQDMX.DJ_3,
                        JTSQDMX.SL, isnull(JTSQDMX.SL_1,0) AS SL_1, isnull(JTSQDMX.SL_2,0) AS SL_2,(JTSQDMX.SL-IsNull(JTSQDMX.SL_2, 0)) as SL_2N,
                        JTSQDMX.JE, JTSQDMX.BZJE,
                        JTSQDMX.BZ from JTSQDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON JTSQDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON JTSQDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON JTSQDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE JTSQDMX.DJBH = @0 
                        Order By JTSQDMX.HH,JTSQDMX.SPDM,JTSQDMX.GG1DM,JTSQDMX.GG2DM";
            // @0 is bound to request["djbh"].
            List<OrderDetails> details = this.db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // One group is made per SPDM, SPMC and ZJF, with SL and JE summed; for example, three
            // rows for the same SPDM with SL 2, 3 and 5 give one group with SL 10.
            var query = details.GroupBy(details1 => new { details1.SPDM, details1.SPMC, details1.ZJF }).Select(grouping => new { grouping.Key.SPDM, grouping.Key.SPMC, grouping.Key.ZJF, SL = grouping.Sum(details1 => details1.SL), JE = grouping.Sum(details1 => details1.JE) });
            foreach (var row in query)
            {
                OrderFirst first = new OrderFirst()
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };
                // Each parent takes every row with its SPDM and re-sorts them by GG1DM then GG2DM,
                // so within a parent the SQL ordering by HH is replaced.
                first.Details = details.Where(details1 => details1.SPDM.Equals(row.SPDM)).OrderBy(details1 => details1.GG1DM).ThenBy(details1 => details1.GG2DM).ToList();
                list.Add(first);
            }
            return list;
        }
        #endregion

        //取商品记录, 不分明细
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // One row is returned per DJBH, SPDM, GG1DM and GG2DM, kept only when the EXISTS check
            // finds summed SL minus summed SL_2 above zero. For example, SL 10 with SL_2 10 is
            // left out, while SL 10 with SL_2 4 is kept with SL_2N 6. SLL counts JTSND rows linked
            // by LXDJ with YS='0'. SL_1N sums JTSNDMX.SL over linked JTSND rows with JZ='1',
            // JS='0' and SP='0'. SL_3 and SL_3N read SPKCB for warehouse @1 at KWDM '000', as SL
            // and as SL-SL1.
            string sql = @"SELECT DISTINCT JTSQDMX.DJBH,JTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM JTSND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, JTSQDMX.GG1DM,JTSQDMX.GG2DM, ISNULL(SUM(JTSQDMX.SL),0) AS SL,ISNULL(SUM(JTSQDMX.SL_1),0) AS SL_1,ISNULL(SUM(JTSQDMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(JTSNDMX.SL) FROM JTSND,JTSNDMX WHERE JTSND.DJBH=JTSNDMX.DJBH AND JTSND.JZ='1' AND JTSND.JS='0' AND JTSND.SP='0'  AND JTSNDMX.SPDM=JTSQDMX.SPDM AND JTSND.LXDJ=@0 AND JTSNDMX.GG1DM=JTSQDMX.GG1DM AND JTSNDMX.GG2DM=JTSQDMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=JTSQDMX.SPDM AND SPKCB.GG1DM=JTSQDMX.GG1DM AND SPKCB.GG2DM=JTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=JTSQDMX.SPDM AND SPKCB.GG1DM=JTSQDMX.GG1DM AND SPKCB.GG2DM=JTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(JTSQDMX.SL),0)-ISNULL(SUM(JTSQDMX.SL_2),0) as SL_2N  FROM JTSQDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE JTSQDMX.SPDM=SHANGPIN.SPDM AND JTSQDMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM JTSQDMX  A WHERE DJBH=JTSQDMX.DJBH AND SPDM=JTSQDMX.SPDM AND GG1DM=JTSQDMX.GG1DM AND GG2DM=JTSQDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY JTSQDMX.DJBH,JTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,JTSQDMX.GG1DM,JTSQDMX.GG2DM 
                        ";
            // @0 is the bill number and @1 the warehouse code used by the stock subqueries.
            List<dynamic> results = this.db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<dynamic>();
            return results;
        }

        /// <summary>
        /// Copies the JTSQD bill djbh into a new JTSND header. For each spArr entry it then inserts
        /// JTSNDMX lines whose SL and SL_1 depend on gentype, deletes lines with SL of zero or
        /// less, and writes the summed totals back to the header. It returns the message with the
        /// new bill number.
        /// </summary>
        public object EditJS(JObject data)
        {
            string jtsndBillNo; // 记录进库订单号

            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<object>("spArr");
            string sql = "SELECT DM1 FROM dbo.JTSQD WHERE DJBH = @0";
            // DM1 of the source bill is passed to GetDebtMoney under "dm1"; the resulting scqk is
            // stored as JE_2 of the new header.
            string dm1 = this.db.Sql(sql, djbh).QuerySingle<string>();
            var request = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            decimal scqk = this.GetDebtMoney(request);

            // The JA5 number is drawn before the transaction starts, so a duplicate number returns
            // an error before anything is written.
            var jtsndBill = this.GetNewKey("JA5", "JTSND");
            if (!jtsndBill.Item1)
                return GenRet.Error(jtsndBill.Item2, "");
            else
                jtsndBillNo = jtsndBill.Item2;

            //启动事务
            Logger("进货订单执行", () =>
            {
                // Every statement from here to Commit runs in this transaction, so a failure
                // partway leaves no partial JTSND bill.
                this.db.UseTransaction(true);

                // The header's fields are copied from JTSQD, with LXDJ set to the source DJBH; the
                // later subqueries link on that value. The SL, JE and BZJE totals start at 0 and
                // are filled by the final UPDATE. @3 (ckdm) becomes DM2, @4 (scqk) becomes JE_2,
                // and @5 and @6 record the user and the timestamp.
                sql = @"INSERT INTO JTSND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.JTSQD WHERE DJBH = @7";
                this.db.Sql(sql, jtsndBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();

                //进货订单明细
                sql = @"INSERT INTO JTSNDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM JTSQDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";
                // count is 0 only when no JTSND row has LXDJ equal to djbh; the header inserted
                // above carries that LXDJ.
                string checkSql = @"SELECT TOP 1 1 A FROM JTSND WHERE LXDJ = @0";
                int count = this.db.Sql(checkSql, djbh).QuerySingle<int>();

                // Both strings are SQL fragments correlated to the outer JTSQDMX row, with @0
                // bound to djbh. SL_2 sums linked JTSNDMX.SL where JZ='1', and SL_3 does the same
                // where YS='1'; both require JS='0' and SP='0'.
                string SL_2 = @"(SELECT SUM(JTSNDMX.SL) FROM JTSND, JTSNDMX WHERE JTSND.DJBH=JTSNDMX.DJBH AND JTSND .JZ='1' AND JTSND.JS='0' AND JTSND.SP='0' AND JTSNDMX.GG1DM = JTSQDMX.GG1DM AND JTSNDMX.GG2DM = JTSQDMX.GG2DM AND JTSND.LXDJ = @0 AND JTSNDMX.SPDM = JTSQDMX.SPDM )";
                string SL_3 = @"(SELECT SUM(JTSNDMX.SL) FROM JTSND, JTSNDMX WHERE JTSND.DJBH=JTSNDMX.DJBH AND JTSND .YS='1' AND JTSND.JS='0' AND JTSND.SP='0' AND JTSNDMX.GG1DM = JTSQDMX.GG1DM AND JTSNDMX.GG2DM = JTSQDMX.GG2DM AND JTSND.LXDJ = @0 AND JTSNDMX.SPDM = JTSQDMX.SPDM )";

                // When FLAG13 of the MAIN2 row with ID '3' equals 1, the SL_3 column uses the
                // YS-based sum instead of the JZ-based one.
                checkSql = @"SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                int flag = this.db.Sql(checkSql).QuerySingle<int>();
                if (flag == 1)
                {
                    SL_2 = SL_3;
                }
                // Applied after the flag, so with count 0 the SL_3 column is the literal 0
                // whatever the flag says.
                if (count == 0)
                {
                    SL_2 = "0";
                }


                // Every case returns the SL_3 column. Case 3 adds SL_4 as SPKCB SL for warehouse
                // @4, and case 4 adds SL_4 as SL-SL1 there. Case 5 adds SL_4 as SL minus SL_2
                // minus the YS-based sum, and case 6 adds both that SL_4 and the SL-SL1 stock as
                // SL_5.
                string sql_SL_4 = "";
                switch (gentype)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 8:
                    case 9:
                        sql_SL_4 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_2 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3:
                        sql_SL_4 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_2 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                  ",(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = JTSQDMX.SPDM " +
                                  " AND SPKCB.GG1DM = JTSQDMX.GG1DM AND SPKCB.GG2DM = JTSQDMX.GG2DM AND SPKCB.CKDM =" +
                                  "@4 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4:
                        sql_SL_4 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_2 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                  " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = JTSQDMX.SPDM " +
                                  " AND SPKCB.GG1DM = JTSQDMX.GG1DM AND SPKCB.GG2DM = JTSQDMX.GG2DM " +
                                  " AND SPKCB.CKDM=" + "@4 AND SPKCB.KWDM = '000') AS SL_4 ";


                        break;
                    case 5:
                        sql_SL_4 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_2 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                  " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + SL_3 + ",0) AS SL_4 ";

                        break;
                    case 6:
                        sql_SL_4 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_2 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                  " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + SL_3 + ",0) AS SL_4 " +
                                  " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = JTSQDMX.SPDM " +
                                  " AND SPKCB.GG1DM = JTSQDMX.GG1DM AND SPKCB.GG2DM = JTSQDMX.GG2DM " +
                                  " AND SPKCB.CKDM =" + "@4 AND SPKCB.KWDM = '000') AS SL_5 ";


                        break;
                    case 7:
                        sql_SL_4 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + SL_2 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";

                        break;
                }

                // Runs once after the loop and removes lines whose SL is null or not positive, so
                // items whose computed SL is zero or negative leave no line.
                string deleteSql = "DELETE FROM JTSNDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                foreach (var item in spList)
                {
                    string spdm = item.SPDM;
                    string gg1dm = item.GG1DM;
                    string gg2dm = item.GG2DM;
                    // @0 is djbh, @1 to @3 identify the line, and @4 (ckdm) is used only by the
                    // stock subqueries.
                    string detailSql = sql_SL_4 + " FROM JTSQDMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";
                    dynamic detail = this.db.Sql(detailSql, djbh, spdm, gg1dm, gg2dm, ckdm).QuerySingle<dynamic>();
                    decimal sl_1n, sl_2n, sl_4, sl_5;
                    sl_1n = sl_2n = sl_4 = sl_5 = 0;
                    // Null columns count as 0.
                    decimal sl = detail.SL != null ? detail.SL : 0;
                    decimal sl_1 = detail.SL_1 != null ? detail.SL_1 : 0;
                    decimal sl_2 = detail.SL_2 != null ? detail.SL_2 : 0;
                    decimal sl_3 = detail.SL_3 != null ? detail.SL_3 : 0;
                    if (detail != null)
                    {
                        // Example: SL 10, SL_1 3, SL_2 2 and an SL_3 column of 4 give sl_1n 7 and
                        // sl_2n 4.
                        sl_1n = sl - sl_1;
                        sl_2n = sl - sl_2 - sl_3;
                    }

                    // Each case passes (SL, SL_1) to the insert. Gentypes 0, 8 and 9 insert
                    // nothing, 1 uses (sl_1n, sl_2n) and 2 uses (sl_2n, sl_2n).
                    switch (gentype)
                    {
                        case 0:
                        case 8:
                            break;
                        case 1:
                            this.db.Sql(sql, jtsndBillNo, sl_1n, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 2:
                            this.db.Sql(sql, jtsndBillNo, sl_2n, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 3:
                        case 4:
                            if (detail != null)
                            {
                                sl_4 = detail.SL_4 != null ? detail.SL_4 : 0;
                            }
                            // SL is capped at SL_4: with sl_2n 4, SL_4 3 gives SL 3 and SL_1 4,
                            // while SL_4 6 gives 4 and 4. A null SL_4 gives SL 0, which the later
                            // delete removes.
                            if (sl_2n > sl_4)
                                this.db.Sql(sql, jtsndBillNo, sl_4, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            else
                                this.db.Sql(sql, jtsndBillNo, sl_2n, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 5:
                            if (detail != null)
                            {
                                sl_4 = detail.SL_4 != null ? detail.SL_4 : 0;
                            }
                            // SL_4 is used as SL without a cap.
                            this.db.Sql(sql, jtsndBillNo, sl_4, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 6:
                            if (detail != null)
                            {
                                sl_4 = detail.SL_4 != null ? detail.SL_4 : 0;
                                sl_5 = detail.SL_5 != null ? detail.SL_5 : 0;
                            }
                            // Whichever of SL_4 and SL_5 is smaller becomes SL.
                            if (sl_4 > sl_5)
                                this.db.Sql(sql, jtsndBillNo, sl_5, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            else
                                this.db.Sql(sql, jtsndBillNo, sl_4, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 7:
                            // Stock for case 7 comes from fun_GetCommodityStocks for warehouse
                            // ckdm at '000' and is filtered to the item's GG1DM and GG2DM; SL is
                            // capped at that figure as in cases 3 and 4.
                            string stockSql = "SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            dynamic stockQty = this.db.Sql(stockSql, ckdm, spdm, item.GG1DM, item.GG2DM).QuerySingle<int>();
                            if (sl_2n > stockQty)
                                this.db.Sql(sql, jtsndBillNo, stockQty, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            else
                                this.db.Sql(sql, jtsndBillNo, sl_2n, sl_2n, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 9:
                            break;
                    }
                }
                this.db.Sql(deleteSql, jtsndBillNo).Execute();

                // Only SL, SL_1, SL_2, JE and BZJE are recomputed; ISNULL keeps them at 0 when no
                // lines remain.
                sql = @"UPDATE JTSND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM JTSNDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM JTSNDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM JTSNDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM JTSNDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM JTSNDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                this.db.Sql(sql, jtsndBillNo).Execute();
                this.db.Commit();
                this.Msg.Set(MsgType.Success, "执行成功");
            }, ex =>
            {
                this.db.Rollback();
                this.Msg.Set(MsgType.Error, "执行失败");
            });
            // jtsndBillNo is returned on both success and failure, because it was assigned before
            // the transaction.
            return GenRet.Msg(Msg, jtsndBillNo);
        }

        //删除
        public int EditDelete(JObject data) {
            int result = 0;
            Logger("商品退货申请单删除", () =>
            {
                string billNo = data.Value<string>("djbh");
                // Both deletes run in one batch, lines first and then the header; result is
                // whatever Execute reports for the batch.
                string sql = "delete from JTSQDMX where DJBH=@0;delete from JTSQD where DJBH=@0";
                result = this.db.Sql(sql, billNo).Execute();
            });
            return result;
        }

        //打印
        public int EditPrint(JObject data) {
            int result = 0;
            Logger("退货订单打印", () =>
            {
                string billNo = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                // A null BYZD9 counts as 0, so with BYZD9 null and count 2 it becomes 2.
                string sql = "update JTSQD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = this.db.Sql(sql, count, billNo).Execute();
            });
            return result;
        }

        #region  编辑
        
        public object Edit(JObject data)
        {
            #region 主从表列设置

            // The ignore lists name the columns left out of the save; the master is matched by
            // DJBH, and each detail by DJBH, SPDM, GG1DM and GG2DM.
            var masterColSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JTSQD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            var detailColSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JTSQDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            var masterRequest = RequestWrapper.Instance().LoadSettingXmlString(masterColSettings);
            var detailRequest = RequestWrapper.Instance().LoadSettingXmlString(detailColSettings);
            // code is not used afterwards; the reply is built from Msg.
            int code = base.Edit(masterRequest, detailRequest, data);  
            #endregion

            // DJBH is read from the form after base.Edit, so for a new bill it shows any number
            // assigned to the form during the edit.
            var ret = new { BILLNO = data["form"].Value<string>("DJBH") };
            return GenRet.Msg(Msg, ret);
        }

        

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // Existing and new bills alike are refused once JZ is '1'.
            var verifyStatusResult = VerifyStatus(arg);
            if (!verifyStatusResult)
                return false;
            // An existing bill returns true here, so it skips both number generation and
            // base.OnBeforEditMaster.
            if (!arg.formIsNew)
                return true;
            // On a duplicate, the error text from GetNewKey becomes the message and the save
            // stops.
            var tuple = GetNewKey("JA4", "JTSQD");
            if (!tuple.Item1)
            {
                this.Msg.Set(MsgType.Error, tuple.Item2);
                return false;
            }
            else
            {
                arg.form["DJBH"] = tuple.Item2;
                arg.form["YXRQ"] = GDateTime.GetDate(30); //可退货日期为开单日期后上30天
            }
            return base.OnBeforEditMaster(arg);
        }
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            //避免由于从表主键列没有DJBH单号导致查询不到数据而新增
            if (arg.type == OptType.Add)
            {
                // Copies the form's DJBH, which OnBeforEditMaster has filled for a new bill.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }
        //生成订单号 返回订单号
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            // The new key is the prefix followed by the postfix, so prefix JA4 with postfix P
            // gives "JA4P".
            BillCodingRuleService service = new BillCodingRuleService();
            string postfix = service.GetNewKey(tableName);
            string newKey = string.Format("{0}{1}", prefix, postfix);
            // tableName is formatted straight into the SQL; both callers pass literal names.
            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // The key is only checked against rows that exist now; nothing reserves it.
            int count = this.db.Sql(sql, newKey).QuerySingle<int>();
            if (count == 0)
                return Tuple.Create(true, newKey);
            else
                return Tuple.Create(false, string.Format("单号:{0}重复", newKey));
        }
        //验证单据是否已审批
        private bool VerifyStatus(EditEventArgs arg)
        {
            // A null JZ counts as '0'; a form without DJBH matches nothing and passes.
            string sql = @"select count(1) from JTSQD where DJBH = @0 and Isnull(JZ,'0')='1'";
            int result = this.db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (result > 0)
            {
                this.Msg.Set(MsgType.Error, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }
        #endregion
        /// <summary>
        /// 获取供应商欠款金额
        /// </summary>
        /// <param name="data"></param>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal result = 0;
            YSYFService service = new YSYFService();
            // The caller's "dm1" is passed on as "khdm", with 0 as the second argument, and the
            // DebtMoney member of the result is converted with GConvert.ToDecimal.
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            dynamic obj = service.GetDebtMoney(request, 0);
            result = GConvert.ToDecimal(obj.DebtMoney);
           return result;
        }
       
    }
}
