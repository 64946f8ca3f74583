/*
 * Serves the wholesale delivery bill: it reads the bill with its goods, receipts, costs and
 * customer debt, finds the latest price or sale, counts prints, deletes, and saves through the
 * base Edit. A save runs VerifyRepetitiveInsert first, then the base Edit with the header and line
 * settings, which calls the overridden hooks. OnBeforEditMaster refuses audited bills and numbers
 * new ones. OnAfterEditMaster replaces the receipt and cost rows, and OnBeforEditDetail stamps
 * inserted lines. OnAfterEdit, when SH is set, runs EditSettlement, which posts stock, closes the
 * source notice and order and creates the settlement, adjustment, cost and receipt bills. Failures
 * are reported through the base class's Msg, a returned tuple or an exception.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// 批发销货单 (PFXHD): the twin of the wholesale return bill PFTHDService. Its audit takes the goods out of stock
    /// and puts the amount on the customer's receivable (the return bill does the opposite).
    /// </summary>
    public class PFXHDService : ServiceBase<PFXHD>
    {
        /// <summary>
        /// 获取单据信息,包括主单据信息(当前单位欠款),单据商品明细信息,收款明细信息,费用明细信息
        /// </summary>
        /// <param name="request">请求报文对象: djbh, dm1, fzxx</param>
        public object GetDetails(RequestWrapper request)
        {
            // An ExpandoObject lets the four parts serialize as the named properties MainInfo,
            // DetailsOfGoods, DetailsOfReceipt and DetailsOfCost.
            dynamic data = new ExpandoObject();
            // The header part carries only the debt, computed from the request's dm1 and fzxx;
            // djbh plays no part in it.
            data.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            data.DetailsOfGoods = GetDetailsOfGoods(request);
            data.DetailsOfReceipt = GetDetailsOfRows(request, "DJBH,MXBH,SKZH,SKJE", "PFXHD_SK");
            data.DetailsOfCost = GetDetailsOfRows(request, "DJBH,MXBH,KMDM,JE", "PFXHD_FY");
            return data;
        }

        /// <summary>
        /// 单据商品明细: the lines grouped by goods (OrderFirst), each with its colours and sizes (OrderDetails)
        /// </summary>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            // The inner joins drop any line whose goods, colour or size code has no master row.
            // Null HH, SL_1 and SL_2 come back as 0. NOLOCK reads without waiting on open writes.
            const string selectString = @"select PFXHDMX.DJBH, PFXHDMX.MIBH, Isnull(PFXHDMX.HH,0) as HH,PFXHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PFXHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PFXHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PFXHDMX.CKJ, PFXHDMX.ZK, PFXHDMX.ZK_1, PFXHDMX.DJ, PFXHDMX.DJ_1, PFXHDMX.DJ_2, PFXHDMX.DJ_3, PFXHDMX.SL, isnull(PFXHDMX.SL_1,0) AS SL_1, isnull(PFXHDMX.SL_2,0) AS SL_2, PFXHDMX.JE, PFXHDMX.BZJE,
                        PFXHDMX.BZ from PFXHDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PFXHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PFXHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PFXHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PFXHDMX.DJBH = @0 
                        Order By PFXHDMX.HH,PFXHDMX.SPDM,PFXHDMX.GG1DM,PFXHDMX.GG2DM";
            var allDetails = db.Sql(selectString, request["djbh"]).QueryMany<OrderDetails>();

            // LINQ GroupBy keeps groups in the order of first appearance, so goods follow the SQL
            // order (HH, then SPDM). Example: goods A with lines SL 3/JE 30 and SL 2/JE 20 gives
            // one OrderFirst with SL 5 and JE 50, and its two Details sorted by colour, then size.
            return allDetails.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF })
                .Select(grouping => new OrderFirst
                {
                    SPDM = grouping.Key.SPDM,
                    SPMC = grouping.Key.SPMC,
                    ZJF = grouping.Key.ZJF,
                    SL = grouping.Sum(details => details.SL),
                    JE = grouping.Sum(details => details.JE),
                    Details = grouping.OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList()
                }).ToList();
        }

        /// <summary>
        /// 收款明细 (PFXHD_SK: DJBH, MXBH, SKZH 收款帐号, SKJE 收款金额) or 费用明细 (PFXHD_FY: DJBH, MXBH, KMDM 科目代码, JE 金额)
        /// </summary>
        private object GetDetailsOfRows(RequestWrapper request, string columns, string table)
        {
            // Both the column list and the table come from GetDetails' constants; rows are
            // filtered by the bill number and ordered by MXBH.
            var query = ParamQuery.Instance().Select(columns).From(table).AndWhere("DJBH", request["djbh"]).OrderBy("MXBH Asc");
            // A null result becomes an empty list, so the client gets [] instead of null.
            return GetDynamicList(query) ?? new List<object>();
        }

        /// <summary>
        /// 根据单号请求备用字段 BYZD2 (the print memo)
        /// </summary>
        /// <param name="request">{ DJBH }</param>
        public object RequestByzd(object request)
        {
            // The request must be a JObject with the key DJBH in upper case; other types fail the
            // cast.
            var query = ParamQuery.Instance().Select("BYZD2").From("PFXHD").AndWhere("DJBH", ((JObject)request).Value<string>("DJBH"));
            var list = GetDynamicList(query);
            // Returns the first row holding BYZD2, or null when no bill has that number.
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// 保存备用字段 BYZD2
        /// </summary>
        /// <param name="request">{ DJBH, byzd2 }</param>
        /// <returns>数值,1 执行成功 0 不成功</returns>
        public int SaveByzd(object request)
        {
            var data = (JObject)request;
            int result = 0;
            // The update runs inside Logger under a label; result is set by the closure, so it
            // stays 0 if the action does not run.
            Logger("批发销货单打印", () =>
            {
                result = db.Sql("update PFXHD set BYZD2 = @0 where DJBH = @1", data.Value<string>("byzd2"), data.Value<string>("DJBH")).Execute();
            });
            return result;
        }

        /// <summary>
        /// 批发销货单信息 (ReportApi djlx=8, the bill share): the header and the lines of bill djbh
        /// </summary>
        /// <param name="request">请求报文对象: djbh</param>
        public object GetBillInfo(RequestWrapper request)
        {
            // The master setting's where is marked defaultIgnoreEmpty='false', unlike the list
            // setting. YUANGONG is left-joined, so a bill without a known employee still returns,
            // while a missing warehouse or customer drops it.
            const string masterXmlstr = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.PFXHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            const string listXmlstr = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, A.SL, A.JE, A.BZ
                               </select>
                                <from>
                                    PFXHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            // The same request is reloaded with each setting, and each ToParamQuery uses the
            // setting just loaded, so the master query must be built before the list setting
            // replaces it.
            request.LoadSettingXmlString(masterXmlstr);
            var master = GetDynamic(request.ToParamQuery());
            request.LoadSettingXmlString(listXmlstr);
            var list = GetDynamicList(request.ToParamQuery());

            return GenRet.Success("批发销货单信息", new { MainInfo = master, DetailsOfGoods = list });
        }

        /// <summary>
        /// 最近价格: the price of the goods on the customer's last audited delivery bill
        /// </summary>
        /// <param name="request">qddm, khdm, spdm</param>
        public decimal GetLatestPrice(RequestWrapper request)
        {
            // Last means the highest DJBH among audited bills (YS = '1') of that channel, customer
            // and goods, not the latest date.
            const string sql = @"SELECT TOP 1 B.DJ FROM PFXHD A
                        INNER JOIN dbo.PFXHDMX B ON A.DJBH = B.DJBH
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.YS,'0') = '1' ORDER BY A.DJBH DESC";
            return db.Sql(sql, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<decimal>();
        }

        /// <summary>
        /// 最近销售: the goods' summary line of the customer's last audited delivery bill, null when there is none
        /// </summary>
        /// <param name="request">qddm, khdm, spdm</param>
        public dynamic GetLatestSale(RequestWrapper request)
        {
            var sql = @"SELECT TOP 1 A.DJBH FROM dbo.PFXHD A
                        INNER JOIN dbo.PFXHDMX B ON A.DJBH = B.DJBH 
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.YS,'0') = '1' ORDER BY A.DJBH DESC";
            // The first step finds the bill number only; an empty result ends the lookup with
            // null.
            var djbh = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<string>();
            if (string.IsNullOrEmpty(djbh)) return null;

            // Lines are summed per price and remark, so if the goods appear on the bill at two
            // prices, TOP 1 returns just one of the groups.
            sql = @"SELECT TOP 1 A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,SUM(B.SL) AS SL,SUM(B.JE) AS JE,B.BZ FROM PFXHD A
                        INNER JOIN dbo.PFXHDMX B ON A.DJBH = B.DJBH 
                        left join YUANGONG on A.YGDM = YUANGONG.YGDM
                        WHERE B.SPDM = @0 AND A.DJBH = @1
                        GROUP BY A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,B.BZ";
            return db.Sql(sql, request["spdm"], djbh).QuerySingle<dynamic>();
        }

        /// <summary>
        /// 删除单据 (明细和表头)
        /// </summary>
        /// <param name="request">{ djbh }</param>
        /// <returns>数值,1 执行成功 0 不成功</returns>
        public int EditDelete(object request)
        {
            var result = 0;
            Logger("批发销货单删除", () =>
            {
                // Lines are deleted before the header in one batch, with the same djbh for both
                // statements.
                result = db.Sql("delete from PFXHDMX where djbh=@0;delete from PFXHD where djbh=@0", ((JObject)request).Value<string>("djbh")).Execute();
            });
            return result;
        }

        /// <summary>
        /// 标记打印操作: the print count BYZD9 goes up by count
        /// </summary>
        /// <param name="request">{ djbh, count }</param>
        /// <returns>数值,1 执行成功 0 不成功</returns>
        public int EditPrint(object request)
        {
            var data = (JObject)request;
            var result = 0;
            Logger("批发销货单打印", () =>
            {
                // A null BYZD9 counts as 0. Example: a first print with count 2 stores 2, and a
                // later print with count 1 makes it 3; a missing count reads as 0 and adds
                // nothing.
                result = db.Sql("update PFXHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1", data.Value<int>("count"), data.Value<string>("djbh")).Execute();
            });
            return result;
        }

        /// <summary>
        /// 编辑: the header (form), its lines (list: inserted / updated / deleted), the receipts (receipt → PFXHD_SK) and the
        /// costs (cost → PFXHD_FY); with SH = 1 the bill is audited (OnAfterEdit).
        /// </summary>
        /// <param name="request">{ form, list, receipt, cost }</param>
        /// <returns>{ DJBH, oldDebtMoney }: the bill number and the customer's debt after the save</returns>
        public object Edit(object request)
        {
            var data = (JObject)request;
            // The repeat check runs before any write, so a refused save changes nothing and
            // returns errorcode 1002 with the repeated SPDM values.
            var modify = VerifyRepetitiveInsert(data);
            if (!modify.Item1)
            {
                dynamic returnValue = new ExpandoObject();
                returnValue.errorcode = "1002";
                returnValue.result = modify.Item2;
                return GenRet.Error("数据已被修改,请先取消单据后重新编辑", returnValue);
            }

            // Fields in the ignore list are posted with the form but are not written to PFXHD.
            const string formSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFXHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,DCQKJE,LJQKJE,GLKWMC,GLCKMC,KWMC,PPMC'></columns>
                         </settings>";
            // A line is identified by bill, goods, colour and size together; these four keys
            // locate the row for updates and deletes.
            const string listSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFXHDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            // The base Edit drives the hooks below; its return value is not used, and the outcome
            // is read from Msg.
            Edit(RequestWrapper.Instance().LoadSettingXmlString(formSetting), RequestWrapper.Instance().LoadSettingXmlString(listSetting), data);

            // DJBH and the debt are read after the save, so an audited save already includes the
            // new receivable in the debt.
            var msg = new
            {
                DJBH = data["form"].Value<string>("DJBH"),
                oldDebtMoney = GetDebtMoney(data)
            };
            return GenRet.Msg(Msg, msg);
        }

        /// <summary>
        /// 保存前逻辑：拒绝已审核的单据,新单获取新单号
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // The audit check runs for every save; a new bill has no stored row to match, so it
            // passes.
            if (!VerifyStatus(arg)) return false;
            if (!arg.formIsNew) return true;

            var result = GetNewKey("FA3", "PFXHD");
            if (!result.Item1)
            {
                Msg.Set(MsgType.Error, result.Item2);
                return false;
            }
            // The new number is written into arg.form, which OnAfterEditMaster and
            // OnBeforEditDetail later read. YXRQ is set to the current date only for new bills.
            arg.form["DJBH"] = result.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate();

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// 表头保存后: the request's receipts and costs replace the bill's PFXHD_SK / PFXHD_FY rows
        /// </summary>
        protected override void OnAfterEditMaster(EditEventArgs arg)
        {
            // The {0} placeholder takes the row table name; rows are keyed by DJBH and the numeric
            // MXBH.
            const string rowSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>{0}</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";
            var djbh = arg.form.Value<string>("DJBH");
            foreach (var rows in new[] { new { Name = "receipt", Table = "PFXHD_SK" }, new { Name = "cost", Table = "PFXHD_FY" } })
            {
                // Root is the whole request, so receipt and cost sit beside form. An absent key
                // leaves the stored rows alone, while a present key, even an empty array, replaces
                // them.
                if (arg.form.Root[rows.Name] == null) continue;

                // All stored rows of the bill are deleted first, then every posted row is
                // inserted, so the request's array becomes the full set.
                BuilderParse(ParamDelete.Instance().From(rows.Table).AndWhere("DJBH", djbh)).Execute();
                var wrapper = RequestWrapper.Instance().LoadSettingXmlString(string.Format(rowSetting, rows.Table));
                foreach (var row in arg.form.Root[rows.Name].Children())
                {
                    // Each row gets the header's DJBH, which for a new bill is the number just
                    // assigned.
                    row["DJBH"] = djbh;
                    BuilderParse(wrapper.SetRequestData(row).ToParamInsert()).Execute();
                }
            }
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            // Only inserted lines are stamped with the bill number; updated and deleted lines keep
            // the keys they came with.
            if (arg.type == OptType.Insert)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// 保存后逻辑：审核 (SH = 1) 时出库、记应收、结算、收款
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            // A missing SH reads as 0, so the bill is only saved and nothing is posted.
            if (arg.form.Value<int>("SH") == 0) return;

            var settlement = EditSettlement(arg);
            if (!settlement.Item1)
            {
                // A failed step inside the settlement, such as a taken bill number, leaves
                // OnAfterEdit as an exception that carries its message.
                throw new Exception(settlement.Item2);
            }
        }

        /// <summary>
        /// 审核记账: stock out (P_UPDATESPKC_1, -1); the notice (BYZD3) and the order (LXDJ) take the delivered quantities
        /// and close when done; the settlement XHJSD (CA8) puts the amount on the receivable; the allowance becomes an
        /// adjustment YSTZD, the costs a cost bill XHFYD (CA7), the amount received a receipt XHSKD (CA1)
        /// </summary>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            // This memo is written into the BZ of the generated settlement, cost and receipt
            // bills.
            var BZ = string.Format("由批发销货单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));

            var sql = @"EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4";
            // The stock procedure gets the warehouse DM2, the line table PFXHDMX, the bill number
            // and -1.
            db.Sql(sql, arg.form.Value<string>("DM2"), "000", "PFXHDMX", arg.form.Value<string>("DJBH"), -1).Execute();

            // The delivered quantities are added to the notice named in BYZD3, line by line on
            // goods, colour and size, and in total on the header. Example: a notice line with SL_2
            // 4 and a bill line of 3 becomes 7.
            sql = @"update FSENDMX set SL_2 = SD.SL+DD.SL_2 from PFXHD as SM, PFXHDMX as SD, FSEND as DM, FSENDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update FSEND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from PFXHD as SM, FSEND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            //指定完成标志
            sql = @"update FSEND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from PFXHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            // The notice is closed on any audited delivery, with no check of outstanding quantity.
            // JS must be set before SP, because both updates skip notices whose SP is already '1'.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            sql = @"update FSEND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from PFXHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            // The same quantity roll-up is applied to the order named in LXDJ.
            sql = @"update PFJRDMX set SL_2 = SD.SL+DD.SL_2 from PFXHD as SM, PFXHDMX as SD, PFJRD as DM, PFJRDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update PFJRD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from PFXHD as SM, PFJRD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();
            //指定完成标志
            sql = @"update PFJRD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from PFXHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from PFJRDMX where DJBH=PFJRD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            // The order closes only when no line still has SL - SL_3 > SL_2. Example: SL 10 and
            // SL_3 2 close at SL_2 8, but SL_2 7 keeps the order open. JS is set before SP for the
            // same reason as with the notice.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            sql = @"update PFJRD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from PFXHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from PFJRDMX where DJBH=PFJRD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //审核并记账销货单
            sql = @"update PFXHD set SH='1',YS='1',SHRQ=@1,SHR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            // SH, YS and JZ are set together, using the audit date and auditor supplied in the
            // form.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
            sql = @"EXEC P_UPDATEEXCHANGE_1 @0,'2','2'";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            //自动结算并记账
            var DJBH = "";
            // The settlement is created only for a non-zero amount. DJBH stays empty otherwise,
            // and later steps test it to skip the settlement's receipt line and write-off.
            if (arg.form.Value<decimal>("JE") != 0)
            {
                var key = GetNewKey("CA8", "XHJSD");
                // A failed number ends the posting here, after the stock and source-bill updates
                // above have already run.
                if (!key.Item1) return key;
                DJBH = key.Item2;

                sql = @"INSERT INTO XHJSD(DJBH,RQ,YDJH,QDDM,YGDM,DM1,DM4,SL,JE,JE_2,JE_3,JZ,JS,ZDR,RQ_1,RQ_2,RQ_4,DM3_1,BZJE,FZXX,BZ) 
	                    SELECT @0 AS DJBH,@1 AS RQ,@2 AS YDJH,PFXHD.QDDM,PFXHD.YGDM,PFXHD.DM1,ISNULL((SELECT ISNULL(FHLX.FPLX,'000') FROM FHLX,FPLX WHERE FHLX.FPLX=FPLX.LXDM AND FHLX.LXDM=PFXHD.DM4),'000') AS DM4,
                        PFXHD.SL,PFXHD.JE,PFXHD.JE as JE_2,PFXHD.JE as JE_3,'0' AS JZ,'0' AS JS,@3 AS ZDR,PFXHD.RQ AS RQ_1,PFXHD.RQ AS RQ_2,@4 AS RQ_4,
                        PFXHD.BYZD7 AS DM3_1,PFXHD.JE_3 AS BZJE,FZXX,@5 AS BZ 
                        FROM PFXHD WHERE DJBH=@2";
                // Parameters: @0 is the new settlement number, @1 the audit date, @2 the source
                // bill (YDJH and filter), @3 the auditor, @4 today and @5 the memo. DM4 falls back
                // to '000' when no invoice type maps.
                db.Sql(sql, DJBH, arg.form.Value<string>("SHRQ"),
                       arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), BZ).Execute();

                // One row is written per goods, with ZK = Σ(SL·DJ) / Σ(SL·CKJ), treating a null DJ
                // or CKJ as 1 and using 1 when the divisor is 0. Example: 2 @ CKJ 100/DJ 80 and 3
                // @ 50/50 give 310/350 ≈ 0.886.
                sql = @"INSERT INTO XHJSDMP(DJBH,DJXZ,LXDJ,RQ,SPDM,SL,JE,JE_2,JE_3,BYZD3,ZK) 
	                    SELECT @0 AS DJBH,'0' AS DJXZ,PFXHD.DJBH AS LXDJ,PFXHD.RQ,PFXHDMX.SPDM,SUM(PFXHDMX.SL) AS SL,SUM(PFXHDMX.JE) AS JE,SUM(PFXHDMX.JE) AS JE_2,SUM(PFXHDMX.JE) AS JE_3,PFXHD.DM4 AS BYZD3,
	                    CASE WHEN SUM(ISNULL(PFXHDMX.SL,0)*ISNULL(PFXHDMX.CKJ,1)) <> '0' THEN  SUM(ISNULL(PFXHDMX.SL,0)*ISNULL(PFXHDMX.DJ,1))/SUM(ISNULL(PFXHDMX.SL,0)*ISNULL(PFXHDMX.CKJ,1)) ELSE 1 END AS ZK 
                        FROM PFXHD,PFXHDMX WHERE PFXHD.DJBH=PFXHDMX.DJBH AND PFXHD.DJBH=@1 
	                    GROUP BY PFXHD.DJBH,PFXHD.RQ,PFXHDMX.SPDM,PFXHD.DM4";
                db.Sql(sql, DJBH, arg.form.Value<string>("DJBH")).Execute();

                sql = @"UPDATE XHJSDMP SET MIBH=MXBH WHERE DJBH=@0";
                // The insert does not set MXBH, so the value the table gives it is copied into
                // MIBH.
                db.Sql(sql, DJBH).Execute();

                sql = @"EXEC P_UPDATEDJLSZ_1 @0,@1,@2";
                db.Sql(sql, "PFXHD", arg.form.Value<string>("DJBH"), DJBH).Execute();

                //利用结算单过账
                sql = @"update XHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                db.Sql(sql, DJBH, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

                //应收应付---应收额
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // The customer's type-'1' receivable rises by the bill's JE; the same type '1' is
                // summed later for the receipt's DQQK.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("JE"), 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                sql = @"EXEC P_UPDATEDJLSZ_2 @0,@1";
                db.Sql(sql, DJBH, arg.form.Value<string>("DJBH")).Execute();
                sql = @"EXEC P_UPDATEEXCHANGE_FI @0";
                db.Sql(sql, DJBH).Execute();
            }

            // 添加调账单
            string bm1 = "";
            // The allowance ZRJE is passed negated, so an allowance of 20 goes in as -20. The
            // adjustment created is then found by YDJH and its number kept in bm1.
            if (arg.form.Value<decimal>("ZRJE") != 0)
            {
                sql = @"EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                db.Sql(sql, arg.form.Value<string>("DJBH"), "PFXHD",
                    arg.form.Value<string>("DM1"), arg.form.Value<decimal>("ZRJE") * -1,
                    arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();
                sql = @"select DJBH from YSTZD where YDJH=@0";
                bm1 = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<string>();
            }

            //添加其它应收单
            var bm2 = "";
            if (arg.form.Value<decimal>("FYJE") != 0)
            {
                var key = GetNewKey("CA7", "XHFYD");
                if (!key.Item1) return key;
                bm2 = key.Item2;
                sql = @"insert into XHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,FZXX,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QDDM,DM1 AS DM2,'000' AS DM4,0 AS BYZD13,'1' AS FFXZ,YGDM,0 AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,FZXX,@5 AS BZ from PFXHD where DJBH=@6";
                // LXDJ links the cost bill to the settlement number, which is empty when JE was 0.
                // The cost bill is written already posted (JZ '1') with FFXZ '1'.
                db.Sql(sql, bm2, arg.form.Value<string>("SHRQ"), DJBH,
                    arg.form.Value<string>("SHR"), GDateTime.GetDate(), BZ,
                    arg.form.Value<string>("DJBH")).Execute();
                sql = @"insert into XHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE,'000' AS BYZD3,'' AS BZ from PFXHD_FY where DJBH=@1";
                // The lines come from PFXHD_FY, which OnAfterEditMaster has just rewritten from
                // the request's cost array.
                db.Sql(sql, bm2, arg.form.Value<string>("DJBH")).Execute();

                //应收应付---费用计入应收额
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // The costs are added to the same receivable as the bill amount.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("FYJE"), 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }

            //添加收款单
            if (arg.form.Value<decimal>("SSJE") == 0)
            {
                // With nothing received, no receipt is created; everything posted above stands.
                return Tuple.Create(true, "");
            }

            var skKey = GetNewKey("CA1", "XHSKD");
            if (!skKey.Item1) return skKey;
            var skDjbh = skKey.Item2;

            var fklx = "0";
            var sl = arg.form.Value<decimal>("SL");
            // A bill with zero quantity that created no adjustment or cost bill is a pure payment
            // (fklx "1"). Such a receipt takes the other write-off branch at the end.
            if (sl == 0 && string.IsNullOrEmpty(bm1) && string.IsNullOrEmpty(bm2)) fklx = "1";

            sql = @"insert into XHSKD(DJBH,RQ,YDJH,QDDM,DM1,FKLX,DM2,YGDM,SL,SJJE,DQQK,JYJE,JE,JE_1,JE_2,SKJE,ZCJE,LXDM,JZ,JS,ZS,ZDR,RQ_4,JE_3,FZXX,BZ) 
                    select @0 AS DJBH,@1 RQ,DJBH AS YDJH,QDDM,DM1,@7 AS FKLX,@5 AS DM2,YGDM,0 AS SL,SSJE AS SJJE,0 AS DQQK,0 AS JYJE,0 AS JE,
                    0 AS JE_1,0 AS JE_2,SSJE AS SKJE,0 AS ZCJE,'000' AS LXDM,0 AS JZ,0 AS JS,0 AS ZS,@2 AS ZDR,@3 AS RQ_4,0 AS JE_3,FZXX,@6 AS BZ from PFXHD where DJBH=@4";
            // @5 puts the payment method SFKFS into DM2, and @7 stores fklx.
            db.Sql(sql, skDjbh, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), GDateTime.GetDate(),
                arg.form.Value<string>("DJBH"), arg.form.Value<string>("SFKFS"), BZ, fklx).Execute();

            //计算明细行
            if (!string.IsNullOrEmpty(DJBH))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,1 AS MIBH,'0' AS DJXZ,DJBH AS LXDJ,RQ,@2 AS JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,'' AS BZ from XHJSD where DJBH=@1";
                db.Sql(sql, skDjbh, DJBH,
                    arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")).Execute();
            }
            if (!string.IsNullOrEmpty(bm1))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,2 AS MIBH,'1' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from YSTZD where DJBH=@1";
                db.Sql(sql, skDjbh, bm1).Execute();
            }
            if (!string.IsNullOrEmpty(bm2))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ)
                        select @0 AS DJBH,3 AS MIBH,'2' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from XHFYD where DJBH=@1";
                db.Sql(sql, skDjbh, bm2).Execute();
            }

            sql = @"insert into XHSKDSKMX(DJBH,MIBH,SKZH,SKJE,BZ) 
                    select @0 AS DJBH,MXBH AS MIBH,SKZH,SKJE,'' AS BZ from PFXHD_SK where DJBH=@1";
            // The receipt's account rows are copied from PFXHD_SK, which OnAfterEditMaster has
            // just rewritten.
            db.Sql(sql, skDjbh, arg.form.Value<string>("DJBH")).Execute();

            sql = @"UPDATE XHSKD SET JE=(SELECT Isnull(SUM(JE),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_1=(SELECT Isnull(SUM(JE_1),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_2=(SELECT Isnull(SUM(JE_2),0) FROM XHSKDMX WHERE DJBH=@0)
                    WHERE DJBH=@0";
            // The header totals are summed from the lines, and Isnull gives 0 when no line was
            // written, as for a pure payment.
            db.Sql(sql, skDjbh).Execute();

            sql = @"UPDATE XHSKD SET DQQK=(SELECT SUM(JE - JE1) AS DQQK  FROM YSYF WHERE DM=@0 AND FZXX=@1 AND SFLX='1') WHERE DJBH=@2";
            // DQQK is the customer's remaining type-'1' balance (JE - JE1) for that FZXX, read
            // after the receivable changes above.
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("FZXX"), skDjbh).Execute();

            sql = @"SELECT AutoJZForSKD FROM dbo.PrineNex_ParamSetting WHERE ID = 1";
            // When the parameter setting's AutoJZForSKD is 0, the receipt is left unposted and the
            // posting ends in success.
            if (db.Sql(sql).QuerySingle<int>() == 0)
            {
                return Tuple.Create(true, "");
            }

            //结算收款单
            sql = @"EXEC P_SFKMXTOYHZHD @0, @1, @2, @3";
            db.Sql(sql, skDjbh, "XHSKD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

            //利用收款单过账
            sql = @"UPDATE XHSKD SET JZ='1',JZRQ=@0,JZR=@1 WHERE DJBH=@2";
            // The receipt is posted with the same audit date and auditor as the bill.
            db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), skDjbh).Execute();

            // For a normal receipt, the receivable is reduced by SSJE, and each generated bill
            // gets the amount applied to it.
            if (fklx == "0")
            {
                //收款回冲应收应付
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE") * -1, 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                if (!string.IsNullOrEmpty(DJBH))
                {
                    sql = @"UPDATE XHJSD SET JE_1=JE_1+ @0 WHERE DJBH= @1";
                    // The settlement's JE_1 grows by the line-1 amount and is marked settled once
                    // within 0.005 of JE. Example: JE 510 with 490 applied stays open.
                    db.Sql(sql, arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE"), DJBH).Execute();
                    sql = @"UPDATE XHJSD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), DJBH).Execute();
                    sql = @"EXEC P_UPDATEDJLSZ_3 @0, @1";
                    db.Sql(sql, skDjbh, DJBH).Execute();
                }

                if (!string.IsNullOrEmpty(bm1))
                {
                    sql = @"UPDATE YSTZD SET JE_1=JE_1-@0 WHERE DJBH=@1";
                    // The adjustment's JE_1 is reduced by ZRJE, matching the negated amount it was
                    // created with, before the same 0.005 settled test.
                    db.Sql(sql, arg.form.Value<decimal>("ZRJE"), bm1).Execute();
                    sql = @"UPDATE YSTZD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), bm1).Execute();
                }

                if (!string.IsNullOrEmpty(bm2))
                {
                    // The cost bill was inserted with FFXZ '1', so here FYJE is added to its JE_1.
                    sql = @"UPDATE XHFYD SET JE_1 = CASE WHEN FFXZ = '1' THEN JE_1 + @0 ELSE JE_1 - @0 END WHERE DJBH = @1";
                    db.Sql(sql, arg.form.Value<decimal>("FYJE"), bm2).Execute();
                    sql = @"UPDATE XHFYD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), bm2).Execute();
                }
            }
            else
            {
                //回冲其它科目---不回冲应收应付的原值
                sql = @"EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                // For a pure payment, both procedures get the same arguments with a positive SSJE,
                // and the receipt is then recorded against the customer.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                //借方投入
                sql = @"EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                sql = @"EXEC P_UPDATEYFDJLSZ_DJCD @0, @1, @2, @3, @4, @5";
                db.Sql(sql, skDjbh, arg.form.Value<string>("DM1"), arg.form.Value<string>("SHR"), "1", "", 0).Execute();
            }

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// 新单号: prefix + the table's next serial number, refused when the number is taken
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            // The number is the prefix followed by the table's next serial; the table name is
            // inserted into the SQL text, and the callers pass only fixed names.
            var newKey = prefix + new BillCodingRuleService().GetNewKey(tableName);
            var result = db.Sql(string.Format("select top 1 1 from {0} where DJBH = @0", tableName), newKey).QuerySingle<int>();
            // A number that already exists fails, with the number in the message, and no retry is
            // made.
            return result == 0 ? Tuple.Create(true, newKey) : Tuple.Create(false, string.Format("单号:{0}重复", newKey));
        }

        /// <summary>
        /// 已审核(结算)的单据不能再编辑
        /// </summary>
        private bool VerifyStatus(EditEventArgs arg)
        {
            const string sqlstr = @"select count(1) from PFXHD where DJBH = @0 and Isnull(SH,'0')='1'";
            // A new bill has no DJBH to match, so only a stored, audited bill is refused.
            if (db.Sql(sqlstr, arg.form.Value<string>("DJBH")).QuerySingle<int>() > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已结算不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 重复录入检查 (PrineNex_ParamSetting.UseRepetitiveVerify): the inserted lines of a saved bill must not repeat one
        /// of its lines (SPDM, GG1DM, GG2DM); false with the repeated goods
        /// </summary>
        private Tuple<bool, List<object>> VerifyRepetitiveInsert(JObject data)
        {
            var failureDuplication = new List<object>();
            var DJBH = data["form"].Value<string>("DJBH");
            // New bills (no DJBH) and saves without lines skip the check.
            if (String.IsNullOrEmpty(DJBH) || data["list"] == null)
            {
                return Tuple.Create(true, failureDuplication);
            }

            // The check runs only while UseRepetitiveVerify in the parameter setting is non-zero.
            var useRepVerify = db.Sql("SELECT UseRepetitiveVerify FROM PrineNex_ParamSetting WHERE ID = 1").QuerySingle<int>();
            if (useRepVerify == 0)
            {
                return Tuple.Create(true, failureDuplication);
            }

            var existingDetails = db.Sql(@"select SPDM,GG1DM,GG2DM from PFXHDMX WITH (NOLOCK) where DJBH = @0", DJBH).QueryMany<OrderDetails>();
            // list must be an object whose properties are change kinds; only rows under inserted
            // are compared, and updated or deleted rows are never checked.
            foreach (var row in data["list"].Children().Cast<JProperty>().Where(changes => changes.Name.Equals("inserted")).SelectMany(changes => changes.Value.Children()))
            {
                if (existingDetails.Any(details => details.SPDM.Equals(row.Value<string>("SPDM"))
                      && details.GG1DM.Equals(row.Value<string>("GG1DM"))
                      && details.GG2DM.Equals(row.Value<string>("GG2DM"))))
                {
                    // One entry is added per repeated row, so the same goods can be listed more
                    // than once.
                    failureDuplication.Add(new { SPDM = row.Value<string>("SPDM") });
                }
            }
            return Tuple.Create(failureDuplication.Count == 0, failureDuplication);
        }

        /// <summary>
        /// 客户欠款 of the edited bill's customer (form DM1, FZXX)
        /// </summary>
        private decimal GetDebtMoney(JObject data)
        {
            // The form's values are copied under the lower-case keys dm1 and fzxx that the wrapper
            // overload reads.
            var wrapper = RequestWrapper.Instance().SetRequestData("dm1", data["form"].Value<string>("DM1"));
            wrapper.SetRequestData("fzxx", data["form"].Value<string>("FZXX"));
            return GetDebtMoney(wrapper);
        }

        /// <summary>
        /// 客户欠款 (YSYF) of customer dm1
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            // dm1 is passed on as khdm, and 1 selects the receivable side used elsewhere in this
            // class.
            var wrapper = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            wrapper.SetRequestData("fzxx", data["fzxx"]);
            return GConvert.ToDecimal(new YSYFService().GetDebtMoney(wrapper, 1).DebtMoney);
        }
    }
}
