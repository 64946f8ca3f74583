/*
 * Serves reads and writes for DTSQD headers and their DTSQDMX detail rows through the shared
 * ServiceBase<DTSQD> members db, Msg, Logger and Edit. Reads return item lines grouped by SPDM
 * with a DebtMoney figure from YSYFService, or per SPDM/GG1DM/GG2DM totals with linked-quantity
 * and SPKCB columns. Edit passes two XML settings to base.Edit, and the before-edit hooks here
 * block rows with JZ = '1', assign a new prefixed DJBH and copy it onto inserted detail rows.
 * EditJS builds a DTSND bill linked back through LXDJ, filling its detail quantities by a rule
 * chosen from gentype, all inside one transaction.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Grady.Data;
using Grady.Utils;
using Grady.Core;

namespace API.Web.Models
{
    public class DTSQDService : ServiceBase<DTSQD>
    {
        /// <summary>
        /// Assembles one object for the detail view: MainInfo.DebtMoney comes from GetDebtMoney,
        /// which reads dm1 and fzxx from this same request, and DetailsOfGoods comes from
        /// GetDetailsOfGoods keyed by djbh. The receipt and cost sections are always null.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            dynamic ret = new System.Dynamic.ExpandoObject();
            ret.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            ret.DetailsOfGoods = GetDetailsOfGoods(request);
            ret.DetailsOfReceipt = null;
            ret.DetailsOfCost = null;
            return ret;
        }

        /// <summary>
        /// 商品明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> orderfirst = new List<OrderFirst>();

            // The inner joins drop any detail row whose SPDM, GG1DM or GG2DM has no match in
            // SHANGPIN, GuiGe1 or GuiGe2, and an equality join also excludes null codes, so every
            // SPDM reaching the grouping below is non-null. SL_2N is SL less SL_2, with a null
            // SL_2 read as 0.
            var sql = @"select DTSQDMX.DJBH, DTSQDMX.MIBH, Isnull(DTSQDMX.HH,0) as HH,DTSQDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        DTSQDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, DTSQDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        DTSQDMX.CKJ, DTSQDMX.ZK, DTSQDMX.DJ, DTSQDMX.DJ_1, DTSQDMX.DJ_2, DTSQDMX.DJ_3,
                        DTSQDMX.SL, isnull(DTSQDMX.SL_1,0) AS SL_1, isnull(DTSQDMX.SL_2,0) AS SL_2,(DTSQDMX.SL-IsNull(DTSQDMX.SL_2, 0)) as SL_2N,
                        DTSQDMX.JE, DTSQDMX.BZJE,
                        DTSQDMX.BZ from DTSQDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON DTSQDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON DTSQDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON DTSQDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE DTSQDMX.DJBH = @0 
                        Order By DTSQDMX.HH,DTSQDMX.SPDM,DTSQDMX.GG1DM,DTSQDMX.GG2DM";
            List<OrderDetails> spDetails = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            //GroupBy先出问题，其实推荐使用SQL进行分组操作，不属于mvc设计model,但这里分组涉及重复查询步骤所以就代码中分列。
            var spGroundList = spDetails.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF })
            .Select(grouping => new
            {
                SPDM = grouping.Key.SPDM,
                SPMC = grouping.Key.SPMC,
                ZJF = grouping.Key.ZJF,
                SL = grouping.Sum(details => details.SL),
                JE = grouping.Sum(details => details.JE),
            });

            // Groups come out in order of their first row, so products follow the SQL order with
            // HH first. Example: two rows for SPDM A with SL 3 and 5 and JE 30 and 50 give one
            // OrderFirst with SL 8 and JE 80.
            foreach (var row in spGroundList)
            {
                var order = new OrderFirst()
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF,
                };
                // Detail rows are matched on SPDM alone and then sorted by GG1DM and GG2DM; in the
                // example above both A rows end up under that single entry.
                order.Details = spDetails.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                orderfirst.Add(order);
            }
            return orderfirst;
        }

        /// <summary>
        /// 打印次数
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditPrint(JObject data)
        {
            int ret = 0;
            // Adds count to BYZD9, with a null BYZD9 counted as 0: BYZD9 null and count 2 gives 2,
            // and a later count 1 gives 3. ret takes the affected-row count that Execute reports
            // inside the Logger callback, so it stays 0 when no DTSQD row has that DJBH.
            Logger("批发销货通知单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");
                string sql = @"update DTSQD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                ret = db.Sql(sql, count, djbh).Execute();
            });
            return ret;
        }

        /// <summary>
        /// 删除批发销货通知单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object EditDelete(JObject data)
        {
            var ret = 0;

            Logger("批发销货通知单删除", () =>
            {
                var djbh = data.Value<string>("djbh");

                // The detail rows are deleted before the header in one batch, and both statements
                // use the same @0, so no DTSQDMX row is left behind for a removed DTSQD row.
                string sql = @"delete from DTSQDMX where DJBH=@0;delete from DTSQD where DJBH=@0";
                ret = db.Sql(sql, djbh).Execute();
            });

            return ret;
        }


        public object Edit(JObject data)
        {
            // Header settings: rows are matched on DJBH, and BillType and PPMC in the posted form
            // are listed as ignored columns.
            string headerXmlStr = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DTSQD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // Detail rows are matched on DJBH plus SPDM, GG1DM and GG2DM. ZJF, SPMC, GG1MC and
            // GG2MC are ignored; these are the columns GetDetailsOfGoods takes from SHANGPIN,
            // GuiGe1 and GuiGe2 rather than from DTSQDMX.
            string detailXmlStr = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DTSQDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            var request = RequestWrapper.Instance().LoadSettingXmlString(headerXmlStr);
            var reqDetail = RequestWrapper.Instance().LoadSettingXmlString(detailXmlStr);
            // The outcome that base.Edit records in Msg is what the return statement passes on.
            var ret = base.Edit(request, reqDetail, data);

            // The DJBH returned is read from data["form"] after base.Edit has run.
            var row = new
            {
                DJBH = data["form"].Value<string>("DJBH")
            };
            return GenRet.Msg(Msg, row);

        }

        /// <summary>
        /// VerifyStatus runs for every master edit. A form that is not new returns true right
        /// there, without calling the base hook. For a new form the hook takes a DTSQD key with
        /// prefix DA4, stops with the duplicate message in Msg if that key already exists, and
        /// writes DJBH and YXRQ into arg.form before calling the base hook.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            var result = VerifyStatus(arg);

            if (!result)
                return false;

            if (!arg.formIsNew)
                return true;

            var tuple = GetNewKey("DA4", "DTSQD");
            if (!tuple.Item1)
            {
                Msg.Set(MsgType.Error, tuple.Item2);
                return false;
            }
            arg.form["DJBH"] = tuple.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate(30);
            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Insert)
            {
                // Inserted rows take their DJBH from arg.form, the field OnBeforEditMaster fills
                // for a new form, so the detail rows and the header share a key. Rows of any other
                // operation type keep the DJBH they already have.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        #region 小方法
        /// <summary>
        /// Builds the key as prefix followed by the next code from BillCodingRuleService for
        /// tableName, then looks in tableName for a row with that DJBH. A result of 0 gives (true,
        /// key); anything else gives (false, a message naming the key), which callers put in Msg or
        /// return as an error. tableName is formatted into the SQL text rather than passed as a
        /// parameter, so it must name a table with a DJBH column; both callers pass fixed names.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var newKey = new BillCodingRuleService().GetNewKey(tableName);
            var newKey2 = string.Format("{0}{1}", prefix, newKey);

            var sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            int count = db.Sql(sql, newKey2).QuerySingle<int>();

            if (count == 0)
                return Tuple.Create(true, newKey2);
            else
                return Tuple.Create(false, string.Format("单号:{0}重复", newKey2));

        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // A row with JZ = '1' blocks the edit, and a null JZ counts as '0'. A DJBH that
            // matches no row gives 0 and passes.
            var sql = @"select count(1) from DTSQD where DJBH = @0 and Isnull(JZ,'0')='1'";
            var count = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (count > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// 对欠款进行处理
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal ret = 0;

            // Maps the caller's dm1 to khdm and copies fzxx, then asks YSYFService for the figure
            // with argument 1 and converts its DebtMoney to decimal. The call from EditJS passes a
            // wrapper that holds only dm1.
            YSYFService ser = new YSYFService();
            //得到欠款
            RequestWrapper request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            dynamic dt1 = ser.GetDebtMoney(request, 1);
            ret = GConvert.ToDecimal(dt1.DebtMoney);


            return ret;
        }

        /// <summary>
        /// 只有商品
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Returns one row per DJBH/SPDM/GG1DM/GG2DM with summed SL, SL_1 and SL_2, where @0 is
            // djbh and @1 is ckdm. The EXISTS filter keeps only combinations whose SL minus SL_2
            // is above 0: SL 10 with SL_2 4 stays, with SL_2N 6, while SL 10 with SL_2 10 is
            // dropped. SLL counts DTSND rows linked by LXDJ with YS = '0' and is the same on every
            // row. SL_1N sums linked DTSNDMX SL where JZ = '1', JS = '0' and SP = '0'. SL_3 and
            // SL_3N sum SPKCB SL, and SL minus SL1, at CKDM @1 and KWDM '000'.
            var sql = @"SELECT DISTINCT DTSQDMX.DJBH,DTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM DTSND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, DTSQDMX.GG1DM,DTSQDMX.GG2DM, ISNULL(SUM(DTSQDMX.SL),0) AS SL,ISNULL(SUM(DTSQDMX.SL_1),0) AS SL_1,ISNULL(SUM(DTSQDMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(DTSNDMX.SL) FROM DTSND,DTSNDMX WHERE DTSND.DJBH=DTSNDMX.DJBH AND DTSND.JZ='1' AND DTSND.JS='0' AND DTSND.SP='0'  AND DTSNDMX.SPDM=DTSQDMX.SPDM AND DTSND.LXDJ=@0 AND DTSNDMX.GG1DM=DTSQDMX.GG1DM AND DTSNDMX.GG2DM=DTSQDMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=DTSQDMX.SPDM AND SPKCB.GG1DM=DTSQDMX.GG1DM AND SPKCB.GG2DM=DTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=DTSQDMX.SPDM AND SPKCB.GG1DM=DTSQDMX.GG1DM AND SPKCB.GG2DM=DTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(DTSQDMX.SL),0)-ISNULL(SUM(DTSQDMX.SL_2),0) as SL_2N  FROM DTSQDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE DTSQDMX.SPDM=SHANGPIN.SPDM AND DTSQDMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM DTSQDMX  A WHERE DJBH=DTSQDMX.DJBH AND SPDM=DTSQDMX.SPDM AND GG1DM=DTSQDMX.GG1DM AND GG2DM=DTSQDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY DTSQDMX.DJBH,DTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,DTSQDMX.GG1DM,DTSQDMX.GG2DM 
                        ";
            var ret = db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<dynamic>();
            return ret;
        }



        /// <summary>
        /// Reads DM1 of the source DTSQD row to get the DebtMoney figure and reserves a DTSND key
        /// with prefix JA2. Inside one transaction it then inserts the header, adds detail lines
        /// for each spArr item by the gentype rule, drops lines that are zero or below, rolls the
        /// totals up and commits. A duplicate key returns an error before any write is made.
        /// </summary>
        public object EditJS(JObject data)
        {
            var sql = @"SELECT DM1 FROM dbo.DTSQD WHERE DJBH = @0";
            var dm1 = db.Sql(sql, data.Value<string>("djbh")).QuerySingle<string>();

            RequestWrapper request = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            decimal scqk = GetDebtMoney(request);

            var tuple = GetNewKey("JA2", "DTSND");
            if (!tuple.Item1)
                return GenRet.Error(tuple.Item2, "");

            string DTSNDBillNo = tuple.Item2;
            string djbh = data.Value<string>("djbh");
            var qdDm = data.Value<string>("qddm");
            var ckDm = data.Value<string>("ckdm");
            var genType = data.Value<int>("gentype");
            var userName = data.Value<string>("username");
            // Each spArr item must expose SPDM, GG1DM and GG2DM; the loop reads them dynamically.
            var spList = data.Value<dynamic>("spArr");

            Logger("进货订单执行", () =>
            {
                // Every write up to Commit runs in this transaction, and the error callback rolls
                // all of it back.
                db.UseTransaction(true);

                #region 插入Master
                // Copies the DTSQD header into DTSND with LXDJ set to the source DJBH. The bill
                // gets today's date, QDDM from qddm, DM2 from ckdm, DM2_1 '000', JE_2 set to the
                // DebtMoney figure, ZDR set to the user and RQ_4 set to the current timestamp. All
                // quantity and amount totals start at 0 until the UPDATE at the end.
                sql = @"INSERT INTO DTSND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.DTSQD WHERE DJBH = @7";
                db.Sql(sql, DTSNDBillNo, GDateTime.GetDate(), qdDm, ckDm, scqk, userName, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                #endregion

                #region 插入Details

                // Template for one detail line: @1 becomes SL and @2 becomes SL_1, with null read
                // as 0. The other columns are copied from each DTSQDMX row that matches @3 (djbh)
                // and the SPDM/GG1DM/GG2DM given in @4 to @6.
                sql = @"INSERT INTO DTSNDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM DTSQDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";

                var checkSql = @"SELECT TOP 1 1 A FROM DTSND WHERE LXDJ = @0";
                // The header inserted above already carries LXDJ = djbh, so this finds a row
                // whenever that insert added one. A result of 0 turns SL_3 into a literal 0 below.
                var ls_open_value = db.Sql(checkSql, djbh).QuerySingle<int>();

                // SL_3 subquery: the linked DTSNDMX SL for the same SPDM/GG1DM/GG2DM in DTSND rows
                // with JZ = '1', JS = '0' and SP = '0'. sql_table_b tests YS = '1' in place of JZ.
                // In both, @0 is bound to djbh by the per-item query.
                var sql_table_a = @"(SELECT SUM(DTSNDMX.SL) FROM DTSND, DTSNDMX WHERE DTSND.DJBH=DTSNDMX.DJBH AND DTSND .JZ='1' AND DTSND.JS='0' AND DTSND.SP='0' AND DTSNDMX.GG1DM = DTSQDMX.GG1DM AND DTSNDMX.GG2DM = DTSQDMX.GG2DM AND DTSND.LXDJ = @0 AND DTSNDMX.SPDM = DTSQDMX.SPDM )";
                var sql_table_b = @"(SELECT SUM(DTSNDMX.SL) FROM DTSND, DTSNDMX WHERE DTSND.DJBH=DTSNDMX.DJBH AND DTSND .YS='1' AND DTSND.JS='0' AND DTSND.SP='0' AND DTSNDMX.GG1DM = DTSQDMX.GG1DM AND DTSNDMX.GG2DM = DTSQDMX.GG2DM AND DTSND.LXDJ = @0 AND DTSNDMX.SPDM = DTSQDMX.SPDM )";
                checkSql = @"SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                var ls_Ca5 = db.Sql(checkSql).QuerySingle<int>();
                // When FLAG13 is 1 in MAIN2 row '3', the YS-based sum is used for SL_3.
                if (ls_Ca5 == 1)
                {
                    sql_table_a = sql_table_b;
                }
                if (ls_open_value == 0)
                {
                    sql_table_a = "0";
                }
                string strSql = "";
                // Every case starts from the same base select list. Case 3 adds SL_4 as the SPKCB
                // SL sum at CKDM @4 and KWDM '000', and case 4 adds it as SL minus SL1 there. Case
                // 5 adds SL_4 as SL minus SL_2 minus the YS-based sum. Case 6 adds that same SL_4
                // plus SL_5 as the SPKCB SL minus SL1 sum. Any other gentype leaves strSql empty,
                // so the per-item query has no select list.
                switch (genType)
                {
                    case 0: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ"; break;
                    case 1: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ"; break;
                    case 2: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ"; break;
                    case 3: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                                     ",(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = DTSQDMX.SPDM " +
                                                      " AND SPKCB.GG1DM = DTSQDMX.GG1DM AND SPKCB.GG2DM = DTSQDMX.GG2DM AND SPKCB.CKDM = @4 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                                 " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = DTSQDMX.SPDM " +
                                                  " AND SPKCB.GG1DM = DTSQDMX.GG1DM AND SPKCB.GG2DM = DTSQDMX.GG2DM " +
                                                  " AND SPKCB.CKDM=@4 AND SPKCB.KWDM = '000') AS SL_4 "; break;
                    case 5: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                                  " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + sql_table_b + ",0) AS SL_4 "; break;
                    case 6: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                                  " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + sql_table_b + ",0) AS SL_4  " +
                                                  ",(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = DTSQDMX.SPDM " +
                                                  " AND SPKCB.GG1DM = DTSQDMX.GG1DM AND SPKCB.GG2DM = DTSQDMX.GG2DM " +
                                                  " AND SPKCB.CKDM =@4 AND SPKCB.KWDM = '000') AS SL_5 "; break;
                    case 7: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ"; break;
                    case 8:
                    case 9: strSql = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sql_table_a + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ"; break;
                }
                var delSql = @"DELETE FROM DTSNDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                var rowSql = "";
                foreach (var sp in spList)
                {
                    string spdm = sp.SPDM;
                    string gg1dm = sp.GG1DM;
                    string gg2dm = sp.GG2DM;

                    rowSql = strSql + " FROM DTSQDMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";
                    // Parameters are @0 djbh, @1 to @3 the item's codes, and @4 ckdm for the SPKCB
                    // subqueries.
                    var row = db.Sql(rowSql, djbh, spdm, gg1dm, gg2dm, ckDm).QuerySingle<dynamic>();

                    decimal a = 0;
                    decimal c = 0, b = 0, d = 0;
                    decimal sl = row.SL != null ? row.SL : 0;
                    decimal sl1 = row.SL_1 != null ? row.SL_1 : 0;
                    decimal sl2 = row.SL_2 != null ? row.SL_2 : 0;
                    decimal sl3 = row.SL_3 != null ? row.SL_3 : 0;
                    if (row != null)
                    {
                        // a is SL less SL_1, and c is SL less SL_2 and SL_3. Example: SL 10, SL_1
                        // 2, SL_2 3 and SL_3 4 give a = 8 and c = 3.
                        a = sl - sl1;
                        c = sl - sl2 - sl3;
                    }
                    // In each insert the first quantity becomes SL and the second becomes SL_1.
                    // Cases 0, 8 and 9 insert nothing; case 1 uses a and c, and case 2 uses c for
                    // both.
                    switch (genType)
                    {
                        case 0:
                        case 8:
                            break;
                        case 1:
                            db.Sql(sql, DTSNDBillNo, a, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 2:
                            db.Sql(sql, DTSNDBillNo, c, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 3:
                        case 4:
                            if (row != null)
                            {
                                b = row.SL_4 != null ? row.SL_4 : 0;
                            }
                            // SL becomes the smaller of c and SL_4. With c = 3 and SL_4 = 2 the
                            // line gets SL 2 and SL_1 3; with SL_4 = 5 it gets 3 and 3.
                            if (c > b)
                            {
                                db.Sql(sql, DTSNDBillNo, b, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(sql, DTSNDBillNo, c, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        case 5:
                            if (row != null)
                                b = row.SL_4 != null ? row.SL_4 : 0;
                            // SL is SL_4 as queried, with no cap against c.
                            db.Sql(sql, DTSNDBillNo, b, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 6:
                            if (row != null)
                            {
                                b = row.SL_4 != null ? row.SL_4 : 0;
                                d = row.SL_5 != null ? row.SL_5 : 0;
                            }
                            // SL becomes the smaller of SL_4 and SL_5, while SL_1 stays c.
                            if (b > d)
                            {
                                db.Sql(sql, DTSNDBillNo, d, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(sql, DTSNDBillNo, b, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        case 7:
                            // Takes the SL minus SL1 sum from fun_GetCommodityStocks for ckdm,
                            // KWDM '000' and this SPDM, filtered on GG1DM and GG2DM and read as
                            // int. SL becomes the smaller of c and that value.
                            string sql2 = "SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            var stock = db.Sql(sql2, ckDm, spdm, gg1dm, gg2dm).QuerySingle<int>();
                            if (c > stock)
                            {
                                db.Sql(sql, DTSNDBillNo, stock, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(sql, DTSNDBillNo, c, c, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        case 9:
                            break;
                    }

                }
                // Removes lines whose SL came out at 0 or below, such as those built from a c of 0
                // or less, so only positive quantities remain.
                db.Sql(delSql, DTSNDBillNo).Execute();
                #endregion

                // Header totals are recomputed from the lines that remain; with no lines left,
                // each total becomes 0 through ISNULL.
                sql = @"UPDATE DTSND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM DTSNDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM DTSNDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM DTSNDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM DTSNDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM DTSNDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";

                db.Sql(sql, DTSNDBillNo).Execute();

                db.Commit();

                this.Msg.Set(MsgType.OK, "执行成功");

            }, e =>
            {
                db.Rollback();
                // Msg is set to OK on commit and to this error on rollback.
                this.Msg.Set(MsgType.Error, "执行失败");
            });
            // The new DTSND number is returned whether the transaction committed or rolled back.
            return GenRet.Msg(Msg, DTSNDBillNo);

        }

    }
}
