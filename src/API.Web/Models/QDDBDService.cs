/*
 * Serves the channel transfer bill stored in table QDDBD, with its detail lines in QDDBDMX,
 * receipts in QDDBD_SK and costs in QDDBD_FY. It provides read queries for showing a bill, quick
 * deletes and print counting, and a save path. The save path checks stock, writes all four tables
 * inside one database transaction, and then runs the posting steps. The overridden hooks tie the
 * save together: the master hook validates status and assigns a new DJBH, the detail hook copies
 * that DJBH onto inserted lines, and the after-edit hook runs either EditSettlement or EditRK,
 * depending on the form's YS and SH values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grady.Data;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// Uses the inherited db, Msg, Logger, BuilderParse and hook methods; the edit hooks below are
    /// called by this class's own private Edit, in the order master, detail, after-edit.
    /// </summary>
    public class QDDBDService : ServiceBase<QDDBD>
    {
        /// <summary>
        /// Builds one object with four parts: the customer's debt figure and the goods, receipt and
        /// cost lists. Each part is fetched separately, so the object is not a single consistent
        /// snapshot.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic result = new System.Dynamic.ExpandoObject();
            result.MainInfo = GetDebtMoney(request);
            result.DetailsOfGoods = GetDetailsOfGoods(request);
            result.DetailsOfReceipt = GetDetailsOfReceipt(request);
            result.DetailsOfCost = GetDetailsOfCost(request);
            return result;
        }

        /// <summary>
        /// Maps the request's dm1 onto the khdm key and passes fzxx through, then takes DebtMoney
        /// from YSYFService. The JObject overload below does the same from the saved form's QDDM.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal debtMoney = 0;
            YSYFService yd = new YSYFService();
            RequestWrapper rqw = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            rqw.SetRequestData("fzxx", data["fzxx"]);
            var jsonValue = yd.GetDebtMoney(rqw, 1);
            debtMoney = Grady.Utils.GConvert.ToDecimal(jsonValue.DebtMoney);
            return debtMoney;
        }

        /// <summary>
        /// Returns one entry per product, each with its summed quantity and amount and its
        /// size/colour lines nested in Details.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            var list = new List<OrderFirst>();

            // The INNER JOINs drop any detail line whose SPDM, GG1DM or GG2DM has no matching row
            // in SHANGPIN, GuiGe1 or GuiGe2.
            string sql = @"select QDDBDMX.DJBH, QDDBDMX.MIBH, Isnull(QDDBDMX.HH,0) as HH,QDDBDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        QDDBDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, QDDBDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        QDDBDMX.CKJ, QDDBDMX.ZK, QDDBDMX.DJ, QDDBDMX.DJ_1, QDDBDMX.DJ_2, QDDBDMX.DJ_3,
                        QDDBDMX.SL, isnull(QDDBDMX.SL_1,0) AS SL_1, isnull(QDDBDMX.SL_2,0) AS SL_2, QDDBDMX.JE, QDDBDMX.BZJE,
                        QDDBDMX.BZ from QDDBDMX WITH (NOLOCK) 
                        INNER JOIN SHANGPIN ON QDDBDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON QDDBDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON QDDBDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE QDDBDMX.DJBH = @0 
                        Order By QDDBDMX.HH,QDDBDMX.SPDM,QDDBDMX.GG1DM,QDDBDMX.GG2DM";

            List<OrderDetails> entities = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // GroupBy keeps the order in which each key first appears, so products follow the SQL
            // ORDER BY on HH. For example, lines A(SL 2, JE 20), A(SL 3, JE 30) and B(SL 1, JE 10)
            // give A with SL 5, JE 50, then B with SL 1, JE 10.
            var treeData = from details in entities
                           group details by new
                           {
                               details.SPDM,
                               details.SPMC,
                               details.ZJF
                           } into grouping
                           select new
                           {
                               grouping.Key.SPDM,
                               grouping.Key.SPMC,
                               grouping.Key.ZJF,
                               SL = grouping.Sum(details => details.SL),
                               JE = grouping.Sum(details => details.JE)
                           };

            foreach (var row in treeData)
            {
                var item = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };
                // The filter matches on SPDM alone, and its lines are re-sorted by GG1DM, then
                // GG2DM, for display.
                item.Details = entities.Where(details => details.SPDM.Equals(row.SPDM)).
                                OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();

                list.Add(item);
            }
            return list;
        }

        /// <summary>
        /// Lists receipt rows for the bill ordered by MXBH. A null result becomes an empty list, so
        /// the caller always gets a list.
        /// </summary>
        private dynamic GetDetailsOfReceipt(RequestWrapper request)
        {
            ParamQuery pq = ParamQuery.Instance().Select("DJBH,MXBH,SKZH,SKJE").From("QDDBD_SK").
                    AndWhere("DJBH", request["djbh"]).OrderBy("MXBH Asc");
            List<dynamic> rows = this.GetDynamicList(pq);
            if (rows == null) rows = new List<dynamic>();
            return rows;
        }

        /// <summary>
        /// Same pattern as the receipts, for the cost table QDDBD_FY.
        /// </summary>
        private dynamic GetDetailsOfCost(RequestWrapper request)
        {
            ParamQuery pq = ParamQuery.Instance().Select("DJBH,MXBH,KMDM,JE").From("QDDBD_FY").
                    AndWhere("DJBH", request["djbh"]).OrderBy("MXBH Asc");
            List<dynamic> rows = this.GetDynamicList(pq);
            if (rows == null) rows = new List<dynamic>();

            return rows;
        }

        /// <summary>
        /// Returns the DJ of the most recent line for this channel, customer and product, counting
        /// only bills with YS = '1'. "Most recent" means the highest DJBH in string order.
        /// </summary>
        public dynamic GetLatestPrice(RequestWrapper request)
        {
            string sql = @"SELECT TOP 1 B.DJ FROM QDDBD A
                        INNER JOIN dbo.QDDBDMX B ON A.DJBH = B.DJBH
                        WHERE QDDM = @0 AND DM1 = @1 AND SPDM = @2 AND ISNULL(YS,'0') = '1' ORDER BY A.DJBH DESC";

            var result = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<decimal>();
            return result;
        }

        /// <summary>
        /// Works in two steps: it finds the newest bill (highest DJBH with YS = '1') that holds the
        /// product, then reads that bill's header fields with the product's quantity and amount
        /// summed.
        /// </summary>
        public dynamic GetLatestSale(RequestWrapper request)
        {
            string sql = @"SELECT TOP 1 A.DJBH FROM dbo.QDDBD A
                        INNER JOIN dbo.QDDBDMX B ON A.DJBH = B.DJBH 
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.YS,'0') = '1' ORDER BY A.DJBH DESC";

            string djbh = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<string>();

            // With no such bill the method returns null, and the second query is skipped.
            if (string.IsNullOrEmpty(djbh)) return null;

            // The GROUP BY includes B.DJ and B.BZ, so every price/remark combination on the bill
            // forms its own group, and TOP 1 keeps a single group.
            sql = @"SELECT TOP 1 A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,SUM(B.SL) AS SL,SUM(B.JE) AS JE,B.BZ FROM QDDBD A
                        INNER JOIN dbo.QDDBDMX B ON A.DJBH = B.DJBH 
                        left join YUANGONG on A.YGDM = YUANGONG.YGDM
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.YS,'0') = '1' AND A.DJBH = @3
                        GROUP BY A.DJBH,A.RQ,A.YGDM,YGMC,B.DJ,B.BZ";

            var result = db.Sql(sql, request["qddm"], request["khdm"], request["spdm"], djbh).QuerySingle<dynamic>();

            return result;
        }

        #region 编辑/删除
        /// <summary>
        /// Removes the bill entirely: detail, cost and receipt rows first, then the header, as one
        /// batch keyed on djbh. The result is whatever Execute reports for that batch.
        /// </summary>
        public int EditDelete(JObject data)
        {
            int result = 0;
            Logger("渠道调拨单删除", () =>
            {
                //删主表数据
                string djbh = data.Value<string>("djbh");
                string sql = "delete from QDDBDMX where djbh=@0;delete from QDDBD_FY where djbh=@0;delete from QDDBD_SK where djbh=@0;delete from QDDBD where djbh=@0";
                result = db.Sql(sql, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// Adds the printed count to BYZD9, treating a null as 0. For example, a null BYZD9 with
        /// count 2 becomes 2, and a further print of 1 makes it 3.
        /// </summary>
        public int EditPrint(JObject data)
        {
            int result = 0;
            Logger("渠道调拨单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                string sql = "update QDDBD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }


        /// <summary>
        /// Checks stock before any write. On shortage it returns error code 1002 with the list of
        /// offending SPDMs and saves nothing.
        /// </summary>
        public dynamic Edit(JObject data)
        {
            var result = VerifyInventory(data);
            if (result.Item1 == false)
            {
                dynamic o = new System.Dynamic.ExpandoObject();
                o.errorcode = "1002";
                o.result = result.Item2;
                return Grady.Core.GenRet.Error("存在负库存,不能保存", o);
            }
            else
            {
                // The four settings blocks tell each wrapper which table it writes, which fields
                // form the row key, and which columns to ignore. For example, the display-only
                // columns SPMC, ZJF and the size/colour names are not written to QDDBDMX.
                string entityJson1 = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDDBD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
                string entityJson2 = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDDBDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
                string entityJson3 = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDDBD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";
                string entityJson4 = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>QDDBD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";
                RequestWrapper setWrapper1 = RequestWrapper.Instance().LoadSettingXmlString(entityJson1);
                RequestWrapper setWrapper2 = RequestWrapper.Instance().LoadSettingXmlString(entityJson2);
                RequestWrapper setWrapper3 = RequestWrapper.Instance().LoadSettingXmlString(entityJson3);
                RequestWrapper setWrapper4 = RequestWrapper.Instance().LoadSettingXmlString(entityJson4);

                // The private Edit performs the transactional save. After it, the new or existing
                // DJBH is read back from the form; the master hook may have replaced it for a new
                // bill.
                int row = this.Edit(setWrapper1, setWrapper2, setWrapper3, setWrapper4, data);
                // The debt figure is computed after the save, so it reflects any postings made in
                // OnAfterEdit.
                var ret = new
                {
                    djbh = data["form"].Value<string>("DJBH"),
                    debtMoney = GetDebtMoney(data)
                };

                return GenRet.Msg(base.Msg, ret);
            }
        }

        #endregion


        #region 重载

        /// <summary>
        /// Runs before the master row is written. It blocks repeat operations, based on the status
        /// already stored in the database, and gives new bills a fresh number.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            //根据审核状态处理
            var ys = arg.form.Value<int>("YS");
            var sh = arg.form.Value<int>("SH");

            // When SH is 0, the save is rejected if the stored bill already has YS = '1'.
            if (sh == 0)
            {
                bool checkYS = this.VerifyStatusForYS(arg);
                if (!checkYS) return false;
            }

            // When SH is 1, the save is rejected if the stored bill already has SH = '1'.
            if (sh == 1)
            {
                bool checkSH = this.VerifyStatusForSH(arg);
                if (!checkSH) return false;
            }
            
            // Existing bills keep their DJBH; only new ones get a generated number.
            if (!arg.formIsNew) return true;

            var key = GetNewKey("DA3", "QDDBD");
            if (!key.Item1)
            {
                base.Msg.Set(MsgType.MsgError, key.Item2);
                return false;
            }
            // The generated number overwrites any DJBH sent by the client. Detail, receipt and
            // cost rows later read it from the form.
            arg.form["DJBH"] = key.Item2;
            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// The master row is processed before the detail rows, so inserted lines here pick up the
        /// DJBH that OnBeforEditMaster may just have assigned.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// Runs inside the save transaction, before the commit.
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            // 审核
            var ys = arg.form.Value<int>("YS");
            var sh = arg.form.Value<int>("SH");

            // YS = 1 with SH = 0 triggers the outbound posting. A failure is thrown so the commit
            // after this hook is never reached.
            if (ys == 1 && sh == 0)
            {
                var settled = this.EditSettlement(arg);
                if (!settled.Item1) throw new Exception(settled.Item2);
            }
            // SH = 1 triggers the inbound stock update; the tuple it returns is not checked here.
            if (sh == 1)
            {
                this.EditRK(arg);
            }
        }
        #endregion                       

        #region 审核

        /// <summary>
        /// Posts the outbound side in a fixed order: stock, linked sales and request bills, this
        /// bill's status, then optional settlement, receivable adjustment and cost bills, and
        /// finally the channel balances. Every statement uses the same transaction as the save, so
        /// an early return of false leaves nothing committed.
        /// </summary>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            //记录流水账资料
            string sz = string.Format("由渠道调拨单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));

            //更新出库库存
            string sql = "EXEC P_UPDATESPKC_1 @0, @1, @2, @3, @4";
            // Moves stock out of DM2/DM2_1 using the QDDBDMX lines with a -1 sign. The next call
            // adds them to DM1/DM1_1 with +1, and the matched-size stock of DM2 is also reduced.
            db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "QDDBDMX",
                arg.form.Value<string>("DJBH"), -1).Execute();

            //更新入库库存
            sql = "EXEC P_UPDATESPKC_3 @0, @1, @2, @3, @4";
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("DM1_1"), "QDDBDMX",
                arg.form.Value<string>("DJBH"), 1).Execute();

            //更新配码库存
            sql = "EXEC P_UPDATEPMKC_1 @0, @1, @2, @3";
            db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), -1).Execute();

            //更新对应销售单发货数量:渠道调拨单  
            sql = @"update DSENDMX set SL_2 = SD.SL+DD.SL_2 from QDDBD as SM, QDDBDMX as SD, DSEND as DM, DSENDMX as DD 
                    where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update DSEND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from QDDBD as SM, DSEND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";
            // Adds this bill's line quantities to SL_2 of the sales bill linked through BYZD3,
            // matching on SPDM, GG1DM and GG2DM, then adds the header SL to that bill's SL_2.
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            //结清对应销售单:渠道调拨单
            sql = @"update DSEND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from QDDBD where DJBH= @0) and isnull(SP,'0')<>'1'";
            // Sets JS before the SP update. Both statements require SP <> '1', so doing SP first
            // would stop this one from matching.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //审核对应销售单
            sql = @"update DSEND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from QDDBD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //更新对应要货单发货数量：渠道调拨单
            sql = @"update DBJRDMX set SL_2 = SD.SL+DD.SL_2 from QDDBD as SM, QDDBDMX as SD, DBJRD as DM, DBJRDMX as DD 
                    where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update DBJRD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from QDDBD as SM, DBJRD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
            // Does the same quantity roll-up for the request bill linked through LXDJ.
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            //结清对应要货单：渠道调拨单
            sql = @"update DBJRD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from QDDBD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from DBJRDMX where DJBH=DBJRD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            // Closes the request bill only when no line still has SL - SL_3 greater than SL_2. For
            // example, SL 10, SL_3 2 and SL_2 8 qualify, but SL_2 7 does not.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //审核对应要货单
            sql = @"update DBJRD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from QDDBD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from DBJRDMX where DJBH=DBJRD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //更新渠道调拨单，修改为已审核、记帐状态        
            sql = "update QDDBD set YS='1',YSRQ=@1,YSR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            // Marks this bill as YS and JZ, using the form's YSRQ and YSR as both date and person.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();

            string xsdh = "";
            // A settlement bill is created only when the form's JE is non-zero. Otherwise xsdh
            // stays empty and is passed that way to the cost bill below.
            if (arg.form.Value<decimal>("JE") != 0)
            {
                //生成销售结算单                
                var key = GetNewKey("CA8", "XHJSD");
                // A clash with an existing number aborts posting; OnAfterEdit turns this into an
                // exception.
                if (!key.Item1) return key;
                xsdh = key.Item2;

                sql = @"INSERT INTO XHJSD(DJBH,RQ,YDJH,QDDM,DM1,YGDM,DM4,SL,JE,JE_2,JE_3,JZ,JS,ZDR,RQ_1,RQ_2,RQ_4,DM3_1,BZJE,FZXX,BZ) 
	                    SELECT @0 AS DJBH,@1 AS RQ,@2 AS YDJH,QDDBD.QYDM AS QDDM,QDDBD.QDDM AS DM1,QDDBD.YGDM,ISNULL((SELECT ISNULL(FHLX.FPLX,'000') FROM FHLX,FPLX WHERE FHLX.FPLX=FPLX.LXDM AND FHLX.LXDM=QDDBD.DM4),'000') AS DM4,
                        QDDBD.SL,QDDBD.JE,QDDBD.JE as JE_2,QDDBD.JE as JE_3,'0' AS JZ,'0' AS JS,@3 AS ZDR,QDDBD.RQ AS RQ_1,QDDBD.RQ AS RQ_2,@4 AS RQ_4,
                        QDDBD.BYZD7 AS DM3_1,QDDBD.JE_3 AS BZJE,FZXX,@5 AS BZ 
                        FROM QDDBD WHERE DJBH=@2";
                db.Sql(sql, xsdh, arg.form.Value<string>("YSRQ"), arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"),
                    GDateTime.GetDate(), sz).Execute();

                //插入销售结算明细
                sql = @"INSERT INTO XHJSDMP(DJBH,DJXZ,LXDJ,RQ,SPDM,SL,JE,JE_2,JE_3,BYZD3,ZK) 
	                    SELECT @0 AS DJBH,'4' AS DJXZ,QDDBD.DJBH AS LXDJ,QDDBD.RQ,QDDBDMX.SPDM,SUM(QDDBDMX.SL) AS SL,SUM(QDDBDMX.JE) AS JE,SUM(QDDBDMX.JE) AS JE_2,SUM(QDDBDMX.JE) AS JE_3,QDDBD.DM4 AS BYZD3,
	                    CASE WHEN SUM(ISNULL(QDDBDMX.SL,0)*ISNULL(QDDBDMX.CKJ,1)) <> '0' THEN  SUM(ISNULL(QDDBDMX.SL,0)*ISNULL(QDDBDMX.DJ,1))/SUM(ISNULL(QDDBDMX.SL,0)*ISNULL(QDDBDMX.CKJ,1)) ELSE 1 END AS ZK 
                        FROM QDDBD,QDDBDMX WHERE QDDBD.DJBH=QDDBDMX.DJBH AND QDDBD.DJBH=@1 
	                    GROUP BY QDDBD.DJBH,QDDBD.RQ,QDDBDMX.SPDM,QDDBD.DM4";
                // Writes one settlement line per product. ZK is sum(SL*DJ)/sum(SL*CKJ), falling
                // back to 1 when the divisor is 0. For example, lines (SL 2, DJ 80, CKJ 100) and
                // (SL 3, DJ 90, CKJ 100) give 430/500 = 0.86.
                db.Sql(sql, xsdh, arg.form.Value<string>("DJBH")).Execute();

                sql = @"UPDATE XHJSDMP SET MIBH=MXBH WHERE DJBH=@0";
                // MIBH is copied from MXBH, which the insert above leaves to the table.
                db.Sql(sql, xsdh).Execute();

                //更新对应销售结算单数量和金额              
                sql = @"EXEC P_UPDATEDJLSZ_1 @0,@1,@2";
                db.Sql(sql, "QDDBD", arg.form.Value<string>("DJBH"), xsdh).Execute();

                //记帐
                sql = @"update XHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                db.Sql(sql, xsdh, arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();

                //更新渠道应收金额           
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("JE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QYDM")).Execute();

                //将销售结算单明细号更新到应收应付总账中
                sql = @"EXEC P_UPDATEDJLSZ_2 @0,@1";
                db.Sql(sql,xsdh, arg.form.Value<string>("DJBH")).Execute();
                
                //i_fi_exchange
                sql = @"EXEC P_UPDATEEXCHANGE_FI @0";
                db.Sql(sql, xsdh).Execute();
            }

            //反转其他应收
            string qtysdh = "";
            // A non-zero ZRJE is passed to P_FTHTOYSTZD negated; for example, 50 becomes -50. The
            // YSTZD number whose YDJH is this bill is then read back into qtysdh.
            if (arg.form.Value<decimal>("ZRJE") != 0)
            {
                //生成其他应收
                sql = "EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                db.Sql(sql, arg.form.Value<string>("DJBH"), "QDDBD", arg.form.Value<string>("QDDM"),
                    arg.form.Value<decimal>("ZRJE") * -1, arg.form.Value<string>("YSR"), arg.form.Value<string>("YSRQ")).Execute();
                sql = @"select DJBH from YSTZD where YDJH=@0";
                qtysdh = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<string>();
            }

            string xhfyd = "";
            //生成销售费用单
            if (arg.form.Value<decimal>("FYJE") != 0)
            {
                var key = GetNewKey("CA7", "XHFYD");
                if (!key.Item1) return key;
                xhfyd = key.Item2;

                //插入销售费用单主表
                sql = @"insert into XHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,FZXX,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QYDM AS QDDM,QDDM AS DM2,'000' AS DM4,0 AS BYZD13,'1' AS FFXZ,YGDM,0 AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,FZXX,@5 AS BZ from QDDBD where DJBH=@6";
                db.Sql(sql, xhfyd, arg.form.Value<string>("YSRQ"), xsdh, arg.form.Value<string>("YSR"), GDateTime.GetDate(), sz, arg.form.Value<string>("DJBH")).Execute();

                //插入销售费用单明细表
                sql = @"insert into XHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE,'000' AS BYZD3,'' AS BZ from QDDBD_FY where DJBH=@1";
                // The cost bill's detail rows are copied from QDDBD_FY, with MXBH becoming MIBH.
                db.Sql(sql, xhfyd, arg.form.Value<string>("DJBH")).Execute();

                //更新渠道应收金额
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("FYJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QYDM")).Execute();
            }

            //生成调拨费用单
            string DBFYStyle = "0";
            decimal DBSl = arg.form.Value<decimal>("SL");
            // DBFYStyle becomes "1" only when the bill's SL is 0 and no receivable adjustment or
            // cost bill was created above.
            if (DBSl == 0 && string.IsNullOrEmpty(qtysdh) && string.IsNullOrEmpty(xhfyd))
                DBFYStyle = "1";

            //更新调入渠道应付金额
            sql = @"EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
            // The incoming channel DM1 is always updated with SSJE, through P_UPDATEYSYF_2 and
            // then P_UPDATEYSYF_3.
            db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

            //更新调入渠道应收预收都为0
            sql = @"EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
            db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

            // Under style "0" the outgoing channel QDDM gets -SSJE through P_UPDATEYSYF_1. Under
            // style "1" it gets the same two procedures as DM1.
            if (DBFYStyle == "0")
            {
                //更新调出渠道调拨费金额    
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("SSJE") * -1, 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }
            else
            {
                //更新调出渠道应收预收都为0
                sql = @"EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                sql = @"EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("QDDM"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }
            return new Tuple<bool, string>(true, "");
        }

        /// <summary>
        /// Posts the inbound side for DM1/DM1_1: stock with +1, the second stock procedure with -1,
        /// and matched-size stock with +1. It always returns success.
        /// </summary>
        private Tuple<bool, string> EditRK(EditEventArgs arg)
        {
            //更新入库调入方账目（库存, 配码库存）
            string sql = "EXEC P_UPDATESPKC_1 @0, @1, @2, @3, @4";
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("DM1_1"), "QDDBDMX",
                arg.form.Value<string>("DJBH"), 1).Execute();

            //更新出库库存
            sql = "EXEC P_UPDATESPKC_3 @0, @1, @2, @3, @4";
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("DM1_1"), "QDDBDMX",
                arg.form.Value<string>("DJBH"), -1).Execute();

            //更新配码库存
            sql = "EXEC P_UPDATEPMKC_1 @0, @1, @2, @3";
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("DM1_1"), arg.form.Value<string>("DJBH"), 1).Execute();

            return new Tuple<bool, string>(true, "");
        }

        /// <summary>
        /// Same lookup as the RequestWrapper overload, but it reads QDDM and FZXX from the saved
        /// form.
        /// </summary>
        private decimal GetDebtMoney(JObject data)
        {
            decimal debtMoney = 0;
            YSYFService yd = new YSYFService();
            RequestWrapper rqw = RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("QDDM"));
            rqw.SetRequestData("fzxx", data["form"].Value<string>("FZXX"));
            var jsonValue = yd.GetDebtMoney(rqw, 1);
            debtMoney = Grady.Utils.GConvert.ToDecimal(jsonValue.DebtMoney);
            return debtMoney;
        }
        #endregion

        #region [单据审核判断]

        /// <summary>
        /// [单据审核判断]
        /// </summary>
        private bool VerifyStatusForYS(EditEventArgs arg)
        {
            // Checks the stored row, not the incoming form, so a client cannot bypass it by
            // sending YS = 0.
            string sql = "select count(1) from QDDBD where DJBH = @0 and Isnull(YS,'0')='1'";
            int IsYS = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (IsYS > 0)
            {
                base.Msg.Set(MsgType.MsgError, "对不起,该单据已出库不能重复操作");
                return false;
            }
            else
                return true;
        }


        /// <summary>
        /// [单据审核判断]
        /// </summary>
        private bool VerifyStatusForSH(EditEventArgs arg)
        {
            // Same check as above, applied to SH.
            string sql = "select count(1) from QDDBD where DJBH = @0 and Isnull(SH,'0')='1'";
            int IsSH = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (IsSH > 0)
            {
                base.Msg.Set(MsgType.MsgError, "对不起,该单据已入库不能重复操作");
                return false;
            }
            else
                return true;
        }
        #endregion

        #region [验证库存]

        /// <summary>
        /// [验证库存]
        /// </summary>
        private Tuple<bool, List<object>> VerifyInventory(JObject data)
        {
            List<object> result = new List<object>();
            Dictionary<string, object> dicSPKCB = new Dictionary<string, object>();
            if (data["list"] == null) return new Tuple<bool, List<object>>(true, result);

            // Reads FLAG16 of ZXMAIN row '3'; a value of 0 disables checking.
            string sql = "SELECT Isnull(FLAG16,'0') as CanNotSaveForPF FROM ZXMAIN WHERE ID = '3'";
            int kcverifyflagforpf = db.Sql(sql).QuerySingle<int>();
            if (kcverifyflagforpf == 0) return new Tuple<bool, List<object>>(true, result);

            // Reads FLAG17 of MAIN2 row '0'; a value of 0 also disables checking. The value is
            // then passed on to choose the stock column.
            sql = @"SELECT isnull(FLAG17,'0') as KCVerifyFlagForFHD FROM dbo.MAIN2 WHERE ID = '0'";
            int kcverifyflagforfhd = db.Sql(sql).QuerySingle<int>();
            if (kcverifyflagforfhd == 0) return new Tuple<bool, List<object>>(true, result);

            string tdckdm = data["form"].Value<string>("DM2"); //调出仓库代码

            // spkcb caches stock lists by SPDM across all rows. dicSPKCB is separate and only
            // stops a product from being reported twice.
            Dictionary<string, object> spkcb = new Dictionary<string, object>();
            foreach (JProperty group in data["list"].Children())
            {
                // Deleted lines are skipped; every other group, including updated and inserted, is
                // checked.
                if (group.Name.Equals("deleted")) continue;

                foreach (JToken row in group.Value.Children())
                {
                    Tuple<bool, string> t = this.GetInventoryOfSKU(spkcb, row, tdckdm, kcverifyflagforfhd);
                    if (!t.Item1)
                    {
                        string spdm = row.Value<string>("SPDM");
                        if (!dicSPKCB.Keys.Contains(spdm))
                        {
                            result.Add(new { SPDM = spdm });
                            dicSPKCB.Add(spdm, row);
                        }
                    }
                }
            }

            if (result.Count > 0) return new Tuple<bool, List<object>>(false, result);
            return new Tuple<bool, List<object>>(true, result);
        }

        /// <summary>
        /// [验证库存]
        /// </summary>
        private Tuple<bool, string> GetInventoryOfSKU(Dictionary<string, object> dicSPKCB, JToken row, string ckdm, int kcverifyflagforfhd)
        {
            string spdm = row.Value<string>("SPDM");
            string gg1dm = row.Value<string>("GG1DM");
            string gg2dm = row.Value<string>("GG2DM");
            decimal quantity = row.Value<decimal>("SL");

            List<SPKCB> spkcblist = null;
            if (dicSPKCB.Keys.Contains(spdm))
            {
                // A cached value that is not a List<SPKCB> reads as null and is fetched again. A
                // stored null result is refetched in the same way.
                spkcblist = dicSPKCB[spdm] as List<SPKCB>;
            }
            if (spkcblist == null)
            {
                spkcblist = (List<SPKCB>)new SPKCBService().GetInventory(ckdm, spdm);
                dicSPKCB[spdm] = spkcblist;
            }

            // When no stock list exists, the product is reported as a shortage.
            if (spkcblist == null)
            {
                string msg = string.Format("商品:{0}存在负库存", spdm);
                return new Tuple<bool, string>(false, msg);
            }

            decimal onhandquantity = 0;
            // The flag chooses between SL and SL_1 as the on-hand figure. A missing size/colour
            // row gives 0, so any positive request fails.
            if (kcverifyflagforfhd == 0)
                onhandquantity = spkcblist.Where(q => q.GG1DM.Equals(gg1dm) && q.GG2DM.Equals(gg2dm)).Select(q => q.SL).FirstOrDefault();
            else
                onhandquantity = spkcblist.Where(q => q.GG1DM.Equals(gg1dm) && q.GG2DM.Equals(gg2dm)).Select(q => q.SL_1).FirstOrDefault();
            // The line fails only when on-hand is strictly less than requested. For example, 5 on
            // hand passes a request of 5 and fails a request of 6.
            if (onhandquantity < quantity)
            {
                string msg = string.Format("商品:{0}存在负库存", spdm);
                return new Tuple<bool, string>(false, msg);
            }
            return new Tuple<bool, string>(true, "");
        }
        #endregion

        #region [获取单据编号]

        /// <summary>
        /// Joins the prefix and the number from BillCodingRuleService. For example, "DA3" with
        /// "0001" gives "DA30001".
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            string key = new BillCodingRuleService().GetNewKey(tableName);
            string djbh = string.Format("{0}{1}", prefix, key);

            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // A result of 0 is taken to mean no row has this DJBH, so the number is accepted.
            // Otherwise a duplicate-number message is returned with false.
            int flag = db.Sql(sql, djbh).QuerySingle<int>();
            if (flag == 0) return new Tuple<bool, string>(true, djbh);
            return new Tuple<bool, string>(false, string.Format("单号:{0}重复", djbh));
        }
        #endregion

        /// <summary>
        /// Performs the whole save in one transaction: master row, detail lines by group, full
        /// replacement of receipts and costs, then OnAfterEdit. It commits only when the master and
        /// detail steps reported affected rows.
        /// </summary>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper, RequestWrapper costWrapper, JObject data)
        {
            var types = new Dictionary<string, OptType>
                {
                    { "deleted", OptType.Delete },
                    { "updated", OptType.Update },
                    { "inserted", OptType.Add }
                };
            // Maps each list group name to its wrapper operation. Group names not listed here are
            // ignored.
            var handles = new Dictionary<string, Func<RequestWrapper, int>>()
                {
                    { "deleted", x => BuilderParse(x.ToParamDelete()).Execute() },
                    { "updated", x => BuilderParse(x.ToParamUpdate()).Execute() },
                    { "inserted",  x => BuilderParse(x.ToParamInsert()).Execute() }
                };
            var rowsAffected = 0;

            Logger("编辑记录", () =>
            {
                db.UseTransaction();
                var editArgs = new EditEventArgs
                {
                    db = this.db,
                    form = data["form"],
                    list = data["list"]
                };
                if (data["form"] != null && formWrapper != null)
                {
                    editArgs.wrapper = formWrapper;
                    // When no stored row is found, a plain JObject stands in. That exact type
                    // marks the form as new, and it also selects insert instead of update.
                    editArgs.formOld = GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery()) ?? new JObject();
                    var ret = OnBeforEdit(editArgs);
                    // A false from either before-hook returns from the body without writing or
                    // committing anything.
                    if (!ret) return;
                    if (editArgs.formOld.GetType() == typeof(JObject)) editArgs.formIsNew = true;
                    ret = OnBeforEditMaster(editArgs);
                    if (!ret) return;
                    // The form is reloaded into the wrapper after OnBeforEditMaster, so a newly
                    // assigned DJBH is what gets written.
                    formWrapper.SetRequestData(editArgs.form);
                    if (editArgs.formIsNew) rowsAffected = BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else rowsAffected = BuilderParse(formWrapper.ToParamUpdate()).Execute();
                    editArgs.executeValue = rowsAffected;
                    OnAfterEditMaster(editArgs);
                    // For an existing bill, fields that are in the stored row but missing from the
                    // incoming form are copied in, with null becoming an empty string. This lets
                    // OnAfterEdit read values such as JE or DM1 that the client did not send.
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof(JObject)) EachHelper.EachObjectProperty(editArgs.formOld, (int i, string name, object value) =>
                    {
                        if (editArgs.form[name] == null) editArgs.form[name] = JToken.FromObject(value ?? string.Empty);
                    });
                }
                if (data["list"] != null && listWrapper != null)
                {
                    editArgs.wrapper = listWrapper;
                    foreach (JProperty group in data["list"].Children())
                    {
                        if (!handles.ContainsKey(group.Name)) continue;
                        foreach (JToken row in group.Value.Children())
                        {
                            editArgs.row = row;
                            editArgs.type = types[group.Name];
                            var ret = OnBeforEditDetail(editArgs);
                            // A false from OnBeforEditDetail skips only that row.
                            if (!ret) continue;
                            editArgs.executeValue = handles[group.Name](listWrapper.SetRequestData(row));
                            rowsAffected += (int)editArgs.executeValue;
                            OnAfterEditDetail(editArgs);
                        }
                    }
                }
                // Receipts are replaced, not merged: every QDDBD_SK row for the bill is deleted,
                // and each incoming row is inserted with the form's DJBH. These counts do not add
                // to rowsAffected.
                if (data["receipt"] != null && receiptWrapper != null)
                {
                    var pd1 = ParamDelete.Instance().From("QDDBD_SK").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(pd1).Execute();
                    foreach (JToken row in data["receipt"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }
                // Costs are replaced in the same way in QDDBD_FY.
                if (data["cost"] != null && costWrapper != null)
                {
                    var pd1 = ParamDelete.Instance().From("QDDBD_FY").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(pd1).Execute();
                    foreach (JToken row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }
                editArgs.executeValue = rowsAffected;
                editArgs.wrapper = formWrapper;
                // OnAfterEdit runs before the commit, so posting failures it throws stop the
                // commit.
                OnAfterEdit(editArgs);
                // When nothing was affected in the master or detail steps, neither a commit nor a
                // success message is issued.
                if (rowsAffected > 0)
                {
                    db.Commit();
                    Msg.Set(MsgType.MsgOK, APP.MSG_SAVE_SUCCESS);
                }
            }, e =>
            {
                // The error callback passed to Logger rolls back and sets the save-error message.
                db.Rollback();
                Msg.Set(MsgType.MsgError, APP.MSG_SAVE_ERROR);
            });
            return rowsAffected;
        }
    }

}
