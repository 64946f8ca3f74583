/*
 * Serves store distribution notices: headers in PSEND and lines in PSENDMX, read, saved, deleted,
 * print-counted, and copied into a new SDPHD document. Reads join PSENDMX to product and size
 * tables, grouping lines per product or summing them against warehouse stock. Edit passes XML
 * match settings and the JSON payload to the inherited Edit. The overridden hooks block
 * already-approved documents, give new headers a fresh DJBH, copy it onto added lines, and post
 * stock once YS is 1. All SQL runs through the inherited db, with outcomes reported through the
 * shared Msg.
 */
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace API.Web.Models
{
    /// <summary>
    /// 商店配货通知单服务
    /// </summary>
    public class PSENDService : ServiceBase<PSEND>
    {
        /// <summary>
        /// Combines the customer's outstanding debt (keyed by the request's dm1 and fzxx) with the
        /// document's goods grouped by product. The receipt and cost sections are always returned
        /// as null.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic result = new System.Dynamic.ExpandoObject();

            result.MainInfo = GetDebtMoney(request);
            result.DetailsOfGoods = GetDetailsOfGoods(request);
            result.DetailsOfReceipt = null;
            result.DetailsOfCost = null;

            return result;
        }

        /// <summary>
        /// Passes dm1 as the customer code khdm, plus fzxx, to YSYFService.GetDebtMoney with the
        /// flag 1, and converts the row's DebtMoney to decimal.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal debtMoney = 0;

            YSYFService srv = new YSYFService();

            dynamic row = srv.GetDebtMoney(RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]).SetRequestData("fzxx", data["fzxx"]),1);

            debtMoney = GConvert.ToDecimal(row.DebtMoney);

            return debtMoney;
        }


        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> orderFirstList=new List<OrderFirst>();

            // SL_2N is the quantity still outstanding: SL minus SL_2, with a null SL_2 read as 0,
            // so SL 10 and SL_2 null gives 10. The inner joins drop any line whose product or
            // either size code has no matching row. SPMC, ZJF, GG1MC and GG2MC come from these
            // joins, which is why Edit ignores them on save.
            string sql1 = @"select PSENDMX.DJBH, PSENDMX.MIBH, Isnull(PSENDMX.HH,0) as HH,PSENDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PSENDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PSENDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PSENDMX.CKJ, PSENDMX.ZK, PSENDMX.DJ, PSENDMX.DJ_1, PSENDMX.DJ_2, PSENDMX.DJ_3,
                        PSENDMX.SL, isnull(PSENDMX.SL_1,0) AS SL_1, isnull(PSENDMX.SL_2,0) AS SL_2,(PSENDMX.SL-IsNull(PSENDMX.SL_2, 0)) as SL_2N,
                        PSENDMX.JE, PSENDMX.BZJE,
                        PSENDMX.BZ from PSENDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PSENDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PSENDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PSENDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PSENDMX.DJBH = @0 
                        Order By PSENDMX.HH,PSENDMX.SPDM,PSENDMX.GG1DM,PSENDMX.GG2DM";

            var details = db.Sql(sql1, request["djbh"]).QueryMany<OrderDetails>();
            // One group per product code, name and ZJF, with SL and JE summed. Two lines of one
            // product with SL 3 and 5 and JE 30 and 50 become one entry with SL 8 and JE 80.
            var tempList = details.GroupBy(d => new { d.SPDM, d.SPMC,d.ZJF}).
               Select(grouping => new {
                   SPDM=grouping.Key.SPDM,
                   SPMC=grouping.Key.SPMC,
                   ZJF=grouping.Key.ZJF,
                   SL=grouping.Sum(d=>d.SL),
                   JE=grouping.Sum(d=>d.JE)
               });

            foreach (var row in tempList)
            {
                OrderFirst of= new OrderFirst()
                {
                    SPDM=row.SPDM,
                    SPMC = row.SPMC,
                    SL=row.SL,
                    JE=row.JE,
                    ZJF=row.ZJF
                };

                // Collects this product's own lines from the full result to nest under its summary
                // entry.
                var tempList1 = details.Where(d => d.SPDM.Equals(row.SPDM));

                // Re-sorts the nested lines by size codes GG1DM then GG2DM, replacing the HH order
                // from the query.
                of.Details=tempList1.OrderBy(d => d.GG1DM).ThenBy(d => d.GG2DM).ToList();
                orderFirstList.Add(of);
            }           

            return orderFirstList;
        }

        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // Totals SL and JE per product for document @1. SL_1 is that product's stock in
            // warehouse @0 at location '000', and SL_2 is that stock minus SL1. Both subqueries
            // yield NULL when the product has no stock row there.
            string sql1 = @"SELECT DISTINCT PSENDMX.DJBH,PSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(PSENDMX.SL) AS SL,SUM(PSENDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=PSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=PSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM PSENDMX,SHANGPIN  WHERE PSENDMX.SPDM=SHANGPIN.SPDM AND PSENDMX.DJBH=@1  
                        GROUP BY PSENDMX.DJBH,PSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";

            return db.Sql(sql1, request["ckdm"], request["djbh"]).QueryMany<dynamic>();
        }

        /// <summary>
        /// 删除单据
        /// </summary>
        public dynamic EditDelete(JObject data)
        {
            int memo = 0;

            Logger("商店配货通知单删除", () =>
            {
                string djbh = data.Value<string>("djbh");

                // Lines are deleted before the header in one batch, both keyed by the same DJBH.
                string sql = @"delete from PSENDMX where DJBH=@0;delete from PSEND where DJBH=@0";

                memo = db.Sql(sql, djbh).Execute();
            });

            return memo;
        }

        /// <summary>
        /// 打印单据
        /// </summary>
        public int EditPrint(JObject data)
        {
            int memo = 0;

            Logger("商店配货通知单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");

                // BYZD9 accumulates the number of prints. Isnull lets the first print start from
                // 0, so null plus count 2 gives 2, and a later count of 1 gives 3.
                string sql = @"update PSEND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";

                memo = db.Sql(sql, count, djbh).Execute();
            });

            return memo;
        }

        public object Edit(JObject data)
        {
            // The header is matched on DJBH alone. BillType and PPMC are excluded from the columns
            // written.
            string srcMasterSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PSEND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // A line is matched on document, product and both size codes. The ignored columns are
            // the display values joined in by GetDetailsOfGoods.
            string srcDetailSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PSENDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";


            RequestWrapper reqMaster = RequestWrapper.Instance().LoadSettingXmlString(srcMasterSettings);
            RequestWrapper reqDetail = RequestWrapper.Instance().LoadSettingXmlString(srcDetailSettings);

            int ret = base.Edit(reqMaster, reqDetail, data);

            // The reply carries Msg and the DJBH read from the submitted form.
            var payload = new
            {
                orderNo = data["form"].Value<string>("DJBH")
            };
            return GenRet.Msg(Msg, payload);
            
        }

        /// <summary>
        /// Creates an SDPHD document from PSEND document djbh. gentype picks how lines are copied
        /// for each product in spArr, and the header totals are recomputed from the copied lines.
        /// </summary>
        public dynamic EditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");

            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");


            string sql = @"SELECT DM1 FROM dbo.PSEND WHERE DJBH = @0";
            string dm1 = db.Sql(sql, djbh).QuerySingle<string>();

            //获取欠款数
            RequestWrapper req = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            // The customer's current debt is stored on the new header as JE_2.
            decimal scqk = GetDebtMoney(req);

            // The number is PA3 plus the next SDPHD code. A duplicate ends the call with an error
            // before anything is written.
            var tuple = GetNewKey("PA3", "SDPHD");
           
            if (!tuple.Item1) return GenRet.Error(tuple.Item2,"");

            string SDPHDBillNo = tuple.Item2;
            Logger("进货订单执行", () =>
            {

                #region 新增进货订单单头
                // Copies the PSEND header fields, recording the source DJBH in BYZD3 and the
                // chosen warehouse in DM2. Quantities and amounts start at 0 until the summary
                // update below.
                sql = @"INSERT INTO SDPHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.PSEND WHERE DJBH = @7";
                db.Sql(sql, SDPHDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                #endregion

                // With gentype 0 no lines are copied, so after the summary update every total
                // stays 0.
                if (gentype == 0)
                {
                   
                }
                else if (gentype == 1)
                {
                    foreach (var row in spList)
                    {
                        string spdm = row.SPDM;

                        #region 新增进货单单身
                        // gentype 1 copies each line with the source quantity kept in SL_1, while
                        // SL, JE and BZJE are 0. Listing a product twice in spArr copies its lines
                        // twice.
                        sql = @"INSERT INTO SDPHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM PSENDMX WHERE DJBH = @1 AND SPDM = @2";
                        db.Sql(sql, SDPHDBillNo, djbh, spdm).Execute();
                        #endregion
                    }
                }
                else if (gentype == 2)
                {
                    foreach (var row in spList)
                    {
                        string spdm = row.SPDM;
                        #region 新增进货单单身
                        // gentype 2 copies only the outstanding quantity. For SL 10, SL_2 4, DJ 5
                        // and CKJ 8, the new line gets SL 6, SL_1 10, JE 30 and BZJE 48.
                        sql = @"INSERT INTO SDPHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM PSENDMX WHERE DJBH = @1 AND SPDM = @2";
                        db.Sql(sql, SDPHDBillNo, djbh, spdm).Execute();
                        #endregion
                    }
                }

                #region 更新进货单汇总
                // Each total is resummed from the new lines, and ISNULL makes the totals 0 when
                // there are none.
                sql = @"UPDATE SDPHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM SDPHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM SDPHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM SDPHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM SDPHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM SDPHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                db.Sql(sql, SDPHDBillNo).Execute();
                Msg.Set(MsgType.Success, "执行成功");
              
                #endregion

            }, (e) =>
            {
                // On any failure inside the delegate, the database work is rolled back and Msg is
                // set to an error.
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });

            
          

            // The new number is returned alongside Msg in both the success and the failure case.
            return GenRet.Msg(Msg, SDPHDBillNo);
        }

        /// <summary>
        /// Approved documents are rejected first. An existing document then returns true without
        /// calling the base hook, while a new one receives a PA2-prefixed number in form DJBH.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            bool flag = VerifyStatus(arg);
            if (!flag) return false;

            if (!arg.formIsNew) return true;

            var tuple = GetNewKey("PA2", "PSEND");

            if (!tuple.Item1)
            {
                Msg.Set(MsgType.Error, tuple.Item2);
                return false;
            }

            arg.form["DJBH"] = tuple.Item2;

            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
            {
                // Only added lines take the header's DJBH, which for a new header is the number
                // just assigned.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }

            return base.OnBeforEditDetail(arg);
        }

        protected override void OnAfterEdit(EditEventArgs arg)
        {
            // Stock is posted only when the saved form has YS set to 1.
            int ys = arg.form.Value<int>("YS");
            if (ys == 1)//已审核
            {
                EditSettlement(arg);
            }
        }

        /// <summary>
        /// Runs P_UPDATESPKC_2 on the PSENDMX lines and P_UPDATEPMKC_2, each with warehouse DM2,
        /// location DM2_1, the DJBH and flag 1. It then marks the header posted (JZ '1'), using the
        /// approval date and approver as posting date and poster. It always returns true, and its
        /// result is not read.
        /// </summary>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            string sql = "EXEC P_UPDATESPKC_2 @0, @1, @2, @3, @4";
            db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "PSENDMX", arg.form.Value<string>("DJBH"), 1).Execute();
            sql = "EXEC P_UPDATEPMKC_2 @0, @1, @2, @3";
            db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), 1).Execute();

            sql = " UPDATE PSEND SET JZ='1',JZRQ=@1,JZR=@2 WHERE DJBH=@0";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();

            return Tuple.Create<bool, string>(true, "");
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // Isnull treats a missing YS as '0', so only a stored header with YS '1' blocks the
            // edit.
            string sql = "select count(1) from PSEND where DJBH = @0 and Isnull(YS,'0')='1'";
            int total = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (total > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审核不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds prefix plus the rule's next code and checks tableName for that DJBH. A prefix of
        /// PA2 and a code of 0001 gives PA20001. A count of 0, meaning no row was found, marks the
        /// number as free.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var service = new BillCodingRuleService();
            string billNo = service.GetNewKey(tableName);
            string orderNo = string.Format("{0}{1}", prefix, billNo);

            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            int total = db.Sql(sql, orderNo).QuerySingle<int>();
            if (total == 0) return Tuple.Create<bool, string>(true, orderNo);
            return Tuple.Create<bool, string>(false, string.Format("单号:{0}重复", orderNo));
        }

        


        
    }
}
