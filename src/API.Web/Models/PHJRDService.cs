/*
 * Reads and writes a PHJRD bill with its PHJRDMX detail rows, and executes it into a new PSEND
 * bill with PSENDMX rows. GetDetails combines the customer's debt with the goods grouped by SPDM.
 * Edit hands XML settings to the base Edit, and the OnBeforEditMaster and OnBeforEditDetail
 * overrides check the approval flag and put a new DJBH on the master and its inserted rows. EditJS
 * builds the PSEND master and rows on the shared db context inside one transaction, and the
 * outcome travels in Msg to GenRet.Msg. GetNewKey supplies the numbers for both the PA1 and PA2
 * bills.
 */
using Grady.Core;
using Grady.Data;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Grady.Utils;
using System.Dynamic;
using System.Data;

namespace API.Web.Models
{
    // 配货订单
    public class PHJRDService : ServiceBase<PHJRD>
    {
        /// <summary>
        /// 获取前端详情 头部表单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetails(RequestWrapper request)
        {
            // The result is an ExpandoObject, so assigning null to DetailsOfReceipt and
            // DetailsOfCost still adds those keys to the returned object.
            dynamic ret = new ExpandoObject();
            // 应付欠款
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
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            // One OrderFirst per product, each holding its own PHJRDMX rows in Details.
            var result = new List<OrderFirst>();
            string sql = @"select PHJRDMX.DJBH, PHJRDMX.MIBH, Isnull(PHJRDMX.HH,0) as HH,PHJRDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PHJRDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PHJRDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PHJRDMX.CKJ, PHJRDMX.ZK, PHJRDMX.DJ, PHJRDMX.DJ_1, PHJRDMX.DJ_2, PHJRDMX.DJ_3,
                        PHJRDMX.SL, isnull(PHJRDMX.SL_1,0) AS SL_1, isnull(PHJRDMX.SL_2,0) AS SL_2,(PHJRDMX.SL-IsNull(PHJRDMX.SL_2, 0)) as SL_2N,
                        PHJRDMX.JE, PHJRDMX.BZJE,
                        PHJRDMX.BZ from PHJRDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PHJRDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PHJRDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PHJRDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PHJRDMX.DJBH = @0 
                        Order By PHJRDMX.HH,PHJRDMX.SPDM,PHJRDMX.GG1DM,PHJRDMX.GG2DM";
            // The bill number comes from the query string key djbh and is passed as @0, not pasted
            // into the SQL.
            var details = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // 合计行
            var group = from detial in details
                        group detial by new { detial.SPDM, detial.SPMC, detial.ZJF } into grouping
                        select new
                        {
                            // SPMC and ZJF come from the SHANGPIN row joined on SPDM, so the group
                            // key amounts to SPDM. Groups appear in the order their SPDM is first
                            // met, and the rows arrive sorted by HH, then SPDM and the two spec
                            // codes.
                            grouping.Key.SPDM,
                            grouping.Key.SPMC,
                            grouping.Key.ZJF,
                            SL = grouping.Sum(item => item.SL),
                            JE = grouping.Sum(item => item.JE),
                        };
            // Rows of product A with SL 3 and 5 and JE 30 and 50 become one OrderFirst with SL 8
            // and JE 80.
            foreach (var row in group)
            {
                var value = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };
                // The filter uses SPDM alone, which matches the group key above. Each product's
                // rows are re-sorted by the two spec codes.
                value.Details = (from deatils in details
                                  where deatils.SPDM.Equals(row.SPDM)
                                  orderby deatils.GG1DM, deatils.GG2DM
                                  select deatils).ToList();
                result.Add(value);
            }
            return result;

        }

