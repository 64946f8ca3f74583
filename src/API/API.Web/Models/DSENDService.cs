/*
 * Serves DSEND bills (header table DSEND, line table DSENDMX): it reads a bill's lines grouped by
 * goods, reports per-goods totals with warehouse stock, and creates a QDDBD bill from an existing
 * DSEND bill. It also deletes bills, adds to a print counter, and saves bills through the base
 * class Edit. Saving first runs a stock check. The overrides then give new headers a DA2-prefixed
 * number and copy that number into added lines. When an audited bill is not yet settled, they run
 * the stock-update procedures and mark it settled. GetNewKey and GetDebtMoney are shared by
 * saving, QDDBD generation and the details view.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// The On... overrides below hook into the base class Edit flow used by Edit; all SQL runs
    /// through the inherited db and results are reported through the inherited Msg.
    /// </summary>
    public class DSENDService : ServiceBase<DSEND>
    {
        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetails(RequestWrapper request)
        {
            // An ExpandoObject lets the sections be attached as dynamic members; receipt and cost
            // sections are always returned as null.
            dynamic ret = new ExpandoObject();
            //可赊账额
            ret.MainInfo = new { DebtMoney = this.GetDebtMoney(request) };
            ret.DetailsOfGoods = this.GetDetailsOfGoods(request);
            ret.DetailsOfReceipt = null;
            ret.DetailsOfCost = null;

            return ret;
        }

        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> result = new List<OrderFirst>();

            // Inner joins drop any line whose SPDM, GG1DM or GG2DM has no row in SHANGPIN, GuiGe1
            // or GuiGe2. A null HH becomes 0. SL_2N is the line quantity left after SL_2, with a
            // null SL_2 counted as 0.
            string sql = @"select DSENDMX.DJBH, DSENDMX.MIBH, Isnull(DSENDMX.HH,0) as HH,DSENDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        DSENDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, DSENDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        DSENDMX.CKJ, DSENDMX.ZK, DSENDMX.DJ, DSENDMX.DJ_1, DSENDMX.DJ_2, DSENDMX.DJ_3,
                        DSENDMX.SL, isnull(DSENDMX.SL_1,0) AS SL_1, isnull(DSENDMX.SL_2,0) AS SL_2,(DSENDMX.SL-IsNull(DSENDMX.SL_2, 0)) as SL_2N,
                        DSENDMX.JE, DSENDMX.BZJE,
                        DSENDMX.BZ from DSENDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON DSENDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON DSENDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON DSENDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE DSENDMX.DJBH = @0 
                        Order By DSENDMX.HH,DSENDMX.SPDM,DSENDMX.GG1DM,DSENDMX.GG2DM";

            List<OrderDetails> itemDetails = this.db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // Lines are rolled up per goods with SL and JE summed; for example, two lines of one
            // SPDM with SL 2 and 3 and JE 20 and 30 give a row with SL 5 and JE 50.
            var group = itemDetails.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF })
                .Select(grouping => new { grouping.Key.SPDM, grouping.Key.SPMC, grouping.Key.ZJF, SL = grouping.Sum(details => details.SL), JE = grouping.Sum(details => details.JE) });

            foreach (var row in group)
            {
                OrderFirst itemOrder = new OrderFirst { SPDM = row.SPDM, SPMC = row.SPMC, SL = row.SL, JE = row.JE, ZJF = row.ZJF };

                // Each goods row carries its own lines, taken by SPDM and re-sorted by GG1DM then
                // GG2DM, so spec order inside a goods item does not depend on HH.
                itemOrder.Details = itemDetails.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                result.Add(itemOrder);
            }

            return result;
        }
        /// <summary>
        /// 订单明细查单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // Grouped per goods, SL_1 is the total stock of that SPDM in warehouse @0 at location
            // '000', and SL_2 is that stock minus SL1. Both come out null when the warehouse has
            // no SPKCB rows for the goods.
            string sql = @"SELECT DISTINCT DSENDMX.DJBH,DSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(DSENDMX.SL) AS SL,SUM(DSENDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=DSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=DSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM DSENDMX,SHANGPIN  WHERE DSENDMX.SPDM=SHANGPIN.SPDM AND DSENDMX.DJBH=@1  
                        GROUP BY DSENDMX.DJBH,DSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";

            // The parameter order matters: ckdm fills @0 in both subqueries and djbh fills @1.
            var data = this.db.Sql(sql, request["ckdm"], request["djbh"]).QueryMany<dynamic>();

            return data;
        }
        /// <summary>
        /// Builds a new QDDBD header from the DSEND bill djbh and, depending on gentype, copies
        /// lines for each SPDM listed in spArr. It then recalculates the header totals from the
        /// copied lines.
        /// </summary>
        public dynamic EditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            // spArr is iterated dynamically and each item must expose SPDM; it is only read when
            // gentype is 1 or 2.
            dynamic spList = data.Value<object>("spArr");

            string sql = "SELECT DM1 FROM dbo.DSEND WHERE DJBH = @0";
            // The source bill's DM1 is passed as dm1 to GetDebtMoney, and the resulting amount is
            // stored in the new header's JE_2.
            string dm1 = this.db.Sql(sql, djbh).QuerySingle<string>();
            decimal scqk = this.GetDebtMoney(RequestWrapper.Instance().SetRequestData("dm1", dm1));


            // The new number is checked against QDDBD before anything is written; a clash returns
            // an error without inserting.
            var keyResult = this.GetNewKey("DA3", "QDDBD");
            if (!keyResult.Item1)
            {
                return GenRet.Error(keyResult.Item2);
            }
            string QDDBDBillNo = keyResult.Item2;

            Logger("进货订单执行", () =>
            {
                // The header copies most fields from DSEND. DM2 becomes the given ckdm, DM2_1 is
                // fixed to '000', BYZD3 keeps the source DJBH, and every quantity and amount
                // except JE_2 starts at 0 until the totals update below.
                sql = @"INSERT INTO QDDBD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1,DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.DSEND WHERE DJBH = @7";
                this.db.Sql(sql, QDDBDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();

                // With gentype 0 only the header is created, so the totals update leaves all its
                // sums at 0; any gentype other than 1 or 2 behaves the same.
                if (gentype == 0)
                {

                }
                else if (gentype == 1)
                {
                    foreach (dynamic spItem in spList)
                    {
                        string spdm = spItem.SPDM;
                        // Copies every line of the goods with SL and JE at 0 and the original
                        // quantity kept in SL_1.
                        sql = @"INSERT INTO QDDBDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM DSENDMX WHERE DJBH = @1 AND SPDM = @2";
                        this.db.Sql(sql, QDDBDBillNo, djbh, spdm).Execute();
                    }
                }
                else if (gentype == 2) //有进货输入就会生成对应可进货数量即未进货数量
                {
                    foreach (dynamic spItem in spList)
                    {
                        string spdm = spItem.SPDM;
                        // Fills SL with the not-yet-received quantity, SL minus SL_2 with nulls as
                        // 0, and prices it by DJ and CKJ. For example, SL 10, SL_2 4, DJ 5 and CKJ
                        // 8 give SL 6, JE 30 and BZJE 48.
                        sql = @"INSERT INTO QDDBDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM DSENDMX WHERE DJBH = @1 AND SPDM = @2";
                        this.db.Sql(sql, QDDBDBillNo, djbh, spdm).Execute();
                    }
                }

                // Header totals are re-summed from QDDBDMX; ISNULL turns an empty line set into 0
                // instead of null.
                sql = @"UPDATE QDDBD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM QDDBDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM QDDBDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM QDDBDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM QDDBDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM QDDBDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                this.db.Sql(sql, QDDBDBillNo).Execute();
                this.Msg.Set(MsgType.Success, "执行成功");

            }, e =>
            {
                // On failure the db work is rolled back and an error is placed in Msg.
                this.db.Rollback();
                this.Msg.Set(MsgType.Error, "执行失败");
            });

            // The generated number is returned alongside Msg in both outcomes, so callers must
            // check Msg to know whether the bill exists.
            return GenRet.Msg(Msg, QDDBDBillNo);
        }

        /// <summary>
        /// 渠道调拨通知单删除
        /// </summary>
        public dynamic EditDelete(JObject data)
        {
            int result = 0;

            Logger("渠道调拨通知单删除", () =>
            {
                string djbh = data.Value<string>("djbh");

                // Lines are deleted before the header in one batch under the same DJBH.
                string sql = "delete from DSENDMX where DJBH=@0;delete from DSEND where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });

            return result;
        }

        /// <summary>
        /// 渠道调拨通知单打印计数
        /// </summary>
        public int EditPrint(JObject data)
        {
            int result = 0;

            Logger("渠道调拨通知单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");

                // Adds count to BYZD9, treating a null counter as 0; for example, a null BYZD9
                // with count 2 becomes 2, and a later count 1 makes it 3.
                string sql = "update DSEND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });

            return result;
        }

        /// <summary>
        /// 保存
        /// </summary>
        public dynamic Edit(JObject data)
        {
            // The stock check runs before any write; on failure the response carries errorcode
            // 1002 and one entry per offending SPDM.
            Tuple<bool, List<dynamic>> tinventory = this.VerifyInventory(data);
            if (!tinventory.Item1)
            {
                dynamic errorData = new ExpandoObject();
                errorData.errorcode = "1002";
                errorData.result = tinventory.Item2;
                return GenRet.Error("存在负库存,不能保存", errorData);
            }

            // The header is matched on DJBH, and BillType and PPMC are not written as columns.
            string formXmlString = string.Format(@"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DSEND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>");

            // A line is matched on DJBH, SPDM, GG1DM and GG2DM, so one spec of one goods item is a
            // single line; display-only columns such as names and ZJF are ignored.
            string sonXmlString = string.Format(@"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DSENDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>");



            RequestWrapper form = RequestWrapper.Instance().LoadSettingXmlString(formXmlString);
            RequestWrapper son = RequestWrapper.Instance().LoadSettingXmlString(sonXmlString);

            var result = base.Edit(form, son, data);

            // The number is read back from the posted form after saving, so a new bill reports the
            // number assigned during the save.
            var ret = new { DJBH = data["form"].Value<string>("DJBH") };
            return GenRet.Msg(Msg, ret);
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // When the incoming form is audited (YS 1), the save is refused if the stored bill is
            // already audited, which prevents a second audit and a second settlement.
            int ys = arg.form.Value<int>("YS");
            //验证单据状态
            if (ys == 1)
            {
                bool b = this.VerifyStatus(arg);
                if (!b)
                    return false;
            }

            // Existing bills keep their DJBH; only new headers get a fresh DA2-prefixed number.
            if (!arg.formIsNew)
                return true;

            var result = this.GetNewKey("DA2", "DSEND");
            if (!result.Item1)
            {
                base.Msg.Set(MsgType.Error, result.Item2);
                return false;
            }

            arg.form["DJBH"] = result.Item2;

            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
            {
                // Added lines take the form's DJBH, which for a new bill is the number written
                // into arg.form by OnBeforEditMaster.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        protected override void OnAfterEdit(EditEventArgs arg)
        {
            //审核提交，做结算处理
            int ys = arg.form.Value<int>("YS");
            int jz = arg.form.Value<int>("JZ");
            // Settlement runs only for audited bills not yet settled (JZ 0); EditSettlement sets
            // JZ to 1 in the database.
            if (ys == 1 && jz == 0)
            {
                this.EditSettlement(arg);
            }
        }

        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            // Stock is updated through two procedures, using warehouse DM2, location DM2_1 and the
            // bill number; the first also receives the line table name. The header is then stamped
            // as settled with the audit date and auditor.
            string sql = "EXEC P_UPDATESPKC_2 @0, @1, @2, @3, @4";
            this.db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "DSENDMX", arg.form.Value<string>("DJBH"), 1).Execute();

            sql = "EXEC P_UPDATEPMKC_2 @0, @1, @2, @3";
            this.db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), 1).Execute();

            sql = @" UPDATE DSEND SET JZ='1',JZRQ=@1,JZR=@2 WHERE DJBH=@0";
            this.db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();


            return Tuple.Create<bool, string>(true, "");
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // A null YS counts as not audited.
            string sql = @"select count(1) from DSEND where DJBH = @0 and Isnull(YS,'0')='1'";
            int num = this.db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (num > 0)
            {
                this.Msg.Set(MsgType.Error, "对不起,该单据已审核不能重复操作");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 检查商品的负库存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private Tuple<bool, List<dynamic>> VerifyInventory(JObject data)
        {
            List<dynamic> result = new List<dynamic>();
            Dictionary<string, dynamic> dicResult = new Dictionary<string, dynamic>();
            // With no list of lines there is nothing to check, so the save proceeds.
            if (data["list"] == null)
                return Tuple.Create(true, result);

            string sql = @"SELECT BYZD5 FROM ZXMAIN WHERE ID='3'";
            int flag = this.db.Sql(sql).QuerySingle<int>();
            // The check only continues if bit 1 or bit 2 of BYZD5 is set; for example, 4
            // continues, while 1 or 0 skips it.
            if ((flag & (1 << 1)) <= 0 && (flag & (1 << 2)) <= 0)
                return Tuple.Create(true, result);

            sql = @"SELECT isnull(FLAG17,'0') as KCVerifyFlagForFHD FROM dbo.MAIN2 WHERE ID = '0'";
            // A FLAG17 of 0 (or null, read as '0') also skips the check, so GetInventoryOfSKU is
            // only called here with a non-zero flag.
            int kcverifyflagforfhd = this.db.Sql(sql).QuerySingle<int>();
            if (kcverifyflagforfhd == 0)
                return Tuple.Create(true, result);

            string ckdm = data["form"].Value<string>("DM2");
            Dictionary<string, dynamic> dicSPKCB = new Dictionary<string, dynamic>();
            // data["list"] holds named groups of rows; the "deleted" group is skipped and every
            // row of the other groups is checked.
            foreach (JProperty propList in data["list"].Children())
            {
                if (propList.Name.Equals("deleted")) continue;

                foreach (JToken row in propList.Value.Children())
                {
                    Tuple<bool, string> tRet = this.GetInventoryOfSKU(dicSPKCB, row, ckdm, kcverifyflagforfhd);
                    if (!tRet.Item1)
                    {
                        string spdm = row.Value<string>("SPDM");
                        // dicResult makes each failing SPDM appear once, even when several of its
                        // specs are short.
                        if (!dicResult.Keys.Contains(spdm))
                        {
                            result.Add(new { spdm });
                            dicResult.Add(spdm, row);
                        }
                    }
                }
            }

            if (result.Count > 0)
                return Tuple.Create(false, result);

            return Tuple.Create(true, result);
        }


        private Tuple<bool, string> GetInventoryOfSKU(Dictionary<string, dynamic> dicSPKCB, JToken row, string ckdm, int kcverifyflagforfhd)
        {
            string spdm = row.Value<string>("SPDM");
            string gg1dm = row.Value<string>("GG1DM");
            string gg2dm = row.Value<string>("GG2DM");
            decimal sl = row.Value<decimal>("SL");

            List<SPKCB> dataSPKCB = null;
            // dicSPKCB caches stock per SPDM for one check, so GetInventory is queried once per
            // goods item however many specs it has.
            if (dicSPKCB.Keys.Contains(spdm))
            {
                dataSPKCB = dicSPKCB[spdm];
            }

            if (dataSPKCB == null)
            {
                dataSPKCB = (List<SPKCB>)new SPKCBService().GetInventory(ckdm, spdm);
                dicSPKCB.Add(spdm, dataSPKCB);
            }


            // Missing stock data for the goods counts as negative stock.
            if (dataSPKCB == null)
            {
                string error = string.Format("商品:{0}存在负库存", spdm);
                return Tuple.Create<bool, string>(false, error);
            }
            // The matching spec's SL or SL_1 is compared with the row quantity. FirstOrDefault
            // gives 0 when no spec matches, so any positive quantity then fails; for example, SL_1
            // 3 against a row SL of 5 fails.
            decimal llsl = 0m;
            if (kcverifyflagforfhd == 0)
                llsl = dataSPKCB.Where(q => q.GG1DM.Equals(gg1dm) && q.GG2DM.Equals(gg2dm)).Select(q => q.SL).FirstOrDefault();
            else
                llsl = dataSPKCB.Where(q => q.GG1DM.Equals(gg1dm) && q.GG2DM.Equals(gg2dm)).Select(q => q.SL_1).FirstOrDefault();

            if (llsl < sl)
            {
                string error = string.Format("商品:{0}存在负库存", spdm);
                return Tuple.Create<bool, string>(false, error);
            }
            return Tuple.Create<bool, string>(true, "");
        }

        /// <summary>
        /// 可审核欠款
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal remainder = 0m;

            YSYFService debt_ys = new YSYFService();
            // The request's dm1 is passed on as khdm together with fzxx, and YSYFService is called
            // with 1; its DebtMoney is converted to decimal.
            var requestWrapper = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            requestWrapper.SetRequestData("fzxx", data["fzxx"]);
            var obj = debt_ys.GetDebtMoney(requestWrapper, 1);
            remainder = (GConvert.ToDecimal(obj.DebtMoney));

            return remainder;
        }

        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            // The number is the prefix followed by the next key for the table; for example, prefix
            // DA2 with key 0001 gives DA20001.
            string key = new BillCodingRuleService().GetNewKey(tableName);
            string djbh = string.Format("{0}{1}", prefix, key);

            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // A non-zero result means the number is taken, and the method returns a duplicate
            // message instead of trying another key.
            int exist = this.db.Sql(sql, djbh).QuerySingle<int>();
            if (exist == 0)
                return Tuple.Create(true, djbh);

            return Tuple.Create(false, string.Format("单号:{0}重复", djbh));
        }
    }
}
