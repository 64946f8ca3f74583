/*
 * Reads, saves, deletes and prints documents kept in FTSQD, with detail rows in FTSQDMX, and
 * derives FTSND documents from them. Reads return the DM1 party's debt and the goods rows grouped
 * by SPDM, or SPDM/GG1DM/GG2DM rows with remaining, linked FTSND and SPKCB stock quantities. Edit
 * passes both tables to the inherited ServiceBase.Edit, whose hooks here stop JZ='1' documents,
 * give a new form a DJBH and copy it onto blank-added detail rows. EditJS builds an FTSND header
 * and FTSNDMX rows inside one transaction, choosing each row's quantities by gentype. Its failure
 * delegate rolls the transaction back. Outcomes travel back through the inherited Msg.
 */
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web;

namespace API.Web.Models
{
    /// <summary>
    /// Inherits db, Msg, Logger, GetDynamicList and the master/detail Edit pipeline from
    /// ServiceBase, and overrides its two before-edit hooks.
    /// </summary>
    public class FTSQDService : ServiceBase<FTSQD>
    {
        /// <summary>
        /// The request must carry "dm1" and "fzxx" for the debt lookup and "djbh" for the goods
        /// rows. DetailsOfReceipt and DetailsOfCost are set to null so that both keys are still
        /// present in the result.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic ret = new ExpandoObject();
            ret.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            ret.DetailsOfGoods = GetDetailsOfGoods(request);
            ret.DetailsOfReceipt = null;
            ret.DetailsOfCost = null;
            return ret;
        }

        /// <summary>
        /// Returns one OrderFirst per SPDM/SPMC/ZJF group, carrying summed SL and JE and that
        /// goods' raw rows as Details.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            var ret = new List<OrderFirst>();
            // The inner joins drop any detail row whose SPDM, GG1DM or GG2DM has no match in
            // SHANGPIN, GuiGe1 or GuiGe2. SL_2N is SL minus SL_2, with a null SL_2 counted as 0.
            const string sql = @"select FTSQDMX.DJBH, FTSQDMX.MIBH, Isnull(FTSQDMX.HH,0) as HH,FTSQDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        FTSQDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, FTSQDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        FTSQDMX.CKJ, FTSQDMX.ZK, FTSQDMX.DJ, FTSQDMX.DJ_1, FTSQDMX.DJ_2, FTSQDMX.DJ_3,
                        FTSQDMX.SL, isnull(FTSQDMX.SL_1,0) AS SL_1, isnull(FTSQDMX.SL_2,0) AS SL_2,(FTSQDMX.SL-IsNull(FTSQDMX.SL_2, 0)) as SL_2N,
                        FTSQDMX.JE, FTSQDMX.BZJE,
                        FTSQDMX.BZ from FTSQDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON FTSQDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON FTSQDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON FTSQDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE FTSQDMX.DJBH = @0 
                        Order By FTSQDMX.HH,FTSQDMX.SPDM,FTSQDMX.GG1DM,FTSQDMX.GG2DM";

            // Only request["djbh"] is used, bound as @0.
            var list = base.db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // Groups in memory. For example, two rows for SPDM A with SL 3 and 5 and JE 30 and 50
            // become one entry with SL 8 and JE 80.
            var c = from d in list
                    group d by new
                    {
                        d.SPDM,
                        d.SPMC,
                        d.ZJF
                    }
                    into temp
                    select new
                    {
                        SPDM = temp.Key.SPDM,
                        SPMC = temp.Key.SPMC,
                        ZJF = temp.Key.ZJF,
                        SL = temp.Sum(d => d.SL),
                        JE = temp.Sum(d => d.JE)
                    };
            foreach (var row in c)
            {
                // Details is filtered by SPDM alone and re-sorted by GG1DM, then GG2DM, replacing
                // the SQL order of HH first.
                var one = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF,
                    Details = list.Where(d => d.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList(),
                };
                ret.Add(one);
            }

