/*
 * Reads, edits, deletes and converts one kind of order held as a header row in DBJRD with line
 * rows in DBJRDMX, running all SQL through the inherited db object. Reads return the lines grouped
 * by goods code, or the goods and spec combinations that still have open quantity, together with a
 * debt figure from YSYFService. Saving goes through base.Edit, which calls the two OnBefor
 * overrides; the detail hook copies onto added rows whatever DJBH the form holds, which for a new
 * order is the number the master hook generated. EditJS builds a linked DSEND/DSENDMX document
 * from chosen lines inside one transaction opened and closed within a Logger callback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// 批发销货订单
    /// </summary>
    public class DBJRDService : ServiceBase<DBJRD>
    {
        /// <summary>
        /// The receipt and cost sections are assigned null explicitly, so the returned
        /// ExpandoObject still carries those properties.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            dynamic data = new ExpandoObject();
            data.MainInfo = GetDebtMoney(request);
            data.DetailsOfGoods = GetDetailsOfGoods(request);
            data.DetailsOfReceipt = null;
            data.DetailsOfCost = null;
            return data;
        }

        /// <summary>
        /// Loads every line of one order with names from the goods and spec tables, then nests the
        /// lines under one summary entry per goods code.
        /// </summary>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> data = new List<OrderFirst>();
            // Inner joins drop any line whose SPDM, GG1DM or GG2DM has no match in SHANGPIN,
            // GuiGe1 or GuiGe2. SL_2N treats a null SL_2 as 0, so SL 10 with SL_2 null gives 10,
            // and SL 10 with SL_2 4 gives 6.
            var sql = "select DBJRDMX.DJBH, DBJRDMX.MIBH, Isnull(DBJRDMX.HH,0) as HH,DBJRDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,\r\n                        DBJRDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, DBJRDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,\r\n                        DBJRDMX.CKJ, DBJRDMX.ZK, DBJRDMX.DJ, DBJRDMX.DJ_1, DBJRDMX.DJ_2, DBJRDMX.DJ_3,\r\n                        DBJRDMX.SL, isnull(DBJRDMX.SL_1,0) AS SL_1, isnull(DBJRDMX.SL_2,0) AS SL_2,(DBJRDMX.SL-IsNull(DBJRDMX.SL_2, 0)) as SL_2N,\r\n                        DBJRDMX.JE, DBJRDMX.BZJE,\r\n                        DBJRDMX.BZ from DBJRDMX WITH (NOLOCK)\r\n                        INNER JOIN SHANGPIN ON DBJRDMX.SPDM = SHANGPIN.SPDM \r\n                        INNER JOIN dbo.GuiGe1 ON DBJRDMX.GG1DM = dbo.GuiGe1.GGDM \r\n                        INNER JOIN dbo.GuiGe2 ON DBJRDMX.GG2DM = dbo.GuiGe2.GGDM \r\n                        WHERE DBJRDMX.DJBH = @0 \r\n                        Order By DBJRDMX.HH,DBJRDMX.SPDM,DBJRDMX.GG1DM,DBJRDMX.GG2DM";
            var list = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // Groups in memory by goods code, name and ZJF, summing SL and JE per group; lines of
            // one SPDM with SL 3 and 5 and JE 30 and 50 become SL 8, je 80.
            var query = from details in list
                        group details by new
                        {
                            details.SPDM,
                            details.SPMC,
                            details.ZJF
                        }
                into grouping
                        select new
                        {
                            grouping.Key.SPDM,
                            grouping.Key.SPMC,
                            grouping.Key.ZJF,
                            SL = grouping.Sum(details => details.SL),
                            je = grouping.Sum(details => details.JE)
                        };
            // LINQ grouping keeps first-seen order, so the summaries follow the SQL ORDER BY on HH
            // then SPDM.
            foreach (var row in query)
            {
                OrderFirst first = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.je,
                    ZJF = row.ZJF
                };
                // Each summary takes the matching lines from the full list again by SPDM only,
                // ordered by GG1DM then GG2DM.
                first.Details = list.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM)
                    .ThenBy(details => details.GG2DM).ToList();
                data.Add(first);
            }
            return data;
        }


        /// <summary>
        /// Adds count to BYZD9, treating null as 0 (null plus 1 gives 1, 2 plus 3 gives 5), and
        /// returns the rows affected, which is 0 when no header has that DJBH.
        /// </summary>
        public int EditPrint(JObject data)
        {
            var query = 0;
            Logger("批发销货订单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");
                var sql = "update DBJRD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                query = db.Sql(sql, count, djbh).Execute();
            });
            return query;
        }

        public object EditDelete(JObject data)
        {
            var query = 0;
            Logger("批发销货订单删除", () =>
            {
                var djbh = data.Value<string>("djbh");
                // Both deletes run as one batch with the same parameter, lines before the header;
                // no transaction is opened here.
                var sql = "delete from DBJRDMX where DJBH=@0;delete from DBJRD where DJBH=@0";
                query = db.Sql(sql, djbh).Execute();
            });
            return query;
        }

        public object Edit(JObject data)
        {
            // The header is matched on DJBH alone; BillType and PPMC are excluded from the saved
            // columns.
            var masterEdtSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DBJRD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            // Lines are matched on DJBH plus SPDM, GG1DM and GG2DM; ZJF, SPMC, GG1MC and GG2MC are
            // excluded, which are the columns GetDetailsOfGoods reads from joined tables.
            var detailEdtSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DBJRDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            var masterReq = RequestWrapper.Instance().LoadSettingXmlString(masterEdtSetting);
            var detailReq = RequestWrapper.Instance().LoadSettingXmlString(detailEdtSetting);
            var ret = base.Edit(masterReq, detailReq, data);
            // billNo is read from the request's form after base.Edit has run.
            var retObj = new
            {
                billNo = data["form"].Value<string>("DJBH"),
            };
            // Msg carries any error the hooks set, such as a duplicate number or an approved
            // order.
            return GenRet.Msg(this.Msg, retObj);
        }

        /// <summary>
        /// Refuses any save of an order already marked JZ='1'. A new form gets a number with prefix
        /// DA1 and a YXRQ from GDateTime.GetDate(30) before the base hook runs; an existing form
        /// returns true without calling the base hook.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            var ret = VerifyStatus(arg);
            if (!ret) return false;
            //订单
            if (arg.formIsNew)
            {
                var getBillNo = GetNewKey("DA1", "DBJRD");
                if (!getBillNo.Item1)
                {
                    base.Msg.Set(MsgType.Error, getBillNo.Item2);
                    return false;
                }
                arg.form["DJBH"] = getBillNo.Item2;
                arg.form["YXRQ"] = GDateTime.GetDate(30);
                return base.OnBeforEditMaster(arg);
            }
            return true;
        }

        /// <summary>
        /// Only added rows get the header's DJBH; rows of other types keep their own value.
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
        /// Combines the prefix with the next number from BillCodingRuleService and checks that no
        /// row of the table already has it. tableName is inserted into the SQL text directly, and
        /// callers here pass only the literals DBJRD and DSEND. A result of 0 is taken to mean the
        /// number is free.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var billNumber = new BillCodingRuleService().GetNewKey(tableName);
            var djbh = $"{prefix}{billNumber}";
            var sql = $"select top 1 1 from {tableName} where DJBH = @0";
            var query = db.Sql(sql, djbh).QuerySingle<int>();
            if (query == 0)
                return Tuple.Create<bool, string>(true, djbh);
            return Tuple.Create<bool, string>(false, $"单号:{djbh}重复");
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // Null JZ counts as '0'. A new form whose DJBH is not yet set matches no row, so it
            // passes.
            var sql = "select count(1) from DBJRD where DJBH = @0 and Isnull(JZ,'0')='1'";
            var query = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (query > 0)
            {
                Msg.Set(MsgType.Error, $"对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps dm1 to khdm and passes fzxx through, then calls YSYFService.GetDebtMoney with 1 as
        /// its second argument and converts DebtMoney to decimal.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            var sum = 0m;
            var srv = new YSYFService();
            var req = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            req.SetRequestData("fzxx", data["fzxx"]);
            var query = srv.GetDebtMoney(req, 1);
            sum = GConvert.ToDecimal(query.DebtMoney);
            return sum;
        }

        /// <summary>
        /// 得到商品明细信息
        /// </summary>
        /// <param name="request">请求参数</param>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Returns one row per goods and spec combination whose summed SL minus summed SL_2 is
            // above 0; SL 10 and SL_2 4 keeps the row with SL_2N 6, while SL_2 10 drops it. SLL
            // counts DSEND rows linked to this order with YS='0', SL_1N sums linked DSENDMX
            // quantity in documents with JZ='1', JS='0' and SP='0', and SL_3 and SL_3N read SPKCB
            // stock at warehouse @1, location '000'.
            var sql =
                "SELECT DISTINCT DBJRDMX.DJBH,DBJRDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,\r\n                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,\r\n                        (SELECT COUNT(1) FROM DSEND WHERE LXDJ=@0 AND YS='0') AS SLL,\r\n                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, DBJRDMX.GG1DM,DBJRDMX.GG2DM, ISNULL(SUM(DBJRDMX.SL),0) AS SL,ISNULL(SUM(DBJRDMX.SL_1),0) AS SL_1,ISNULL(SUM(DBJRDMX.SL_2),0) AS SL_2,\r\n                        ISNULL((SELECT SUM(DSENDMX.SL) FROM DSEND,DSENDMX WHERE DSEND.DJBH=DSENDMX.DJBH AND DSEND.JZ='1' AND DSEND.JS='0' AND DSEND.SP='0'  AND DSENDMX.SPDM=DBJRDMX.SPDM AND DSEND.LXDJ=@0 AND DSENDMX.GG1DM=DBJRDMX.GG1DM AND DSENDMX.GG2DM=DBJRDMX.GG2DM ),0) AS SL_1N,\r\n                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=DBJRDMX.SPDM AND SPKCB.GG1DM=DBJRDMX.GG1DM AND SPKCB.GG2DM=DBJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, \r\n                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=DBJRDMX.SPDM AND SPKCB.GG1DM=DBJRDMX.GG1DM AND SPKCB.GG2DM=DBJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,\r\n                        ISNULL(SUM(DBJRDMX.SL),0)-ISNULL(SUM(DBJRDMX.SL_2),0) as SL_2N" +
                "  FROM DBJRDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE DBJRDMX.SPDM=SHANGPIN.SPDM AND DBJRDMX.DJBH=@0 \r\n                        AND EXISTS ( SELECT 1 FROM DBJRDMX  A WHERE DJBH=DBJRDMX.DJBH AND SPDM=DBJRDMX.SPDM AND GG1DM=DBJRDMX.GG1DM AND GG2DM=DBJRDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) \r\n                        GROUP BY DBJRDMX.DJBH,DBJRDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,DBJRDMX.GG1DM,DBJRDMX.GG2DM " +
                "\r\n                        ";
            // @0 is the order number and @1 the warehouse code.
            var query = db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<dynamic>();
            return query;
        }

        /// <summary>
        /// 销货订单执行进货订单
        /// </summary>
        /// <param name="data"></param>
        public object EditJS(JObject data)
        {
            // Reads the order, warehouse, gentype, user and chosen lines from the request, then
            // resolves the customer code to compute the debt that goes into the new header. A
            // clash on the generated DA2 number returns an error before anything is written.
            var djbh = data.Value<string>("djbh");
            var qddm = data.Value<string>("qddm");
            var ckdm = data.Value<string>("ckdm");
            var gentype = data.Value<int>("gentype");
            var username = data.Value<string>("username");
            var spList = data.Value<dynamic>("spArr");
            var sql = "SELECT DM1 FROM dbo.DBJRD WHERE DJBH = @0";
            var khdm = db.Sql(sql, djbh).QuerySingle<string>();
            var req = RequestWrapper.Instance().SetRequestData("dm1", khdm);
            var scqk = GetDebtMoney(req);
            var getBillNo = GetNewKey("DA2", "DSEND");
            if (!getBillNo.Item1)
                return GenRet.Error(getBillNo.Item2);
            var DSENDBillNo = getBillNo.Item2;
            Logger("进货订单执行", () =>
            {
                // The header insert, line inserts, cleanup and totals update commit together; any
                // exception reaches the error callback, which rolls back.
                db.UseTransaction();
                #region 外串单头

                // Copies the order header into a new DSEND row with zeroed totals and flags. DM2
                // takes the warehouse code and JE_2 the debt, while LXDJ takes the source DJBH,
                // which is how the queries below find documents already generated from this order.
                sql =
                    "INSERT INTO DSEND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) \r\n                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, \r\n                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.DBJRD WHERE DJBH = @7";
                db.Sql(sql, DSENDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username,
                        GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"),
                        djbh)
                    .Execute();

                #endregion

                #region 明细表

                // Template for one generated line: @1 and @2 become SL and SL_1 as chosen per
                // gentype below, and the other columns are copied from the matching source line.
                sql =
                    @"INSERT INTO DSENDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM DBJRDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";

                // 查询销售单是否有关联进货单
                var sql2 = "SELECT TOP 1 1 A FROM DSEND WHERE LXDJ = @0";
                // If no DSEND row references this order, slsql becomes "0" below, so SL_3 is zero.
                var queryDsend = db.Sql(sql2, djbh).QuerySingle<int>();
                // slsql sums quantity already placed on linked documents with JZ='1', JS='0' and
                // SP='0' for the same goods and specs; slsql1 is the same sum with YS='1' in place
                // of JZ='1'.
                var slsql =
                    "(SELECT SUM(DSENDMX.SL) FROM DSEND, DSENDMX WHERE DSEND.DJBH=DSENDMX.DJBH AND DSEND .JZ='1' AND DSEND.JS='0' AND DSEND.SP='0' AND DSENDMX.GG1DM = DBJRDMX.GG1DM AND DSENDMX.GG2DM = DBJRDMX.GG2DM AND DSEND.LXDJ = @0 AND DSENDMX.SPDM = DBJRDMX.SPDM )";
                var slsql1 =
                    "(SELECT SUM(DSENDMX.SL) FROM DSEND, DSENDMX WHERE DSEND.DJBH=DSENDMX.DJBH AND DSEND .YS='1' AND DSEND.JS='0' AND DSEND.SP='0' AND DSENDMX.GG1DM = DBJRDMX.GG1DM AND DSENDMX.GG2DM = DBJRDMX.GG2DM AND DSEND.LXDJ = @0 AND DSENDMX.SPDM = DBJRDMX.SPDM )";
                // When MAIN2 row '3' has FLAG13 equal to 1, SL_3 is taken from the YS-based sum
                // instead.
                sql2 = "SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                var queryD = db.Sql(sql2).QuerySingle<int>();
                if (queryD == 1)
                {
                    slsql = slsql1;
                }
                if (queryDsend == 0)
                {
                    slsql = "0";
                }
                var sql1 = "";
                // Cases 3 and 4 add SL_4 as SPKCB stock at warehouse @4, location '000' (SL, or SL
                // minus SL1), and case 5 adds SL_4 as SL minus SL_2 minus the YS-based linked
                // quantity. Case 6 adds that SL_4 plus SL_5 as SL minus SL1 stock. A gentype
                // outside 0 to 9 leaves sql1 empty, so the detail query below fails and the error
                // callback rolls back.
                switch (gentype)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 8:
                    case 9:
                        sql1 =
                            "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + slsql +
                            " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3:
                        sql1 =
                            "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + slsql +
                            " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                            ",(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = DBJRDMX.SPDM " +
                            " AND SPKCB.GG1DM = DBJRDMX.GG1DM AND SPKCB.GG2DM = DBJRDMX.GG2DM " +
                            " AND SPKCB.CKDM = @4 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4:
                        sql1 =
                            "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + slsql +
                            " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                            " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = DBJRDMX.SPDM " +
                            " AND SPKCB.GG1DM = DBJRDMX.GG1DM AND SPKCB.GG2DM = DBJRDMX.GG2DM " +
                            " AND SPKCB.CKDM=@4 AND SPKCB.KWDM = '000') AS SL_4 ";
                        break;
                    case 5:
                        sql1 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + slsql +
                               " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                               " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + slsql1 + ",0) AS SL_4 ";
                        break;
                    case 6:
                        sql1 = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + slsql +
                               " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                               " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + slsql1 +
                               ",0) AS SL_4  " +
                               " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = DBJRDMX.SPDM " +
                               " AND SPKCB.GG1DM = DBJRDMX.GG1DM AND SPKCB.GG2DM = DBJRDMX.GG2DM " +
                               " AND SPKCB.CKDM =@4 AND SPKCB.KWDM = '000') AS SL_5 ";
                        break;
                    case 7:
                        sql1 =
                            "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + slsql +
                            " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                }
                // Run once after the loop, this removes generated lines whose SL is null or not
                // above zero.
                var sql3 = "DELETE FROM DSENDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                // Each chosen line must provide SPDM, GG1DM and GG2DM. ckdm is always passed as @4
                // but is only referenced by the case 3, 4 and 6 select lists.
                foreach (dynamic row in spList)
                {
                    string SPDM = row.SPDM;
                    string GG1DM = row.GG1DM;
                    string GG2DM = row.GG2DM;
                    var detailSql = sql1 +
                          " FROM DBJRDMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";
                    var detail = db.Sql(detailSql, djbh, SPDM, GG1DM, GG2DM, ckdm).QuerySingle<dynamic>();
                    decimal sl4 = 0m;
                    decimal sl6 = 0m;
                    decimal stockSl = 0m;
                    decimal sl5 = 0m;
                    // Null quantities from the select are read as 0.
                    decimal sl = detail.SL != null ? detail.SL : 0;
                    decimal sl1 = detail.SL_1 != null ? detail.SL_1 : 0;
                    decimal sl2 = detail.SL_2 != null ? detail.SL_2 : 0;
                    decimal sl3 = detail.SL_3 != null ? detail.SL_3 : 0;
                    if (detail != null)
                    {
                        // sl4 is SL minus SL_1 and sl6 is SL minus SL_2 minus SL_3; SL 10, SL_1 4,
                        // SL_2 3 and SL_3 2 give sl4 6 and sl6 5.
                        sl4 = sl - sl1;
                        sl6 = sl - sl2 - sl3;
                    }
                    // Each case inserts at most one DSENDMX line with a chosen SL and SL_1. Cases
                    // 0, 8 and 9 insert nothing, so the document is left with only its header.
                    switch (gentype)
                    {
                        case 0: //生成通用全部进货单
                        case 8: //生成通用进货单
                            break;
                        case 1: //按商品订预销量，生成全部进货单

                            // SL takes sl4 and SL_1 takes sl6.
                            db.Sql(sql, DSENDBillNo, sl4, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            break;
                        case 2: //按商品订预销量生成进货单,按此量生成

                            db.Sql(sql, DSENDBillNo, sl6, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            break;
                        case 3: //按商品最大库存生成进货单
                        case 4: //按商品最低库存生成进货单
                            if (detail != null)
                            {
                                stockSl = detail.SL_4 != null ? detail.SL_4 : 0;
                            }
                            // This takes the smaller of sl6 and stock as SL: sl6 5 with stock 3
                            // inserts SL 3, SL_1 5, and stock 8 inserts 5 and 5.
                            if (sl6 > stockSl)
                            {
                                db.Sql(sql, DSENDBillNo, stockSl, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            else
                            {
                                db.Sql(sql, DSENDBillNo, sl6, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            break;
                        case 5: //按订预商品销售量生成进货单
                            if (detail != null)
                            {
                                stockSl = detail.SL_4 != null ? detail.SL_4 : 0;
                            }
                            // SL is the SQL-computed SL_4 whatever its sign; the later cleanup
                            // removes it when it is not above zero.
                            db.Sql(sql, DSENDBillNo, stockSl, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            break;
                        case 6: //按最大库存满足订预量生成进货单
                            if (detail != null)
                            {
                                stockSl = detail.SL_4 != null ? detail.SL_4 : 0;
                                sl5 = detail.SL_5 != null ? detail.SL_5 : 0;
                            }
                            // This takes the smaller of SL_4 and SL_5 as SL: SL_4 6 with SL_5 4
                            // inserts 4, and SL_4 2 with SL_5 4 inserts 2.
                            if (stockSl > sl5)
                            {
                                db.Sql(sql, DSENDBillNo, sl5, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            else
                            {
                                db.Sql(sql, DSENDBillNo, stockSl, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            break;
                        case 7: //建立进货单
                            var sql11 =
                                "SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            // Stock comes from fun_GetCommodityStocks for this warehouse and goods
                            // code, filtered to the spec pair, as SL minus SL1 with an empty
                            // result read as 0.
                            var stock = db.Sql(sql11, ckdm, SPDM, GG1DM, GG2DM).QuerySingle<int>();

                            // SL takes the smaller of sl6 and that stock, as in cases 3 and 4.
                            if (sl6 > stock)
                            {
                                db.Sql(sql, DSENDBillNo, stock, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            else
                            {
                                db.Sql(sql, DSENDBillNo, sl6, sl6, djbh, SPDM, GG1DM, GG2DM).Execute();
                            }
                            break;
                        case 9: //不带参数
                            break;
                    }
                }

                // Because cleanup follows all inserts, lines where a min rule produced zero or a
                // negative stock value are dropped before totals are summed.
                db.Sql(sql3, DSENDBillNo).Execute();
                #endregion

                #region 汇总进货单

                // Header SL, SL_1, SL_2, JE and BZJE are recomputed from the remaining lines, with
                // 0 when none remain; the other zeroed header totals stay as inserted.
                sql =
                    "UPDATE DSEND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM DSENDMX WHERE DJBH = @0),\r\n                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM DSENDMX WHERE DJBH = @0),\r\n                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM DSENDMX WHERE DJBH = @0),\r\n                         JE=(SELECT ISNULL(SUM(JE), 0) FROM DSENDMX WHERE DJBH = @0),\r\n                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM DSENDMX WHERE DJBH = @0) \r\n                         WHERE DJBH = @0";
                db.Sql(sql, DSENDBillNo).Execute();

                #endregion

                db.Commit();
                Msg.Set(MsgType.Info, "执行成功");
            }, e =>
            {
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });
            // The generated number is returned whether the callback succeeded or rolled back; Msg
            // says which.
            return GenRet.Msg(Msg, DSENDBillNo);
        }
    }
}
