/*
 * Serves the screens for one kind of bill, stored as header rows in DTSND and line rows in
 * DTSNDMX, with reads, edits, deletion, a print counter and conversion into a QDTHD bill. Reads
 * join the lines to SHANGPIN and the GuiGe tables, then group them by goods code in memory. Edit
 * hands XML settings to the base class, which calls back into the EditEvent hooks to check status,
 * assign a new number and settle the bill. EditJS copies a bill's header and chosen lines into
 * QDTHD and QDTHDMX, then rebuilds the new header's totals from its lines. Bill numbers come from
 * GetNewKey, which adds a prefix to a code from BillCodingRuleService and rejects numbers already
 * in use.
 */
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;

namespace API.Web.Models
{
    public class DTSNDService : ServiceBase<DTSND>
    {
        /// <summary>
        /// 获取详情
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetails(RequestWrapper request)
        {
            // An ExpandoObject lets the parts be attached one by one. DetailsOfReceipt and
            // DetailsOfCost are always null here.
            dynamic result = new System.Dynamic.ExpandoObject();
            // The debt is looked up with the caller's request, so the request's dm1 and fzxx
            // values pick the customer.
            result.MainInfo = new
            {
                DebtMoney = GetDebtMoney(request)

            };

            result.DetailsOfGoods = GetDetailsOfGoods(request);
            result.DetailsOfReceipt = null;
            result.DetailsOfCost = null;

            return result;
        }

        /// <summary>
        /// 获取商品明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            var orderFirstList = new List<OrderFirst>();
            // The inner joins drop any line whose goods or spec codes have no match in SHANGPIN,
            // GuiGe1 or GuiGe2. A null HH is read as 0, and SL_2N is SL minus SL_2, with a null
            // SL_2 counted as 0.
            var sql = @"select DTSNDMX.DJBH, DTSNDMX.MIBH, Isnull(DTSNDMX.HH,0) as HH,DTSNDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        DTSNDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, DTSNDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        DTSNDMX.CKJ, DTSNDMX.ZK, DTSNDMX.DJ, DTSNDMX.DJ_1, DTSNDMX.DJ_2, DTSNDMX.DJ_3,
                        DTSNDMX.SL, isnull(DTSNDMX.SL_1,0) AS SL_1, isnull(DTSNDMX.SL_2,0) AS SL_2,(DTSNDMX.SL-IsNull(DTSNDMX.SL_2, 0)) as SL_2N,
                        DTSNDMX.JE, DTSNDMX.BZJE,
                        DTSNDMX.BZ from DTSNDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON DTSNDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON DTSNDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON DTSNDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE DTSNDMX.DJBH = @0 
                        Order By DTSNDMX.HH,DTSNDMX.SPDM,DTSNDMX.GG1DM,DTSNDMX.GG2DM";

            var result = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // The lines are grouped in memory by goods code, name and ZJF, and SL and JE are
            // summed. For example, two lines for one goods code with SL 3 and 2 and JE 30 and 20
            // give one group with SL 5 and JE 50.
            var array = result.GroupBy(details => new
            {
                details.SPDM,
                details.SPMC,
                details.ZJF
            })
            .Select(
                grouping => new
                {
                    SPDM = grouping.Key.SPDM,
                    SPMC = grouping.Key.SPMC,
                    ZJF = grouping.Key.ZJF,
                    SL = grouping.Sum(details => details.SL),
                    JE = grouping.Sum(details => details.JE)
                });

            foreach (var row in array)
            {
                var element = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };

                // Each group's Details holds every line with the same SPDM, sorted by GG1DM then
                // GG2DM, whatever order the SQL returned them in.
                element.Details = result.Where(details => details.SPDM.Equals(row.SPDM))
                                               .OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();

                orderFirstList.Add(element);
            }

