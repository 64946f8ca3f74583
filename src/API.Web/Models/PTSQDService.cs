/*
 * Serves a document kept in PTSQD with its lines in PTSQDMX. It reads the lines grouped by SPDM
 * and lists per-SPDM/GG1DM/GG2DM quantities alongside stock and already-linked PTSND quantities.
 * It also counts prints, deletes documents, and saves them through the inherited Edit with two
 * before-edit hooks. EditJS turns a document into a new PTSND document plus PTSNDMX lines inside
 * one transaction. All methods share the inherited db and Msg, so a message set by a hook or
 * helper is what Edit and EditJS hand back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using System.Data;

namespace API.Web.Models
{
    /// <summary>
    /// Works through the db connection and Msg object inherited from ServiceBase&lt;PTSQD&gt;. The
    /// overrides below are the hooks the inherited Edit uses during a save.
    /// </summary>
    public class PTSQDService : ServiceBase<PTSQD>
    {
        /// <summary>
        /// 商店配货订单明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetails(RequestWrapper request)
        {
            // An ExpandoObject gives the caller four named parts; DetailsOfReceipt and
            // DetailsOfCost are always null here.
            dynamic ret = new ExpandoObject();
            // DebtMoney comes from GetDebtMoney, which reads the request's "dm1" and "fzxx"
            // values, not "djbh".
            ret.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            ret.DetailsOfGoods = GetDetailsOfGoods(request);
            ret.DetailsOfReceipt = null;
            ret.DetailsOfCost = null;

            return ret;
        }
        /// <summary>
        /// Builds a two-level list: one OrderFirst per distinct SPDM/SPMC/ZJF carrying summed SL
        /// and JE, each holding its own detail rows.
        /// </summary>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> retList = new List<OrderFirst>();

            #region SQL
            // The inner joins drop any PTSQDMX row whose SPDM, GG1DM or GG2DM has no match in
            // SHANGPIN, GuiGe1 or GuiGe2. A null HH reads as 0, and SL_2N is SL less SL_2 with a
            // null SL_2 counted as 0, e.g. SL 10 with SL_2 null gives 10.
            string sql = @"select PTSQDMX.DJBH, PTSQDMX.MIBH, Isnull(PTSQDMX.HH,0) as HH,PTSQDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PTSQDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PTSQDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PTSQDMX.CKJ, PTSQDMX.ZK, PTSQDMX.DJ, PTSQDMX.DJ_1, PTSQDMX.DJ_2, PTSQDMX.DJ_3,
                        PTSQDMX.SL, isnull(PTSQDMX.SL_1,0) AS SL_1, isnull(PTSQDMX.SL_2,0) AS SL_2,(PTSQDMX.SL-IsNull(PTSQDMX.SL_2, 0)) as SL_2N,
                        PTSQDMX.JE, PTSQDMX.BZJE,
                        PTSQDMX.BZ from PTSQDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PTSQDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PTSQDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PTSQDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PTSQDMX.DJBH = @0 
                        Order By PTSQDMX.HH,PTSQDMX.SPDM,PTSQDMX.GG1DM,PTSQDMX.GG2DM";
            #endregion

            // djbh fills @0; each row maps onto OrderDetails.
            var details = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // LINQ grouping keeps the order in which each key first appears, so groups follow the
            // SQL ORDER BY starting at HH. The casts to decimal? let Sum skip null values, e.g. SL
            // values 3, null and 5 in one group give 8.
            var query = from grouping in (from detail in details
                                          group detail by new { detail.SPDM, detail.SPMC, detail.ZJF })
                        select new
                            {
                                grouping.Key.SPDM,
                                grouping.Key.SPMC,
                                grouping.Key.ZJF,
                                SL = grouping.Sum(detail => (decimal?)detail.SL),
                                JE = grouping.Sum(detail => (decimal?)detail.JE),
                            };

            foreach (var row in query)
            {
                var orderFirst = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF,
                };

                // Lines are picked by SPDM alone and re-sorted by GG1DM then GG2DM, replacing the
                // SQL order that put HH first.
                orderFirst.Details = details.Where(detail => detail.SPDM.Equals(row.SPDM))
                                     .OrderBy(detail => detail.GG1DM)
                                     .ThenBy(detail => detail.GG2DM)
                                     .ToList();

                retList.Add(orderFirst);
            }

            return retList;
        }

        /// <summary>
        /// 订单明细的商品信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            #region SQL
            // @0 is djbh and @1 is ckdm. Rows are grouped per SPDM/GG1DM/GG2DM, and the EXISTS
            // keeps only combinations whose summed SL minus summed SL_2 is above 0. For example,
            // SL 10 with SL_2 4 stays with SL_2N 6, while SL 5 with SL_2 5 is left out. SLL counts
            // PTSND rows linked by LXDJ with YS='0'. SL_1N sums linked PTSNDMX quantities where
            // JZ='1', JS='0' and SP='0'. SL_3 and SL_3N are SPKCB stock for warehouse @1, location
            // '000', as SL and as SL-SL1.
            string sql = @"SELECT DISTINCT PTSQDMX.DJBH,PTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM PTSND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, PTSQDMX.GG1DM,PTSQDMX.GG2DM, ISNULL(SUM(PTSQDMX.SL),0) AS SL,ISNULL(SUM(PTSQDMX.SL_1),0) AS SL_1,ISNULL(SUM(PTSQDMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(PTSNDMX.SL) FROM PTSND,PTSNDMX WHERE PTSND.DJBH=PTSNDMX.DJBH AND PTSND.JZ='1' AND PTSND.JS='0' AND PTSND.SP='0'  AND PTSNDMX.SPDM=PTSQDMX.SPDM AND PTSND.LXDJ=@0 AND PTSNDMX.GG1DM=PTSQDMX.GG1DM AND PTSNDMX.GG2DM=PTSQDMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=PTSQDMX.SPDM AND SPKCB.GG1DM=PTSQDMX.GG1DM AND SPKCB.GG2DM=PTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=PTSQDMX.SPDM AND SPKCB.GG1DM=PTSQDMX.GG1DM AND SPKCB.GG2DM=PTSQDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(PTSQDMX.SL),0)-ISNULL(SUM(PTSQDMX.SL_2),0) as SL_2N  FROM PTSQDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE PTSQDMX.SPDM=SHANGPIN.SPDM AND PTSQDMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM PTSQDMX  A WHERE DJBH=PTSQDMX.DJBH AND SPDM=PTSQDMX.SPDM AND GG1DM=PTSQDMX.GG1DM AND GG2DM=PTSQDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY PTSQDMX.DJBH,PTSQDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,PTSQDMX.GG1DM,PTSQDMX.GG2DM 
                        ";
            #endregion

            // Rows come back untyped, so the column aliases above are the names the caller sees.
            var details = db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<object>();

            return details;
        }


        /// <summary>
        /// 打印次数
        /// </summary>
        /// <param name="data"></param>
        public int EditPrint(JObject data)
        {
            // Stays 0 unless the action given to Logger runs and assigns it.
            int result = 0;

            Logger("商店配货订单打印", () =>
            {
                string djbh = data.Value<string>("djbh");

                int count = data.Value<int>("count");

                #region SQL
                // Adds count to the running BYZD9 total, treating a null as 0; e.g. BYZD9 null
                // with count 1 becomes 1, then 2 on the next call with count 1.
                string sql = "update PTSQD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                #endregion

                result = db.Sql(sql, count, djbh).Execute();

            });

            return result;
        }
        /// <summary>
        /// 删除单据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic EditDelete(JObject data)
        {
            int result = 0;

            Logger("商店配货订单删除", () =>
            {
                string djbh = data.Value<string>("djbh");

                #region  SQL

                // One batch removes the PTSQDMX lines first and then the PTSQD header, both
                // matched by @0.
                string sql = "delete from PTSQDMX where DJBH=@0;delete from PTSQD where DJBH=@0";

                #endregion

                result = db.Sql(sql, djbh).Execute();

            });
            return result;
        }

        /// <summary>
        /// Declares the save settings. The header is matched on DJBH, and each line on DJBH, SPDM,
        /// GG1DM and GG2DM. ZJF, SPMC, GG1MC and GG2MC are ignored because those are the names
        /// GetDetailsOfGoods reads from SHANGPIN and the GuiGe tables.
        /// </summary>
        public dynamic Edit(JObject data)
        {
            #region 主表
            string MasterSql = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PTSQD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            #endregion

            #region 明细
            string DetailSql = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PTSQDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            #endregion

            RequestWrapper data1 =
                RequestWrapper.Instance()
                             .LoadSettingXmlString(MasterSql);

            RequestWrapper data2 =
                RequestWrapper.Instance()
                             .LoadSettingXmlString(DetailSql);

            int ret = Edit(data1, data2, data);

            // The reply carries whatever Msg holds after the save, plus the DJBH read from
            // data["form"].
            var info = new
            {
                DJBH = data["form"].Value<string>("DJBH")
            };

            return GenRet.Msg(Msg, info);
        }

        /// <summary>
        /// Every save first passes VerifyStatus. An existing document then returns true without
        /// reaching base.OnBeforEditMaster. A new one gets a key from GetNewKey with prefix "PA4",
        /// and that key and YXRQ are written into arg.form before base runs.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // 验证单据状态
            bool b = VerifyStatus(arg);
            if (!b) return false;

            if (!arg.formIsNew)
                return true;

            // 获取单据编码规则 PTSQD
            Tuple<bool, string> t1 = GetNewKey("PA4", "PTSQD");
            // When the generated key already exists in PTSQD, the INFO message explains it and the
            // save stops.
            if (!t1.Item1)
            {
                Msg.Set(MsgType.INFO, t1.Item2);
                return false;
            }

            // 生成有效期,30天后
            arg.form["DJBH"] = t1.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate(30);

            return base.OnBeforEditMaster(arg);
        }


        /// <summary>
        /// For new lines only, DJBH is copied from arg.form. For a new document this relies on
        /// OnBeforEditMaster having already written the generated number there.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.New)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }

            return base.OnBeforEditDetail(arg);
        }

        // 获取单号
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            string ret = new BillCodingRuleService().GetNewKey(tableName);
            string key1 = string.Format("{0}{1}", prefix, ret);

            string sql2 = string.Format(@"select top 1 1 from {0} where DJBH = @0",
                                         tableName);

            int isLegalKey;
            isLegalKey = db.Sql(sql2, key1)
                           .QuerySingle<int>();

            if (isLegalKey == 0) return Tuple.Create(true, key1);
            else return Tuple.Create(false, string.Format("单号:{0}重复", key1));
        }

        /// <summary>
        /// 验证单据状态
        /// </summary>
        /// <returns></returns>
        private bool VerifyStatus(EditEventArgs arg)
        {
            #region SQL
            // A document counts as locked once any PTSQD row with its DJBH has JZ='1', with a null
            // JZ read as '0'.
            string sql = @"select count(1) from PTSQD where DJBH = @0 and Isnull(JZ,'0')='1'";
            #endregion

            int count = db.Sql(sql,
                               arg.form.Value<string>("DJBH"))
                          .QuerySingle<int>();
            if (count > 0)
            {
                Msg.Set(MsgType.INFO, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 返回账销欠款金额,往来对象余额
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            // Builds a fresh request with khdm taken from "dm1" and fzxx from "fzxx", asks
            // YSYFService with argument 1, and converts its DebtMoney through GConvert.ToDecimal.
            // EditJS supplies only dm1.
            decimal rtnValue = 0;
            YSYFService ysyfService = new YSYFService();

            {
                RequestWrapper rq = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
                rq.SetRequestData("fzxx", data["fzxx"]);
                dynamic retDebtMoney = ysyfService.GetDebtMoney(rq, 1);

                rtnValue = GConvert.ToDecimal(retDebtMoney.DebtMoney);
            }

            return rtnValue;
        }

        /// <summary>
        /// 订单执行
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic EditJS(JObject data)
        {
            // Reads all inputs, the PTSQD's DM1, the debt SCQK and a new PTSND number before any
            // write. A duplicate number returns an error before the transaction starts. Everything
            // inside Logger then runs in one transaction: copy the header, insert lines sized by
            // gentype, drop non-positive lines, recompute totals and commit.
            string PTSNDBillNo;
            var djbh = data.Value<string>("djbh");
            var qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<object>("spArr");
            string sql = @"SELECT DM1 FROM dbo.PTSQD WHERE DJBH = @0";
            string dm1 = db.Sql(sql, djbh).QuerySingle<string>();
            decimal SCQK = GetDebtMoney(RequestWrapper.Instance().SetRequestData("dm1", dm1));//客户欠款金额
            // Prefix "PA5" is checked against PTSND, the table the new document goes into.
            Tuple<bool, string> t1 = GetNewKey("PA5", "PTSND");
            if (!t1.Item1)
                return GenRet.Error(t1.Item2);
            PTSNDBillNo = t1.Item2;

            Logger("进货订单执行", () =>
            {

                // Every statement in this action shares the transaction, and the exception handler
                // at the end rolls all of them back together.
                db.UseTransaction(true);

                // Copies the PTSQD header into a new PTSND. LXDJ is set to the source DJBH, and
                // that link is what the later LXDJ = @0 lookups follow. SCQK goes into JE_2, ZDR
                // gets the username and RQ_4 a timestamp. Quantities and amounts start at 0 and
                // are recomputed once the lines exist.
                sql = @"INSERT INTO PTSND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.PTSQD WHERE DJBH = @7";
                db.Sql(sql, PTSNDBillNo, GDateTime.GetDate(), qddm, ckdm, SCQK, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh)
                  .Execute();

                //执行时，进货单表体的数量需要根据 出库库位的实时库存状况来确定，如果订单数量小于库存数量，则 执行数等于订单数， 如果订单数量大于实时库存数量，则执行数等于实时库存数

                // 生成进货单明细表
                sql = @"INSERT INTO PTSNDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM PTSQDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";
                // The line insert left in sql sets SL from @1 and SL_1 from @2 and copies every
                // other field from the one PTSQDMX row matching @3 to @6. Each call below passes
                // the bill number, SL, SL_1, djbh, spdm, gg1dm and gg2dm in that order. ptsndNum
                // is 1 when any PTSND already links to djbh, including the header inserted just
                // above.
                string sqlCheck = @"SELECT TOP 1 1 A FROM PTSND WHERE LXDJ = @0";
                int ptsndNum = db.Sql(sqlCheck, djbh).QuerySingle<int>();
                // A correlated subquery text, embedded as SL_3, that sums linked PTSNDMX
                // quantities with JZ='1', JS='0' and SP='0' for the outer row's SPDM/GG1DM/GG2DM.
                // It yields NULL when nothing matches.
                string sqlChuKu = "(SELECT SUM(PTSNDMX.SL) FROM PTSND, PTSNDMX " +
                                  "WHERE PTSND.DJBH=PTSNDMX.DJBH AND PTSND .JZ='1' AND PTSND.JS='0' AND PTSND.SP='0' " +
                                  "AND PTSNDMX.GG1DM = PTSQDMX.GG1DM " +
                                  "AND PTSNDMX.GG2DM = PTSQDMX.GG2DM " +
                                  "AND PTSND.LXDJ = @0 " +
                                  "AND PTSNDMX.SPDM = PTSQDMX.SPDM )";


                // The same sum, but selecting linked documents with YS='1' instead of JZ='1'.
                string sqlRukuNum = "(SELECT SUM(PTSNDMX.SL) FROM PTSND, PTSNDMX " +
                                    "WHERE PTSND.DJBH=PTSNDMX.DJBH AND PTSND .YS='1' AND PTSND.JS='0' AND PTSND.SP='0' " +
                                    "AND PTSNDMX.GG1DM = PTSQDMX.GG1DM " +
                                    "AND PTSNDMX.GG2DM = PTSQDMX.GG2DM " +
                                    "AND PTSND.LXDJ = @0 " +
                                    "AND PTSNDMX.SPDM = PTSQDMX.SPDM )";

                // When MAIN2 row ID '3' has FLAG13 = 1, SL_3 uses the YS-based sum instead.
                sqlCheck = @"SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
                int DHpececi = db.Sql(sqlCheck).QuerySingle<int>();//调货单商品批次控制
                if (DHpececi == 1)
                {
                    sqlChuKu = sqlRukuNum;
                }
                // Checked after the flag, so when no PTSND links to djbh, SL_3 becomes a literal 0
                // whatever the flag says.
                if (ptsndNum == 0)
                {
                    sqlChuKu = "0";
                }

                string sqlSelectPTSQDMX = "";
                // Every variant selects the same base columns with SL_3. Gentype 3 adds SL_4 as
                // warehouse stock SL. Gentype 4 adds SL_4 as stock SL-SL1. Gentype 5 adds SL_4 as
                // SL - SL_2 - the YS-based sum, with nulls as 0; e.g. 10 - 3 - 2 gives 5. Gentype
                // 6 adds that same SL_4 plus SL_5 as stock SL-SL1. Stock reads use @4 (ckdm) and
                // location '000'.
                switch (gentype)
                {
                    case 0: //按数量生成
                    case 1:
                    case 2:
                    case 8://按数量生成--拆行版
                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3://库存数量生成

                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                           " ,(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = PTSQDMX.SPDM " +
                                           " AND SPKCB.GG1DM = PTSQDMX.GG1DM " +
                                           " AND SPKCB.GG2DM = PTSQDMX.GG2DM " +
                                           " AND SPKCB.CKDM = @4 " +
                                           " AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4://可用库存数量生成
                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                            " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = PTSQDMX.SPDM " +
                                            " AND SPKCB.GG1DM = PTSQDMX.GG1DM " +
                                            " AND SPKCB.GG2DM = PTSQDMX.GG2DM " +
                                            " AND SPKCB.CKDM = @4 " +
                                            " AND SPKCB.KWDM = '000') AS SL_4 ";
                        break;
                    case 5://未执行数量生成
                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                           " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + sqlRukuNum + ",0) AS SL_4 ";
                        break;
                    case 6://可用库存未执行数量生成
                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ " +
                                           " ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL(" + sqlRukuNum + ",0) AS SL_4  " +
                                           " ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = PTSQDMX.SPDM " +
                                           " AND SPKCB.GG1DM = PTSQDMX.GG1DM " +
                                           " AND SPKCB.GG2DM = PTSQDMX.GG2DM " +
                                           " AND SPKCB.CKDM = @4 " +
                                           " AND SPKCB.KWDM = '000') AS SL_5 ";
                        break;
                    case 7://按出库数量生成
                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 9://按出库数量生成--拆行版
                        sqlSelectPTSQDMX = "SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2," + sqlChuKu + " AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                }

                // Runs once after the loop, removing every new line whose SL is null or at most 0.
                string sqlDelPTSNDMX = @"DELETE FROM PTSNDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";
                // Each spArr item must expose SPDM, GG1DM and GG2DM, read dynamically.
                foreach (var item in spList)
                {
                    string spdm = item.SPDM;
                    string gg1dm = item.GG1DM;
                    string gg2dm = item.GG2DM;
                    string sqlQuery = sqlSelectPTSQDMX
                                            + " FROM PTSQDMX WHERE DJBH = @0 AND SPDM = @1 AND GG1DM = @2 AND GG2DM = @3";
                    // Five parameters are always passed; @4 (ckdm) matters only for the variants
                    // that read stock.
                    var entity = db.Sql(sqlQuery, djbh, spdm, gg1dm, gg2dm, ckdm).QuerySingle<dynamic>();
                    decimal sl_p = 0;
                    decimal sl_p1 = 0;
                    decimal sl_sone = 0;
                    decimal sl_sn = 0;
                    // Null source quantities are read as 0 before the derived amounts are taken.
                    decimal sl = entity.SL != null ? entity.SL : 0;
                    decimal sl_1 = entity.SL_1 != null ? entity.SL_1 : 0;
                    decimal sl_2 = entity.SL_2 != null ? entity.SL_2 : 0;
                    decimal sl_3 = entity.SL_3 != null ? entity.SL_3 : 0;
                    if (entity != null)
                    {
                        // Example: SL 10, SL_1 4, SL_2 3 and SL_3 2 give sl_p 6 and sl_p1 5.
                        sl_p = sl - sl_1;
                        sl_p1 = sl - sl_2 - sl_3;
                    }
                    switch (gentype)
                    {
                        case 0://按数量生成
                        case 8://按数量生成--拆行版
                            break;
                        // Sets SL to SL - SL_1 and SL_1 to the remaining amount sl_p1.
                        case 1://按出库数量生成
                            db.Sql(sql, PTSNDBillNo, sl_p, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            break;
                        // Uses sl_p1 for both SL and SL_1.
                        case 2://按可用库存数量生成
                            db.Sql(sql, PTSNDBillNo, sl_p1, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            break;
                        // SL takes the smaller of sl_p1 and the stock in SL_4, and SL_1 keeps
                        // sl_p1. For example, sl_p1 5 with stock 3 gives SL 3, and with stock 8
                        // gives SL 5.
                        case 3://库存数量生成
                        case 4://可用库存数量生成
                            if (entity != null)
                            {
                                sl_sone = entity.SL_4 != null ? entity.SL_4 : 0;
                            }
                            if (sl_p1 > sl_sone)
                            {
                                db.Sql(sql, PTSNDBillNo, sl_sone, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            }
                            else
                            {
                                db.Sql(sql, PTSNDBillNo, sl_p1, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            }
                            break;
                        // SL is the SQL-computed outstanding amount in SL_4, or 0 when it is null;
                        // SL_1 is sl_p1.
                        case 5://未执行数量生成
                            if (entity.SL_4 != null)
                            {
                                sl_sn = entity.SL_4;
                            }
                            db.Sql(sql, PTSNDBillNo, sl_sn, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            break;
                        // SL takes the smaller of the outstanding SL_4 and the available stock
                        // SL_5, e.g. 5 outstanding with 2 available gives 2.
                        case 6://可用库存未执行数量生成
                            if (entity.SL_4 != null)
                            {
                                sl_sn = entity.SL_4;
                            }
                            if (entity.SL_5 != null)
                            {
                                sl_sone = entity.SL_5;
                            }
                            if (sl_sn > sl_sone)
                            {
                                db.Sql(sql, PTSNDBillNo, sl_sone, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            }
                            else
                            {
                                db.Sql(sql, PTSNDBillNo, sl_sn, sl_p1, djbh, spdm, gg1dm, gg2dm)
                            .Execute();
                            }
                            break;
                        // Available stock (SL - SL1) comes from fun_GetCommodityStocks for ckdm,
                        // location '000' and this SPDM, filtered by GG1DM/GG2DM, and caps SL the
                        // same way as gentype 3. For example, sl_p1 5 with 4 available gives SL 4.
                        case 7://按出库数量生成
                            //取出入出库数量，默认值为出货数量
                            string sq = @"SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            int sl_A1 = db.Sql(sq, ckdm, spdm, gg1dm, gg2dm).QuerySingle<int>();
                            if (sl_p1 > sl_A1)
                            {
                                db.Sql(sql, PTSNDBillNo, sl_A1, sl_p1, djbh, spdm, gg1dm, gg2dm)
                                .Execute();
                            }
                            else
                            {
                                db.Sql(sql, PTSNDBillNo, sl_p1, sl_p1, djbh, spdm, gg1dm, gg2dm)
                                .Execute();
                            }
                            break;
                        case 9://按出库数量生成--拆行版
                            break;
                    }
                }
                // Runs before the totals so that dropped lines add nothing to SL_1, JE or BZJE.
                // For example, a gentype-3 line with stock 0 gets SL 0 and is removed here.
                db.Sql(sqlDelPTSNDMX, PTSNDBillNo).Execute();

                //重新统计主表金额
                sql = @"UPDATE PTSND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM PTSNDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM PTSNDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM PTSNDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM PTSNDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM PTSNDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                // Totals are summed from the lines that remain after the delete, and ISNULL makes
                // them 0 when none remain.
                db.Sql(sql, PTSNDBillNo).Execute();

                // Commits only after the header, lines, delete and totals have all run.
                db.Commit();

                // OK
                Msg.Set(MsgType.SUCCESS, "执行成功");
            }, ex =>
            {
                // Rolls back every write since UseTransaction, including the header insert, and
                // sets an INFO message.
                db.Rollback();
                Msg.Set(MsgType.INFO, "执行失败");
            });

            // The new bill number is returned with Msg whether the transaction committed or was
            // rolled back.
            return GenRet.Msg(Msg, PTSNDBillNo);
        }


    }
}
