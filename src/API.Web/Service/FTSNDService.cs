/*
 * Reads and writes FTSND rows and their FTSNDMX lines through the db object. Read methods return
 * goods lines grouped per SPDM, per-SPDM totals with SPKCB stock sums, and a debt figure fetched
 * from YSYFService. Write methods update BYZD2 or BYZD9, delete a bill, or edit it through the
 * base Edit with two overridden hooks. EditJS copies one FTSND into a new PFTHD, optionally copies
 * lines per SPDM into PFTHDMX, then recomputes the header totals from those lines. Write steps run
 * inside Logger callbacks and report their outcome through Msg, which Edit and EditJS return
 * wrapped by GenRet.Msg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    public class FTSNDService : ServiceBase<FTSND>
    {
        public object GetDetails(RequestWrapper request)
        {
            // An ExpandoObject lets the four sections be added as named members; receipt and cost
            // sections are always null here.
            dynamic ret = new System.Dynamic.ExpandoObject();

            //欠款金额
            ret.MainInfo = GetDebtMoney(request);

            //获取商品明细
            ret.DetailsOfGoods = GetDetailsOfGoods(request);
                
            //回单
            ret.DetailsOfReceipt = null;

            //费用单
            ret.DetailsOfCost = null;

            return ret;
        }

        /// <summary>
        /// 获取商品明细
        /// </summary>
        /// <returns></returns>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> ret = new List<OrderFirst>();
            string sql = @"select FTSNDMX.DJBH, FTSNDMX.MIBH, Isnull(FTSNDMX.HH,0) as HH,FTSNDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        FTSNDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, FTSNDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        FTSNDMX.CKJ, FTSNDMX.ZK, FTSNDMX.DJ, FTSNDMX.DJ_1, FTSNDMX.DJ_2, FTSNDMX.DJ_3,
                        FTSNDMX.SL, isnull(FTSNDMX.SL_1,0) AS SL_1, isnull(FTSNDMX.SL_2,0) AS SL_2,(FTSNDMX.SL-IsNull(FTSNDMX.SL_2, 0)) as SL_2N,
                        FTSNDMX.JE, FTSNDMX.BZJE,
                        FTSNDMX.BZ from FTSNDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON FTSNDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON FTSNDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON FTSNDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE FTSNDMX.DJBH = @0 
                        Order By FTSNDMX.HH,FTSNDMX.SPDM,FTSNDMX.GG1DM,FTSNDMX.GG2DM";
            // INNER JOINs drop any FTSNDMX line whose SPDM, GG1DM or GG2DM has no match in
            // SHANGPIN, GuiGe1 or GuiGe2. SL_2N is SL minus SL_2 with null as 0, e.g. SL 10 and
            // SL_2 null gives 10.
            var list = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // Groups keep the order in which keys first appear in the SQL result, so groups follow
            // the HH, SPDM ordering. Example: two lines of SPDM A with SL 2 and 3 and JE 20 and 30
            // give one group with SL 5 and JE 50.
            var query = list.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF })
                .Select(grouping => new
                {
                    grouping.Key.SPDM,
                    grouping.Key.SPMC,
                    grouping.Key.ZJF,
                    SL = grouping.Sum(details => details.SL),
                    JE = grouping.Sum(details => details.JE)
                });

            foreach (var row in query)
            {
                var order = new OrderFirst()
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };
                // Lines are matched back by SPDM alone and reordered by GG1DM then GG2DM,
                // replacing the HH order the SQL gave them.
                order.Details = list.Where(details => details.SPDM.Equals(row.SPDM))
                    .OrderBy(details => details.GG1DM)
                    .ThenBy(details => details.GG2DM)
                    .ToList();
                ret.Add(order);
            }
            return ret;
        }

        /// <summary>
        /// 按商品分组
        /// </summary>
        /// <param name="request"></param>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Sums FTSNDMX per SPDM for bill @1. SL_1 is the SPKCB SL sum and SL_2 the sum of SL
            // minus SL1, both limited to warehouse @0 and KWDM '000'. Either subquery yields NULL
            // when SPKCB has no matching row.
            string sql = @"SELECT DISTINCT FTSNDMX.DJBH,FTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(FTSNDMX.SL) AS SL,SUM(FTSNDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=FTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=FTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM FTSNDMX,SHANGPIN  WHERE FTSNDMX.SPDM=SHANGPIN.SPDM AND FTSNDMX.DJBH=@1  
                        GROUP BY FTSNDMX.DJBH,FTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";
            // Parameter order matters: ckdm binds @0 (used twice) and djbh binds @1.
            var ret = db.Sql(sql, request["ckdm"], request["djbh"]).QueryMany<dynamic>();
            return ret;
        }

        public object RequestByzd(JObject data)
        {
            var pq = ParamQuery.Instance().Select("BYZD2").From("FTSND").AndWhere("DJBH", data.Value<string>("DJBH"));
            // A null list is replaced with an empty one so the Count check below cannot throw; no
            // match returns null.
            var list = GetDynamicList(pq);
            if(list == null)
            {
                list = new List<dynamic>();
            }
            return list.Count > 0 ? list[0] : null;
        }

        public int SaveByzd(JObject data)
        {
            // ret stays 0 unless the Logger callback reaches the Execute assignment. The keys read
            // are "DJBH" and "byzd2".
            int ret = 0;
            Logger("批发销货单打印", () => {
                string djbh = data.Value<string>("DJBH");
                string byzd2 = data.Value<string>("byzd2");
                string sql = "update FTSND set BYZD2 = @0 where DJBH = @1";
                ret = db.Sql(sql, byzd2, djbh).Execute();
            });
            return ret;
        }


        /// <summary>
        /// 打印编辑提交处理
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditPrint(JObject data)
        {
            int ret = 0;
            Logger("批发销货通知单打印", () => {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                // Adds count to BYZD9 rather than replacing it, with null as 0: null plus 2 gives
                // 2, then 2 plus 1 gives 3.
                string sql = "update FTSND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                ret = db.Sql(sql, count, djbh).Execute();
            });
            return ret;
        }

        /// <summary>
        /// 删除处理
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object EditDelete(JObject data)
        {
            int ret = 0;
            Logger("批发退货通知单删除", () => {
                string djbh = data.Value<string>("djbh");
                // One batch with the same @0 removes FTSNDMX lines before their FTSND header.
                string sql = "delete from FTSNDMX where DJBH=@0;delete from FTSND where DJBH=@0";
                ret = db.Sql(sql, djbh).Execute();
            });
            return ret;
        }

        /// <summary>
        /// 编辑提交处理
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object Edit(JObject data)
        {
            // Master rows are matched on DJBH. The ignore list names form fields kept out of the
            // FTSND write.
            var settingMaster = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FTSND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,GLKWMC,GLCKMC,KWMC,PPMC'></columns>
                         </settings>";

            // Detail rows are matched on DJBH, SPDM, GG1DM and GG2DM. ZJF, SPMC, GG1MC and GG2MC
            // are ignored; the goods query reads these from joined tables, not FTSNDMX.
            var settingDetail = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FTSNDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            var reqMaster = RequestWrapper.Instance().LoadSettingXmlString(settingMaster);
            var reqDetail = RequestWrapper.Instance().LoadSettingXmlString(settingDetail);
            // The outcome reaches the caller through Msg, set during the base Edit and its OnBefor
            // hooks.
            int result = Edit(reqMaster, reqDetail, data);
            var djbh = new { djbh = data["form"].Value<string>("DJBH") };
            return GenRet.Msg(Msg, djbh);
        }


        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object EditJS(JObject data)
        {
            string PFTHDBillNo;
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");
            string sql = "SELECT DM1 FROM dbo.FTSND WHERE DJBH = @0";
            // DM1 of the source bill feeds the debt lookup, whose result becomes JE_2 of the new
            // PFTHD header.
            string dm1 = db.Sql(sql, djbh).QuerySingle<string>();
            var reqDebt = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            decimal scqk = GetDebtMoney(reqDebt);
            // If the generated PFTHD number already exists, the method returns an error before any
            // insert runs.
            var newKeyRet = GetNewKey("PA6", "PFTHD");
            if (!newKeyRet.Item1)
            {
                return GenRet.Error(newKeyRet.Item2);
            }
            else
            {
                PFTHDBillNo = newKeyRet.Item2;

                Logger("批发通知单执行", () => 
                {
                    // Copies the FTSND header into PFTHD under the new number, storing the source
                    // DJBH in BYZD3. Quantity and amount totals start at 0 and are filled by the
                    // UPDATE after the lines.
                    sql = @"INSERT INTO PFTHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.FTSND WHERE DJBH = @7";
                    db.Sql(sql, PFTHDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                    
                    // gentype 0 inserts no lines, so the later UPDATE sets every total to 0; other
                    // gentype values also add none.
                    if (gentype == 0) { }
                    else if (gentype == 1)
                    {
                        // spArr must be a sequence whose items expose SPDM. Each entry copies all
                        // FTSNDMX lines of that SPDM, so a repeated SPDM inserts its lines again.
                        foreach (var x in spList)
                        {
                            string spdm = x.SPDM;
                            // gentype 1 keeps the source SL in SL_1 and sets SL, JE and BZJE to 0.
                            sql = @"INSERT INTO PFTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM FTSNDMX WHERE DJBH = @1 AND SPDM = @2";
                            db.Sql(sql, PFTHDBillNo, djbh, spdm).Execute();
                        }
                    }
                    else if (gentype == 2)
                    {
                        foreach (var x in spList)
                        {
                            string spdm = x.SPDM;
                            // gentype 2 takes SL minus SL_2 as the quantity. Example: SL 10, SL_2
                            // 4, DJ 5, CKJ 6 gives SL 6, JE 30 and BZJE 36.
                            sql = @"INSERT INTO PFTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM FTSNDMX WHERE DJBH = @1 AND SPDM = @2";
                            db.Sql(sql, PFTHDBillNo, djbh, spdm).Execute();
                        }
                    }

                    // Totals must be recomputed after the line inserts; ISNULL turns an empty line
                    // set into 0 instead of NULL.
                    sql = @"UPDATE PFTHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM PFTHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM PFTHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM PFTHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM PFTHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM PFTHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                    db.Sql(sql, PFTHDBillNo).Execute();
                    Msg.Set(MsgType.Success, "执行成功");
                }, (e) => {
                    // Any failure in the callback rolls back through db and replaces the success
                    // message with an error.
                    db.Rollback();
                    Msg.Set(MsgType.ERROR, "执行失败");
                });
            }

            // The new PFTHD number is returned alongside Msg on both success and failure.
            return GenRet.Msg(Msg, PFTHDBillNo);
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // A bill whose YS is '1' is refused for existing and new forms alike.
            bool ret = VerifyStatus(arg);
            if (!ret)
            {
                return false;
            }
            // Existing forms keep their DJBH and return true without calling the base hook.
            if (!arg.formIsNew)
            {
                return true;
            }
            var result = GetNewKey("FA5", "FTSND");
            if (!result.Item1)
            {
                Msg.Set(MsgType.ERROR, result.Item2);
                return false;
            }
            // A new form gets a generated DJBH and a YXRQ from GDateTime.GetDate(30) before the
            // base hook runs.
            arg.form["DJBH"] = result.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate(30);
            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
            {
                // Only added rows get DJBH copied from the form; updated rows keep the DJBH they
                // already have.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            string newKey = new BillCodingRuleService().GetNewKey(tableName);
            // The prefix is prepended to the key from BillCodingRuleService for that table.
            string billNew = string.Format("{0}{1}", prefix, newKey);
            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // "top 1 1" yields at most one row, so count is either 1 or 0. Only 0 accepts the
            // number.
            int count = db.Sql(sql, billNew).QuerySingle<int>();
            //在表里都找不到有相同的单号
            if (count == 0)
            {
                return Tuple.Create<bool, string>(true, billNew);
            }
            else
            {
                return Tuple.Create<bool, string>(false, string.Format("单号:{0}重复", billNew));
            }
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // A null YS counts as '0', so only an explicit '1' blocks the edit.
            string sql = "select count(1) from FTSND where DJBH = @0 and Isnull(YS,'0')='1'";
            int count = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (count > 0)
            {
                Msg.Set(MsgType.ERROR, "对不起,该单据已审核不能重复操作");
                return false;
            }
            return true;
        }


        /// <summary>
        /// 欠款金额
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal ret = default(decimal);
            YSYFService ser = new YSYFService();
            // A fresh request carries only khdm (from dm1) and fzxx, so other keys of the caller's
            // request do not reach YSYFService.
            RequestWrapper request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            var retDebt = ser.GetDebtMoney(request, 1);
            // The service result's DebtMoney is converted with GConvert.ToDecimal before it is
            // returned.
            ret = GConvert.ToDecimal(retDebt.DebtMoney);
            return ret;
        }

    }
}
