/*
 * Serves a bill made of a JTSND header row and its JTSNDMX detail rows. It reads the bill's
 * details grouped by product and creates a return bill in SPTHD/SPTHDMX from the bill. It can also
 * delete the bill, add to its print counter, and save edits through the base class's Edit using
 * two XML settings. The overridden before-edit hooks refuse bills already marked YS = '1'. For a
 * new header they assign a fresh number, and they copy the header number onto saved detail rows.
 * GetNewKey numbers both JTSND and SPTHD bills, and GetDebtMoney feeds both the detail view and
 * the new return header.
 */
namespace API.Web.Models
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Linq;
    using Grady.Core;
    using Grady.Data;
    using Grady.Utils;
    using Newtonsoft.Json.Linq;

    public class JTSNDService : ServiceBase<JTSND>
    {
        /// <summary>
        /// The request must carry "dm1" for the debt lookup and "djbh" for the goods list; the
        /// receipt and cost sections are always returned as null.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            dynamic data = new ExpandoObject();
            data.MainInfo = GetDebtMoney(request);
            data.DetailsOfGoods = GetDetailsOfGoods(request);
            data.DetailsOfReceipt = null;
            data.DetailsOfCost = null;

            return data;
        }

        /// <summary>
        /// 按照商品小类分类
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            var orders = new List<OrderFirst>();

            // The inner joins drop detail rows whose SPDM, GG1DM or GG2DM has no match. SL_2N is
            // SL minus SL_2, with a null SL_2 counted as 0; a null HH is returned as 0.
            const string sql = @"select JTSNDMX.DJBH, JTSNDMX.MIBH, Isnull(JTSNDMX.HH,0) as HH,JTSNDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        JTSNDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, JTSNDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        JTSNDMX.CKJ, JTSNDMX.ZK, JTSNDMX.DJ, JTSNDMX.DJ_1, JTSNDMX.DJ_2, JTSNDMX.DJ_3,
                        JTSNDMX.SL, isnull(JTSNDMX.SL_1,0) AS SL_1, isnull(JTSNDMX.SL_2,0) AS SL_2,(JTSNDMX.SL-IsNull(JTSNDMX.SL_2, 0)) as SL_2N,
                        JTSNDMX.JE, JTSNDMX.BZJE,
                        JTSNDMX.BZ from JTSNDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON JTSNDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON JTSNDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON JTSNDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE JTSNDMX.DJBH = @0 
                        Order By JTSNDMX.HH,JTSNDMX.SPDM,JTSNDMX.GG1DM,JTSNDMX.GG2DM";

            var details = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // Rows are summed per product; for example, two rows of SPDM A with SL 2 and 3 and JE
            // 10 and 15 give SL 5 and JE 25. GroupBy keeps the order in which each key first
            // appears, so products follow the SQL ordering by HH.
            var groups = details.GroupBy(details1 => new { details1.SPDM, details1.SPMC, details1.ZJF }).Select(grouping => new
            {
                grouping.Key.SPDM,
                grouping.Key.SPMC,
                grouping.Key.ZJF,
                SL = grouping.Sum(details1 => details1.SL),
                JE = grouping.Sum(details1 => details1.JE)
            });

            foreach (var row in groups)
            {
                var order = new OrderFirst { 
                    SPDM = row.SPDM,
                    SPMC = row.SPMC, 
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF };

                // Each group rescans the full detail list for its SPDM and re-sorts by GG1DM then
                // GG2DM, so the rows inside a product no longer follow HH.
                order.Details = details.Where(details1 => details1.SPDM.Equals(row.SPDM)).OrderBy(details1 => details1.GG1DM)
                    .ThenBy(details1 => details1.GG2DM).ToList();

                orders.Add(order);
            }

            return orders;
        }

        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Parameter @0 is the warehouse code and @1 the bill number, matching the argument
            // order below. SL_1 and SL_2 are stock sums at location '000' of that warehouse, and
            // they come back NULL when the product has no stock row there.
            const string sql = @"SELECT DISTINCT JTSNDMX.DJBH,JTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(JTSNDMX.SL) AS SL,SUM(JTSNDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=JTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=JTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM JTSNDMX,SHANGPIN  WHERE JTSNDMX.SPDM=SHANGPIN.SPDM AND JTSNDMX.DJBH=@1  
                        GROUP BY JTSNDMX.DJBH,JTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";
            var data = db.Sql(sql, request["ckdm"], request["djbh"]).QueryMany<dynamic>();

            return data;
        }

        public object EditJS(JObject data)
        {
            var djbh = data.Value<string>("djbh");                    // 通知单编号
            var qddm = data.Value<string>("qddm");
            var ckdm = data.Value<string>("ckdm");
            // Only 1 and 2 insert detail rows; any other value leaves the return bill without
            // details.
            var gentype = data.Value<int>("gentype");                 // 处理类型(0-整单退货  1-按商品退货 2-商品退货剩余)
            var username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");            // 商品列表(结合处理类型[按商品退货与商品退货剩余]使用)

            const string sql0 = @"SELECT DM1 FROM dbo.JTSND WHERE DJBH = @0";

            // DM1 of the source bill is passed on as "dm1"; GetDebtMoney forwards it as "khdm",
            // and the resulting amount is written into JE_2 of the new return header.
            var dm1 = db.Sql(sql0, djbh).QuerySingle<string>();

            var requestWrapper = RequestWrapper.Instance().SetRequestData("dm1", dm1);

            var scqk = GetDebtMoney(requestWrapper);
            
            // The return number is taken before anything is written, so a duplicate number returns
            // an error with no rows inserted.
            var billId = GetNewKey("JA6", "SPTHD");

            if (!billId.Item1)
            {
                return GenRet.Error(billId.Item2);
            }

            var spthdBillNo = billId.Item2;

            // The second delegate receives the error, rolls back and sets the failure message.
            Logger("进货通知单执行", () =>
            {
                // 写入退货单
                var sql = @"INSERT INTO SPTHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.JTSND WHERE DJBH = @7";
                // The header is copied from the source JTSND row with all quantity and amount
                // totals set to 0. BYZD3 keeps the source bill number, and the totals are filled
                // in only by the update at the end.
                db.Sql(sql, spthdBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();

                // With no detail rows inserted, the final update sets every total to 0 through
                // ISNULL(SUM(...), 0).
                if (gentype == 0)
                {
                    // 整单
                }
                else if (gentype == 1)
                {
                    // 按商品
                    foreach (var item in spList)
                    {
                        // Each item must expose SPDM. Every JTSNDMX row of that product is copied,
                        // across all GG1DM/GG2DM combinations, and a product listed twice is
                        // copied twice.
                        var spdm = (string)item.SPDM;

                        // The return quantity SL starts at 0 and the notice quantity goes into
                        // SL_1, while JE and BZJE are copied unchanged from the notice rows.
                        sql = @"INSERT INTO SPTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, JE,  BZJE, BZ FROM JTSNDMX WHERE DJBH = @1 AND SPDM = @2";

                        db.Sql(sql, spthdBillNo, djbh, spdm).Execute();
                    }
                }
                else if (gentype == 2)
                {
                    // 进货通知单剩余
                    foreach (var item in spList)
                    {
                        var spdm = (string)item.SPDM;

                        // The remaining quantity is SL minus SL_2. For example, SL 10, SL_2 4, DJ
                        // 5 and CKJ 3 give SL 6, JE 30 and BZJE 18; a null SL gives 0.
                        sql = @"INSERT INTO SPTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, IsNull(SL - IsNull(SL_2, 0), 0) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, (IsNull(SL - IsNull(SL_2, 0), 0) * DJ) AS JE, (IsNull(SL - IsNull(SL_2, 0), 0) * CKJ) AS BZJE, BZ FROM JTSNDMX WHERE DJBH = @1 AND SPDM = @2";

                        db.Sql(sql, spthdBillNo, djbh, spdm).Execute();
                    }
                }

                // 最后更新一下退货单的数量和金额
                sql = @"UPDATE SPTHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM SPTHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM SPTHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM SPTHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM SPTHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM SPTHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                // This has to run after the detail inserts, because it sums SPTHDMX rows under the
                // new number into the header.
                db.Sql(sql, spthdBillNo).Execute();
                Msg.Set(MsgType.Success, "执行成功");
            }, e =>
            {
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });

            // The new return number is returned alongside whatever message the logged block set,
            // whether it reported success or failure.
            return GenRet.Msg(Msg, spthdBillNo);
        }

        /// <summary>
        /// 进货通知单删除
        /// </summary>
        /// <param name="data"></param>
        public int EditDelete(JObject data)
        {
            var result = 0;
            Logger("商品退货通知单删除", () =>
            {
                var djbh = data.Value<string>("djbh");

                // Detail rows are deleted before the header in one batch, and result is whatever
                // Execute returns for that batch.
                var sql = "delete from JTSNDMX where DJBH=@0;delete from JTSND where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });

            return result;
        }

        /// <summary>
        /// 进货通知单打印
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditPrint(JObject data)
        {
            var result = 0;
            Logger("退货订单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");

                // A null BYZD9 counts as 0; for example, null plus a count of 2 stores 2.
                var sql = "update JTSND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });

            return result;
        }


        public object Edit(JObject data)
        {
            // Header rows are matched on DJBH alone, and the BillType and PPMC fields of the form
            // are not written.
            const string headXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JTSND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // Detail rows are matched on DJBH, SPDM, GG1DM and GG2DM. The ignored columns are the
            // display aliases joined in by GetDetailsOfGoods, so those values do not reach
            // JTSNDMX.
            const string detailsXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JTSNDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            var headSettings = RequestWrapper.Instance().LoadSettingXmlString(headXml);
            var detailSettings = RequestWrapper.Instance().LoadSettingXmlString(detailsXml);
            var ret = base.Edit(headSettings, detailSettings, data);

            // The reply carries the DJBH read from the submitted form object.
            var retData = new
            {
                DJBH = data["form"].Value<string>("DJBH")
            };

            return GenRet.Msg(Msg, retData);
        }

        /// <summary>
        /// 编辑主表前事件
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // The YS check runs before the new-form branch, so it applies to both new and existing
            // headers.
            var status = VerifyStatus(arg);

            if (!status) return false;
            if (!arg.formIsNew) return true;

            // Only a new header gets a number, with prefix JA5 in table JTSND; a duplicate aborts
            // the save with the message set.
            var billId = GetNewKey("JA5", "JTSND");
            if (!billId.Item1)
            {
                Msg.Set(MsgType.Error, billId.Item2);
                return false;
            }
            arg.form["DJBH"] = billId.Item2;                                        // 单据编号
            arg.form["YXRQ"] = GDateTime.GetDate(30);                               // 单据有效期日期(加30天)

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// 编辑明细前事件
        /// </summary>
        /// <param name="arg"></param>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Save)
            {
                // Saved rows take the header form's DJBH, so any DJBH sent with the row is
                // replaced.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");                  // 通知单编号
            }

            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// 获得界面显示债务金额
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            var debtMoney = 0.0000m;
            var ysyfSvr = new YSYFService();

            var requestData = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            // The customer code travels under the key "khdm", and the call's DebtMoney member is
            // converted to decimal.
            dynamic ret = ysyfSvr.GetDebtMoney(requestData, 0);
            debtMoney = GConvert.ToDecimal(ret.DebtMoney);

            return debtMoney;
        }

        /// <summary>
        /// 获取单据编号
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var svr = new BillCodingRuleService();
            // The number is the prefix followed by the service's key for that table; for example,
            // prefix JA6 and key 0001 give JA60001.
            var key = svr.GetNewKey(tableName);
            var id = string.Format("{0}{1}", prefix, key);

            // 再从数据库验证一次单据已经不被占用
            var sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            var repeat = db.Sql(sql, id).QuerySingle<int>();

            return repeat == 0
                ? Tuple.Create(true, id)
                : Tuple.Create(false, string.Format("单号:{0}重复", id));
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // 通过数据库验证单据是否已审核
            var sql = "select count(1) from JTSND where DJBH = @0 and Isnull(YS,'0')='1'";
            // A null YS counts as '0', so only rows whose YS is '1' block the edit.
            var repeat = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (repeat > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审核不能重复操作");
                return false;
            }

            return true;
        }
    }
}
