/*
 * Serves one kind of bill stored in SDPHD, with its item lines in SDPHDMX, its receipt lines in
 * SDPHD_SK and its cost lines in SDPHD_FY. It reads a bill with totals, looks up the latest price
 * and sale for a customer and product, and deletes a bill or adds to its print count. Saving goes
 * through the private Edit, which works in one transaction: master row first, then item lines,
 * then receipt and cost lines, then OnAfterEdit. When the saved form has YS set, EditSettlement
 * posts the bill into stock, the linked PSEND and PHJRD bills, and new XHJSD, XHFYD and XHSKD
 * bills. An exception thrown on the way leaves Commit unreached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;

using Grady.Core;
using Grady.Data;
using Grady.Utils;
using System.Dynamic;

namespace API.Web.Models
{
    /// <summary>
    /// Every query and statement goes through the inherited db, so the reads, the hook overrides
    /// and the settlement all share one connection, and inside Edit one transaction.
    /// </summary>
    public class SDPHDService : ServiceBase<SDPHD>
    {
        /// <summary>
        /// Bundles four separate lookups into one dynamic object. The request must carry djbh for
        /// the goods, receipt and cost parts, and dm1 and fzxx for the debt part.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic data = new ExpandoObject();
            // MainInfo is wrapped in an anonymous object so the client reads MainInfo.DebtMoney
            // rather than a bare number.
            data.MainInfo = new { DebtMoney = this.GetDebtMoney(request) };
            data.DetailsOfGoods = this.GetDetailsOfGoods(request);
            data.DetailsOfReceipt = this.GetDetailsOfReceipt(request);
            data.DetailsOfCost = this.GetDetailsOfCost(request);
            return data;
        }

        /// <summary>
        /// Runs two queries against the same request object, one for the master row and one for the
        /// item lines. Each query is built from whichever settings XML was loaded last, so the
        /// load-then-ToParamQuery pairs below must stay in this order.
        /// </summary>
        public dynamic GetBillInfo(RequestWrapper request)
        {
            string master = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.SDPHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // Joins on SHANGPIN and both GuiGe tables are inner joins, so an item line whose
            // product or spec code has no match in those tables is left out of DetailData.
            string detail = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, A.SL, A.JE, A.BZ
                               </select>
                                <from>
                                    SDPHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            // The master settings are loaded and turned into a query before the detail settings
            // replace them on the same request.
            request.LoadSettingXmlString(master);
            var param = request.ToParamQuery();
            var masterData = this.GetDynamic(param);

            // Loading the detail XML replaces the master settings, so ToParamQuery now filters
            // SDPHDMX by the same djbh value.
            request.LoadSettingXmlString(detail);
            param = request.ToParamQuery();
            var detailData = this.GetDynamicList(param);

            var data = new { MasterData = masterData, DetailData = detailData };
            return GenRet.Success("配货单信息", data);
        }

        /// <summary>
        /// Maps the caller's dm1 and fzxx onto the khdm and fzxx keys that YSYFService expects. It
        /// reads back DebtMoney from the result and converts it with GConvert.ToDecimal.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal ret = 0;
            YSYFService ysyfSrv = new YSYFService();
            // A fresh RequestWrapper is built so the caller's request keys and settings are not
            // passed on to YSYFService.
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            var result = ysyfSrv.GetDebtMoney(request, 1);
            ret = GConvert.ToDecimal(result.DebtMoney);
            return ret;
        }

        /// <summary>
        /// Loads every SDPHDMX line of the bill and folds them into one OrderFirst per product,
        /// each holding its own lines as Details. An empty bill yields an empty list.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            var listGoods = new List<OrderFirst>();

            var sql = @"select SDPHDMX.DJBH, SDPHDMX.MIBH, Isnull(SDPHDMX.HH,0) as HH,SDPHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        SDPHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, SDPHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        SDPHDMX.CKJ, SDPHDMX.ZK, SDPHDMX.DJ, SDPHDMX.DJ_1, SDPHDMX.DJ_2, SDPHDMX.DJ_3,
                        SDPHDMX.SL, isnull(SDPHDMX.SL_1,0) AS SL_1, isnull(SDPHDMX.SL_2,0) AS SL_2, SDPHDMX.JE, SDPHDMX.BZJE,
                        SDPHDMX.BZ from SDPHDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON SDPHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON SDPHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON SDPHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE SDPHDMX.DJBH = @0 
                        Order By SDPHDMX.HH,SDPHDMX.SPDM,SDPHDMX.GG1DM,SDPHDMX.GG2DM";

            // The djbh value is bound as parameter @0, not spliced into the SQL text.
            var detailList = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // Groups on SPDM, SPMC and ZJF together and sums quantity and amount. For example,
            // lines (SPDM A, SL 2, JE 20) and (SPDM A, SL 3, JE 30) give one group A with SL 5 and
            // JE 50. Groups come out in the order their key first appears in the HH-sorted result.
            var goodsProperties = detailList
                .GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF})
                .Select(grouping => new
                {
                    SPDM = grouping.Key.SPDM,
                    SPMC = grouping.Key.SPMC,
                    ZJF = grouping.Key.ZJF,
                    SL = grouping.Sum(details => details.SL),
                    JE = grouping.Sum(details => details.JE)
                });

            // Each group's Details are the lines with that SPDM, re-sorted by GG1DM then GG2DM.
            // Within a product this sort replaces the SQL's HH order.
            foreach (var row in goodsProperties)
            {
                var orderFirst = new OrderFirst()
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF  = row.ZJF,
                    Details = detailList.Where(details => details.SPDM.Equals(row.SPDM))
                        .OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList()
                };
                listGoods.Add(orderFirst);
            }

            return listGoods;
        }

        /// <summary>
        /// Returns the SDPHD_SK rows of the bill in MXBH order.
        /// </summary>
        private dynamic GetDetailsOfReceipt(RequestWrapper request)
        {
            var param = ParamQuery.Instance()
                .Select("DJBH,MXBH,SKZH,SKJE")
                .From("SDPHD_SK")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
            var ret = this.GetDynamicList(param);
            // A null result becomes an empty list, so the client always receives a list, even when
            // the bill has no receipt lines.
            if (ret == null) { ret = new List<dynamic>(); }
            return ret;
        }

        /// <summary>
        /// Same shape as GetDetailsOfReceipt, but reads SDPHD_FY cost lines with KMDM and JE.
        /// </summary>
        private dynamic GetDetailsOfCost(RequestWrapper request)
        {
            var param = ParamQuery.Instance()
                .Select("DJBH,MXBH,KMDM,JE")
                .From("SDPHD_FY")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
            var ret = this.GetDynamicList(param);
            if (ret == null) { ret = new List<dynamic>(); }
            return ret;
            
        }

        /// <summary>
        /// 最近价格
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetLatestPrice(RequestWrapper request)
        {
            // Takes DJ from the first matching line of the bill with the highest DJBH among bills
            // with YS '1' for the given qddm, khdm and spdm. "Latest" therefore follows the string
            // order of DJBH.
            var sql = @"SELECT TOP 1 B.DJ FROM SDPHD A
                        INNER JOIN dbo.SDPHDMX B ON A.DJBH = B.DJBH
                        WHERE QDDM = @0 AND DM1 = @1 AND SPDM = @2 AND ISNULL(YS,'0') = '1' ORDER BY A.DJBH DESC";

            var djbh = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<decimal>();
            return djbh;
        }

        public dynamic GetLatestSale(RequestWrapper request)
        {
            // The first step only finds the bill number, so the aggregate query below can be
            // limited to that single bill.
            var sql = @"SELECT TOP 1 A.DJBH FROM dbo.SDPHD A
                        INNER JOIN dbo.SDPHDMX B ON A.DJBH = B.DJBH 
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.YS,'0') = '1' ORDER BY A.DJBH DESC";

            var djbh = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<string>();
            // Returns null when no bill with YS '1' matches, and the second query is skipped.
            if (string.IsNullOrEmpty(djbh)) return null;

            // Sums SL and JE per DJ and BZ within that bill. Two lines of the product at DJ 10
            // with SL 2 and SL 3 and the same BZ come back as one row with SL 5.
            sql = @"SELECT TOP 1 A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,SUM(B.SL) AS SL,SUM(B.JE) AS JE,B.BZ FROM SDPHD A
                        INNER JOIN dbo.SDPHDMX B ON A.DJBH = B.DJBH 
                        left join YUANGONG on A.YGDM = YUANGONG.YGDM
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.YS,'0') = '1' AND A.DJBH = @3
                        GROUP BY A.DJBH,A.RQ,A.YGDM,YGMC,B.DJ,B.BZ";

            var receipt = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"], djbh).QuerySingle<dynamic>();
            return receipt;
        }

        /// <summary>
        /// Deletes the bill and all its child rows inside a Logger call, and returns what Execute
        /// reported for the batch.
        /// </summary>
        public int EditDelete(Newtonsoft.Json.Linq.JObject data)
        {
            int result = 0;
            Logger("商店配货单删除", () => {
                var djbh = data.Value<string>("djbh");
                // The three child tables are emptied before the SDPHD row itself, all keyed by the
                // same djbh parameter @0.
                var sql = @"delete from SDPHDMX where djbh=@0;delete from SDPHD_FY where djbh=@0;delete from SDPHD_SK where djbh=@0;delete from SDPHD where djbh=@0";
                result = db.Sql(sql, djbh).Execute();
            });

            return result;
        }

        /// <summary>
        /// Adds the client-supplied count to the BYZD9 counter of one bill.
        /// </summary>
        public int EditPrint(Newtonsoft.Json.Linq.JObject data)
        {
            int result = 0;
            Logger("商店配货单打印", () => {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");
                // A null BYZD9 counts as 0. For example, null plus 2 gives 2, and a later call
                // with 3 gives 5.
                var sql = @"update SDPHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });

            return result;
        }

        /// <summary>
        /// Builds one settings wrapper per table and hands them to the private Edit. It then
        /// returns the bill number with the customer's refreshed debt, wrapped with whatever Msg
        /// the save set.
        /// </summary>
        public dynamic Edit(Newtonsoft.Json.Linq.JObject data)
        {
            // The where fields are the key columns used to find an existing row. Those for SDPHD,
            // SDPHDMX, SDPHD_SK and SDPHD_FY are DJBH, then DJBH plus SPDM, GG1DM and GG2DM, then
            // DJBH plus MXBH compared with numberequal.
            string priceSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDPHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // SPMC, GG1MC, GG2MC and ZJF in the ignore list are the join-derived names that
            // GetDetailsOfGoods adds to each line. They are not columns of SDPHDMX itself.
            string goodsSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDPHDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            string receiptSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDPHD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            string costSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDPHD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            // Each wrapper is a separate RequestWrapper instance, so setting row data on one does
            // not disturb the others during Edit.
            var formWrapper = RequestWrapper.Instance().LoadSettingXmlString(priceSettings);
            var listWrapper = RequestWrapper.Instance().LoadSettingXmlString(goodsSettings);
            var receiptWrapper = RequestWrapper.Instance().LoadSettingXmlString(receiptSettings);
            var costWrapper = RequestWrapper.Instance().LoadSettingXmlString(costSettings);

            // The return value is not used. Success or failure reaches the client only through
            // Msg.
            int ret = Edit(formWrapper, listWrapper, receiptWrapper, costWrapper, data);
            // data["form"] is the same JObject that Edit handed to the hooks. For a new bill it
            // already holds the DJBH assigned in OnBeforEditMaster.
            var result = new { DJBH = data["form"].Value<string>("DJBH"), DebtMoney = GetDebtMoney(data) };

            return GenRet.Msg(Msg, result);
        }

        /// <summary>
        /// Runs after the master row's existence has been checked and before it is written. It
        /// returns false to abort the whole save without writing anything.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // Checked for new and existing bills alike: a bill whose stored YS is '1' can no
            // longer be edited.
            bool ret = VerifyStatus(arg);
            if (!ret) return false;

            // An existing bill keeps its DJBH and returns true directly, without calling the base
            // hook.
            if (!arg.formIsNew) return true;
            var xResult = GetNewKey("PA3", "SDPHD");
            if (!xResult.Item1)
            {
                Msg.Set(MsgType.Error, xResult.Item2);
                return false;
            }
            // Writing into arg.form changes data["form"] too. Detail rows inserted later and the
            // receipt and cost rows pick up this number.
            arg.form["DJBH"] = xResult.Item2;
            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// Stamps inserted item lines with the master's DJBH. This works because Edit handles the
        /// form, and so assigns a new number, before any list row.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Inserted)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// Runs inside Edit's transaction after every table has been written, and before Commit.
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            var ys = arg.form.Value<int>("YS");
            // A YS of 0 in the submitted form means the save stops here and nothing is posted.
            if (ys == 0) return; // 未审核

            var settlement = this.EditSettlement(arg);
            // Throwing rather than returning false means Edit never reaches Commit, so none of the
            // rows written so far in this save are committed.
            if (!settlement.Item1) { throw new Exception(settlement.Item2); }
        }

        /// <summary>
        /// 配货清单结算
        /// </summary>
        /// <param name="arg"></param>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            //更新库存

            string msg = string.Format("由配货出库单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));
            string sql = "EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4";
            // Calls the stock procedure with the warehouse from DM2, the SDPHDMX line table, the
            // bill number and -1 as its last argument.
            db.Sql(sql, arg.form.Value<string>("DM2"), "000", "SDPHDMX", arg.form.Value<string>("DJBH"), -1).Execute();

            //更新送货单
            sql = @"update PSENDMX set SL_2 = SD.SL+DD.SL_2 from SDPHD as SM, SDPHDMX as SD, PSEND as DM, PSENDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update PSEND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SDPHD as SM, PSEND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";

            // Adds each line's SL to the SL_2 of the matching PSENDMX line, matched on SPDM, GG1DM
            // and GG2DM, for the PSEND bill named in BYZD3. It also adds the header SL to
            // PSEND.SL_2, with nulls counted as 0.
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            // Both the JS update and the SP update below require SP not yet '1'. The JS update
            // must run first, because once SP is set the JS condition no longer matches.
            sql = "update PSEND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from SDPHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            sql = "update PSEND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from SDPHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //更新销售单
            sql = @"update PHJRDMX set SL_2 = SD.SL+DD.SL_2 from SDPHD as SM, SDPHDMX as SD, PHJRD as DM, PHJRDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update PHJRD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SDPHD as SM, PHJRD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";

            // Same quantity roll-up as for PSEND, but aimed at the PHJRD bill named in the LXDJ
            // column.
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            // PHJRD is closed only when no line still has SL minus SL_3 above SL_2. For example,
            // SL 10, SL_3 2 and SL_2 8 qualify, since 8 is not above 8, while SL_2 7 keeps the
            // bill open.
            sql = @"update PHJRD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from SDPHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from PHJRDMX where DJBH=PHJRD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            sql = @"update PHJRD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from SDPHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from PHJRDMX where DJBH=PHJRD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            // SH and YS are always set. JZ with its date and user is added only when SSJE is
            // non-zero, and SHRQ serves as both dates.
            if (arg.form.Value<decimal>("SSJE") == 0)
            {
                sql = "update SDPHD set SH='1',YS='1',SHRQ=@1,SHR=@2 where DJBH=@0";
            }
            else
            {
                sql = "update SDPHD set SH='1',YS='1',SHRQ=@1,SHR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            }
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

            // 中批汇兑应收款
            sql = "EXEC P_UPDATEEXCHANGE_1 @0,'2','1'";
            // Runs for every posted bill, whatever the amounts below.
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            // 结算单
            string xhjsdBH = "";
            // An XHJSD bill is created only for a non-zero JE. Otherwise xhjsdBH stays empty, and
            // every later step that tests it is skipped.
            if (arg.form.Value<decimal>("JE") != 0)
            {
                var xResult = GetNewKey("CA8", "XHJSD");
                // Returning the failed tuple makes OnAfterEdit throw its message, and the steps
                // above stay uncommitted.
                if (!xResult.Item1) return xResult;
                xhjsdBH = xResult.Item2;
                // The header copies SL and JE from the SDPHD row into JE, JE_2 and JE_3. DM4 comes
                // from FHLX via FPLX, and falls back to '000' when there is no match.
                sql = @"INSERT INTO XHJSD(DJBH,RQ,YDJH,QDDM,YGDM,DM1,DM4,SL,JE,JE_2,JE_3,JZ,JS,ZDR,RQ_1,RQ_2,RQ_4,DM3_1,BZJE,FZXX,BZ) 
	                    SELECT @0 AS DJBH,@1 AS RQ,@2 AS YDJH,SDPHD.QDDM,SDPHD.YGDM,SDPHD.DM1,ISNULL((SELECT ISNULL(FHLX.FPLX,'000') FROM FHLX,FPLX WHERE FHLX.FPLX=FPLX.LXDM AND FHLX.LXDM=SDPHD.DM4),'000') AS DM4,
                        SDPHD.SL,SDPHD.JE,SDPHD.JE as JE_2,SDPHD.JE as JE_3,'0' AS JZ,'0' AS JS,@3 AS ZDR,SDPHD.RQ AS RQ_1,SDPHD.RQ AS RQ_2,@4 AS RQ_4,
                        SDPHD.BYZD7 AS DM3_1,SDPHD.JE_3 AS BZJE,FZXX,@5 AS BZ 
                        FROM SDPHD WHERE DJBH=@2";
                db.Sql(sql, xhjsdBH, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), msg).Execute();

                // One line per product. ZK is the quantity-weighted ratio of DJ to CKJ: SL 2 at DJ
                // 9 and CKJ 10, plus SL 3 at DJ 8 and CKJ 10, give 42/50 = 0.84. A zero
                // denominator gives 1.
                sql = @"INSERT INTO XHJSDMP(DJBH,DJXZ,LXDJ,RQ,SPDM,SL,JE,JE_2,JE_3,BYZD3,ZK) 
	                    SELECT @0 AS DJBH,'0' AS DJXZ,SDPHD.DJBH AS LXDJ,SDPHD.RQ,SDPHDMX.SPDM,SUM(SDPHDMX.SL) AS SL,SUM(SDPHDMX.JE) AS JE,SUM(SDPHDMX.JE) AS JE_2,SUM(SDPHDMX.JE) AS JE_3,SDPHD.DM4 AS BYZD3,
	                    CASE WHEN SUM(ISNULL(SDPHDMX.SL,0)*ISNULL(SDPHDMX.CKJ,1)) <> '0' THEN  SUM(ISNULL(SDPHDMX.SL,0)*ISNULL(SDPHDMX.DJ,1))/SUM(ISNULL(SDPHDMX.SL,0)*ISNULL(SDPHDMX.CKJ,1)) ELSE 1 END AS ZK 
                        FROM SDPHD,SDPHDMX WHERE SDPHD.DJBH=SDPHDMX.DJBH AND SDPHD.DJBH=@1 
	                    GROUP BY SDPHD.DJBH,SDPHD.RQ,SDPHDMX.SPDM,SDPHD.DM4";
                db.Sql(sql, xhjsdBH, arg.form.Value<string>("DJBH")).Execute();

                // MIBH is copied from MXBH after the insert, because MXBH only has its values once
                // the rows exist.
                sql = "UPDATE XHJSDMP SET MIBH=MXBH WHERE DJBH=@0";
                db.Sql(sql, xhjsdBH).Execute();

                sql = "EXEC P_UPDATEDJLSZ_1 @0,@1,@2";
                db.Sql(sql, "SDPHD", arg.form.Value<string>("DJBH"), xhjsdBH).Execute();

                sql = "update XHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                db.Sql(sql, xhjsdBH, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

                // 应收应付
                sql = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // Passes the full JE to P_UPDATEYSYF_1 for the customer in DM1. The receipt step
                // later calls it with -SSJE.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("JE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                sql = "EXEC P_UPDATEDJLSZ_2 @0,@1";
                db.Sql(sql, xhjsdBH, arg.form.Value<string>("DJBH")).Execute();

                sql = "EXEC P_UPDATEEXCHANGE_FI @0";
                db.Sql(sql, xhjsdBH).Execute();
            }

            // 预收转换单
            string ystzdBH = "";
            // A non-zero ZRJE is passed to P_FTHTOYSTZD with its sign flipped.
            if(arg.form.Value<decimal>("ZRJE") != 0)
            {
                sql = "EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                db.Sql(sql, arg.form.Value<string>("DJBH"), "SDPHD", arg.form.Value<string>("DM1"), arg.form.Value<decimal>("ZRJE") * -1, arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();

                sql = "select DJBH from YSTZD where YDJH=@0";
                // The YSTZD bill made by the procedure is found through its YDJH, which is this
                // bill's DJBH. The receipt lines below need its number.
                ystzdBH = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<string>();
            }

            // 其他费用发生单
            string costBh = "";
            // A cost bill is created only for a non-zero FYJE, and it copies every SDPHD_FY line.
            if(arg.form.Value<decimal>("FYJE") != 0)
            {
                var xResult = GetNewKey("CA7", "XHFYD");
                if (!xResult.Item1) return xResult;
                costBh = xResult.Item2;
                // LXDJ takes xhjsdBH, which is empty when JE was 0. FFXZ is fixed at '1', and the
                // auto-settlement branch checks it when it adjusts JE_1.
                sql = @"insert into XHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,FZXX,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QDDM,DM1 AS DM2,'000' AS DM4,0 AS BYZD13,'1' AS FFXZ,YGDM,0 AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,FZXX,@5 AS BZ from SDPHD where DJBH=@6";
                db.Sql(sql, costBh, arg.form.Value<string>("SHRQ"), xhjsdBH, arg.form.Value<string>("SHR"), GDateTime.GetDate(), msg, arg.form.Value<string>("DJBH")).Execute();

                sql = @"insert into XHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE,'000' AS BYZD3,'' AS BZ from SDPHD_FY where DJBH=@1";
                db.Sql(sql, costBh, arg.form.Value<string>("DJBH")).Execute();

                sql = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // FYJE goes to P_UPDATEYSYF_1 with the same arguments as the JE call.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("FYJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }

            // 若实收金额等于0,则生成结算单之后,直接返回.
            if (arg.form.Value<decimal>("SSJE") == 0) return Tuple.Create(true, "");

            // 收款单
            var xkResult = GetNewKey("CA1", "XHSKD");
            // The XHJSD, YSTZD and XHFYD bills created above are not undone here either. The throw
            // in OnAfterEdit leaves them uncommitted.
            if (!xkResult.Item1) return xkResult;
            var xhskdBH = xkResult.Item2;
            //是否应收金额减已收金额均为0
            var flag = "0";
            var sl = arg.form.Value<decimal>("SL");
            // flag is "1" only when SL is 0 and neither a YSTZD nor an XHFYD bill was created. It
            // is stored as FKLX, and it later picks which auto-settlement branch runs.
            if (sl == 0 && string.IsNullOrEmpty(ystzdBH) && string.IsNullOrEmpty(costBh)) flag = "1";
            sql = @"insert into XHSKD(DJBH,RQ,YDJH,QDDM,DM1,FKLX,DM2,YGDM,SL,SJJE,DQQK,JYJE,JE,JE_1,JE_2,SKJE,ZCJE,LXDM,JZ,JS,ZS,ZDR,RQ_4,JE_3,FZXX,BZ) 
                    select @0 AS DJBH,@1 RQ,DJBH AS YDJH,QDDM,DM1,@7 AS FKLX,@5 AS DM2,YGDM,0 AS SL,SSJE AS SJJE,SCQKJE AS DQQK,0 AS JYJE,0 AS JE,
                    0 AS JE_1,0 AS JE_2,SSJE AS SKJE,0 AS ZCJE,'000' AS LXDM,0 AS JZ,0 AS JS,0 AS ZS,@2 AS ZDR,@3 AS RQ_4,0 AS JE_3,FZXX,@6 AS BZ from SDPHD where DJBH=@4";
            // SFKFS is stored as DM2. SSJE fills both SJJE and SKJE, and DQQK starts from SCQKJE
            // but is recomputed below.
            db.Sql(sql, xhskdBH, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), arg.form.Value<string>("DJBH"), arg.form.Value<string>("SFKFS"), msg, flag).Execute();

            if (!string.IsNullOrEmpty(xhjsdBH))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,1 AS MIBH,'0' AS DJXZ,DJBH AS LXDJ,RQ,@2 AS JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,'' AS BZ from XHJSD where DJBH=@1";
                // The XHJSD line gets SSJE minus FYJE plus ZRJE. For example, SSJE 100, FYJE 10
                // and ZRJE 5 give 95.
                db.Sql(sql, xhskdBH, xhjsdBH, arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")).Execute();
            }

            if (!string.IsNullOrEmpty(ystzdBH))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,2 AS MIBH,'1' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from YSTZD where DJBH=@1";
                // MIBH 1, 2 and 3 with DJXZ '0', '1' and '2' tell the XHJSD, YSTZD and XHFYD lines
                // apart. Each line is added only when its bill exists.
                db.Sql(sql, xhskdBH, ystzdBH).Execute();
            }

            if (!string.IsNullOrEmpty(costBh))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ)
                        select @0 AS DJBH,3 AS MIBH,'2' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from XHFYD where DJBH=@1";
                db.Sql(sql, xhskdBH, costBh).Execute();
            }

            // Copies the bill's SDPHD_SK rows into the receipt's own account lines, keeping MXBH
            // as MIBH.
            sql = @"insert into XHSKDSKMX(DJBH,MIBH,SKZH,SKJE,BZ) 
                    select @0 AS DJBH,MXBH AS MIBH,SKZH,SKJE,'' AS BZ from SDPHD_SK where DJBH=@1";
            db.Sql(sql, xhskdBH, arg.form.Value<string>("DJBH")).Execute();

            // Header totals are summed from the XHSKDMX lines just written. With no lines, ISNULL
            // turns the empty sum into 0.
            sql = @"UPDATE XHSKD SET JE=(SELECT Isnull(SUM(JE),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_1=(SELECT Isnull(SUM(JE_1),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_2=(SELECT Isnull(SUM(JE_2),0) FROM XHSKDMX WHERE DJBH=@0)
                    WHERE DJBH=@0";
            db.Sql(sql, xhskdBH).Execute();

            // DQQK is overwritten with the customer's summed JE minus JE1 from YSYF for DM1, FZXX
            // and SFLX '1'.
            sql = @"UPDATE XHSKD SET DQQK=(SELECT SUM(JE - JE1) AS DQQK  FROM YSYF WHERE DM=@0 AND FZXX=@1 AND SFLX='1') WHERE DJBH=@2";
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("FZXX"), xhskdBH).Execute();

            //收款自动结算
            sql = "SELECT AutoJZForSKD FROM dbo.PrineNex_ParamSetting WHERE ID = 1";
            // The single ID 1 row of PrineNex_ParamSetting decides whether the receipt is posted
            // now. A 0 leaves XHSKD with JZ 0 and stops here.
            int autoBill = db.Sql(sql).QuerySingle<int>();
            if (autoBill == 0) return Tuple.Create(true, "");
            sql = "EXEC P_SFKMXTOYHZHD @0, @1, @2, @3";
            db.Sql(sql, xhskdBH, "XHSKD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

            sql = "UPDATE XHSKD SET JZ='1',JZRQ=@0,JZR=@1 WHERE DJBH=@2";
            db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), xhskdBH).Execute();

            // flag "0" settles each source bill by raising its JE_1. flag "1" takes the other
            // branch and calls the P_UPDATEYSYF_2, _3 and P_UPDATEYFDJLSZ_DJCD procedures instead.
            if(flag == "0")
            {
                sql = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE") * -1, 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                if (!string.IsNullOrEmpty(xhjsdBH))
                {
                    // JE_1 rises by the same SSJE - FYJE + ZRJE figure written to the XHJSD
                    // receipt line.
                    sql = "UPDATE XHJSD SET JE_1=JE_1+ @0 WHERE DJBH= @1";
                    db.Sql(sql, arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE"), xhjsdBH).Execute();
                    // The 0.005 tolerance absorbs rounding. JE 95.00 with JE_1 94.996 counts as
                    // settled.
                    sql = "UPDATE XHJSD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), xhjsdBH).Execute();
                    sql = "EXEC P_UPDATEDJLSZ_3 @0, @1";
                    db.Sql(sql, xhskdBH, xhjsdBH).Execute();
                }
                if (!string.IsNullOrEmpty(ystzdBH))
                {
                    // YSTZD's JE_1 is lowered by ZRJE, matching the negated amount the procedure
                    // was given.
                    sql = "UPDATE YSTZD SET JE_1=JE_1-@0 WHERE DJBH=@1";
                    db.Sql(sql, arg.form.Value<decimal>("ZRJE"), ystzdBH).Execute();
                    sql = "UPDATE YSTZD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), ystzdBH).Execute();
                }
                if (!string.IsNullOrEmpty(costBh))
                {
                    // Since this bill inserts XHFYD with FFXZ '1', the first branch applies and
                    // FYJE is added to JE_1.
                    sql = "UPDATE XHFYD SET JE_1 = CASE WHEN FFXZ = '1' THEN JE_1 + @0 ELSE JE_1 - @0 END WHERE DJBH = @1";
                    db.Sql(sql, arg.form.Value<decimal>("FYJE"), costBh).Execute();
                    sql = "UPDATE XHFYD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), costBh).Execute();
                }
            }
            else
            {
                sql = "EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                sql = "EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                sql = "EXEC P_UPDATEYFDJLSZ_DJCD @0, @1, @2, @3, @4, @5";
                db.Sql(sql, xhskdBH, arg.form.Value<string>("DM1"), arg.form.Value<string>("SHR"), "1", "", 0).Execute();
            }
            // Reached only after the receipt was created and auto-posted.
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Same lookup as the RequestWrapper overload, but reads DM1 and FZXX from the saved form.
        /// The result therefore reflects the postings just made.
        /// </summary>
        private decimal GetDebtMoney(Newtonsoft.Json.Linq.JObject data)
        {
            decimal ret = 0;
            YSYFService ysyfSrv = new YSYFService();
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("DM1"));
            request.SetRequestData("fzxx", data["form"].Value<string>("FZXX"));
            dynamic result = ysyfSrv.GetDebtMoney(request, 1);
            ret = GConvert.ToDecimal(result.DebtMoney);
            return ret;
        }

        /// <summary>
        /// 验证状态是否可编辑
        /// 当单据已经结算过,不允许重复操作
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool VerifyStatus(EditEventArgs arg)
        {
            // Reads YS from the stored row, not from the submitted form. A stored YS of '1' blocks
            // the edit even if the client sends 0.
            var sql = "select count(1) from SDPHD where DJBH = @0 and Isnull(YS,'0')='1'";
            var result = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (result > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已结算不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Item1 says whether the key is usable, and Item2 holds either the new key or an error
        /// message, so callers must check Item1 first.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            // The serial comes from BillCodingRuleService for the table. The prefix is glued in
            // front of it unchanged.
            string serialNo = new BillCodingRuleService().GetNewKey(tableName);
            var newKey = String.Format("{0}{1}", prefix, serialNo);
            // The table name is formatted into the SQL text, while the key is bound as a
            // parameter. Every caller here passes a literal table name.
            var sql = String.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            var result = db.Sql(sql, newKey).QuerySingle<int>();
            // A 0 result is read as "no row with this DJBH", so the key is returned. Otherwise the
            // key is reported as a duplicate.
            if (result == 0)
                return Tuple.Create<bool, string>(true, newKey);
            else
                return Tuple.Create<bool, string>(false, String.Format("单号:{0}重复", newKey));
        }

        /// <summary>
        /// Saves a bill in one transaction: the master row, then the item list, then the receipt
        /// and cost rows, then OnAfterEdit. The returned count covers the master and item-list rows
        /// only.
        /// </summary>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper, RequestWrapper costWrapper, Newtonsoft.Json.Linq.JObject data)
        {
            // Maps the JSON property names of data["list"] to the operation type that the detail
            // hooks see.
            var types = new Dictionary<string, OptType> {
                { "deleted", OptType.Deleted },
                { "updated", OptType.Updated },
                { "inserted", OptType.Inserted }
            };
            // One writer per operation, built from the wrapper's current row data. The receipt and
            // cost sections reuse the inserted writer.
            var handles = new Dictionary<string, Func<RequestWrapper, int>>{
                { "deleted", (RequestWrapper x) => this.BuilderParse(x.ToParamDelete()).Execute() },
                { "updated", (RequestWrapper x) => this.BuilderParse(x.ToParamUpdate()).Execute() },
                { "inserted", (RequestWrapper x) => this.BuilderParse(x.ToParamInsert()).Execute() }
            };
            int rowsAffected = 0;

            // The second lambda handles exceptions from the first, rolling back and setting the
            // error message.
            base.Logger("编辑记录", () =>
            {
                // 开启事务
                this.db.UseTransaction(true);

                // form and list refer to the tokens inside data, so hook edits to editArgs.form
                // also change data["form"].
                var editArgs = new EditEventArgs()
                {
                    db = this.db,
                    form = data["form"],
                    list = data["list"]
                };


                // 操作表单
                if (data["form"] != null && formWrapper != null)
                {
                    // formOld is the stored row found through the form's key fields. When none is
                    // found, it is replaced by an empty JObject.
                    editArgs.wrapper = formWrapper;
                    editArgs.formOld = (this.GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery())) ?? new Newtonsoft.Json.Linq.JObject();
                    var isOk = this.OnBeforEdit(editArgs);
                    if (!isOk) return;
                    // The empty JObject placeholder marks a new bill. A found row has another
                    // type, which leaves formIsNew false.
                    if (editArgs.formOld.GetType() == typeof(Newtonsoft.Json.Linq.JObject))
                    {
                        editArgs.formIsNew = true;
                    }

                    // Runs after formIsNew is known, so OnBeforEditMaster can assign DJBH to new
                    // bills only.
                    isOk = this.OnBeforEditMaster(editArgs);
                    if (!isOk) return;

                    // The form is set on the wrapper again after the hooks have run, so an
                    // assigned DJBH is included in the insert.
                    formWrapper.SetRequestData(editArgs.form);
                    if (editArgs.formIsNew)
                        rowsAffected = this.BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else
                        rowsAffected = this.BuilderParse(formWrapper.ToParamUpdate()).Execute();

                    // rowsAffected starts from the master write. The detail writes below add to
                    // it.
                    editArgs.executeValue = rowsAffected;
                    this.OnAfterEditMaster(editArgs);
                    // 用原记录补全表单中缺失的字段
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof(Newtonsoft.Json.Linq.JObject))
                    {
                        // For an existing bill, copies every stored property that the submitted
                        // form lacks into the form, with null stored as an empty string.
                        // OnAfterEdit then sees complete values.
                        EachHelper.EachObjectProperty(editArgs.formOld, (int i, string name, dynamic value) =>
                        {
                            if (editArgs.form[name] == null) editArgs.form[name] = Newtonsoft.Json.Linq.JToken.FromObject(value ?? string.Empty);
                        });
                    }
                }

                // 操作子项...
                // 以数据监听为单位循环
                if (data["list"] != null && listWrapper != null)
                {
                    // Keys other than deleted, updated and inserted are skipped. The keys are
                    // handled in the order they appear in the JSON.
                    editArgs.wrapper = listWrapper;
                    foreach (Newtonsoft.Json.Linq.JProperty item in data["list"].Children())
                    {
                        // 查看数据监听中定义的方法
                        if (!handles.ContainsKey(item.Name)) continue;
                        // 每行数据循环
                        foreach (Newtonsoft.Json.Linq.JToken row in item.Value.Children())
                        {
                            // One EditEventArgs is reused for every row, so row and type are
                            // overwritten on each pass.
                            editArgs.row = row;
                            editArgs.type = types[item.Name];
                            // A false from the hook skips only that row. The remaining rows are
                            // still written.
                            bool isOk = this.OnBeforEditDetail(editArgs);
                            if (!isOk) continue;
                            editArgs.executeValue = handles[item.Name](listWrapper.SetRequestData(row));
                            rowsAffected += editArgs.executeValue;
                            this.OnAfterEditDetail(editArgs);
                        }
                    }
                }

                //---------------------- 编辑收款数据
                if (data["receipt"] != null && receiptWrapper != null)
                {
                    // Receipt lines are replaced wholesale: every existing SDPHD_SK row of the
                    // bill is deleted, then each submitted row is inserted again. An empty receipt
                    // array therefore clears them all.
                    ParamDelete imDel = ParamDelete.Instance().From("SDPHD_SK").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    this.BuilderParse(imDel).Execute();
                    foreach (Newtonsoft.Json.Linq.JToken row in data["receipt"].Children())
                    {
                        // Each row is given the form's DJBH, which for a new bill is the number
                        // assigned earlier in this save.
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }
                //---------------------- 编辑费用数据
                if (data["cost"] != null && costWrapper != null)
                {
                    // Cost lines follow the same delete-all-then-insert pattern against SDPHD_FY.
                    ParamDelete imDel = ParamDelete.Instance().From("SDPHD_FY").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    this.BuilderParse(imDel).Execute();
                    foreach (Newtonsoft.Json.Linq.JToken row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }

                // The wrapper is switched back to the form's wrapper before OnAfterEdit runs.
                editArgs.executeValue = rowsAffected;
                editArgs.wrapper = formWrapper;
                this.OnAfterEdit(editArgs);
                // Commit and the success message happen only when the master and item-list writes
                // reported more than 0 rows. Receipt and cost inserts are not counted here.
                if (rowsAffected > 0)
                {
                    this.db.Commit();
                    Msg.Set(MsgType.Success, APP.MSG_SAVE_SUCCESS);
                }
            }, (System.Exception e) =>
            {
                // Undoes every statement of the transaction, including any settlement postings
                // made before the failure.
                this.db.Rollback();
                Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });

            // A save stopped early by a hook returns whatever count had been reached, which is 0
            // when OnBeforEdit or OnBeforEditMaster refused.
            return rowsAffected;
        }
    }
}
