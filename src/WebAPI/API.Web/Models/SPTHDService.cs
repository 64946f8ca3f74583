/*
 * Reads and writes a header record in SPTHD keyed by DJBH, along with its SPTHDMX detail rows,
 * SPTHD_SK receipt rows and SPTHD_FY cost rows. The read methods build their queries either from
 * XML settings loaded into a RequestWrapper or from parameterised SQL, and GetDetails combines
 * several of them into one ExpandoObject. The public Edit builds four settings-driven wrappers and
 * passes them to the private Edit. That method writes the header, details, receipts and costs
 * inside one Logger call after db.UseTransaction(true), calling the overridden OnBeforEditMaster,
 * OnBeforEditDetail and OnAfterEdit hooks in that order. When the saved form's SH is not 0,
 * OnAfterEdit runs EditSettlement, which executes stored procedures and creates follow-up JHJSD,
 * YFTZD, JHFYD and JHFKD records numbered through GetNewKey; if settlement fails, it throws before
 * db.Commit is reached.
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
    /// db, Msg, Logger, GetDynamic, GetDynamicList and BuilderParse are not declared here, so they
    /// come from ServiceBase&lt;SPTHD&gt;; the override keyword shows that the edit hooks are
    /// defined there too.
    /// </summary>
    public class SPTHDService : ServiceBase<SPTHD>
    {
        /// <summary>
        /// Performs four independent reads from the same request: the debt figure uses the dm1 and
        /// fzxx keys, and the three lists use djbh. ExpandoObject lets each property be attached as
        /// it is computed.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic result = new ExpandoObject();
            // MainInfo holds only the debt figure, produced by the RequestWrapper overload of
            // GetDebtMoney.
            result.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            result.DetailsOfGoods = GetDetailsOfGoods(request);
            result.DetailsOfReceipt = GetDetailsOfReceipt(request);
            result.DetailsOfCost = GetDetailsOfCost(request);
            return result;
        }
        /// <summary>
        /// Reuses one request wrapper for two queries. Each ToParamQuery call comes straight after
        /// its own LoadSettingXmlString, so the header query is built from query1 and the detail
        /// query from query2; swapping the order would pair the wrong settings with each read.
        /// </summary>
        public dynamic GetBillInfo(RequestWrapper request)
        {
            // The inner joins to CANGKU and GONGHUOSHANG return no header row when DM2 or DM1 has
            // no match in those tables. The left join to YUANGONG keeps the row and leaves YGMC
            // null when YGDM has no match.
            var query1 = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.SPTHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // defaultOrderBy sorts the detail rows by HH, SPDM, GG1DM and GG2DM. Because the joins
            // to SHANGPIN, GuiGe1 and GuiGe2 are inner joins, detail rows without a match in any
            // of them are dropped.
            var query2 = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, A.SL, A.JE, A.BZ
                               </select>
                                <from>
                                    SPTHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            request.LoadSettingXmlString(query1);
            var paramQuery = request.ToParamQuery();
            var billInfo = GetDynamic(paramQuery);
            request.LoadSettingXmlString(query2);
            paramQuery = request.ToParamQuery();
            var detailsData = GetDynamicList(paramQuery);

            var result = new { 
                MainInfo = billInfo, 
                DetailsData = detailsData 
            };
            // GenRet.Success wraps the header and detail list together with a fixed message
            // string.
            return GenRet.Success("进货单信息", result);
        }
        /// <summary>
        /// Loads every SPTHDMX row for request["djbh"] as OrderDetails and groups the rows by SPDM,
        /// SPMC and ZJF, summing SL and JE. It then returns one OrderFirst per group, whose Details
        /// list holds that product's rows.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            // ISNULL turns null HH, SL_1 and SL_2 into 0. NOLOCK is the SQL Server hint that reads
            // without waiting on locks. LINQ grouping keeps the order in which keys first appear,
            // so this ORDER BY also decides the order of the groups in the result.
            var query = @"select SPTHDMX.DJBH, SPTHDMX.MIBH, Isnull(SPTHDMX.HH,0) as HH,SPTHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        SPTHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, SPTHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        SPTHDMX.CKJ, SPTHDMX.ZK, SPTHDMX.DJ, SPTHDMX.DJ_1, SPTHDMX.DJ_2, SPTHDMX.DJ_3, SPTHDMX.SL, isnull(SPTHDMX.SL_1,0) AS SL_1, isnull(SPTHDMX.SL_2,0) AS SL_2, SPTHDMX.JE, SPTHDMX.BZJE,
                        SPTHDMX.BZ from SPTHDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON SPTHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON SPTHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON SPTHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE SPTHDMX.DJBH = @0 
                        Order By SPTHDMX.HH,SPTHDMX.SPDM,SPTHDMX.GG1DM,SPTHDMX.GG2DM";
            // The single @0 placeholder is bound to request["djbh"].
            var detailsOfGoodsList = db.Sql(query, request["djbh"]).QueryMany<OrderDetails>();
            var groupingRows = from details in detailsOfGoodsList
                               group details by new { details.SPDM, details.SPMC, details.ZJF } into grouping
                               select new
                               {
                                   // Worked example: product A has two rows with SL 3 and 5 and JE
                                   // 30 and 50, so its group gets SL 8 and JE 80.
                                   SPDM = grouping.Key.SPDM,
                                   SPMC = grouping.Key.SPMC,
                                   ZJF = grouping.Key.ZJF,
                                   SL = grouping.Sum(details => details.SL),
                                   JE = grouping.Sum(details => details.JE)
                               };
            var result = new List<object>();
            foreach (var row in groupingRows)
            {
                // Details are matched on SPDM alone. The SPMC and ZJF in the group key come from
                // the SHANGPIN row joined on that same SPDM, and the rows are re-sorted by GG1DM
                // and then GG2DM.
                var order = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF,
                    Details = detailsOfGoodsList
                                    .Where(details => details.SPDM.Equals(row.SPDM))
                                    .OrderBy(details => details.GG1DM)
                                    .ThenBy(details => details.GG2DM)
                                    .ToList()
                };
                result.Add(order);
            }
            return result;
        }
        /// <summary>
        /// Reads the SPTHD_SK rows for djbh in ascending MXBH order. A null result is replaced by
        /// an empty list, so callers always receive a collection.
        /// </summary>
        private dynamic GetDetailsOfReceipt(RequestWrapper request)
        {
            var paramQuery = ParamQuery.Instance()
                .Select("DJBH,MXBH,SKZH,SKJE").From("SPTHD_SK")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
            var detailsOfReceiptList = GetDynamicList(paramQuery);
            if (detailsOfReceiptList == null) detailsOfReceiptList = new List<object>();
            return detailsOfReceiptList;
        }
        /// <summary>
        /// Reads the SPTHD_FY rows for djbh in ascending MXBH order, replacing a null result with
        /// an empty list.
        /// </summary>
        private dynamic GetDetailsOfCost(RequestWrapper request)
        {
            var paramQuery = ParamQuery.Instance()
                .Select("DJBH,MXBH,KMDM,JE").From("SPTHD_FY")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
            var detailsOfCostList = GetDynamicList(paramQuery);
            if (detailsOfCostList == null) detailsOfCostList = new List<object>();
            return detailsOfCostList;
        }
        /// <summary>
        /// Takes DJ from the SPTHDMX row of the highest DJBH, compared as text, among SPTHD headers
        /// that match qddm, DM1 (bound to khdm) and spdm and have SH = '1'. ISNULL makes a null SH
        /// count as '0', which excludes that header.
        /// </summary>
        public dynamic GetLatestPrice(RequestWrapper request)
        {
            var query = @"SELECT TOP 1 B.DJ FROM SPTHD A
                        INNER JOIN dbo.SPTHDMX B ON A.DJBH = B.DJBH 
                        WHERE QDDM = @0 AND DM1 = @1 AND SPDM = @2 AND ISNULL(SH,'0') = '1' ORDER BY A.DJBH DESC";
            var dj = db.Sql(query, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<decimal>();
            return dj;
        }
        /// <summary>
        /// Works in two steps. The first query finds the highest matching DJBH with SH = '1' and
        /// returns null when there is none. The second query sums SL and JE for that spdm within
        /// that DJBH, grouped by DJ and BZ. For example, two lines with DJ 10 and SL 2 and 3 become
        /// one row with SL 5. Lines with a different DJ or BZ form separate groups, and TOP 1
        /// without ORDER BY returns any one of them.
        /// </summary>
        public dynamic GetLatestSale(RequestWrapper request)
        {
            var query = @"SELECT TOP 1 A.DJBH FROM dbo.SPTHD A
                        INNER JOIN dbo.SPTHDMX B ON A.DJBH = B.DJBH 
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.SH,'0') = '1' ORDER BY A.DJBH DESC";
            var djbh = db.Sql(query, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<string>();
            if (string.IsNullOrEmpty(djbh)) return null;
            query = @"SELECT TOP 1 A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,SUM(B.SL) AS SL,SUM(B.JE) AS JE,B.BZ FROM SPTHD A
                        INNER JOIN dbo.SPTHDMX B ON A.DJBH = B.DJBH 
                        left join YUANGONG on A.YGDM = YUANGONG.YGDM
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.SH,'0') = '1' AND A.DJBH = @3
                        GROUP BY A.DJBH,A.RQ,A.YGDM,YGMC,B.DJ,B.BZ";
            var lastInfo = db.Sql(query, request["qddm"], request["khdm"], request["spdm"], djbh).QuerySingle<dynamic>();
            return lastInfo;
        }

        public int EditDelete(JObject data)
        {
            var effectedRows = 0;
            Logger("商品退货单删除", () =>
            {
                var djbh = data.Value<string>("djbh");
                var commandText = "delete from SPTHDMX where djbh=@0;delete from SPTHD_FY where djbh=@0;delete from SPTHD_SK where djbh=@0;delete from SPTHD where djbh=@0";
                effectedRows = db.Sql(commandText, djbh).Execute();
            });
            return effectedRows;
        }
        /// <summary>
        /// Adds count to BYZD9, treating a null BYZD9 as 0. For example, a null BYZD9 with count 2
        /// becomes 2, and a later call with count 1 makes it 3. A missing "count" key is read as 0
        /// by Value&lt;int&gt;.
        /// </summary>
        public int EditPrint(JObject data)
        {
            var effectedRows = 0;
            Logger("退货单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");
                var commandText = "update SPTHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                effectedRows = db.Sql(commandText, count, djbh).Execute();
            });
            return effectedRows;
        }
        /// <summary>
        /// Each settings block names a table and the key fields used in its where clause. The
        /// select is "top 1 1", so the GetDynamic call in the private Edit only tests whether the
        /// row exists. The details ignore list names ZJF, SPMC, GG1MC and GG2MC, which the read
        /// queries take from the joined SHANGPIN and GuiGe tables rather than from SPTHDMX.
        /// </summary>
        public dynamic Edit(JObject data)
        {
            var billFormSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPTHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            var billListSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPTHDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            // Receipt and cost rows are matched on DJBH plus MXBH, which uses the numberequal
            // comparison instead of equal.
            var receiptListSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPTHD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";
            var costListSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPTHD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";
            var billFormRequest = RequestWrapper.Instance().LoadSettingXmlString(billFormSettings);
            var billListRequest = RequestWrapper.Instance().LoadSettingXmlString(billListSettings);
            var receiptWrapper = RequestWrapper.Instance().LoadSettingXmlString(receiptListSettings);
            var costWrapper = RequestWrapper.Instance().LoadSettingXmlString(costListSettings);
            // The private Edit returns a row count and leaves its outcome message in Msg, which is
            // returned below.
            var effectedRows = Edit(billFormRequest, billListRequest, receiptWrapper, costWrapper, data);
            // DJBH is read from data["form"] after the save. For a new record, OnBeforEditMaster
            // has already written the generated number into that same token, so the response
            // carries the new number.
            var arg = new
            {
                DJBH = data["form"].Value<string>("DJBH"),
                DebtMoney = GetDebtMoney(data)
            };
            return GenRet.Msg(Msg, arg);
        }

        /// <summary>
        /// If the incoming SH is 1, VerifyStatus rejects the save when the stored record already
        /// has SH = '1'; a missing SH reads as 0. An existing record returns true here without
        /// calling base. Only a new record gets a generated DJBH and a YXRQ.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            int status = arg.form.Value<int>("SH");
            if (status == 1)
            {
                // This check keeps EditSettlement from running twice for one DJBH. That matters
                // because several of its steps add to stored totals such as JTSNDMX.SL_2 instead
                // of setting them.
                var passed = VerifyStatus(arg);
                if (!passed) return false;
            }
            
            //新增
            if (!arg.formIsNew) return true;
            


            //生成并验证单号
            var billNoResult = GetNewKey("JA6", "SPTHD");
            // The new number is JA6 followed by the rule key. Item1 is false when SPTHD already
            // holds that number, and in that case Item2 is the message passed to Msg.
            if (!billNoResult.Item1)
            {
                Msg.Set(MsgType.Error, billNoResult.Item2);
                return false;
            }
            // arg.form is the same token as data["form"]. The private Edit handles the form before
            // the list, receipts and costs, so every later step sees this new DJBH.
            arg.form["DJBH"] = billNoResult.Item2;
            arg.form["YXRQ"] = GDateTime.GetDate();
            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// Inserted rows take DJBH from the form, so this hook depends on OnBeforEditMaster having
        /// run first. For both inserted and updated rows, a JE of 0 is recomputed and a debug line
        /// containing the form's DJBH is logged. Deleted rows pass through unchanged.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.inserted)
            {
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");

                // Worked example: DJ 12.5 and SL 4 give JE 50; CKJ 15 gives BZJE 60.
                if (arg.row.Value<decimal>("JE") == 0)
                {
                    arg.row["JE"] = arg.row.Value<decimal>("DJ") * arg.row.Value<decimal>("SL");
                    arg.row["BZJE"] = arg.row.Value<decimal>("CKJ") * arg.row.Value<decimal>("SL");

                    var txt = string.Format("金额有问题:{0}", arg.form.Value<string>("DJBH"));
                    LogUtil.Debug(txt);
                }
            }
            else if (arg.type == OptType.updated)
            {
                if (arg.row.Value<decimal>("JE") == 0)
                {
                    arg.row["JE"] = arg.row.Value<decimal>("DJ") * arg.row.Value<decimal>("SL");
                    arg.row["BZJE"] = arg.row.Value<decimal>("CKJ") * arg.row.Value<decimal>("SL");

                    var txt = string.Format("金额有问题:{0}", arg.form.Value<string>("DJBH"));
                    LogUtil.Debug(txt);
                }
            }
            return base.OnBeforEditDetail(arg);
        }
        /// <summary>
        /// Returns without doing anything only when SH is 0; any other value runs settlement. A
        /// failed settlement raises an exception out of the save delegate instead of returning a
        /// flag, so execution never reaches db.Commit.
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            int status = arg.form.Value<int>("SH");
            if (status == 0) return;
            var settlement = EditSettlement(arg);
            if (!settlement.Item1) throw new Exception(settlement.Item2);
        }

        /// <summary>
        /// Runs inside the private Edit's transaction in a fixed order. It first runs the three
        /// stock procedures and P_SPTHD_SH, then updates the JTSND record linked through BYZD3 and
        /// the JTSQD record linked through LXDJ, and marks SPTHD. Next it creates JHJSD, YFTZD or
        /// JHFYD records for a nonzero JE, ZRJE or FYJE. Finally, when SSJE is nonzero, it creates
        /// a JHFKD record that references them. It returns (false, message) only when GetNewKey
        /// reports a duplicate number.
        /// </summary>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            // txt is later stored as BZ on the YFTZD, JHFYD and JHFKD records this method creates.
            var txt = string.Format("由商品退货单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));
            var commandText = "EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4";
            // DM2, DM2_1 and DJBH come from the submitted form rather than being re-read from
            // SPTHD, and the same literal -1 is passed to all three stock procedures.
            db.Sql(commandText, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "SPTHDMX", arg.form.Value<string>("DJBH"), -1).Execute();

            commandText = "EXEC P_UPDATESPKC_9 @0,@1,@2,@3,@4,@5";
            db.Sql(commandText, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "SPTHDMX", arg.form.Value<string>("DJBH"), -1, arg.form.Value<string>("DM1")).Execute();

            commandText = "EXEC P_UPDATEPMKC_1 @0,@1,@2,@3";
            db.Sql(commandText, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), -1).Execute();

            commandText = "EXEC P_SPTHD_SH @0";
            db.Sql(commandText, arg.form.Value<string>("DJBH")).Execute();

            // For each SPTHDMX row, adds its SL to the JTSNDMX row with the same SPDM, GG1DM and
            // GG2DM on the JTSND record named by SPTHD.BYZD3. For example, a stored SL_2 of 4 plus
            // SL 3 gives 7. The second statement adds the header SL to JTSND.SL_2.
            commandText = "update JTSNDMX set SL_2 = SD.SL+DD.SL_2 from SPTHD as SM, SPTHDMX as SD, JTSND as DM, JTSNDMX as DD "
                        + " where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;"
                        + "update JTSND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SPTHD as SM, JTSND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";
            db.Sql(commandText, arg.form.Value<string>("DJBH")).Execute();


            // This JS update must run before the SP update below. Once SP is set to '1', the
            // isnull(SP,'0')<>'1' condition would exclude the row and JS would never be set.
            commandText = "update JTSND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from SPTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(commandText, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();


            commandText = "update JTSND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from SPTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(commandText, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            // Does the same accumulation into JTSQDMX and JTSQD, this time for the record named by
            // SPTHD.LXDJ.
            commandText = "update JTSQDMX set SL_2 = SD.SL+DD.SL_2 from SPTHD as SM, SPTHDMX as SD, JTSQD as DM, JTSQDMX as DD "
                        + " where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;"
                        + "update JTSQD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SPTHD as SM, JTSQD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
            db.Sql(commandText, arg.form.Value<string>("DJBH")).Execute();

            // The not exists clause blocks the update while any JTSQDMX row still has SL - SL_3 >
            // SL_2. For example, SL 10, SL_3 2 and SL_2 8 gives 8 > 8, which is false, so that row
            // does not block. This runs before the SP update for the same ordering reason as
            // JTSND.
            commandText = "update JTSQD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from SPTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from JTSQDMX where DJBH=JTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(commandText, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            commandText = "update JTSQD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from SPTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from JTSQDMX where DJBH=JTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(commandText, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            // Both forms set SH and YS. A nonzero SSJE also sets JZ, JZRQ and JZR, using the same
            // SHRQ and SHR values.
            if (arg.form.Value<decimal>("SSJE") == 0)
            {
                commandText = "update SPTHD set SH='1',YS='1',SHRQ=@1,SHR=@2 where DJBH=@0";
            }
            else
            {
                commandText = "update SPTHD set SH='1',YS='1',SHRQ=@1,SHR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            }
            db.Sql(commandText, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

            var gdjbh1 = "";
            if (arg.form.Value<decimal>("JE") != 0)
            {
                // The select that follows finds the JHJSD row whose YDJH is this DJBH and keeps
                // its number.
                commandText = "EXEC P_CREATESPJHJSD @0,@1,@2,@3,@4,@5";
                db.Sql(commandText, arg.form.Value<string>("DJBH"), "SPTHD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), "0", "0").Execute();
                commandText = "select DJBH from JHJSD where YDJH=@0";
                gdjbh1 = db.Sql(commandText, arg.form.Value<string>("DJBH")).QuerySingle<string>();
                // JE is passed with its sign flipped, so JE 500 is sent as -500.
                commandText = "EXEC P_UPDATEYSYF_1 @0,'0',@1,1,'','',@2";
                db.Sql(commandText, arg.form.Value<string>("DM1"), arg.form.Value<decimal>("JE") * -1, arg.form.Value<string>("QDDM")).Execute();

                commandText = "update JHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                db.Sql(commandText, gdjbh1, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

                // Records the JHJSD number in SPTHD.BYZD4 and sets JS to '1'.
                commandText = "update SPTHD set JS='1',BYZD4=@0 where DJBH=@1";
                db.Sql(commandText, gdjbh1, arg.form.Value<string>("DJBH")).Execute();
            }


            var gdjbh3 = "";
            // When ZRJE is nonzero, P_FTHTOYSTZD runs. The YFTZD row whose YDJH is this DJBH is
            // then read back, and its bz is overwritten with txt.
            if (arg.form.Value<decimal>("ZRJE") != 0)
            {
                commandText = "EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                db.Sql(commandText, arg.form.Value<string>("DJBH"), "SPTHD", arg.form.Value<string>("DM1"), arg.form.Value<decimal>("ZRJE"), arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();
                commandText = "select DJBH from YFTZD where YDJH=@0";
                gdjbh3 = db.Sql(commandText, arg.form.Value<string>("DJBH")).QuerySingle<string>();
                commandText = "update YFTZD set bz = @0 where DJBH = @1";
                db.Sql(commandText, txt, gdjbh3).Execute();
            }
            var gdjbh2 = "";
            // A duplicate CA2 number returns early with the failure tuple, which makes OnAfterEdit
            // throw. The insert copies DM1 into DM2, FYJE into both JE and JE_1, and uses gdjbh1
            // as LXDJ. Its detail lines come from SPTHD_FY, with MXBH becoming MIBH. FYJE is then
            // passed to P_UPDATEYSYF_1 without a sign change, unlike the JE call above.
            if (arg.form.Value<decimal>("FYJE") != 0)
            {
                var billNoTuple = GetNewKey("CA2", "JHFYD");
                if (!billNoTuple.Item1) return billNoTuple;
                gdjbh2 = billNoTuple.Item2;
                commandText = "insert into JHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,BZ) " +
                             "select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QDDM,DM1 AS DM2,'000' AS DM4,0 AS BYZD13,'0' AS FFXZ,YGDM,FYJE AS JE_1,"
                            + "0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,@5 AS BZ from SPTHD where DJBH=@6";
                db.Sql(commandText,
                       gdjbh2,
                       arg.form.Value<string>("SHRQ"), //@1
                       gdjbh1, //@2
                       arg.form.Value<string>("SHR"), //@3
                       GDateTime.GetDate(), //@4
                       txt, //@5
                       arg.form.Value<string>("DJBH")
                     ).Execute();
                commandText = "insert into JHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) "
                             + "select @0 AS DJBH,MXBH AS MIBH,KMDM,JE,'000' AS BYZD3,'' AS BZ from SPTHD_FY where DJBH=@1";
                db.Sql(commandText, gdjbh2, arg.form.Value<string>("DJBH")).Execute();
                commandText = "EXEC P_UPDATEYSYF_1 @0,'0',@1,1,'','',@2";
                db.Sql(commandText, arg.form.Value<string>("DM1"), arg.form.Value<decimal>("FYJE"), arg.form.Value<string>("QDDM")).Execute();
            }
            // When SSJE is 0, no JHFKD record is created and settlement ends here.
            if (arg.form.Value<decimal>("SSJE") == 0) return Tuple.Create(true, "");



            // sfkjsl becomes "1" only when SL is 0 and neither a YFTZD nor a JHFYD number was
            // obtained; gdjbh1 plays no part in this. For example, SL 0 with ZRJE 0 and FYJE 0
            // gives "1", which selects the P_UPDATEYSYF_2 and _3 branch below.
            var sfkjsl = "0";
            decimal sl = arg.form.Value<decimal>("SL");
            if (sl == 0 && string.IsNullOrEmpty(gdjbh3) && string.IsNullOrEmpty(gdjbh2) ) sfkjsl = "1";

            var result = GetNewKey("CA5", "JHFKD");
            if (!result.Item1) return result;
            var gdjbh = result.Item2;
            // SJJE and FKJE are set to -SSJE. JE, JE_1 and JE_2 start at 0 and are recomputed from
            // the JHFKDMX lines further down. DM2 comes from the form's SFKFS.
            commandText = "insert into JHFKD(DJBH,RQ,YDJH,QDDM,DM1,FKLX,DM2,YGDM,JE,JE_1,JE_2,SJJE,FKJE,JZ,ZS,JS,ZDR,RQ_4,BZ) " +
                            "select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,QDDM,DM1,@2 AS FKLX,@3 AS DM2,YGDM,0 AS JE,0 AS JE_1,0 AS JE_2,-SSJE AS SJJE,-SSJE AS FKJE," +
                            "0 AS JZ,0 AS ZS,0 AS JS,@4 AS ZDR,@5 AS RQ_4,@6 AS BZ from SPTHD where DJBH=@7";
            db.Sql(commandText,
                   gdjbh,  //@0
                   arg.form.Value<string>("SHRQ"),  //@1
                   "0",  //@2
                   arg.form.Value<string>("SFKFS"),  //@3
                   arg.form.Value<string>("SHR"),  //@4
                   GDateTime.GetDate(),  //@5
                   txt,  //@6
                   arg.form.Value<string>("DJBH")).Execute();

            // Each source record gets a fixed MIBH and DJXZ: JHJSD uses 1 and '0', YFTZD uses 2
            // and '1', and JHFYD uses 3 and '2'. Only the JHFYD line has its JE negated.
            if (!string.IsNullOrEmpty(gdjbh1))
            {
                commandText = "insert into JHFKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD5,BZ) " +
                                "select @0 AS DJBH,1 AS MIBH,'0' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD5,BZ from JHJSD where DJBH=@1";
                db.Sql(commandText, gdjbh, gdjbh1).Execute();
            }
            if (!string.IsNullOrEmpty(gdjbh3))
            {
                commandText = "insert into JHFKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD5,BZ) " +
                                "select @0 AS DJBH,2 AS MIBH,'1' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD5,BZ from YFTZD where DJBH=@1";
                db.Sql(commandText, gdjbh, gdjbh3).Execute();
            }
            if (!string.IsNullOrEmpty(gdjbh2))
            {
                commandText = "insert into JHFKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD5,BZ)" +
                                "select @0 AS DJBH,3 AS MIBH,'2' AS DJXZ,DJBH AS LXDJ,RQ,-JE AS JE,-JE AS JE_1,0 AS JE_2,YDJH AS BYZD5,BZ from JHFYD where DJBH=@1";
                db.Sql(commandText, gdjbh, gdjbh2).Execute();
            }

            // The SPTHD_SK rows were rewritten earlier in this transaction by the private Edit, so
            // these payment lines mirror the receipts just submitted, with SKJE negated.
            commandText = "insert into JHFKDFKMX(DJBH,MIBH,FKZH,FKJE,BZ) " +
                            "select @0 AS DJBH,MXBH AS MIBH,SKZH AS FKZH,-SKJE AS FKJE,'' AS BZ from SPTHD_SK where DJBH=@1";
            db.Sql(commandText, gdjbh, arg.form.Value<string>("DJBH")).Execute();

            // Worked example: a JHJSD line with JE -500 and a JHFYD line with JE -30 give the
            // header a JE of -530.
            commandText = "UPDATE JHFKD SET JE=(SELECT SUM(JE) FROM JHFKDMX WHERE DJBH=@0)," +
                            "JE_1=(SELECT SUM(JE_1) FROM JHFKDMX WHERE DJBH=@0)," +
                            "JE_2=(SELECT SUM(JE_2) FROM JHFKDMX WHERE DJBH=@0)" +
                            "WHERE DJBH=@0";
            db.Sql(commandText, gdjbh).Execute();

            //若根据参数设置不允许自动登账，到此就return
            commandText = "SELECT AutoJZForSKD FROM dbo.PrineNex_ParamSetting WHERE ID = 1";
            var AutoJZForSKD = db.Sql(commandText).QuerySingle<int>();
            if (AutoJZForSKD == 0)
                return Tuple.Create(true, "");

            commandText = "EXEC P_SFKMXTOYHZHD @0, @1, @2, @3";
            db.Sql(commandText,
                    gdjbh, //@0
                    "JHFKD", //@1
                    arg.form.Value<string>("SHRQ"), //@2
                    arg.form.Value<string>("SHR") //@3
                    ).Execute();
            // JZ is set only after P_SFKMXTOYHZHD has run for the JHFKD number.
            commandText = "UPDATE JHFKD SET JZ='1',JZRQ=@0,JZR=@1 WHERE DJBH=@2";
            db.Sql(commandText, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), gdjbh).Execute();

            if (sfkjsl == "0")
            {
                commandText = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(commandText,
                        arg.form.Value<string>("DM1"), //@0
                        "0", //@1
                        arg.form.Value<decimal>("SSJE"), //@2
                        1, //@3
                        arg.form.Value<string>("FZXX"), //@4
                        "", //@5
                        arg.form.Value<string>("QDDM") //@6
                        ).Execute();
                if (!string.IsNullOrEmpty(gdjbh1))
                {
                    // Adds -(SSJE - FYJE + ZRJE) to JE_1. For example, SSJE 400, FYJE 30 and ZRJE
                    // 50 add -420. The next update sets JS only when JE and JE_1 differ by less
                    // than 0.005.
                    commandText = "UPDATE JHJSD SET JE_1=JE_1+ @0 WHERE DJBH= @1";
                    db.Sql(commandText,
                        (arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")) * (-1), //@0
                        gdjbh1 //@1
                        ).Execute();
                    commandText = "UPDATE JHJSD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(commandText,
                        arg.form.Value<string>("SHRQ"), //@0
                        arg.form.Value<string>("SHR"), //@1
                        gdjbh1 //@2
                        ).Execute();
                }
                if (!string.IsNullOrEmpty(gdjbh3))
                {
                    // Adds ZRJE to JE_1, then applies the same 0.005 tolerance test before setting
                    // JS.
                    commandText = "UPDATE YFTZD SET JE_1=JE_1+@0 WHERE DJBH=@1";
                    db.Sql(commandText,
                        arg.form.Value<decimal>("ZRJE"), //@0
                        gdjbh3 //@1
                        ).Execute();
                    commandText = "UPDATE YFTZD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(commandText,
                        arg.form.Value<string>("SHRQ"), //@0
                        arg.form.Value<string>("SHR"), //@1
                        gdjbh3 //@2
                        ).Execute();
                }
                if (!string.IsNullOrEmpty(gdjbh2))
                {
                    // The JHFYD insert above set FFXZ to '0', so for a record created here the
                    // ELSE branch applies, and subtracting -FYJE adds FYJE to JE_1.
                    commandText = "UPDATE JHFYD SET JE_1 = CASE WHEN FFXZ = '1' THEN JE_1 + @0 ELSE JE_1 - @0 END WHERE DJBH = @1";
                    db.Sql(commandText,
                        arg.form.Value<decimal>("FYJE") * (-1), //@0
                        gdjbh2 //@1
                        ).Execute();
                    commandText = "UPDATE JHFYD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(commandText,
                        arg.form.Value<string>("SHRQ"), //@0
                        arg.form.Value<string>("SHR"), //@1
                        gdjbh2 //@2
                        ).Execute();
                }
            }
            else
            {
                // When sfkjsl is "1", -SSJE is passed to both P_UPDATEYSYF_2 and P_UPDATEYSYF_3,
                // and P_UPDATEYFDJLSZ_DJCD receives the new JHFKD number.
                commandText = "EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(commandText,
                        arg.form.Value<string>("DM1"), //@0
                        "0", //@1
                        arg.form.Value<decimal>("SSJE") * (-1), //@2
                        1, //@3
                        arg.form.Value<string>("FZXX"), //@4
                        "", //@5
                        arg.form.Value<string>("QDDM") //@6
                        ).Execute();
                commandText = "EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(commandText,
                        arg.form.Value<string>("DM1"), //@0
                        "0", //@1
                        arg.form.Value<decimal>("SSJE") * (-1), //@2
                        1, //@3
                        arg.form.Value<string>("FZXX"), //@4
                        "", //@5
                        arg.form.Value<string>("QDDM") //@6
                        ).Execute();
                commandText = "EXEC P_UPDATEYFDJLSZ_DJCD @0, @1, @2, @3, @4, @5";
                db.Sql(commandText,
                        gdjbh, //@0
                        arg.form.Value<string>("DM1"), //@1
                        arg.form.Value<string>("SHR"), //@2
                        "1", //@3
                        "", //@4
                        0 //@5
                        ).Execute();
            }
            return Tuple.Create(true, "");
        }


        /// <summary>
        /// Processes the header, then the list, receipts and costs, and finally calls OnAfterEdit,
        /// all in one Logger delegate. The second delegate calls db.Rollback and sets the error
        /// message. The types and handles maps are keyed by the property names expected under
        /// data["list"]; any other property name is skipped.
        /// </summary>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper, RequestWrapper costWrapper, JObject data)
        {
            var types = new Dictionary<string, OptType>
                {
                    { "deleted",  OptType.deleted  },
                    { "updated",  OptType.updated  },
                    { "inserted", OptType.inserted }
                };
            var handles = new Dictionary<string, Func<RequestWrapper, int>>
                {
                    { "deleted",  (x) => BuilderParse(x.ToParamDelete()).Execute()  },
                    { "updated",  (x) => BuilderParse(x.ToParamUpdate()).Execute()  },
                    { "inserted", (x) => BuilderParse(x.ToParamInsert()).Execute()  }
                };
            var rowsAffected = 0;
            Logger("编辑记录", () =>
            {
                db.UseTransaction(true);
                var editArgs = new EditEventArgs
                {
                    db = db,
                    form = data["form"],
                    list = data["list"]
                };
                if (data["form"] != null && formWrapper != null)
                {
                    editArgs.wrapper = formWrapper;
                    // With the "top 1 1" settings, GetDynamic tests whether a row with this DJBH
                    // exists. A null result is replaced by an empty JObject, and that type check
                    // is what marks the form as new, after OnBeforEdit has run and before
                    // OnBeforEditMaster does.
                    editArgs.formOld = GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery()) ?? new JObject();
                    var result = OnBeforEdit(editArgs);
                    if (!result) return;
                    if (editArgs.formOld.GetType() == typeof(JObject)) editArgs.formIsNew = true;
                    result = OnBeforEditMaster(editArgs);
                    if (!result) return;

                    // Loads the form into the wrapper again because OnBeforEditMaster may have
                    // added DJBH and YXRQ since the first load.
                    formWrapper.SetRequestData(editArgs.form);

                    if (editArgs.formIsNew) rowsAffected = BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else rowsAffected = BuilderParse(formWrapper.ToParamUpdate()).Execute();

                    editArgs.executeValue = rowsAffected;
                    OnAfterEditMaster(editArgs);

                    // Copies into the form each property of the stored record that the form lacks,
                    // using an empty string for null, so the later hooks can read them.
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof(JObject)) Grady.Utils.EachHelper.EachObjectProperty(editArgs.formOld, (i, name, value) => {
                        if (editArgs.form[name] == null) editArgs.form[name] = JToken.FromObject(value ?? string.Empty);
                    });
                }
                if (data["list"] != null && listWrapper != null)
                {
                    editArgs.wrapper = listWrapper;
                    // A false result from OnBeforEditDetail skips only that row, not the rest of
                    // the list.
                    foreach (var listItem in data["list"].Children())
                    {
                        var child = (JProperty)listItem;
                        if (!handles.ContainsKey(child.Name)) continue;
                        foreach (var row in child.Value.Children())
                        {
                            editArgs.row = row;
                            editArgs.type = types[child.Name];
                            var result = OnBeforEditDetail(editArgs);
                            if (!result) continue;

                            editArgs.executeValue = handles[child.Name](listWrapper.SetRequestData(row));
                            rowsAffected += (int)editArgs.executeValue;
                            OnAfterEditDetail(editArgs);
                        }
                    }
                }
                // Deletes every SPTHD_SK row for the DJBH, then inserts each submitted row with
                // DJBH forced to the form's value. For example, stored MXBH 1, 2 and 3 with
                // submitted rows 1 and 2 leave only 1 and 2. These inserts are not added to
                // rowsAffected.
                if (data["receipt"] != null && receiptWrapper != null)
                {
                    //首先删除多余的收款记录
                    var paramDelete = ParamDelete.Instance().From("SPTHD_SK").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(paramDelete).Execute();
                    foreach (var row in data["receipt"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }
                // Uses the same delete-then-insert replacement for SPTHD_FY. EditSettlement later
                // copies these rows into JHFYDMX.
                if (data["cost"] != null && costWrapper != null)
                {
                    //首先删除费用单明细
                    var paramDelete = ParamDelete.Instance().From("SPTHD_FY").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(paramDelete).Execute();
                    foreach (var row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }

                // OnAfterEdit receives the combined header and detail count and the form wrapper,
                // instead of the last detail wrapper used in the loop.
                editArgs.executeValue = rowsAffected;
                editArgs.wrapper = formWrapper;
                OnAfterEdit(editArgs);

                if (rowsAffected > 0)
                {
                    db.Commit();
                    Msg.Set(MsgType.Information, APP.MSG_SAVE_SUCCESS);
                }
            }, (e) =>
            {
                // The error message replaces any message set earlier in the save.
                db.Rollback();
                Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });
            return rowsAffected;
        }

        /// <summary>
        /// The number is the prefix joined to the key from BillCodingRuleService for tableName, and
        /// it is then looked up by DJBH in that table. Item2 holds the number on success and an
        /// error message on failure, so callers must check Item1 before using it.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var srv = new BillCodingRuleService();
            var key = srv.GetNewKey(tableName);
            var djbh = string.Format("{0}{1}", prefix, key);
            var commandText = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            var count = db.Sql(commandText, djbh).QuerySingle<int>();
            if (count == 0) return Tuple.Create(true, djbh);
            return Tuple.Create(false, string.Format("单号:{0}重复", djbh));
        }

        /// <summary>
        /// Counts stored SPTHD rows with this DJBH and SH = '1', treating a null SH as '0'. Any
        /// match sets the error message and returns false.
        /// </summary>
        private bool VerifyStatus(EditEventArgs arg)
        {
            var djbh = arg.form.Value<string>("DJBH");
            var commandText = "select count(1) from SPTHD where DJBH = @0 and Isnull(SH,'0')='1'";
            var count = db.Sql(commandText, djbh).QuerySingle<int>();
            if (count > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已结算不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads DM1 from data["form"] and, unlike the RequestWrapper overload, sends no fzxx. The
        /// DebtMoney property of the dynamic result is converted with GConvert.ToDecimal.
        /// </summary>
        private decimal GetDebtMoney(JObject data)
        {
            decimal result = default(decimal);
            var service = new YSYFService();
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("DM1"));
            dynamic debtMoney = service.GetDebtMoney(request, 0);
            result = GConvert.ToDecimal(debtMoney.DebtMoney);
            return result;
        }
        /// <summary>
        /// Builds the lookup from the caller's dm1 and fzxx keys and reads DebtMoney the same way
        /// as the JObject overload.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal result = default(decimal);
            var service = new YSYFService();
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            dynamic debtMoney = service.GetDebtMoney(request, 0);
            result = GConvert.ToDecimal(debtMoney.DebtMoney);
            return result;
        }
    }
}