            return orderFirstList;
        }
        /// <summary>
        /// 按购进入库分配情况
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // For each goods code on bill @1, this sums the line quantities and amounts. It adds
            // two stock figures from SPKCB for warehouse @0 at location '000': SL_1 is the summed
            // SL, and SL_2 is the summed SL minus SL1.
            var result = @"SELECT DISTINCT DTSNDMX.DJBH,DTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(DTSNDMX.SL) AS SL,SUM(DTSNDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=DTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=DTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM DTSNDMX,SHANGPIN  WHERE DTSNDMX.SPDM=SHANGPIN.SPDM AND DTSNDMX.DJBH=@1  
                        GROUP BY DTSNDMX.DJBH,DTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";
            return db.Sql(result, request["ckdm"], request["djbh"]).QueryMany<dynamic>();
        }
        /// <summary>
        /// Turns bill djbh into a new QDTHD bill. The new bill's details depend on gentype, and
        /// spArr lists the goods codes to copy.
        /// </summary>
        public object EditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");
            string sql = "SELECT DM1 FROM dbo.DTSND WHERE DJBH = @0";
            // The source bill's DM1 is passed as dm1 to get the current debt, which is stored in
            // the new header's JE_2.
            string gys = db.Sql(sql, djbh).QuerySingle<string>();
            decimal scqk = GetDebtMoney(RequestWrapper.Instance().SetRequestData("dm1", gys));
            // The new number is made and checked before any insert, so a number already in use
            // returns an error and writes nothing.
            Tuple<bool, string> queryResult = GetNewKey("DA6", "QDTHD");

            if (!queryResult.Item1)
                return GenRet.Error(queryResult.Item2, "");

            string QDTHDBillNo = queryResult.Item2;

            ServiceBase<DTSND>.Logger("进货订单执行", () =>
            {
                // The header is copied from the source DTSND row with fixed DJXZ and FPLX values.
                // BYZD3 keeps the source bill number, and all quantity and amount totals start at
                // 0 until the closing UPDATE.
                sql = @"INSERT INTO QDTHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1,DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.DTSND WHERE DJBH = @7";

                db.Sql(sql, QDTHDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username,
                       GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                // When gentype is 0, no detail rows are inserted, so the closing UPDATE sets every
                // total to 0.
                if (gentype == 0)
                {

                }
                else if (gentype == 1)
                {
                    foreach (var sp in spList)
                    {
                        string spdm = sp.SPDM;
                        // With gentype 1, each chosen goods code's lines are copied with the
                        // source SL moved into SL_1, while SL, JE and BZJE are 0.
                        sql = @"INSERT INTO QDTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM DTSNDMX WHERE DJBH = @1 AND SPDM = @2";

                        db.Sql(sql, QDTHDBillNo, djbh, spdm).Execute();
                    }
                }
                else if (gentype == 2)
                {
                    foreach (var sp in spList)
                    {
                        string spdm = sp.SPDM;
                        // With gentype 2, the copied quantity is the outstanding SL minus SL_2,
                        // and JE and BZJE are priced at DJ and CKJ. For example, SL 10, SL_2 4, DJ
                        // 5 and CKJ 8 give SL 6, JE 30 and BZJE 48.
                        sql = @"INSERT INTO QDTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM DTSNDMX WHERE DJBH = @1 AND SPDM = @2";

                        db.Sql(sql, QDTHDBillNo, djbh, spdm).Execute();
                    }
                }
                // This has to run after the detail inserts, because the header totals are the sums
                // of the new QDTHDMX rows, with ISNULL turning an empty set into 0.
                sql = @"UPDATE QDTHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM QDTHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM QDTHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM QDTHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM QDTHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM QDTHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";

                db.Sql(sql, QDTHDBillNo).Execute();
                Msg.Set(MsgType.Success, "执行成功");

            },
            e =>
            {
                // The second delegate given to Logger rolls back the database work and sets the
                // error message.
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });

            // The new bill number is returned along with whichever message was set.
            return GenRet.Msg(Msg, QDTHDBillNo);
        }
        public object EditDelete(JObject data)
        {
            int result = 0;
            ServiceBase<DTSND>.Logger("渠道退货通知单删除", () =>
            {
                string djbh = data.Value<string>("djbh");
                // Both statements run in one call, and the detail rows are deleted before their
                // header.
                string sql = @"delete from DTSNDMX where DJBH=@0;delete from DTSND where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });
            return result ;
        }
        /// <summary>
        /// 打印
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditPrint(JObject data)
        {
            int result = 0;
            ServiceBase<DTSND>.Logger("渠道退货通知单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                // A null BYZD9 counts as 0 before count is added. For example, null plus 2 gives
                // 2, and a second print of 2 gives 4.
                string sql = @"update DTSND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }
        public object Edit(JObject data)
        {
            // For each settings block, the where fields are the key used to match rows: DJBH for
            // the header, and DJBH plus goods and both spec codes for a line.
            string masterXmlString = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DTSND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // ZJF, SPMC, GG1MC and GG2MC are the names the goods query takes from SHANGPIN and the
            // GuiGe tables rather than from DTSNDMX.
            string detailXmlString = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>DTSNDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            RequestWrapper masterIEData = RequestWrapper.Instance().LoadSettingXmlString(masterXmlString);
            RequestWrapper detailIEData = RequestWrapper.Instance().LoadSettingXmlString(detailXmlString);

            int flag = base.Edit(masterIEData, detailIEData, data);

            var v = new
            {
                BillNo = data["form"].Value<string>("DJBH")
            };

            return GenRet.Msg(Msg, v);
        }

        #region EditEvent
        /// <summary>
        /// If the form sets YS to 1, the bill is refused when the stored row already has YS '1'.
        /// That check applies to new and existing bills alike.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            int YS = arg.form.Value<int>("YS");
            if (YS == 1)
            {
                if (!VerifyStatus(arg))
                    return false;
            }

            if (!arg.formIsNew)
                return true;

            // Only a new header reaches this point, and it gets a number with prefix "DA5" checked
            // against DTSND.
            Tuple<bool, string> queryResult = GetNewKey("DA5", "DTSND");

            if (!queryResult.Item1)
            {
                Msg.Set(MsgType.Error, queryResult.Item2);
                return false;
            }

            arg.form["DJBH"] = queryResult.Item2;

            return base.OnBeforEditMaster(arg);
        }
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
            {
                // An added line takes whatever DJBH the form holds at this point, so it points at
                // its header.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            int YS = arg.form.Value<int>("YS");
            int JZ = arg.form.Value<int>("JZ");

            // Settlement runs only when the form sets YS to 1 and JZ is still 0, so a bill already
            // marked JZ is not settled again.
            if (YS == 1 &&
                JZ == 0)
            {
                EditSettlement(arg);
            }
        }
        #endregion
        #region 结算
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            // JZ is set to '1', and the form's YSRQ and YSR values are copied into JZRQ and JZR.
            string sql = " UPDATE DTSND SET JZ='1',JZRQ=@1,JZR=@2 WHERE DJBH=@0";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSRQ"),
                   arg.form.Value<string>("YSR")).Execute();

            return Tuple.Create(true, "");
        }
        private bool VerifyStatus(EditEventArgs arg)
        {
            // The stored row is checked instead of the form, with a null YS treated as '0'.
            string sql = "select count(1) from DTSND where DJBH = @0 and Isnull(YS,'0')='1'";
            int result = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (result > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审核不能重复操作");
                return false;
            }
            return true;
        }
        /// <summary>
        /// 期初欠款信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal SCQK = default(decimal);
            YSYFService service = new YSYFService();
            // The caller's dm1 is passed on as khdm, and fzxx is forwarded unchanged.
            var request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            var temp = service.GetDebtMoney(request, 1);
            SCQK = GConvert.ToDecimal(temp.DebtMoney);

            return SCQK;
        }

        /// <summary>
        /// 程序生成新单号
        /// </summary>
        /// <param name="prefix">前缀</param>
        /// <param name="tableName">表名</param>
        /// <returns></returns>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var service = new BillCodingRuleService();
            string billCode = service.GetNewKey(tableName);
            // The prefix goes straight before the generated code. For example, "DA5" and a code
            // "0001" give "DA50001".
            string billNo = string.Format("{0}{1}", prefix, billCode);
            string existSql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // A result of 0 means no row in the named table has this DJBH, so the number is taken
            // as free.
            int state = db.Sql(existSql, billNo).QuerySingle<int>();
            if (state == 0)
                return Tuple.Create(true, billNo);
            return Tuple.Create(false, string.Format("单号:{0}重复", billNo));
        }
        #endregion

    }
}