            return ret;
        }

        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // @0 is djbh and @1 is ckdm. The EXISTS clause keeps only SPDM/GG1DM/GG2DM
            // combinations whose summed SL minus SL_2 is above 0. For example, SL 10 with SL_2 4
            // is kept with SL_2N 6, while SL 5 with SL_2 5 is left out. SLL counts FTSND rows with
            // LXDJ = djbh and YS='0'. SL_1N sums FTSNDMX.SL over FTSND rows linked by LXDJ that
            // have JZ='1', JS='0' and SP='0'. SL_3 sums SPKCB.SL for warehouse @1 and KWDM '000',
            // and SL_3N sums SL minus SL1 over the same rows.
            string sql = @"SELECT DISTINCT FTSQDMX.DJBH,FTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM FTSND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, FTSQDMX.GG1DM,FTSQDMX.GG2DM, ISNULL(SUM(FTSQDMX.SL),0) AS SL,ISNULL(SUM(FTSQDMX.SL_1),0) AS SL_1,ISNULL(SUM(FTSQDMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(FTSNDMX.SL) FROM FTSND,FTSNDMX WHERE FTSND.DJBH=FTSNDMX.DJBH AND FTSND.JZ='1' AND FTSND.JS='0' AND FTSND.SP='0'  AND FTSNDMX.SPDM=FTSQDMX.SPDM AND FTSND.LXDJ=@0 AND FTSNDMX.GG1DM=FTSQDMX.GG1DM AND FTSNDMX.GG2DM=FTSQDMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=FTSQDMX.SPDM AND SPKCB.GG1DM=FTSQDMX.GG1DM AND SPKCB.GG2DM=FTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=FTSQDMX.SPDM AND SPKCB.GG1DM=FTSQDMX.GG1DM AND SPKCB.GG2DM=FTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(FTSQDMX.SL),0)-ISNULL(SUM(FTSQDMX.SL_2),0) as SL_2N  FROM FTSQDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE FTSQDMX.SPDM=SHANGPIN.SPDM AND FTSQDMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM FTSQDMX  A WHERE DJBH=FTSQDMX.DJBH AND SPDM=FTSQDMX.SPDM AND GG1DM=FTSQDMX.GG1DM AND GG2DM=FTSQDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY FTSQDMX.DJBH,FTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,FTSQDMX.GG1DM,FTSQDMX.GG2DM 
                        ";
            return db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<dynamic>();
        }

        /// <summary>
        /// Reads the "DJBH" key, in upper case, and returns that FTSQD row's BYZD2 as the first
        /// dynamic row, or null when no row matches.
        /// </summary>
        public dynamic RequestByzd(JObject data)
        {
            ParamQuery param = ParamQuery.Instance()
                    .Select("BYZD2")
                    .From("FTSQD")
                    .AndWhere("DJBH", data.Value<string>("DJBH"));

            var list = GetDynamicList(param);
            // A null list is treated as empty, so the Count check below cannot throw.
            if (list == null) list = new List<object>();

            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// The JSON keys differ in case, "DJBH" and "byzd2", and JObject lookups match case
        /// exactly. The return value is the row count from Execute, so it is 0 when no FTSQD row
        /// has that DJBH.
        /// </summary>
        public int SaveByzd(JObject data)
        {
            int ret = 0;
            // ret is assigned inside the delegate, so the value returned is whatever the logged
            // action set it to before Logger returned.
            ServiceBase<FTSQD>.Logger("批发销货单打印", delegate
            {
                string djbh = data.Value<string>("DJBH");
                string byzd2 = data.Value<string>("byzd2");
                const string sql = "update FTSQD set BYZD2 = @0 where DJBH = @1";
                ret = db.Sql(sql, byzd2, djbh).Execute();
            });
            return ret;
        }

        /// <summary>
        /// Adds "count" to BYZD9, with a null BYZD9 counted as 0. For example, null plus 2 gives 2,
        /// and a later call with 3 gives 5.
        /// </summary>
        public int EditPrint(JObject data)
        {
            int ret = 0;
            ServiceBase<FTSQD>.Logger("批发销货通知单打印", delegate
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                const string sql = "update FTSQD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                ret = db.Sql(sql, count, djbh).Execute();
            });
            return ret;
        }

        /// <summary>
        /// 删除操作
        /// </summary>
        public dynamic EditDelete(JObject data)
        {
            // The detail rows are deleted before the master row, in one batch that shares the
            // single @0 parameter.
            int ret = 0;
            ServiceBase<FTSQD>.Logger("批发销货通知单删除", delegate
            {
                string djbh = data.Value<string>("djbh");
                const string sql = @"delete from FTSQDMX where DJBH=@0;delete from FTSQD where DJBH=@0";
                ret = db.Sql(sql, djbh).Execute();
            });
            return ret;
        }

        /// <summary>
        /// 保存
        /// </summary>
        public dynamic Edit(JObject data)
        {
            // The master row is matched by DJBH alone. The listed columns are excluded from what
            // is written, and the same applies to the detail settings below.
            const string settingsMaster = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FTSQD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,GLKWMC,GLCKMC,KWMC,PPMC'></columns>
                         </settings>";
            // A detail row is identified by the combination of DJBH, SPDM, GG1DM and GG2DM.
            const string settingsDetail = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FTSQDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            RequestWrapper requestMaster = RequestWrapper.Instance().LoadSettingXmlString(settingsMaster);
            RequestWrapper requestDetail = RequestWrapper.Instance().LoadSettingXmlString(settingsDetail);
            int ret = base.Edit(requestMaster, requestDetail, data);
            // The DJBH reported back is read from data["form"] after base.Edit has run.
            var result = new
            {
                DJBH = data["form"].Value<string>("DJBH"),
            };
            return GenRet.Msg(Msg, result);
        }

        /// <summary>
        /// VerifyStatus runs first, so a JZ='1' document is refused whether the form is new or
        /// existing. An existing form returns true here without reaching the base hook.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            bool flag = this.VerifyStatus(arg);
            if (!flag) return false;
            if (!arg.formIsNew) return true;

            // On failure, Item2 holds the duplicate-number message, and it is shown as an alert.
            var tp = GetNewKey("FA4", "FTSQD");
            if (!tp.Item1)
            {
                this.Msg.Set(Grady.Core.MsgType.Alert, tp.Item2);
                return false;
            }

            // The new key and a YXRQ from GDateTime.GetDate(30) are written into the form before
            // the base hook runs.
            arg.form["DJBH"] = tp.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate(30);

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// Rows added as BlankAdd receive the form's DJBH. For a new form, that is the key
        /// OnBeforEditMaster wrote. Other row types keep whatever DJBH they already carry.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.BlankAdd)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// Builds the code as prefix followed by BillCodingRuleService.GetNewKey(tableName), then
        /// checks tableName for a row with that DJBH. A result of 0 is taken to mean the code is
        /// free. tableName is formatted straight into the SQL, and it is passed only as literals in
        /// this file.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var service = new BillCodingRuleService();
            string key = service.GetNewKey(tableName);
            string ret = string.Format("{0}{1}", prefix, key);
            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            int exist = db.Sql(sql, ret).QuerySingle<int>();
            if (exist == 0) return Tuple.Create(true, ret);
            return Tuple.Create(false, string.Format("单号:{0}重复", ret));
        }

        /// <summary>
        /// A null JZ counts as '0'. A new form whose DJBH matches no row gives a count of 0 and
        /// passes.
        /// </summary>
        private bool VerifyStatus(EditEventArgs arg)
        {
            const string sql = "select count(1) from FTSQD where DJBH = @0 and Isnull(JZ,'0')='1'";
            int count = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (count > 0)
            {
                this.Msg.Set(Grady.Core.MsgType.Alert, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取往来单位欠款
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal result = 0.0m;
            var service = new YSYFService();
            RequestWrapper param = RequestWrapper.Instance();
            param.SetRequestData("khdm", data["dm1"]);
            param.SetRequestData("fzxx", data["fzxx"]);
            dynamic obj = service.GetDebtMoney(param, 1);
            return result = GConvert.ToDecimal(obj.DebtMoney);
        }

        /// <summary>
        /// 执行
        /// </summary>
        public dynamic EditJS(JObject data)
        {
            // FTSNDBillNo is assigned before Logger runs, so the return below can always read it.
            string FTSNDBillNo;
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            // spArr is used as a dynamic sequence whose items must expose SPDM, GG1DM and GG2DM.
            dynamic spList = data.Value<object>("spArr");

            string sql = @"SELECT DM1 FROM dbo.FTSQD WHERE DJBH = @0";
            // Only dm1 is set in the request, so GetDebtMoney receives no "fzxx" value here.
            string dm1 = db.Sql(sql, djbh).QuerySingle<string>();
            RequestWrapper require = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            decimal qk = GetDebtMoney(require); //欠款合计
            // The FTSND code is drawn before the transaction opens. A duplicate returns an error
            // at once, and nothing is written.
            var tuple = GetNewKey("FA5", "FTSND");
            if (!tuple.Item1) return GenRet.Error(tuple.Item2, "");
            FTSNDBillNo = tuple.Item2;

            Logger("进货订单执行", delegate
            {
                // Every statement until Commit runs in this transaction, so a throw anywhere below
                // is handled by the failure delegate's Rollback.
                db.UseTransaction(true);

                // The header is copied from the FTSQD row with LXDJ set to the source DJBH. Its
                // quantity and amount totals start at 0, except JE_2, which takes the debt qk. ZDR
                // takes username and RQ_4 takes the current timestamp. The totals are filled in by
                // the UPDATE at the end.
                sql = @"INSERT INTO FTSND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4, DM4_1,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1,  DM4, DM4_1,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.FTSQD WHERE DJBH = @7";
                db.Sql(sql, FTSNDBillNo, GDateTime.GetDate(), qddm, ckdm, qk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();

                // The detail template copies one source row. @1 and @2 supply SL and SL_1, with
                // null turned into 0. The switch below runs this template once per item, except
                // for gentype 0, 8 and 9.
                sql = @"INSERT INTO FTSNDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM FTSQDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";

                // tmp is 1 when any FTSND row has LXDJ = djbh. The check runs after the header
                // insert above, in the same transaction.
                string sqlCheck = @"SELECT TOP 1 1 A FROM FTSND WHERE LXDJ = @0";
                int tmp = db.Sql(sqlCheck, djbh).QuerySingle<int>();
                string sqlSL_3;

                // The default SL_3 expression sums FTSNDMX.SL over linked FTSND rows with JZ='1',
                // JS='0' and SP='0'. sqlSL_5 is the same sum but filters on YS='1' instead of JZ.
                sqlSL_3 = @"(SELECT SUM(FTSNDMX.SL) FROM FTSND, FTSNDMX WHERE FTSND.DJBH=FTSNDMX.DJBH AND FTSND .JZ='1' AND FTSND.JS='0' AND FTSND.SP='0' AND FTSNDMX.GG1DM = FTSQDMX.GG1DM AND FTSNDMX.GG2DM = FTSQDMX.GG2DM AND FTSND.LXDJ = @0 AND FTSNDMX.SPDM = FTSQDMX.SPDM )";
                string sqlSL_5 = @"(SELECT SUM(FTSNDMX.SL) FROM FTSND, FTSNDMX WHERE FTSND.DJBH=FTSNDMX.DJBH AND FTSND .YS='1' AND FTSND.JS='0' AND FTSND.SP='0' AND FTSNDMX.GG1DM = FTSQDMX.GG1DM AND FTSNDMX.GG2DM = FTSQDMX.GG2DM AND FTSND.LXDJ = @0 AND FTSNDMX.SPDM = FTSQDMX.SPDM )";
                sqlCheck = @"SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                // When FLAG13 in MAIN2 row ID '3' is 1, SL_3 switches to the YS-based sum.
                int flag13 = db.Sql(sqlCheck).QuerySingle<int>(); //参数13 开单采用提交单需求数
                if (flag13 == 1) // 已审
                {
                    sqlSL_3 = sqlSL_5;
                }

                // This check comes after the flag13 choice, so when tmp is 0 the literal 0 wins
                // whatever FLAG13 holds.
                if (tmp == 0)
                {
                    sqlSL_3 = "0";
                }

                string sqlValue = "";
                // Cases 0, 1, 2, 7, 8 and 9 build the same base select list. Cases 3 and 4 add
                // SL_4 as SPKCB stock for @4 and KWDM '000': SL for case 3, and SL minus SL1 for
                // case 4. Case 5 makes SL_4 equal SL minus SL_2 minus the YS-based sum. Case 6
                // adds that SL_4 plus an SL_5 built like case 4's SL_4. Any other gentype leaves
                // sqlValue empty.
                switch (gentype)
                {
                    case 0:
                    case 8:
                    case 9:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 1:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 2:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ ,(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = FTSQDMX.SPDM  AND SPKCB.GG1DM = FTSQDMX.GG1DM AND SPKCB.GG2DM = FTSQDMX.GG2DM AND SPKCB.CKDM = @4 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = FTSQDMX.SPDM  AND SPKCB.GG1DM = FTSQDMX.GG1DM AND SPKCB.GG2DM = FTSQDMX.GG2DM  AND SPKCB.CKDM=@4 AND SPKCB.KWDM = '000') AS SL_4 ";
                        break;
                    case 5:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + sqlSL_5 + ",0) AS SL_4 ";
                        break;
                    case 6:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + sqlSL_5 + ",0) AS SL_4  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = FTSQDMX.SPDM  AND SPKCB.GG1DM = FTSQDMX.GG1DM AND SPKCB.GG2DM = FTSQDMX.GG2DM  AND SPKCB.CKDM =@4 AND SPKCB.KWDM = '000') AS SL_5 ";
                        break;
                    case 7:
                        sqlValue = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlSL_3 + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                }

                // Runs after the loop and removes rows of the new document whose SL is 0, negative
                // or null.
                string sqlDelete = "DELETE FROM FTSNDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                foreach (var sp in spList)
                {
                    string spdm, gg1dm, gg2dm;
                    spdm = sp.SPDM;
                    gg1dm = sp.GG1DM;
                    gg2dm = sp.GG2DM;
                    string sqlWhere = sqlValue + " FROM FTSQDMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";
                    // ckdm is always bound as @4, but only the SQL for cases 3, 4 and 6 refers to
                    // it.
                    dynamic row = db.Sql(sqlWhere, djbh, spdm, gg1dm, gg2dm, ckdm).QuerySingle<object>();
                    decimal cha = 0;
                    decimal cha1 = 0;
                    decimal kc = 0;
                    decimal kc2 = 0;
                    // Null columns become 0 before any arithmetic is done.
                    decimal sl = row.SL != null ? row.SL : 0;
                    decimal sl1 = row.SL_1 != null ? row.SL_1 : 0;
                    decimal sl2 = row.SL_2 != null ? row.SL_2 : 0;
                    decimal sl3 = row.SL_3 != null ? row.SL_3 : 0;
                    if (row != null)
                    {
                        // cha is SL minus SL_1, and cha1 is SL minus SL_2 minus SL_3. For example,
                        // SL 10, SL_2 3 and SL_3 2 give cha1 5.
                        cha = sl - sl1;
                        cha1 = sl - sl2 - sl3;
                    }

                    // Each case decides the inserted SL and SL_1. Cases 0, 8 and 9 insert nothing.
                    switch (gentype)
                    {
                        case 0:
                        case 8:
                            break;
                        case 1:
                            // Inserts SL = cha and SL_1 = cha1.
                            db.Sql(sql, FTSNDBillNo, cha, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 2:
                            // Inserts cha1 as both SL and SL_1.
                            db.Sql(sql, FTSNDBillNo, cha1, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 3:
                        case 4:
                            if (row != null)
                            {
                                kc = row.SL_4 != null ? row.SL_4 : 0;
                            }

                            // SL is capped at the stock figure. For example, cha1 5 with kc 3
                            // inserts SL 3 and SL_1 5, while kc 8 inserts SL 5.
                            if (cha1 > kc)
                            {
                                db.Sql(sql, FTSNDBillNo, kc, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(sql, FTSNDBillNo, cha1, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            }

                            break;
                        case 5:
                            if (row != null)
                            {
                                kc = row.SL_4 != null ? row.SL_4 : 0;
                            }

                            // SL is the computed SL_4 taken directly, with no cap by cha1.
                            db.Sql(sql, FTSNDBillNo, kc, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 6:
                            if (row != null)
                            {
                                kc = row.SL_4 != null ? row.SL_4 : 0;
                                kc2 = row.SL_5 != null ? row.SL_5 : 0;
                            }

                            // SL is the smaller of SL_4 and SL_5. When they are equal, kc is used.
                            if (kc > kc2)
                            {
                                db.Sql(sql, FTSNDBillNo, kc2, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(sql, FTSNDBillNo, kc, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            break;
                        case 7:
                            // Case 7 reads stock through fun_GetCommodityStocks for ckdm, KWDM
                            // '000' and the SPDM, filtered to this GG1DM/GG2DM. It then caps SL at
                            // that stock, the same way cases 3 and 4 do.
                            string kcSql = @"SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            int kc7 = db.Sql(kcSql, ckdm, spdm, gg1dm, gg2dm).QuerySingle<int>();
                            if (cha1 > kc7)
                            {
                                db.Sql(sql, FTSNDBillNo, kc7, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            }
                            else
                            {
                                db.Sql(sql, FTSNDBillNo, cha1, cha1, djbh, spdm, gg1dm, gg2dm).Execute();
                            }

                            break;
                        case 9:
                            break;
                    }
                }

                // Clears rows whose capped quantity came out at 0 or below. For example, case 3
                // with stock 0 inserts SL 0, and that row is removed here.
                db.Sql(sqlDelete, FTSNDBillNo).Execute();

                // The header totals are recomputed from the detail rows that remain. ISNULL gives
                // 0 when every row was deleted or none was inserted.
                sql = @"UPDATE FTSND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM FTSNDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM FTSNDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM FTSNDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM FTSNDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM FTSNDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                db.Sql(sql, FTSNDBillNo).Execute();
                db.Commit();
                this.Msg.Set(Grady.Core.MsgType.Success, "执行成功");
            }, delegate(Exception e)
            {
                // Undoes both the header insert and any detail inserts, and reports failure
                // through Msg.
                db.Rollback();
                this.Msg.Set(Grady.Core.MsgType.Alert, "执行失败");
            });
            // FTSNDBillNo is returned in both outcomes. Msg tells success apart from failure.
            return GenRet.Msg(this.Msg, FTSNDBillNo);
        }
    }
}
