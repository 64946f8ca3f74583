/*
 * Loads, saves and settles one bill kept in SPJHD, with its goods lines in SPJHDMX and its receipt
 * and cost rows in SPJHD_SK and SPJHD_FY. The read methods key on djbh and hand back the header,
 * the goods lines grouped by SPDM, the receipt and cost rows, and a DebtMoney figure taken from
 * YSYFService. The public Edit sends all four tables through the private Edit in one transaction
 * on the shared db. That method calls the hooks in a fixed order: OnBeforEditMaster (which may
 * assign a new DJBH), the master write, OnBeforEditDetail for each goods row, a full rewrite of
 * receipt and cost rows, then OnAfterEdit. When the form's SH is not 0, OnAfterEdit runs
 * EditSettlement inside the same transaction, and a failure there throws so the error callback
 * rolls the whole save back.
 */
using Grady.Core;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// 商品进货单服务
    /// </summary>
    public class SPJHDService : ServiceBase<SPJHD>
    {
        /// <summary>
        /// Builds the detail payload from four separate reads. The DebtMoney overload that takes a
        /// RequestWrapper reads dm1 and fzxx from the request, while the three detail readers read
        /// only djbh, so the caller has to supply all three keys.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            dynamic ret = new ExpandoObject();
            // MainInfo holds only DebtMoney. The bill header itself comes from GetBillInfo, not
            // from here.
            ret.MainInfo = new { DebtMoney = this.GetDebtMoney(request) };
            ret.DetailsOfGoods = this.GetDetailsOfGoods(request);
            ret.DetailsOfReceipt = this.GetDetailsOfReceipt(request);
            ret.DetailsOfCost = this.GetDetailsOfCost(request);

            return ret;
        }

        /// <summary>
        /// Reuses one request for two queries by loading a different settings XML before each
        /// ToParamQuery, and djbh filters both of them. The header query inner-joins CANGKU and
        /// GONGHUOSHANG, so a bill whose DM2 or DM1 has no match returns no header. YUANGONG is
        /// left-joined, so a missing YGDM still keeps the row, with a null YGMC.
        /// </summary>
        public object GetBillInfo(RequestWrapper request)
        {

            //获取基础信息
            string SQL_FORM = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.SPJHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // The inner joins on SPDM, GG1DM and GG2DM drop any line without a match in SHANGPIN,
            // GuiGe1 or GuiGe2. The rest are sorted by HH, then SPDM, GG1DM and GG2DM.
            string SQL_BODY = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, A.SL, A.JE, A.BZ
                               </select>
                                <from>
                                    SPJHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            //解析主表信息
            request.LoadSettingXmlString(SQL_FORM);
            // The query is built here, before the same request is reloaded with SQL_BODY below.
            // Building it later would give the detail settings instead.
            var req_master = request.ToParamQuery();
            // Reads a single row object for the header.
            dynamic main_data = base.GetDynamic(req_master);
            //解析字表信息
            request.LoadSettingXmlString(SQL_BODY);
            // Reassigning req_master switches it to the detail query, which has the same djbh
            // filter.
            req_master = request.ToParamQuery();
            // Every SPJHDMX line of the bill that survives the joins, in the default order.
            List<dynamic> details_data = base.GetDynamicList(req_master);
            var data = new { main_data, details_data };
            // Wraps the header row and the line list under the message text.
            return GenRet.Success("进货单信息", data);
        }
        /// <summary>
        /// 获取进货单商品明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns>前端对应model：billInfo.billOrigins[]</returns>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            // Will hold one OrderFirst per distinct SPDM, SPMC and ZJF found in the bill's lines.
            var result = new List<OrderFirst>();
            string SQL_TEMPLET = @"select SPJHDMX.DJBH, SPJHDMX.MIBH, Isnull(SPJHDMX.HH,0) as HH,SPJHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        SPJHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, SPJHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        SPJHDMX.CKJ, SPJHDMX.ZK, SPJHDMX.DJ, SPJHDMX.DJ_1, SPJHDMX.DJ_2, SPJHDMX.DJ_3, SPJHDMX.SL, isnull(SPJHDMX.SL_1,0) AS SL_1, isnull(SPJHDMX.SL_2,0) AS SL_2, SPJHDMX.JE, SPJHDMX.BZJE,
                        SPJHDMX.BZ from SPJHDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON SPJHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON SPJHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON SPJHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE SPJHDMX.DJBH = @0 
                        Order By SPJHDMX.HH,SPJHDMX.SPDM,SPJHDMX.GG1DM,SPJHDMX.GG2DM";
            // @0 is bound to request["djbh"]. WITH (NOLOCK) reads without shared locks, so rows
            // that other sessions have not committed can show up. ISNULL makes HH, SL_1 and SL_2
            // come back as 0 instead of null.
            var details = this.db.Sql(SQL_TEMPLET,request["djbh"]).QueryMany<OrderDetails>();

            // Groups the lines in memory and sums SL and JE for each group. For example, two lines
            // of one SPDM with SL 2, JE 20 and SL 3, JE 30 become one group with SL 5 and JE 50.
            // GroupBy keeps the order in which each group's first line appears, so groups follow
            // the SQL's HH order.
            var query = from p in details
                        group p by new { p.SPDM, p.SPMC, p.ZJF } into g
                        select new
                        {
                            g.Key.SPDM,
                            g.Key.SPMC,
                            g.Key.ZJF,
                            SL = (decimal?)g.Sum(p => p.SL),
                            JE = (decimal?)g.Sum(p => p.JE)
                        };

            foreach (var row in query)
            {
                // The group's key values and totals become the summary row handed to the front
                // end.
                OrderFirst orderFirst = new OrderFirst { SPDM = row.SPDM, SPMC = row.SPMC, SL = row.SL, JE = row.JE, ZJF = row.ZJF };
                // Picks the group's lines by SPDM alone and re-sorts them by GG1DM, then GG2DM.
                // This drops the HH order inside the group.
                orderFirst.Details = details.Where(d => d.SPDM.Equals(row.SPDM)).OrderBy(d => d.GG1DM).ThenBy(d => d.GG2DM).ToList();
                result.Add(orderFirst);
            }

            return result;
        }

        /// <summary>
        /// 获取进货单收款信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns>前端对应model：billInfo.billReceiptMents[]</returns>
        private object GetDetailsOfReceipt(RequestWrapper request)
        {
            // Reads the bill's SPJHD_SK rows ordered by MXBH ascending.
            var query = ParamQuery.Instance()
                .Select("DJBH,MXBH,SKZH,SKJE")
                .From("SPJHD_SK")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
            List<dynamic> data = base.GetDynamicList(query);
            // A null result is replaced with an empty list, so the caller gets a list even when
            // there are no rows.
            if (data == null)
                data = new List<dynamic>();
            return data;
        }

        /// <summary>
        /// 获取进货单费用信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns>前端对应model：billInfo.billCosts[]</returns>
        private object GetDetailsOfCost(RequestWrapper request)
        {
            // Same shape as the receipt reader, but over SPJHD_FY, returning KMDM and JE for each
            // MXBH.
            var query = ParamQuery.Instance()
                .Select("DJBH,MXBH,KMDM,JE")
                .From("SPJHD_FY")
                .AndWhere("DJBH", request["djbh"])
                .OrderBy("MXBH Asc");
            List<dynamic> data = base.GetDynamicList(query);
            if (data == null)
                data = new List<dynamic>();
            return data;
        }

        /// <summary>
        /// 获取最新采购价
        /// </summary>
        /// <param name="request">请求数据(request)</param>
        /// <returns></returns>
        public object GetLatestPrice(RequestWrapper request)
        {
            // Takes DJ from the first line of the highest DJBH among bills that match qddm, khdm
            // (compared to DM1) and spdm and that have SH '1', with a null SH counted as '0'. The
            // ordering is on the DJBH value, so "latest" means the largest key, not a date.
            string SQL = @"SELECT TOP 1 B.DJ FROM SPJHD A
                        INNER JOIN dbo.SPJHDMX B ON A.DJBH = B.DJBH 
                        WHERE QDDM = @0 AND DM1 = @1 AND SPDM = @2 AND ISNULL(SH,'0') = '1' ORDER BY A.DJBH DESC";
            // The three request values are bound positionally to @0, @1 and @2.
            var ret = this.db.Sql(SQL, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<decimal>();
            return ret;
        }

        /// <summary>
        /// 获取最近一次采购信息
        /// </summary>
        /// <param name="request">请求数据(request)</param>
        /// <returns></returns>
        public object GetLatestSale(RequestWrapper request)
        {
            // Works in two steps. This first query finds the highest qualifying DJBH under the
            // same filters GetLatestPrice uses. The second then reads that bill's figures for the
            // product.
            string SQL = @"SELECT TOP 1 A.DJBH FROM dbo.SPJHD A
                        INNER JOIN dbo.SPJHDMX B ON A.DJBH = B.DJBH 
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.SH,'0') = '1' ORDER BY A.DJBH DESC";
            var djbh = this.db.Sql(SQL, request["qddm"], request["khdm"], request["spdm"]).QuerySingle<string>();
            // A null or empty key means no matching bill, so the method returns null and skips the
            // second query.
            if (string.IsNullOrEmpty(djbh))
                return null;
            // SL and JE are summed per DJ and BZ. If the bill has the product at more than one DJ
            // or BZ, the GROUP BY gives several rows, and TOP 1 keeps one of them because there is
            // no ORDER BY.
            SQL = @"SELECT TOP 1 A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,SUM(B.SL) AS SL,SUM(B.JE) AS JE,B.BZ FROM SPJHD A
                        INNER JOIN dbo.SPJHDMX B ON A.DJBH = B.DJBH 
                        left join YUANGONG on A.YGDM = YUANGONG.YGDM
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND B.SPDM = @2 AND ISNULL(A.SH,'0') = '1' AND A.DJBH = @3
                        GROUP BY A.DJBH,A.RQ,A.YGDM,YGMC,B.DJ,B.BZ";

            // @3 pins the query to the DJBH found above. The first three filters are repeated as
            // they were.
            var ret = this.db.Sql(SQL, request["qddm"], request["khdm"], request["spdm"],djbh).QuerySingle<dynamic>();
            return ret;
        }

        /// <summary>
        /// 删除单据及相关详细
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Int32.</returns>
        public int EditDelete(JObject data)
        {
            // Set inside the Logger action. It stays 0 if that action never reaches Execute.
            int result = 0;
            // Logger runs the action under the given label. result is captured by the lambda and
            // read after it returns.
            Logger("商品进货单删除", () =>
            {
                var djbh = data.Value<string>("djbh");
                // All four deletes share @0 and run as one batch. SPJHDMX, SPJHD_FY and SPJHD_SK
                // rows are removed before the SPJHD header.
                var SQL = "delete from SPJHDMX where djbh=@0;delete from SPJHD_FY where djbh=@0;delete from SPJHD_SK where djbh=@0;delete from SPJHD where djbh=@0";
                // Returns the count that Execute reports for the whole batch.
                result = this.db.Sql(SQL, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// 商品进货单打印
        /// </summary>
        /// <param name="data">请求数据(data)</param>
        /// <returns>System.Int32.</returns>
        public int EditPrint(JObject data)
        {
            int result = 0;
            Logger("进货单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");
                // Adds count to BYZD9, treating null as 0. For example, a null BYZD9 with count 2
                // becomes 2, and a later call with count 1 makes it 3.
                var SQL = "update SPJHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = this.db.Sql(SQL, count, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// 编辑/新增单据包括单据主表，商品明细表，收款明细表，费用明细表
        /// </summary>
        /// <param name="data">请求数据(data)</param>
        /// <returns>返回当前单号以及债务金额{ DJBH = "","DebtMoney" =0.0}</returns>
        public object Edit(JObject data)
        {
            // Each settings block names a table and its key fields for the generated insert,
            // update and delete. The ignore lists leave out fields that the read queries get from
            // joined tables (ZJF, SPMC, GG1MC, GG2MC), plus BillType and PPMC, so they never reach
            // the table writes.
            string SQL_FORM = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPJHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // A goods line is identified by DJBH together with SPDM, GG1DM and GG2DM. A bill can
            // therefore hold one line per such combination for update and delete.
            string SQL_LIST = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPJHDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            // Receipt rows are keyed by DJBH and MXBH, with MXBH compared as a number.
            string SQL_RECEIPT = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPJHD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            string SQL_COST = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPJHD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            // Each table gets its own wrapper, so binding the rows of one table never changes the
            // settings of another.
            RequestWrapper formWrapper = RequestWrapper.Instance().LoadSettingXmlString(SQL_FORM);
            RequestWrapper listWrapper = RequestWrapper.Instance().LoadSettingXmlString(SQL_LIST);
            RequestWrapper receiptWrapper = RequestWrapper.Instance().LoadSettingXmlString(SQL_RECEIPT);
            RequestWrapper costWrapper = RequestWrapper.Instance().LoadSettingXmlString(SQL_COST);
            // The row count is dropped. Success or failure comes back only through base.Msg, which
            // the private Edit sets.
            this.Edit(formWrapper, listWrapper, receiptWrapper, costWrapper, data);
            // DJBH is read from data["form"] after the save. For a new bill, OnBeforEditMaster
            // wrote the new key into that same JObject, so the response carries it.
            var ret = new { DJBH = data["form"].Value<string>("DJBH"), DebtMoney = this.GetDebtMoney(data) };

            // Combines the message state left by the save with the key and the customer's current
            // DebtMoney.
            return GenRet.Msg(base.Msg, ret);
        }

        #region 记账操作，以及相应的配置方法

        /// <summary>
        /// Called when [before edit master].
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>System.Boolean.</returns>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            //---------编辑前完成  1.设置单据编号   2.设置主表有效期
            var SH = arg.form.Value<int>("SH");
            // An incoming SH of 1 triggers VerifyStatus. It refuses the save when the stored bill
            // already has SH '1', so a bill cannot be settled twice. SH 0 skips the check.
            if (SH == 1)//结算标识
            {
                // VerifyStatus also sets the error message, so this method only needs to return
                // false.
                var verify = this.VerifyStatus(arg);
                if (verify == false) return false;
            }
            //判断设置单号
            if (!arg.formIsNew) return true;
            // Only new bills get this far, because existing ones returned above. They keep their
            // DJBH and YXRQ and also skip base.OnBeforEditMaster. The key is prefix JA3 plus the
            // next number for SPJHD.
            var noRes = this.GetNewKey("JA3", "SPJHD");
            if (!noRes.Item1)
            {
                // A false return stops the private Edit before any row is written.
                base.Msg.Set(MsgType.ERROR, noRes.Item2);
                return false;
            }
            //-----设置单号
            arg.form["DJBH"] = noRes.Item2;
            // YXRQ is set only on creation and is left alone on later updates.
            arg.form["YXRQ"] = GDateTime.GetDate();
            // The base hook has the final say for new bills.
            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// Called when [before edit detail].
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>System.Boolean.</returns>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            //---------编辑前完成  1.外键赋值   2.数值类型设置     
            //保存
            if (arg.type == OptType.INSERT)
            {
                // Inserted lines take the header's DJBH, which for a new bill is the key just
                // assigned.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
                // When JE is 0, JE is recomputed as DJ × SL and BZJE as CKJ × SL, and a debug line
                // records the bill. For example, DJ 12.5 and SL 4 give JE 50. A row whose DJ or SL
                // really is 0 keeps JE 0.
                if (arg.row.Value<decimal>("JE") == 0M)
                {
                    arg.row["JE"] = arg.row.Value<decimal>("DJ") * arg.row.Value<decimal>("SL");
                    arg.row["BZJE"] = arg.row.Value<decimal>("CKJ") * arg.row.Value<decimal>("SL");
                    var log = string.Format("金额有问题:{0}", arg.form.Value<string>("DJBH"));
                    LogUtil.Debug(log);
                }
                
            }
            //修改
            else if (arg.type == OptType.UPDATE)
            {
                // Updated lines get the same JE and BZJE recomputation but keep their own DJBH.
                // Deleted rows pass through untouched.
                if (arg.row.Value<decimal>("JE") == 0M)
                {
                    arg.row["JE"] = arg.row.Value<decimal>("DJ") * arg.row.Value<decimal>("SL");
                    arg.row["BZJE"] = arg.row.Value<decimal>("CKJ") * arg.row.Value<decimal>("SL");
                    var log = string.Format("金额有问题:{0}", arg.form.Value<string>("DJBH"));
                    LogUtil.Debug(log);
                }
                    
            }

            // The base hook decides whether the row is written. A false only skips this row.
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// Called when [after edit].
        /// </summary>
        /// <param name="arg">The arg.</param>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            // SH 0 means a plain save. Any other value goes on to settlement.
            var SH = arg.form.Value<int>("SH");
            if (SH == 0)//结算标识
                return;

            //---------编辑后完成  1.结算单据
            var settleRes = this.EditSettlement(arg);
            // Throwing instead of returning sends control to the Logger error callback in the
            // private Edit. That callback rolls back the master, line, receipt and cost writes
            // along with any settlement steps already done.
            if (!settleRes.Item1)
                throw new Exception(settleRes.Item2);

        }

        /// <summary>
        /// Edits the settlement.
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>Tuple&lt;System.Boolean, System.String&gt;.</returns>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            //状态设置1,2必须先设置, 因为下面的存储过程中用到了这两个字段,字段是能判断该单据是否是已结算状态
            //日志与销售单记账相同
            var log = string.Format("由商品进货单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));
            //0 更新商品进货单款式期初数和收付数量和商品库存数量
            var SQL = "EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4";
             // Every procedure and update below reads arg.form, so the form must carry DM2, DM2_1,
             // DM1, DJBH, SHR, SHRQ, YSR and QDDM.
             this.db.Sql(SQL, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "SPJHDMX", arg.form.Value<string>("DJBH"), 1).Execute();
            //1更新明细表及主表库存    存储过程用到Status 判断
            //更新当时成本
            SQL = "EXEC P_UPDATESPKC_9 @0,@1,@2,@3,@4,@5";
             this.db.Sql(SQL, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "SPJHDMX", arg.form.Value<string>("DJBH"), 1,arg.form.Value<string>("DM1")).Execute();
            //2更新商品品名库存
            SQL = "EXEC P_UPDATEPMKC_1 @0,@1,@2,@3";
             this.db.Sql(SQL, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), 1).Execute();
            //4 订单结算
            SQL = "EXEC USP_SPJHD_YS @0,@1,@2";
             // Passes SHR and SHRQ as sent in the form; settlement does not fill them itself.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();
            //5 订单结算更新品名库存
            SQL = "EXEC USP_SPJHD_YS_PM @0";
             this.db.Sql(SQL, arg.form.Value<string>("DJBH")).Execute();
            //6 设置进单已进数量 //设置采购单已进数量
            SQL = @"update JSENDMX set SL_2 = SD.SL+DD.SL_2 from SPJHD as SM, SPJHDMX as SD, JSEND as DM, JSENDMX as DD 
                    where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update JSEND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SPJHD as SM, JSEND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";
             // Adds this bill's line SL to the matching JSENDMX SL_2 through SPJHD.BYZD3, matching
             // on SPDM, GG1DM and GG2DM. It then adds the header SL to JSEND.SL_2, with nulls as
             // 0. For example, SL_2 8 plus SL 5 gives 13. If BYZD3 matches nothing, nothing
             // changes.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH")).Execute();
            SQL = @"update JSEND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from SPJHD where DJBH= @0) and isnull(SP,'0')<>'1'";
             // Sets JS only while SP is not '1'. This must run before the SP update below, because
             // once SP is '1' the guard would skip the row.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            SQL = @"update JSEND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from SPJHD where DJBH= @0) and isnull(SP,'0')<>'1'";
             // Uses the same guard as the JS update, with YSR and today's date as the signer and
             // date.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            //6.1 设置订单已进数量
            SQL = @"update JORDERMX set SL_2 = SD.SL+DD.SL_2 from SPJHD as SM, SPJHDMX as SD, JORDER as DM, JORDERMX as DD 
                    where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update JORDER set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SPJHD as SM, JORDER as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
             // Same quantity roll-up as for JSEND, but through SPJHD.LXDJ into JORDER and
             // JORDERMX.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH")).Execute();
            SQL = @"update JORDER set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from SPJHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from JORDERMX where DJBH=JORDER.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
             // Closes the order only when no JORDERMX line still has SL − SL_3 above SL_2. For
             // example, SL 10, SL_3 2 and SL_2 8 counts as done, while SL_2 7 does not.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            SQL = @"update JORDER set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from SPJHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from JORDERMX where DJBH=JORDER.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
             // Same condition as the JS update. It runs second so that the SP guard still lets the
             // JS update through first.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            //7 主表结算状态设置
            if (arg.form.Value<decimal>("SSJE") == 0M)//实付金额为零
            {
                // With SSJE 0, only SH, YS, SHRQ and SHR are written.
                SQL = "update SPJHD set SH='1',YS='1',SHRQ=@1,SHR=@2 where DJBH=@0";
            }
            else
            {
                // A nonzero SSJE also sets JZ, and JZRQ and JZR reuse the same @1 and @2 values.
                SQL = "update SPJHD set SH='1',YS='1',SHRQ=@1,SHR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            }
             // Parameters bind as @0 DJBH, @1 SHRQ, @2 SHR for both statements.
             this.db.Sql(SQL, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

            //8 生成进货应收应付账款核销单
            var yfdjbh = "";
           // 货款金额不为零
            if (arg.form.Value<decimal>("JE") != 0M)
            {
                 // Runs only when the form's JE is nonzero. Otherwise yfdjbh stays empty, and the
                 // payment line that would reference it is skipped later.
                 SQL = "EXEC P_CREATESPJHJSD @0,@1,@2,@3,@4,@5";
                 this.db.Sql(SQL, arg.form.Value<string>("DJBH"), "SPJHD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), "0", "0").Execute();
                //9 更新应收应付账款（修改公司账款（应收））
                SQL = "select DJBH from JHJSD where YDJH=@0";
                 // Reads back the JHJSD row whose YDJH is this bill. Its key links the payment
                 // line and the JE_1 adjustment further down.
                 yfdjbh = this.db.Sql(SQL, arg.form.Value<string>("DJBH")).QuerySingle<string>();

                
                //对应公司账款是否统计
                SQL = "EXEC P_UPDATEYSYF_1 @0,'0',@1,1,'','',@2";
                 // Argument order follows the signature noted in the settle branch below: DM1,
                 // '0', JE, 1, two blanks, QDDM. The amount is JE as given, not negated.
                 this.db.Sql(SQL, arg.form.Value<string>("DM1"), arg.form.Value<decimal>("JE"),arg.form.Value<string>("QDDM")).Execute();
                SQL = "update JHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                 this.db.Sql(SQL, yfdjbh, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
                SQL = "update SPJHD set JS='1',BYZD4=@0 where DJBH=@1";
                 // Writes the JHJSD key into BYZD4 on this bill and sets JS '1'.
                 this.db.Sql(SQL, yfdjbh, arg.form.Value<string>("DJBH")).Execute();
            }

            //10 生成进货应付冲减单
            var yfdjbh1 = "";
            //10 赊账退货金额不为零
            if (arg.form.Value<decimal>("ZRJE") != 0M)
            {
                 // ZRJE is passed negated, so ZRJE 30 reaches the procedure as -30.
                 SQL = "EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                 this.db.Sql(SQL, arg.form.Value<string>("DJBH"), "SPJHD", arg.form.Value<string>("DM1"), arg.form.Value<decimal>("ZRJE")*-1, arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();
                SQL = "select DJBH from YFTZD where YDJH=@0";
                 // Looks up the YFTZD row created for this bill. A non-empty yfdjbh1 later adds a
                 // payment line and blocks the local SH from becoming '1'.
                 yfdjbh1 = this.db.Sql(SQL, arg.form.Value<string>("DJBH")).QuerySingle<string>();
                SQL = "update YFTZD set bz = @0 where DJBH = @1";
                 // Replaces the YFTZD BZ with the log text naming this bill.
                 this.db.Sql(SQL, log, yfdjbh1).Execute();
            }
            // 11 生成进货费用单
            var yfdjbh2 = "";
            //11 应付费用金额不为零
            if (arg.form.Value<decimal>("FYJE") != 0M)
            {
                // A key clash returns the failed tuple, which OnAfterEdit turns into an exception
                // and a rollback.
                var res = this.GetNewKey("CA2","JHFYD");
                if (!res.Item1)
                    return res;
                yfdjbh2 = res.Item2;
                // Copies the header into JHFYD. DM1 goes to DM2, FYJE fills both JE_1 and JE, FFXZ
                // is '0', and LXDJ gets yfdjbh, which is an empty string when JE was 0. It is
                // marked JZ '1' under SHR and SHRQ.
                SQL = @"insert into JHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QDDM,DM1 AS DM2,'000' AS DM4,0 AS BYZD13,'0' AS FFXZ,YGDM,FYJE AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,@5 AS BZ from SPJHD where DJBH=@6";
                 this.db.Sql(SQL, yfdjbh2, arg.form.Value<string>("SHRQ"), yfdjbh, arg.form.Value<string>("SHR"), GDateTime.GetDate(), log, arg.form.Value<string>("DJBH")).Execute();
                // Copies the SPJHD_FY rows, with MXBH as MIBH. This works because the private Edit
                // has already rewritten the cost rows before OnAfterEdit runs.
                SQL = @"insert into JHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE,'000' AS BYZD3,'' AS BZ from SPJHD_FY where DJBH=@1";
                 this.db.Sql(SQL, yfdjbh2, arg.form.Value<string>("DJBH")).Execute();
                SQL = "EXEC P_UPDATEYSYF_1 @0,'0',@1,1,'','',@2";
                 // Same call as for JE, this time with FYJE as the amount.
                 this.db.Sql(SQL, arg.form.Value<string>("DM1"), arg.form.Value<decimal>("FYJE"), arg.form.Value<string>("QDDM")).Execute();
            }
            //先付款后的合计金额
            var totalAmountHaveBeenPayment = arg.form.Value<decimal>("SSJE");
            // An SSJE of 0 ends settlement here. No JHFKD is created, and the documents built so
            // far stay as they are.
            if (totalAmountHaveBeenPayment == 0M)
                return new Tuple<bool, string>(true, "");
            //12 生成进货付款账单
            var SH = "0";
            // 订单数量
            decimal SL = arg.form.Value<decimal>("SL");
            // This SH is a local string, not the form field. It becomes '1' only when SL is 0 and
            // neither a YFTZD nor a JHFYD key was made. For example, SL 0 with ZRJE 0 and FYJE 0
            // gives '1'.
            if (SL == 0M && string.IsNullOrEmpty(yfdjbh1) && string.IsNullOrEmpty(yfdjbh2))
                SH = "1";
            // The payment document uses prefix CA5 in table JHFKD. A clash returns the failure
            // just as for JHFYD.
            var res2 = this.GetNewKey("CA5", "JHFKD");
            if (!res2.Item1)
                return res2;
            var yfdjbh3 = res2.Item2;
            // YDJH=未验货单   JHJSD加工进货结算单,对应货款
            SQL = @"insert into JHFKD(DJBH,RQ,YDJH,QDDM,DM1,FKLX,DM2,YGDM,JE,JE_1,JE_2,SJJE,FKJE,JZ,ZS,JS,ZDR,RQ_4,BZ,FZXX) 
                    select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,QDDM,DM1,@2 AS FKLX,@3 AS DM2,YGDM,0 AS JE,0 AS JE_1,0 AS JE_2,SSJE AS SJJE,SSJE AS FKJE,
                    0 AS JZ,0 AS ZS,0 AS JS,@4 AS ZDR,@5 AS RQ_4,@6 AS BZ,FZXX from SPJHD where DJBH=@7";
             // SSJE fills SJJE and FKJE, FKLX is '0', and SFKFS fills DM2. JE, JE_1 and JE_2 start
             // at 0 and are recomputed from the lines once they exist.
             this.db.Sql(SQL, yfdjbh3, arg.form.Value<string>("SHRQ"), "0", arg.form.Value<string>("SFKFS"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), log, arg.form.Value<string>("DJBH")).Execute();
            if (!string.IsNullOrEmpty(yfdjbh))
            {
                SQL = @"insert into JHFKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD5,BZ) 
                        select @0 AS DJBH,1 AS MIBH,'0' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD5,BZ from JHJSD where DJBH=@1";
                 // Each source document adds at most one line, with fixed MIBH 1, 2 or 3 and DJXZ
                 // '0', '1' or '2'. The payment therefore has at most three lines.
                 this.db.Sql(SQL, yfdjbh3, yfdjbh).Execute();
            }
            //冲减
            if (!string.IsNullOrEmpty(yfdjbh1))
            {
                SQL = @"insert into JHFKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD5,BZ) 
                        select @0 AS DJBH,2 AS MIBH,'1' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD5,BZ from YFTZD where DJBH=@1";
                 this.db.Sql(SQL, yfdjbh3, yfdjbh1).Execute();
            }
            //费用
            if (!string.IsNullOrEmpty(yfdjbh2))
            {
                SQL = @"insert into JHFKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD5,BZ)
                        select @0 AS DJBH,3 AS MIBH,'2' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD5,BZ from JHFYD where DJBH=@1";
                 this.db.Sql(SQL, yfdjbh3, yfdjbh2).Execute();
            }
            //付款账单项目
            SQL = @"insert into JHFKDFKMX(DJBH,MIBH,FKZH,FKJE,BZ) 
                    select @0 AS DJBH,MXBH AS MIBH,SKZH AS FKZH,SKJE AS FKJE,'' AS BZ from SPJHD_SK where DJBH=@1";
             // Copies each saved SPJHD_SK row into the payment's account lines, with SKZH as FKZH
             // and SKJE as FKJE.
             this.db.Sql(SQL, yfdjbh3, arg.form.Value<string>("DJBH")).Execute();
            SQL = @"UPDATE JHFKD SET JE=(SELECT SUM(JE) FROM JHFKDMX WHERE DJBH=@0),
                    JE_1=(SELECT SUM(JE_1) FROM JHFKDMX WHERE DJBH=@0),
                    JE_2=(SELECT SUM(JE_2) FROM JHFKDMX WHERE DJBH=@0)
                    WHERE DJBH=@0";
             // Totals JE, JE_1 and JE_2 from the lines. When no JHFKDMX line was inserted, the SQL
             // sums give NULL.
             this.db.Sql(SQL, yfdjbh3).Execute();
            //要根据客户参数设置来判断是否立即结算款项
            SQL = @"SELECT AutoJZForSKD FROM dbo.PrineNex_ParamSetting WHERE ID = 1";
            // Reads the setting row with ID 1. A value of 0 leaves the payment unposted and ends
            // settlement.
            var AutoJZForSKD = this.db.Sql(SQL).QuerySingle<int>();
            if (AutoJZForSKD == 0)
                return new Tuple<bool, string>(true, "");
            SQL = "EXEC P_SFKMXTOYHZHD @0, @1, @2, @3";
             // Posts the payment's account lines under SHRQ and SHR, and the update below marks
             // JHFKD as JZ '1'.
             this.db.Sql(SQL, yfdjbh3, "JHFKD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
            SQL = "UPDATE JHFKD SET JZ='1',JZRQ=@0,JZR=@1 WHERE DJBH=@2";
             this.db.Sql(SQL, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), yfdjbh3).Execute();
            //公司账款是结算 SL为0且无进货单     如果先结算合同的时候不用审核
            if (SH == "0")
            {

                // 销售订单中没有数量,及单据之前没有录入加工进货单结算合同之后才录入公司账款的财务链路,需要再调一次
                // UPDATEYSYF procedure (@KHDM char(5), @SH char(1), @JEX numeric(18, 4), @RWRS int, @FZXX char(4), @S char(1), @GSDM char(5))
                //应收款冲结算单
                SQL = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                 // Passes SSJE negated together with FZXX. For example, SSJE 100 goes in as -100.
                 this.db.Sql(SQL, arg.form.Value<string>("DM1"), "0", arg.form.Value<decimal>("SSJE") * -1, 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                if (!string.IsNullOrEmpty(yfdjbh))
                {
                    // 减去应付账款
                    SQL = "UPDATE JHJSD SET JE_1=JE_1+ @0 WHERE DJBH= @1";
                     // Raises JE_1 by SSJE − FYJE + ZRJE. For example, SSJE 500, FYJE 20 and ZRJE
                     // 30 add 510.
                     this.db.Sql(SQL, arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE"), yfdjbh).Execute();
                    SQL = "UPDATE JHJSD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                     // Closes the JHJSD row only when JE and JE_1 differ by less than 0.005.
                     this.db.Sql(SQL, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), yfdjbh).Execute();
                }
                if (!string.IsNullOrEmpty(yfdjbh1))
                {
                    SQL = "UPDATE YFTZD SET JE_1=JE_1-@0 WHERE DJBH=@1";
                     // Lowers the YFTZD JE_1 by ZRJE, then closes it under the same 0.005 test.
                     this.db.Sql(SQL, arg.form.Value<decimal>("ZRJE"), yfdjbh1).Execute();
                    SQL = "UPDATE YFTZD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                     this.db.Sql(SQL, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), yfdjbh1).Execute();
                }
                if (!string.IsNullOrEmpty(yfdjbh2))
                {
                    SQL = "UPDATE JHFYD SET JE_1 = CASE WHEN FFXZ = '1' THEN JE_1 + @0 ELSE JE_1 - @0 END WHERE DJBH = @1";
                     // FFXZ '1' adds FYJE to JE_1 and any other value subtracts it. The JHFYD row
                     // was inserted with FFXZ '0'.
                     this.db.Sql(SQL, arg.form.Value<decimal>("FYJE"), yfdjbh2).Execute();
                    SQL = "UPDATE JHFYD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                     this.db.Sql(SQL, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), yfdjbh2).Execute();
                }
            }
            else
            {
                //公司账存储过程需要上次中的金额,结算后则将上述的金额置为零方便生成公司账款金额
                SQL = "EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                 // Runs when the local SH is '1'. SSJE is passed positive here, to P_UPDATEYSYF_2
                 // and then P_UPDATEYSYF_3.
                 this.db.Sql(SQL, arg.form.Value<string>("DM1"), "0", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                //存储中有金额验证于此无关,是为了防止重复插入操作   插入财务往来账款统计表
                SQL = "EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                 this.db.Sql(SQL, arg.form.Value<string>("DM1"), "0", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                //4,2005-12-31前的期初余额  5,单据产生的余额变动
                SQL = "EXEC P_UPDATEYFDJLSZ_DJCD @0, @1, @2, @3, @4, @5";
                 // Hands the new payment key, DM1 and SHR to P_UPDATEYFDJLSZ_DJCD, with fixed '1',
                 // '' and 0.
                 this.db.Sql(SQL, yfdjbh3, arg.form.Value<string>("DM1"), arg.form.Value<string>("SHR"), "1", "", 0).Execute();
            }

            // Reaching here means every step ran. Failures above surface only as exceptions or the
            // early tuples.
            return new Tuple<bool, string>(true, "");
        }
        #endregion

        #region 调用外部方法(除核心方法)

        /// <summary>
        /// Saves the master, goods lines, receipt rows and cost rows from one JObject inside a
        /// single transaction. Each table is handled only when its key exists in data and its
        /// wrapper is not null.
        /// </summary>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper, RequestWrapper costWrapper, JObject data)
        {
            //变更类型
            var types = new Dictionary<string, OptType>
            {
                { "deleted", OptType.DELETE },
                { "updated", OptType.UPDATE },
                { "inserted", OptType.INSERT }
            };

            //子表握柄
            var handles = new Dictionary<string, Func<RequestWrapper, int>>
            {
                { "deleted", x => this.BuilderParse(x.ToParamDelete()).Execute() },
                { "updated", x => this.BuilderParse(x.ToParamUpdate()).Execute() },
                { "inserted", x => this.BuilderParse(x.ToParamInsert()).Execute() }
            };

            // Counts only the master write and goods-line writes. Receipt and cost inserts are not
            // added.
            int rowsAffected = 0;
            // Any exception in the action goes to the second callback, which rolls back.
            Logger("编辑记录", () =>
            {
                // Begins the transaction that every later db call, settlement included, runs in.
                this.db.UseTransaction(true);
                //事件参数
                EditEventArgs editArgs = new EditEventArgs() { db = this.db, form = data["form"], list = data["list"] };
                //表单处理
                if (data["form"] != null && formWrapper != null)
                {
                    // The same editArgs travels through all hooks. wrapper is switched per table
                    // and set back to the form wrapper before OnAfterEdit.
                    editArgs.wrapper = formWrapper;
                    // Looks up the stored header through the top 1 1 select on DJBH. When nothing
                    // is found it falls back to an empty JObject, and the type test below marks
                    // the form as new.
                    editArgs.formOld = this.GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery()) ?? new JObject();
                    bool bl = this.OnBeforEdit(editArgs);
                    // A false from a hook returns from the action before any write and without
                    // Commit.
                    if (!bl) return;
                    // A found row must come back as something other than JObject for the form to
                    // be treated as an update.
                    if (editArgs.formOld.GetType() == typeof(JObject))
                    {
                        //单据是新插入的
                        editArgs.formIsNew = true;
                    }
                    bl = this.OnBeforEditMaster(editArgs);
                    if (!bl) return;
                    // Rebinding picks up the DJBH and YXRQ that OnBeforEditMaster may have written
                    // into the form.
                    formWrapper.SetRequestData(editArgs.form);//重置数据
                    if (editArgs.formIsNew)
                        rowsAffected = this.BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else
                        rowsAffected = this.BuilderParse(formWrapper.ToParamUpdate()).Execute();
                    // The master count is stored before OnAfterEditMaster so that hook can see it.
                    editArgs.executeValue = rowsAffected;
                    this.OnAfterEditMaster(editArgs);

                    // On updates, each property of the stored row that is missing from the
                    // incoming form is copied in, with null as an empty string. Later reads of
                    // arg.form, including settlement, then see stored values the client did not
                    // send.
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof(JObject))
                        EachHelper.EachObjectProperty(editArgs.formOld, (i, name, value) =>
                        {
                            if (editArgs.form[name] == null)
                                editArgs.form[name] = JToken.FromObject(value ?? string.Empty);
                        });
                }
                //商品明细表处理
                if (data["list"] != null && listWrapper != null)
                {
                    editArgs.wrapper = listWrapper;
                    // Handles the keys in their JSON order. A client that sends "inserted" before
                    // "deleted" gets its inserts first.
                    foreach (JProperty p in data["list"].Children())
                    {
                        // Keys other than deleted, updated and inserted are ignored.
                        if (!handles.ContainsKey(p.Name)) continue;
                        foreach (JToken row in p.Value.Children())
                        {
                            editArgs.row = row;
                            editArgs.type = types[p.Name];
                            bool bl = this.OnBeforEditDetail(editArgs);
                            // A false from OnBeforEditDetail skips this row only. The other rows
                            // and tables still save.
                            if (!bl) continue;
                            // Binds the row to the list wrapper and runs the insert, update or
                            // delete matched to the key.
                            editArgs.executeValue = handles[p.Name](listWrapper.SetRequestData(row));
                            rowsAffected += (int)editArgs.executeValue;
                            this.OnAfterEditDetail(editArgs);
                        }
                    }
                }

                //收款明细表处理
                if (data["receipt"] != null && receiptWrapper != null)
                {
                    // Deletes all receipt rows of the bill and then inserts the sent ones. An
                    // empty array clears them, while a missing "receipt" key leaves them alone.
                    ParamDelete pd_sk = ParamDelete.Instance().From("SPJHD_SK")
                        .AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(pd_sk).Execute();

                    foreach (JToken row in data["receipt"].Children())
                    {
                        // Stamps each row with the header's DJBH, which may be the key just
                        // assigned for a new bill.
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        // The insert count is discarded, so receipt rows alone never make
                        // rowsAffected positive.
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }

                //费用明细表处理
                if (data["cost"] != null && costWrapper != null)
                {
                    // Same delete-then-insert rewrite as for receipts, on SPJHD_FY.
                    ParamDelete pd_fy = ParamDelete.Instance().From("SPJHD_FY")
                        .AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(pd_fy).Execute();
                    foreach (JToken row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }

                editArgs.executeValue = rowsAffected;
                editArgs.wrapper = formWrapper;
                // Settlement runs here, still inside the transaction, so its writes commit or roll
                // back together with the save.
                this.OnAfterEdit(editArgs);
                // Commits only when the master or goods-line writes reported rows. Otherwise no
                // commit is made and no success message is set.
                if (rowsAffected > 0)
                {
                    this.db.Commit();
                    base.Msg.Set(MsgType.SUCCESS, APP.MSG_SAVE_SUCCESS);
                }
            }, e =>
            {
                // Undoes everything written since UseTransaction and records the save error in
                // Msg.
                this.db.Rollback();
                base.Msg.Set(MsgType.ERROR, APP.MSG_SAVE_ERROR);
            });
            // Returns the master and goods-line count. The public Edit ignores it.
            return rowsAffected;
        }


        #endregion

        #region 自定义方法, 可从这里开始
        /// <summary>
        /// 获取单据编号
        /// </summary>
        /// <returns></returns>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            // Asks BillCodingRuleService for the next number of tableName and puts the prefix in
            // front. For example, prefix CA5 and a returned 1001 give CA51001.
            var no = new BillCodingRuleService().GetNewKey(tableName);
            var cardNo = string.Format("{0}{1}", prefix, no);
            //防止多人同时操作出现重复, 需要判断改单号是否重复
            string SQL = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // tableName is inserted into the SQL text, and only the key is a parameter. A zero
            // result is taken to mean the key is free.
            var exist = db.Sql(SQL, cardNo).QuerySingle<int>();
            if (exist == 0)
                return new Tuple<bool, string>(true, cardNo);
            // A clash is reported as a failure carrying the key in the message. No retry with
            // another number is made.
            return new Tuple<bool, string>(false, string.Format("单号:{0}重复", cardNo));
        }

        #endregion
        /// <summary>
        /// [检查单据是否已经记账/审核]
        /// </summary>
        /// <param name="arg">The arg.</param>
        /// <returns>bool.</returns>
        private bool VerifyStatus(EditEventArgs arg)
        {
            // Counts stored SPJHD rows with this DJBH and SH '1', treating a null SH as '0'. A new
            // bill has no stored row, so it passes.
            var SQL = "select count(1) from SPJHD where DJBH = @0 and Isnull(SH,'0')='1'";
            var count =this.db.Sql(SQL,arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (count>0)
            {
                // Sets the error text that the public Edit hands back through GenRet.Msg.
                base.Msg.Set(MsgType.ERROR, "对不起,该单据已结算不能重复操作");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取应收款
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Decimal.</returns>
        private decimal GetDebtMoney(JObject data)
        {
            decimal result;
            YSYFService service = new YSYFService();
            // Uses form.DM1 as khdm and no fzxx, unlike the overload that takes a RequestWrapper.
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("DM1"));
            // The second argument is passed as 0 in both overloads.
            var ret = service.GetDebtMoney(request, 0);
            // GConvert.ToDecimal turns the service's DebtMoney value into a decimal.
            result = GConvert.ToDecimal(ret.DebtMoney);

            return result;
        }

        /// <summary>
        /// 获取应收款
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>System.Decimal.</returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal result;
            YSYFService service = new YSYFService();
            // Takes dm1 and fzxx from the incoming request, which GetDetails relies on.
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            var ret = service.GetDebtMoney(request, 0);
            result = GConvert.ToDecimal(ret.DebtMoney);

            return result;
        }
    }
}
