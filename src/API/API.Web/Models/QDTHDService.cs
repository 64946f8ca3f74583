/*
 * Reads, deletes, print-counts and saves one QDTHD record together with its QDTHDMX lines,
 * QDTHD_SK receipts and QDTHD_FY costs. GetDetails gathers four parts for display, with goods
 * lines grouped per product code. Saving goes through the private Edit, which opens a transaction
 * on the shared db and writes the header, then the lines, then replaces receipts and costs,
 * calling the overridden hooks on the way. OnBeforEditMaster checks the stored YS/SH flags and
 * numbers new headers. OnAfterEdit then runs either the settlement chain or the DM2 stock
 * procedures, in the same transaction and before the commit.
 */
namespace API.Web.Models
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web;
    using System.Dynamic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Grady.Core;
    using Grady.Utils;

    public class QDTHDService : ServiceBase<QDTHD>
    {
        #region 业务操作
        /// <summary>
        /// Builds a dynamic object with four members, each filled by its own query: MainInfo is the
        /// debt amount, and the other three come from the line, receipt and cost tables for
        /// request["djbh"].
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            dynamic retValue = new ExpandoObject();

            retValue.MainInfo = this.GetDebtMoney(request);
            retValue.DetailsOfGoods = this.GetDetailsOfGoods(request);
            retValue.DetailsOfReceipt = this.GetDetailsOfReceipt(request);
            retValue.DetailsOfCost = this.GetDetailsOfCost(request);

            return retValue;
        }

        /// <summary>
        /// Maps the incoming dm1 value to the khdm key that YSYFService.GetDebtMoney expects and
        /// passes fzxx through unchanged. The trailing 1 is forwarded as given, and the result is
        /// converted to decimal.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            var retValue = new decimal();
            var service = new Models.YSYFService();

            var ret = service.GetDebtMoney(RequestWrapper.Instance().SetRequestData("khdm", data["dm1"])
                .SetRequestData("fzxx", data["fzxx"]), 1);

            retValue = GConvert.ToDecimal(ret.DebtMoney);

            return retValue;
        }

        /// <summary>
        /// Returns the lines as a two-level list: one OrderFirst per product with totals, each
        /// holding its own detail rows.
        /// </summary>
        private object GetDetailsOfGoods(RequestWrapper request)
        {

            var listOrderFirst = new List<Models.OrderFirst>();

            // Inner joins mean a line whose SPDM, GG1DM or GG2DM has no matching row in SHANGPIN,
            // GuiGe1 or GuiGe2 is left out of the result. Ordering by HH first fixes the order in
            // which products appear later.
            var sqlTemplate = @"select QDTHDMX.DJBH, QDTHDMX.MIBH, Isnull(QDTHDMX.HH,0) as HH,QDTHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        QDTHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, QDTHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        QDTHDMX.CKJ, QDTHDMX.ZK, QDTHDMX.DJ, QDTHDMX.DJ_1, QDTHDMX.DJ_2, QDTHDMX.DJ_3,
                        QDTHDMX.SL, isnull(QDTHDMX.SL_1,0) AS SL_1, isnull(QDTHDMX.SL_2,0) AS SL_2, QDTHDMX.JE, QDTHDMX.BZJE,
                        QDTHDMX.BZ from QDTHDMX WITH (NOLOCK) 
                        INNER JOIN SHANGPIN ON QDTHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON QDTHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON QDTHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE QDTHDMX.DJBH = @0 
                        Order By QDTHDMX.HH,QDTHDMX.SPDM,QDTHDMX.GG1DM,QDTHDMX.GG2DM";

            // @0 is bound to request["djbh"], so a single document's lines are read.
            var orderDetaillist = db.Sql(sqlTemplate, request["djbh"]).QueryMany<OrderDetails>();

            //声明一个匿名类型，有五个成员：SPDM、SPMC、ZJF、SL、JE    
            var groupList = from detail in orderDetaillist   //遍历当前列表    
                            group detail by new { detail.SPDM,  detail.SPMC, detail.ZJF }into grouping    //使用SPDM, SPMC, ZJF为分组关键字   
                            select new    //声明一个新的匿名类型    
                            {
                                // Enumerable grouping keeps groups in the order their first row
                                // appears, so products follow the HH ordering of the query. For
                                // example, two rows for product A with SL 2 and 3 and JE 20 and 30
                                // give one row with SL 5 and JE 50.
                                row =  //声明匿名类型成员    
                                    new
                                    {   //匿名类型成员的成员值    
                                        SPDM = grouping.Key.SPDM,
                                        SPMC = grouping.Key.SPMC,
                                        ZJF = grouping.Key.ZJF,
                                        SL = (Decimal?)grouping.Sum(details => details.SL),
                                        JE = (Decimal?)grouping.Sum(details => details.JE)
                                    }
                            };
            //遍历groupList，并把里面的值赋值给组装到OrderFirst对象中。
            foreach (var row in groupList)
            {
                // The header row carries the summed quantity and amount; the per-size rows are
                // attached just below.
                var orderFirstOne = new OrderFirst
                {
                    SPDM = row.row.SPDM,
                    SPMC = row.row.SPMC,
                    SL = row.row.SL,
                    JE = row.row.JE,
                    ZJF = row.row.ZJF
                };

                // Rows are matched on SPDM alone and re-sorted by GG1DM then GG2DM, so the size
                // rows under a product are ordered by spec codes rather than by HH.
                orderFirstOne.Details = (from details in orderDetaillist
                                         where details.SPDM.Equals(row.row.SPDM)
                                         orderby details.GG1DM, details.GG2DM
                                         select details).ToList();

                listOrderFirst.Add(orderFirstOne);
            }

            return listOrderFirst;
        }

        /// <summary>
        /// Reads the receipt rows of the document in MXBH order.
        /// </summary>
        private object GetDetailsOfReceipt(RequestWrapper request)
        {
            var query = ParamQuery.Instance()
                .Select("DJBH,MXBH,SKZH,SKJE")
                .From("QDTHD_SK")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
                
                var retValue = this.GetDynamicList(query);

            // Replacing null with an empty list lets the caller always receive a list for
            // DetailsOfReceipt.
            if (retValue == null) retValue = new List<object>();

            return retValue;
        }

        /// <summary>
        /// Reads the cost rows (KMDM, JE) of the document in MXBH order, in the same way as the
        /// receipt query.
        /// </summary>
        private object GetDetailsOfCost(RequestWrapper request)
        {
            var query = ParamQuery.Instance()
                .Select("DJBH,MXBH,KMDM,JE")
                .From("QDTHD_FY")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");

            var retValue = this.GetDynamicList(query);

            // Same empty-list fallback as for receipts, so DetailsOfCost is never null.
            if (retValue == null) retValue = new List<object>();

            return retValue;
        }

        /// <summary>
        /// Removes a whole document in one SQL batch, with no check of the YS or SH flags.
        /// </summary>
        public int EditDelete(JObject data)
        {
            int rowsAffected = 0;

            Logger("渠道调拨单删除", () =>
            {
                var djbh = data.Value<string>("djbh");

                // Line, cost and receipt rows are deleted before the QDTHD header row, all keyed
                // by the same djbh bound to @0.
                var sqlTemplate = @"delete from QDTHDMX where djbh=@0;delete from QDTHD_FY where djbh=@0;delete from QDTHD_SK where djbh=@0;delete from QDTHD where djbh=@0";

                rowsAffected = db.Sql(sqlTemplate, djbh).Execute();
            });

            return rowsAffected;
        }

        /// <summary>
        /// Adds the requested print count to the document's BYZD9 counter.
        /// </summary>
        public int EditPrint(JObject data)
        {
            int rowsAffected = 0;

            Logger("渠道调拨单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");

                // Isnull makes an empty counter start from 0. For example, BYZD9 null and count 2
                // gives 2; a later call with count 1 gives 3.
                var sqlTemplate = @"update QDTHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";

                rowsAffected = db.Sql(sqlTemplate, count, djbh).Execute();
            });

            return rowsAffected;
        }

        //编辑时保存事件
        public object Edit(JObject data)
        {
            // Each settings block describes one table for RequestWrapper. The where fields are the
            // key used to match rows on update and delete, top 1 1 serves as the existence query,
            // and the ignore lists keep display-only values out of the written columns.
            var orderFormSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDTHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // A line is identified by DJBH plus SPDM, GG1DM and GG2DM. ZJF, SPMC, GG1MC and GG2MC
            // are ignored because they come from the joined tables in GetDetailsOfGoods and are
            // not columns of QDTHDMX.
            var orderListSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDTHDMX</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            // Receipt and cost rows are keyed by DJBH and MXBH, with MXBH compared as a number.
            var orderReceiptSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDTHD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            var orderCostSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDTHD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            // Each wrapper is built fresh so that the four tables keep separate settings and
            // request data during the save.
            var orderFormRequest = RequestWrapper.Instance().LoadSettingXmlString(orderFormSettings);
            var orderListRequest = RequestWrapper.Instance().LoadSettingXmlString(orderListSettings);
            var orderReceiptRequest = RequestWrapper.Instance().LoadSettingXmlString(orderReceiptSettings);
            var orderCostRequest = RequestWrapper.Instance().LoadSettingXmlString(orderCostSettings);

            // The private overload does the transactional save. Its outcome is reported through
            // Msg, which is returned below.
            int res = this.Edit(orderFormRequest, orderListRequest, orderReceiptRequest, orderCostRequest, data);

            // DJBH is read after the save because OnBeforEditMaster writes the new number into the
            // same form token. The debt figure is read for the form's QDDM and FZXX.
            var debtMoney = new { djbh = data["form"].Value<string>("DJBH"), debtMoney = this.GetDebtMoney(data) };

            return GenRet.Msg(Msg, debtMoney);
        }

        #region 重写事件
        /// <summary>
        /// Runs before the header is written. Returning false stops the save before any header,
        /// line, receipt or cost row is written.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            var status = arg.form.Value<int>("YS");      //判断是否记账
            var isRK = arg.form.Value<int>("SH");        //判断是否入库

            // With SH at 0, the save is refused if the stored header already has YS set to 1. With
            // SH at 1, it is refused if the stored header already has SH set to 1. Both checks
            // read the database, not the incoming form.
            if (isRK == 0)
            {
                var verifyStatusForYS = this.VerifyStatusForYS(arg);
                if (!verifyStatusForYS) return false;
            }
            
            if (isRK == 1)
            {
                var verifyStatusForSH = this.VerifyStatusForSH(arg);
                if (!verifyStatusForSH) return false;
            }
            

            // Existing documents keep their number; only new ones fall through to numbering.
            if (!arg.formIsNew) return true;

            var prefix = "DA6";

            // GetNewKey also checks that the generated number is not already used in QDTHD.
            var orderNumber = this.GetNewKey(prefix, "QDTHD");

            if (!orderNumber.Item1)
            {
                Msg.Set(MsgType.Error, orderNumber.Item2);

                return false;
            }

            // Writing into arg.form changes the form token that the header insert, the detail hook
            // and the caller's reply all read.
            arg.form["DJBH"] = orderNumber.Item2;

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// New detail rows do not carry the header number, because a new header gets its number
        /// only in OnBeforEditMaster. Copying it here links each inserted line to the header;
        /// updated and deleted rows keep their own DJBH.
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
        /// Runs after all rows are written and before the commit, so every write below belongs to
        /// the same transaction.
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            var status = arg.form.Value<int>("YS");      //判断是否记账
            var isRK = arg.form.Value<int>("SH");        //判断是否入库
            // Settlement runs only when YS is 1 and SH is 0. A failed result is turned into an
            // exception, which skips the commit in the caller.
            if (status == 1 && isRK == 0)
            {
                var settlement = this.EditSettlement(arg);
                if (!settlement.Item1) throw new Exception(settlement.Item2);
            }

            // With SH at 1, only the DM2 stock procedures run, and the settlement chain is
            // skipped.
            if (isRK == 1)
            {
                this.EditRK(arg);
            }

        }

        //进销存存储处理
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            string sqlTemplate;
            string sEditor;

            // This note is stored in the BZ column of the settlement and fee documents created
            // below.
            sEditor = string.Format("由渠道退货单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));

            #region  更新库存表 特殊退货

            // The last argument sets the direction: -1 for the DM1/DM1_1 pair and +1 for the
            // DM2/DM2_1 pair. Both procedures are given QDTHDMX and the document number.
            sqlTemplate = @"EXEC P_UPDATESPKC_1 @0, @1, @2, @3, @4";
            db.Sql(sqlTemplate, arg.form.Value<string>("DM1"), arg.form.Value<string>("DM1_1"), "QDTHDMX", arg.form.Value<string>("DJBH"), -1).Execute();

            sqlTemplate = @"EXEC P_UPDATESPKC_3 @0, @1, @2, @3, @4";
            db.Sql(sqlTemplate, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "QDTHDMX", arg.form.Value<string>("DJBH"), 1).Execute();
            #endregion 更新库存表

            #region  更新批码库存表
            //根据出库仓库和自制单的冻结仓库是否一致确认是冲出还是对冲
            sqlTemplate = @"EXEC P_UPDATEPMKC_1 @0, @1, @2, @3";
            db.Sql(sqlTemplate, arg.form.Value<string>("DM1"), arg.form.Value<string>("DM1_1"), arg.form.Value<string>("DJBH"), -1).Execute();
            #endregion

            #region 更新调拨单明细数量
            // Adds each line's SL into SL_2 of the DTSNDMX line with the same SPDM, GG1DM and
            // GG2DM in the document named by BYZD3, then adds the header SL to the DTSND header.
            // For example, SL 3 and a stored SL_2 of 5 give 8. Lines with no match are left
            // unchanged.
            sqlTemplate = @"update DTSNDMX set SL_2 = SD.SL+DD.SL_2 from QDTHD as SM, QDTHDMX as SD, DTSND as DM, DTSNDMX as DD 
                    where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update DTSND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from QDTHD as SM, DTSND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH")).Execute();
            #endregion 更新调拨单明细数量

            #region 更新调拨单 2015-2-13晚决定暂时取消不检查订单数量直接更新状态。
            // JS is set before SP because both statements require SP not yet '1'. If SP were set
            // first, this update would no longer match.
            sqlTemplate = @"update DTSND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from QDTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            sqlTemplate = @"update DTSND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from QDTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            #endregion 更新调拨单

            #region 根据实际出库更新关联的配送单数量
            // Same quantity roll-up as above, but into DTSQD/DTSQDMX, reached through LXDJ instead
            // of BYZD3.
            sqlTemplate = @"update DTSQDMX set SL_2 = SD.SL+DD.SL_2 from QDTHD as SM, QDTHDMX as SD, DTSQD as DM, DTSQDMX as DD 
                    where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update DTSQD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from QDTHD as SM, DTSQD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH")).Execute();
            #endregion 更新调拨单明细数量
            #region 更新配送单
            //2015-2-13晚决定暂时取消不检查订单数量直接更新状态
            sqlTemplate = @"update DTSQD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from QDTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from DTSQDMX where DJBH=DTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            //2015-2-13晚决定暂时取消不检查订单数量直接更新状态.!!这个要注意不要让配送单商品数量小于实发数量
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            // As with DTSND, SP is written after JS so that the JS statement still matches.
            sqlTemplate = @"update DTSQD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from QDTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from DTSQDMX where DJBH=DTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            #endregion 更新配送单

            #region 更新相关单据状态

            // Marks this header with YS and JZ, using the form's YSRQ and YSR for both date pairs.
            sqlTemplate = @"update QDTHD set YS='1',YSRQ=@1,YSR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            db.Sql(sqlTemplate, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();

            #endregion

            #region  产生销货结算单表头表体

            // Stays empty when JE is 0. The fee document below then gets an empty LXDJ.
            string localXhjsdjbh = "";
            if (arg.form.Value<decimal>("JE") != 0)
            {
                var nextKeyOfXHJSD = this.GetNewKey("CA8", "XHJSD");

                // A duplicate number returns the failed tuple, which OnAfterEdit turns into an
                // exception.
                if (!nextKeyOfXHJSD.Item1) return nextKeyOfXHJSD;

                localXhjsdjbh = nextKeyOfXHJSD.Item2;

                // The settlement header is copied from QDTHD with SL and JE negated. DM4 falls
                // back to '000' when no FHLX/FPLX pair matches.
                sqlTemplate = @"INSERT INTO XHJSD(DJBH,RQ,YDJH,QDDM,DM1,YGDM,DM4,SL,JE,JE_2,JE_3,JZ,JS,ZDR,RQ_1,RQ_2,RQ_4,DM3_1,BZJE,FZXX,BZ) 
	                    SELECT @0 AS DJBH,@1 AS RQ,@2 AS YDJH,QDTHD.QYDM AS QDDM,QDTHD.QDDM AS DM1,QDTHD.YGDM,ISNULL((SELECT ISNULL(FHLX.FPLX,'000') FROM FHLX,FPLX WHERE FHLX.FPLX=FPLX.LXDM AND FHLX.LXDM=QDTHD.DM4),'000') AS DM4,
                        QDTHD.SL*(-1) AS SL,QDTHD.JE*(-1) AS JE,QDTHD.JE*(-1) as JE_2,QDTHD.JE*(-1) as JE_3,'0' AS JZ,'0' AS JS,@3 AS ZDR,QDTHD.RQ AS RQ_1,QDTHD.RQ AS RQ_2,@4 AS RQ_4,
                        QDTHD.BYZD7 AS DM3_1,QDTHD.JE_3 AS BZJE,FZXX,@5 AS BZ 
                        FROM QDTHD WHERE DJBH=@2";
                db.Sql(sqlTemplate, localXhjsdjbh, arg.form.Value<string>("YSRQ"), arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate(), sEditor).Execute();

                //	更新销货结算单明细表(XHJSDMP)
                sqlTemplate = @"INSERT INTO XHJSDMP(DJBH,DJXZ,LXDJ,RQ,SPDM,SL,JE,JE_2,JE_3,BYZD3,ZK) 
	                    SELECT @0 AS DJBH,'5' AS DJXZ,QDTHD.DJBH AS LXDJ,QDTHD.RQ,QDTHDMX.SPDM,SUM(QDTHDMX.SL)*(-1) AS SL,SUM(QDTHDMX.JE)*(-1) AS JE,SUM(QDTHDMX.JE)*(-1) AS JE_2,SUM(QDTHDMX.JE)*(-1) AS JE_3,QDTHD.DM4 AS BYZD3,
	                    CASE WHEN SUM(ISNULL(QDTHDMX.SL,0)*ISNULL(QDTHDMX.CKJ,1)) <> '0' THEN  SUM(ISNULL(QDTHDMX.SL,0)*ISNULL(QDTHDMX.DJ,1))/SUM(ISNULL(QDTHDMX.SL,0)*ISNULL(QDTHDMX.CKJ,1)) ELSE 1 END AS ZK 

                        FROM QDTHD,QDTHDMX WHERE QDTHD.DJBH=QDTHDMX.DJBH AND QDTHD.DJBH=@1 

	                    GROUP BY QDTHD.DJBH,QDTHD.RQ,QDTHDMX.SPDM,QDTHD.DM4";
                db.Sql(sqlTemplate, localXhjsdjbh, arg.form.Value<string>("DJBH")).Execute();

                // Copies each new line's MXBH into MIBH, so this runs after the insert that
                // creates the rows.
                sqlTemplate = @"UPDATE XHJSDMP SET MIBH=MXBH WHERE DJBH=@0";
                db.Sql(sqlTemplate, localXhjsdjbh).Execute();

                //记录当前单据的计算日志
                sqlTemplate = @"EXEC P_UPDATEDJLSZ_1 @0,@1,@2";
                db.Sql(sqlTemplate, "QDTHD", arg.form.Value<string>("DJBH"), localXhjsdjbh).Execute();

                //	以下是结算单的操作
                sqlTemplate = @"update XHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                db.Sql(sqlTemplate, localXhjsdjbh, arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();

                //	更新账扣欠单账
                sqlTemplate = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // Books the negated JE against QDDM, with QYDM as the last argument.
                db.Sql(sqlTemplate, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("JE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QYDM")).Execute();

                sqlTemplate = @"EXEC P_UPDATEDJLSZ_2 @0,@1";
                db.Sql(sqlTemplate, localXhjsdjbh, arg.form.Value<string>("DJBH")).Execute();

                sqlTemplate = @"EXEC P_UPDATEEXCHANGE_FI @0";
                db.Sql(sqlTemplate, localXhjsdjbh).Execute();
            }
            #endregion  产生销货结算单表头表体

            #region 生成运收调整单
            string localYstzdjbh = "";
            // Runs only for a non-zero ZRJE. The procedure creates the YSTZD record, and its
            // number is read back by YDJH = this DJBH so the balance step below can tell that one
            // exists.
            if (arg.form.Value<decimal>("ZRJE") != 0)
            {
                //  根据添加的实物变更,退货转费用的情况插入对应的预收调整单
                //  ZRJE  转票金额                  JE		退货金额
                sqlTemplate = @"EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                db.Sql(sqlTemplate, arg.form.Value<string>("DJBH"), "QDTHD", arg.form.Value<string>("QDDM"), arg.form.Value<decimal>("ZRJE"), arg.form.Value<string>("YSR"), arg.form.Value<string>("YSRQ")).Execute();

                sqlTemplate = @"select DJBH from YSTZD where YDJH=@0";
                localYstzdjbh = db.Sql(sqlTemplate, arg.form.Value<string>("DJBH")).QuerySingle<string>();
            }
            #endregion 生成运收调整单

            #region 生成运收费用单
            string localXhfydjbh = "";
            // Runs only for a non-zero FYJE. The fee header negates FYJE and links to the
            // settlement number, and its lines copy the QDTHD_FY rows with JE negated.
            if (arg.form.Value<decimal>("FYJE") != 0)
            {
                var nextKeyOfXHFYD = this.GetNewKey("CA7", "XHFYD");

                if (!nextKeyOfXHFYD.Item1) return nextKeyOfXHFYD;

                localXhfydjbh = nextKeyOfXHFYD.Item2;

                sqlTemplate = @"insert into XHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,FZXX,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QYDM AS QDDM,QDDM AS DM2,'000' AS DM4,0 AS BYZD13,'1' AS FFXZ,YGDM,0 AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE*(-1) AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,FZXX,@5 AS BZ from QDTHD where DJBH=@6";
                db.Sql(sqlTemplate, localXhfydjbh, arg.form.Value<string>("YSRQ"), localXhjsdjbh, arg.form.Value<string>("YSR"), GDateTime.GetDate(), sEditor, arg.form.Value<string>("DJBH")).Execute();

                sqlTemplate = @"insert into XHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE*(-1) AS JE,'000' AS BYZD3,'' AS BZ from QDTHD_FY where DJBH=@1";
                db.Sql(sqlTemplate, localXhfydjbh, arg.form.Value<string>("DJBH")).Execute();

                sqlTemplate = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // Books the negated FYJE with the same arguments as the JE posting above.
                db.Sql(sqlTemplate, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("FYJE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QYDM")).Execute();
            }
            #endregion 生成运收费用单

            #region  更新欠单账

            // djzt becomes "1" only when SL is 0 and neither a YSTZD nor an XHFYD number was
            // obtained. For example, SL 0 with ZRJE and FYJE both 0 gives "1". Any non-zero SL
            // gives "0".
            string djzt = "0";
            decimal sl = arg.form.Value<decimal>("SL");
            if (sl == 0 && string.IsNullOrEmpty(localYstzdjbh) && string.IsNullOrEmpty(localXhfydjbh))
                djzt = "1";

            if (djzt == "0")
            {
                // With djzt "0", SSJE is posted as given through P_UPDATEYSYF_1.
                sqlTemplate = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sqlTemplate, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();            
            }
            else
            {
                // With djzt "1", the negated SSJE is posted through both P_UPDATEYSYF_2 and
                // P_UPDATEYSYF_3, with the same arguments.
                sqlTemplate = @"EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sqlTemplate, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("SSJE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                sqlTemplate = @"EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sqlTemplate, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("SSJE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }
            #endregion 产生欠单账

            return Tuple.Create(true, "");
        }
        //入库事件
        private Tuple<bool, string> EditRK(EditEventArgs arg)
        {
            string sqlTemplate;

            //以下是 反库存和反批次库存

            sqlTemplate = @"EXEC P_UPDATESPKC_1 @0, @1, @2, @3, @4";
            db.Sql(sqlTemplate, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "QDTHDMX", arg.form.Value<string>("DJBH"), 1).Execute();

            sqlTemplate = @"EXEC P_UPDATESPKC_3 @0, @1, @2, @3, @4";
            db.Sql(sqlTemplate, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "QDTHDMX", arg.form.Value<string>("DJBH"), -1).Execute();

            sqlTemplate = @"EXEC P_UPDATEPMKC_1 @0, @1, @2, @3"; //反操作批次库存
            db.Sql(sqlTemplate, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), 1).Execute();

            return Tuple.Create(true, "");
        }

        //获得欠款金额
        private decimal GetDebtMoney(JObject data)
        {
            var retValue = new decimal();
            var service = new Models.YSYFService();

            var ret = service.GetDebtMoney(RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("QDDM"))
                .SetRequestData("fzxx", data["form"].Value<string>("FZXX")), 1);

            retValue = GConvert.ToDecimal(ret.DebtMoney);

            return retValue;
        }

        //判断单据是否已出库
        private bool VerifyStatusForYS(EditEventArgs arg)
        {
            var sqlTemplate = @"select count(1) from QDTHD where DJBH = @0 and Isnull(YS,'0')='1'";
            var count = db.Sql(sqlTemplate, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (count > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已出库不能重复操作");

                return false;
            }

            return true;
        }

        /// <summary>
        /// Same check as above, but on the SH flag, with its own error message.
        /// </summary>
        private bool VerifyStatusForSH(EditEventArgs arg)
        {
            var sqlTemplate = @"select count(1) from QDTHD where DJBH = @0 and Isnull(SH,'0')='1'";
            var count = db.Sql(sqlTemplate, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (count > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已入库不能重复操作");

                return false;
            }

            return true;
        }
        #endregion

        #region 自定义

        //获得新单号
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var next = new BillCodingRuleService().GetNewKey(tableName);

            var no = string.Format("{0}{1}", prefix, next);

            var sqlTemplate = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            var count = db.Sql(sqlTemplate, no).QuerySingle<int>();

            if (count == 0) return Tuple.Create(true, no);

            return Tuple.Create(false, string.Format("单号:{0}重复", no));
        }

        /// <summary>
        /// Writes header, lines, receipts and costs inside one transaction. Returns the header and
        /// line row count, which also decides whether the transaction is committed.
        /// </summary>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper, RequestWrapper costWrapper, JObject data)
        {
            // Maps the three change-set keys of data["list"] to the operation type passed to the
            // detail hooks, and to the matching delete, update or insert statement.
            var types = new Dictionary<string, OptType>() {
                { "deleted", OptType.Deleted },
                { "updated", OptType.Updated },
                { "inserted", OptType.Inserted }
            };

            Dictionary<string, Func<RequestWrapper, int>> handles = new Dictionary<string, Func<RequestWrapper, int>>() {
                { "deleted", x => BuilderParse(x.ToParamDelete()).Execute()},
                { "updated", x => BuilderParse(x.ToParamUpdate()).Execute() },
                { "inserted", x => BuilderParse(x.ToParamInsert()).Execute() }
            };

            int rowsAffected = 0;

            // The first delegate does the work. The second is the failure path given to Logger: it
            // rolls back and sets the save-error message.
            Logger("编辑记录", () =>
            {
                //http://stackoverflow.com/questions/6296187/is-using-a-sql-statement-in-transaction-enough-to-handle-concurrency
                db.UseTransaction();
                
                // form and list point at the tokens inside data, so changes made by hooks (such as
                // a new DJBH) are seen by the caller.
                EditEventArgs editArgs = new EditEventArgs()
                {
                    db = db,
                    form = data["form"],
                    list = data["list"]
                };

                if (data["form"] != null && formWrapper != null)
                {
                    editArgs.wrapper = formWrapper;
                    // Loads the stored header by the DJBH key. When nothing is found, a new
                    // JObject stands in, and its type is used just below to mark the form as new.
                    editArgs.formOld = this.GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery()) ?? new JObject();

                    bool success = OnBeforEdit(editArgs);

                    if (!success) return;

                    if (editArgs.formOld.GetType() == typeof(JObject))
                    {
                        editArgs.formIsNew = true;
                    }

                    success = OnBeforEditMaster(editArgs);

                    if (!success) return;

                    formWrapper.SetRequestData(editArgs.form);

                    // A new form is inserted and an existing one updated. The row count starts the
                    // running total that decides the commit.
                    if (editArgs.formIsNew) rowsAffected = BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else rowsAffected = BuilderParse(formWrapper.ToParamUpdate()).Execute();

                    editArgs.executeValue = rowsAffected;

                    OnAfterEditMaster(editArgs);

                    // Copies stored values into the form only where the incoming form lacks them.
                    // This is how OnAfterEdit can read YS, SH, JE and the other header fields that
                    // the client did not resend.
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof(JObject))
                    {
                        //合并参数, 方便前端取值
                        EachHelper.EachObjectProperty(editArgs.formOld, (i, name, value) =>
                        {
                            if (editArgs.form[name] == null)
                            {
                                editArgs.form[name] = JToken.FromObject(value ?? string.Empty);
                            }
                        });
                    }
                }

                if (data["list"] != null && listWrapper != null)
                {
                    editArgs.wrapper = listWrapper;

                    // Change sets run in the order their keys appear in the JSON. Keys other than
                    // deleted, updated and inserted are skipped.
                    foreach (var item in data["list"].Children())
                    {
                        var tokenProperty = (JProperty)item;

                        if (!handles.ContainsKey(tokenProperty.Name)) continue;

                        foreach (var row in tokenProperty.Value.Children())
                        {
                            editArgs.row = row;
                            editArgs.type = types[tokenProperty.Name];

                            var success = OnBeforEditDetail(editArgs);

                            // A row rejected by OnBeforEditDetail is skipped, and the other rows
                            // are still written.
                            if (!success) continue;

                            editArgs.executeValue = handles[tokenProperty.Name](listWrapper.SetRequestData(row));

                            rowsAffected += (int)editArgs.executeValue;

                            OnAfterEditDetail(editArgs);
                        }
                    }
                }

                // Receipts are replaced as a whole: every stored row for the DJBH is deleted, then
                // each posted row is inserted with the header number. These counts are not added
                // to rowsAffected.
                if (data["receipt"] != null && receiptWrapper != null)
                {
                    var delete = ParamDelete.Instance().From("QDTHD_SK").AndWhere("DJBH", data["form"].Value<string>("DJBH"));

                    BuilderParse(delete).Execute();

                    foreach (var row in data["receipt"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }

                // Cost rows are replaced the same way as receipts, using the QDTHD_FY table and
                // the cost settings.
                if (data["cost"] != null && costWrapper != null)
                {
                    var delete = ParamDelete.Instance().From("QDTHD_FY").AndWhere("DJBH", data["form"].Value<string>("DJBH"));

                    BuilderParse(delete).Execute();

                    foreach (var row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }
                
                editArgs.executeValue = rowsAffected;

                // The form wrapper is restored so that OnAfterEdit sees header settings, not the
                // last detail or receipt wrapper.
                editArgs.wrapper = formWrapper;

                OnAfterEdit(editArgs);

                // The commit happens only after OnAfterEdit succeeds and only when at least one
                // header or line row was written. An exception from OnAfterEdit skips it.
                if (rowsAffected > 0)
                {
                    db.Commit();
                    Msg.Set(MsgType.success, APP.MSG_SAVE_SUCCESS);
                }
            }, (e) =>
            {
                db.Rollback();
                Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });

            return rowsAffected;
        }
        #endregion

        #endregion
    }
}