        /// <summary>
        /// 获取单据往来单位商品库存总数
        /// </summary>
        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // @0 is the bill and @1 the warehouse. SL_1N sums the quantities on linked PSEND bills
            // (LXDJ = @0) that have JZ '1' and JS and SP '0'. SL_3 is the stock at location '000'
            // and SL_3N is stock minus SL1. SL_2N is SL minus SL_2, and the EXISTS clause keeps
            // only specs whose SL minus SL_2 is above 0.
            string sql = @"SELECT DISTINCT PHJRDMX.DJBH,PHJRDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM PSEND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, PHJRDMX.GG1DM,PHJRDMX.GG2DM, ISNULL(SUM(PHJRDMX.SL),0) AS SL,ISNULL(SUM(PHJRDMX.SL_1),0) AS SL_1,ISNULL(SUM(PHJRDMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(PSENDMX.SL) FROM PSEND,PSENDMX WHERE PSEND.DJBH=PSENDMX.DJBH AND PSEND.JZ='1' AND PSEND.JS='0' AND PSEND.SP='0'  AND PSENDMX.SPDM=PHJRDMX.SPDM AND PSEND.LXDJ=@0 AND PSENDMX.GG1DM=PHJRDMX.GG1DM AND PSENDMX.GG2DM=PHJRDMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=PHJRDMX.SPDM AND SPKCB.GG1DM=PHJRDMX.GG1DM AND SPKCB.GG2DM=PHJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=PHJRDMX.SPDM AND SPKCB.GG1DM=PHJRDMX.GG1DM AND SPKCB.GG2DM=PHJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(PHJRDMX.SL),0)-ISNULL(SUM(PHJRDMX.SL_2),0) as SL_2N  FROM PHJRDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE PHJRDMX.SPDM=SHANGPIN.SPDM AND PHJRDMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM PHJRDMX  A WHERE DJBH=PHJRDMX.DJBH AND SPDM=PHJRDMX.SPDM AND GG1DM=PHJRDMX.GG1DM AND GG2DM=PHJRDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY PHJRDMX.DJBH,PHJRDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,PHJRDMX.GG1DM,PHJRDMX.GG2DM 
                        ";
            // The query string keys djbh and ckdm fill @0 and @1 in that order.
            var result = db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<dynamic>();
            return result;
        }
        /// <summary>
        /// 更新打印次数
        /// </summary>
        public int EditPrint(JObject data)
        {
            // result is set only inside the lambda, so the method returns 0 unless the lambda
            // reaches Execute.
            int result = 0;
            Logger("商店配货订单单打印", () =>
            {
                string djbh = data.Value<string>("djbh"), sql;
                int count = data.Value<int>("count");
                // Adds count to the print counter, with a null counter taken as 0. For example,
                // null plus 2 gives 2, and a later call with 1 gives 3.
                sql = "update PHJRD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// Deletes the bill by its djbh in one batch: the details first, then the master.
        /// </summary>
        public dynamic EditDelete(JObject data)
        {
            int result = 0;
            Logger("商店配货订单单删除", () =>
            {
                string djbh = data.Value<string>("djbh"), sql;
                sql = "delete from PHJRDMX where DJBH=@0;delete from PHJRD where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// The master is matched on DJBH. Detail rows are matched on DJBH plus SPDM, GG1DM and
        /// GG2DM. The ignore lists name fields such as SPMC and GG1MC that the detail query above
        /// takes from joined tables rather than from PHJRDMX.
        /// </summary>
        public dynamic Edit(JObject data)
        {
            // 主表设置
            string masterSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PHJRD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            string detailSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PHJRDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            var sMaster = RequestWrapper.Instance().LoadSettingXmlString(masterSetting);
            var sDetail = RequestWrapper.Instance().LoadSettingXmlString(detailSetting);
            // The returned count is not used. The outcome reaches the caller through Msg.
            int count = base.Edit(sMaster, sDetail, data);
            // DJBH is read from the form after base.Edit has run.
            var ret = new { BillNo = data["form"].Value<string>("DJBH") };
            return GenRet.Msg(Msg, ret);
        }

        /// <summary>
        /// 校验状态
        /// </summary>
        /// <returns></returns>
        private bool VerifyStatus(EditEventArgs arg)
        {
            // Counts rows of this bill whose JZ is '1', treating a null JZ as '0'.
            string sql = @"select count(1) from PHJRD where DJBH = @0 and Isnull(JZ,'0')='1'";
            int count = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (count > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The approval check runs first, for new and existing bills alike. An existing bill then
        /// passes without calling the base hook. A new bill gets a PA1 number, and on a duplicate
        /// the message is set and the edit is refused.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            bool IsVerifyStatusPassed = VerifyStatus(arg);
            if (!IsVerifyStatusPassed) return false;
            if (!arg.formIsNew)
            {
                return true;
            }
            var result = GetNewKey("PA1", "PHJRD");
            if (!result.Item1)
            {
                Msg.Set(MsgType.Error, result.Item2);
                return false;
            }
            // The number and YXRQ go into arg.form before the base hook runs.
            arg.form["DJBH"] = result.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate(30);
            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// 获取总欠款
        /// </summary>
        /// <param name="data">前端传来的参数</param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            // Asks YSYFService for the debt of customer dm1 in branch fzxx, passing 1 as its
            // second argument, and converts the DebtMoney member to decimal.
            decimal value = default(decimal);
            YSYFService service = new YSYFService();
            RequestWrapper rw = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            rw.SetRequestData("fzxx", data["fzxx"]);
            dynamic gt = service.GetDebtMoney(rw, 1);
            value = GConvert.ToDecimal(gt.DebtMoney);
            return value;
        }

        /// <summary>
        /// Only inserted rows get the master's DJBH, which may be the number just generated.
        /// Updated and deleted rows keep the DJBH they carry.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Insert)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// The serial part from BillCodingRuleService is yyyyMMdd plus a 4-digit counter, so prefix
        /// PA1 and serial yyyyMMdd0003 give PA1yyyyMMdd0003. A lookup result of 0 counts as free;
        /// otherwise a "单号 … 重复" message is returned with false.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var service = new BillCodingRuleService();
            string result = service.GetNewKey(tableName);
            string key = string.Format("{0}{1}", prefix, result);
            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            int count = db.Sql(sql, key).QuerySingle<int>();
            if (count == 0)
                return Tuple.Create(true, key);
            return Tuple.Create(false, string.Format("单号:{0}重复", key));
        }

        /// <summary>
        /// 列表执行
        /// </summary>
        public dynamic EditJS(JObject data)
        {
            // spArr is the list of chosen rows, each read below for SPDM, GG1DM and GG2DM. gentype
            // selects how each quantity is computed.
            string djbh = data.Value<string>("djbh"), qddm = data.Value<string>("qddm"),
                    ckdm = data.Value<string>("ckdm"),
                    PSENDBillNo;
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");
            string sql = "SELECT DM1 FROM dbo.PHJRD WHERE DJBH = @0";
            // The customer code is taken from the bill itself, because the request carries no dm1.
            string khdm = db.Sql(sql, djbh).QuerySingle<string>();
            RequestWrapper rw = RequestWrapper.Instance().SetRequestData("dm1", khdm);
            // 获取欠款
            decimal scqk = GetDebtMoney(rw);
            var result = GetNewKey("PA2", "PSEND");
            // A duplicate number returns the error envelope before anything is written.
            if (!result.Item1) return GenRet.Error(result.Item2, "");
            PSENDBillNo = result.Item2;
            Logger("进货订单执行", () =>
            {
                // Every statement below runs in this transaction, which is committed at the end or
                // rolled back in the error handler.
                db.UseTransaction(true);
                // 插入主表信息
                sql = @"INSERT INTO PSEND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.PHJRD WHERE DJBH = @7";
                // The parameters map as @0 new number, @1 date, @2 qddm, @3 ckdm (into DM2), @4
                // debt, @5 username (ZDR), @6 timestamp (RQ_4) and @7 source bill. LXDJ links the
                // copy back to the source. The totals start at 0 and are recomputed after the rows
                // are in.
                db.Sql(sql, PSENDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                // In insertDetailSql, @1 becomes SL and @2 becomes SL_1, with a null taken as 0.
                // One PSENDMX row is copied for each PHJRDMX row of the given spec.
                string sectionSql = "",
                    insertDetailSql = @"INSERT INTO PSENDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM PHJRDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";

                // Checks whether any PSEND linked to this bill exists; when none does, SL_3 below
                // becomes the constant 0.
                sql = @"SELECT TOP 1 1 A FROM PSEND WHERE LXDJ = @0";
                int count = db.Sql(sql, djbh).QuerySingle<int>();
                // Both subqueries sum what linked PSEND bills already hold for the same spec.
                // selSql takes bills with JZ '1', notVerifySumSL bills with YS '1'. Both use @0,
                // which getRowSql binds to the bill number.
                string selSql = @"(SELECT SUM(PSENDMX.SL) FROM PSEND, PSENDMX WHERE PSEND.DJBH=PSENDMX.DJBH AND PSEND .JZ='1' AND PSEND.JS='0' AND PSEND.SP='0' AND PSENDMX.GG1DM = PHJRDMX.GG1DM AND PSENDMX.GG2DM = PHJRDMX.GG2DM AND PSEND.LXDJ = @0 AND PSENDMX.SPDM = PHJRDMX.SPDM )",
                    notVerifySumSL = @"(SELECT SUM(PSENDMX.SL) FROM PSEND, PSENDMX WHERE PSEND.DJBH=PSENDMX.DJBH AND PSEND .YS='1' AND PSEND.JS='0' AND PSEND.SP='0' AND PSENDMX.GG1DM = PHJRDMX.GG1DM AND PSENDMX.GG2DM = PHJRDMX.GG2DM AND PSEND.LXDJ = @0 AND PSENDMX.SPDM = PHJRDMX.SPDM )";
                sql = @"SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                int isFrBh = db.Sql(sql).QuerySingle<int>();
                // When FLAG13 of MAIN2 row '3' is 1, SL_3 counts YS-flagged bills instead of
                // JZ-flagged ones.
                if (isFrBh == 1)
                {
                    selSql = notVerifySumSL;
                }
                // 现存的单据没有相关下发行记录时,见0处理
                if (count == 0)
                {
                    selSql = "0";
                }

                // Each gentype selects its own extra columns. Type 3 adds SL_4 as the stock, type
                // 4 adds SL_4 as stock minus SL1, type 5 adds SL_4 as SL minus SL_2 minus the
                // YS-flagged sum, and type 6 adds both type 5's SL_4 and type 4's figure as SL_5.
                // @4 is the warehouse.
                switch (gentype)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 8:
                    case 9:
                        sectionSql = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + selSql + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3:
                        // 方式三 生成现存量以内的数量执行                         
                        sectionSql = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + selSql + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ "
                            + @" ,(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = PHJRDMX.SPDM  AND SPKCB.GG1DM = PHJRDMX.GG1DM AND SPKCB.GG2DM = PHJRDMX.GG2DM AND SPKCB.CKDM = @4 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4:
                        // 方式四 生成可用预订量以内的数量执行                         
                        sectionSql = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + selSql + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ "
                            + @"  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = PHJRDMX.SPDM  AND SPKCB.GG1DM = PHJRDMX.GG1DM AND SPKCB.GG2DM = PHJRDMX.GG2DM  AND SPKCB.CKDM=@4 AND SPKCB.KWDM = '000') AS SL_4 ";
                        break;
                    case 5:
                        // 方式五 生成未下发以内的数量执行                         
                        sectionSql = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + selSql + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ "
                            + @"  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + notVerifySumSL + @",0) AS SL_4 ";
                        break;
                    case 6:
                        // 方式六 生成未下发的库存以内的数量执行                         
                        sectionSql = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + selSql + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ "
                            + @"  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + notVerifySumSL + @",0) AS SL_4  "
                            + @" ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = PHJRDMX.SPDM  AND SPKCB.GG1DM = PHJRDMX.GG1DM AND SPKCB.GG2DM = PHJRDMX.GG2DM  AND SPKCB.CKDM =@4 AND SPKCB.KWDM = '000') AS SL_5 ";
                        break;
                    case 7:
                        sectionSql = @"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + selSql + @" AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                }
                //清楚0值
                string sql_delete0 = "DELETE FROM PSENDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                // 计算下发功能
                foreach (var sp in spList)
                {
                    // 选择商品
                    string spdm = sp.SPDM,
                          gg1dm = sp.GG1DM, gg2dm = sp.GG2DM;

                    string getRowSql = sectionSql + " FROM PHJRDMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";

                    // The five arguments fill @0 to @4: bill, product, the two spec codes and the
                    // warehouse.
                    dynamic row = db.Sql(getRowSql, djbh, spdm, gg1dm, gg2dm, ckdm).QuerySingle<dynamic>();
                    // 计算基数
                    decimal baseVal = default(decimal),
                        canUseVal = default(decimal),
                        stockVal = default(decimal),
                        lowVal = default(decimal);
                    // A null quantity column counts as 0.
                    decimal sl = row.SL != null ? row.SL : 0,
                        sl1 = row.SL_1 != null ? row.SL_1 : 0,
                        sl2 = row.SL_2 != null ? row.SL_2 : 0,
                        sl3 = row.SL_3 != null ? row.SL_3 : 0;
                    if (row != null)
                    {
                        // baseVal is ordered minus SL_1, and canUseVal is ordered minus SL_2 minus
                        // SL_3. For example, SL 10, SL_1 2, SL_2 3 and SL_3 4 give baseVal 8 and
                        // canUseVal 3.
                        baseVal = sl - sl1;
                        canUseVal = sl - sl2 - sl3;
                    }
                    switch (gentype)
                    {
                        // Type 1 writes baseVal as SL and canUseVal as SL_1.
                        case 1:
                            // 方式一
                            db.Sql(insertDetailSql, PSENDBillNo, baseVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 2:
                            // 方式二
                            db.Sql(insertDetailSql, PSENDBillNo, canUseVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        // Types 3 and 4 write the smaller of canUseVal and SL_4 as SL. For
                        // example, canUseVal 3 and stock 1 give SL 1; stock 5 gives SL 3. SL_1
                        // stays canUseVal.
                        case 3:
                        case 4:
                            // 方式三 方式四
                            if (row != null)
                            {
                                stockVal = row.SL_4 != null ? row.SL_4 : 0;
                            }
                            if (canUseVal > stockVal)
                            {
                                db.Sql(insertDetailSql, PSENDBillNo, stockVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(insertDetailSql, PSENDBillNo, canUseVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        // Type 5 writes the remaining undispatched quantity SL_4 as SL, with no
                        // cap.
                        case 5:
                            // 方式五
                            if (row != null)
                            {
                                stockVal = row.SL_4 != null ? row.SL_4 : 0;
                            }
                            db.Sql(insertDetailSql, PSENDBillNo, stockVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        // Type 6 writes the smaller of SL_4 and SL_5 as SL. For example, SL_4 4
                        // and SL_5 2 give SL 2.
                        case 6:
                            // 方式六
                            if (row != null)
                            {
                                stockVal = row.SL_4 != null ? row.SL_4 : 0;
                                lowVal = row.SL_5 != null ? row.SL_5 : 0;
                            }
                            if (stockVal > lowVal)
                            {
                                db.Sql(insertDetailSql, PSENDBillNo, lowVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(insertDetailSql, PSENDBillNo, stockVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        // Type 7 reads the available stock (SL minus SL1) for this spec from
                        // fun_GetCommodityStocks at location '000', then writes the smaller of
                        // canUseVal and that figure as SL.
                        case 7:
                            // 方式七
                            sql = @"SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            int nowSl = db.Sql(sql, ckdm, spdm, gg1dm, gg2dm).QuerySingle<int>();
                            if (canUseVal > nowSl)
                            {
                                db.Sql(insertDetailSql, PSENDBillNo, nowSl, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(insertDetailSql, PSENDBillNo, canUseVal, canUseVal, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        // Types 9, 0 and 8, and any other value, insert no row for the product.
                        case 9:
                            // 方式九
                            break;
                    }
                }

                // Drops rows whose SL is null, zero or negative, such as a type 3 row taken from
                // empty stock.
                db.Sql(sql_delete0, PSENDBillNo).Execute();

                //更新总数量，金额
                sql = @"UPDATE PSEND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM PSENDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM PSENDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM PSENDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM PSENDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM PSENDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                // Master totals are the sums of the remaining rows, or 0 when none are left.
                db.Sql(sql, PSENDBillNo).Execute();
                db.Commit();
                Msg.Set(MsgType.Info, "执行成功");
            },
            e =>
            {
                // On failure every insert and update above is undone, and Msg carries the error.
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });
            // The new number is returned with the message, whether execution succeeded or failed.
            return GenRet.Msg(Msg, PSENDBillNo);
        }
    }
}
