/*
 * Serves a bill kept in PFJRD with its rows in PFJRDMX, and generates a linked FSEND bill with
 * FSENDMX rows from it. The read methods run raw SQL through the inherited db object and shape the
 * rows for display. Master and detail edits go through the inherited Edit, and the OnBefor*
 * overrides plug into it: they refuse bills whose JZ is '1', give a new bill a DJBH from
 * GetNewKey, and copy that DJBH onto added detail rows. EditJS reads the bill's DM1, fetches a
 * debt amount with GetDebtMoney and reserves an FSEND key. Inside one transaction it then inserts
 * the header and a detail row for each requested item, with quantities chosen by gentype, drops
 * rows whose SL is not positive, and recomputes the header totals. The methods that change data
 * wrap their work in Logger and report the outcome through the shared Msg object.
 */
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// Uses db, Msg, Logger, Edit and GetDynamicList without qualification, so these come from
    /// ServiceBase&lt;PFJRD&gt; or its ancestors; they are the state that all methods below share.
    /// </summary>
    public class PFJRDService : ServiceBase<PFJRD>
    {
        /// <summary>
        /// 获取详细信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetails(RequestWrapper request)
        {
            // An ExpandoObject lets the result carry named members without a declared type;
            // DetailsOfReceipt and DetailsOfCost are assigned null so those keys still exist in
            // the result.
            dynamic data = new System.Dynamic.ExpandoObject();
            // GetDebtMoney reads request["dm1"] and request["fzxx"], and GetDetailsOfGoods reads
            // request["djbh"], so the request must carry all three.
            data.MainInfo = new { DebtMoney = GetDebtMoney(request) };
            data.DetailsOfGoods = GetDetailsOfGoods(request);
            data.DetailsOfReceipt = null;
            data.DetailsOfCost = null;
            return data;
        }

        /// <summary>
        /// Groups the bill's rows by product. Example: rows for SPDM A with SL 2, JE 20 and SL 3,
        /// JE 30, plus SPDM B with SL 1, JE 5, yield two OrderFirst items: A with SL 5, JE 50 and B
        /// with SL 1, JE 5, each holding its own raw rows.
        /// </summary>
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> firstList = new List<OrderFirst>();
            // The INNER JOINs drop any PFJRDMX row whose SPDM, GG1DM or GG2DM has no match in
            // SHANGPIN, GuiGe1 or GuiGe2. NOLOCK lets SQL Server read uncommitted rows. A null HH
            // reads as 0, and SL_2N is SL minus SL_2 with a null SL_2 taken as 0, e.g. SL 10 and
            // SL_2 null give 10.
            string sql = @"select PFJRDMX.DJBH, PFJRDMX.MIBH, Isnull(PFJRDMX.HH,0) as HH,PFJRDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PFJRDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PFJRDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PFJRDMX.CKJ, PFJRDMX.ZK, PFJRDMX.DJ, PFJRDMX.DJ_1, PFJRDMX.DJ_2, PFJRDMX.DJ_3,
                        PFJRDMX.SL, isnull(PFJRDMX.SL_1,0) AS SL_1, isnull(PFJRDMX.SL_2,0) AS SL_2,(PFJRDMX.SL-IsNull(PFJRDMX.SL_2, 0)) as SL_2N,
                        PFJRDMX.JE, PFJRDMX.BZJE,
                        PFJRDMX.BZ from PFJRDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PFJRDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PFJRDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PFJRDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PFJRDMX.DJBH = @0 
                        Order By PFJRDMX.HH,PFJRDMX.SPDM,PFJRDMX.GG1DM,PFJRDMX.GG2DM";
            var list  = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // Enumerable.GroupBy keeps groups in the order their keys first appear, so products
            // come out in the SQL order, which sorts by HH first.
            foreach (var grouping in from details in list
                                     group details by new { details.SPDM, details.SPMC, details.ZJF } into grouping
                                     select new
                                     {
                                         grouping.Key.SPDM,
                                         grouping.Key.SPMC,
                                         grouping.Key.ZJF,
                                         SL = grouping.Sum(details => details.SL),
                                         JE = grouping.Sum(details => details.JE)
                                     })
            {
                var item = new OrderFirst
                {
                    SPDM = grouping.SPDM,
                    SPMC = grouping.SPMC,
                    SL = grouping.SL,
                    JE = grouping.JE,
                    ZJF = grouping.ZJF,
                    Details = list.Where(details => details.SPDM.Equals(grouping.SPDM))
                    .OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList()
                };
                firstList.Add(item);
            }
            return firstList;
        }

        /// <summary>
        /// 获取单据明细分组(同种商品合并展示)
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // @0 is djbh and @1 is ckdm. Rows are summed per product and both GG codes. The EXISTS
            // clause keeps only combinations whose summed SL minus SL_2 is above zero: SL 10 with
            // SL_2 10 is dropped, while SL 10 with SL_2 4 stays with SL_2N 6. SLL counts the FSEND
            // rows linked through LXDJ with YS '0' and is the same on every row. SL_1N sums
            // FSENDMX.SL of linked FSEND bills with JZ '1', JS '0' and SP '0'. SL_3 and SL_3N sum
            // SPKCB SL and SL minus SL1 for warehouse @1 and KWDM '000'.
            string sql = @"SELECT DISTINCT PFJRDMX.DJBH,PFJRDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 AS PPDM,SHANGPIN.BYZD4 AS DLDM,
                        SHANGPIN.BYZD5 AS JJDM, SHANGPIN.FJSX1 AS SX1DM,SHANGPIN.FJSX2 AS SX2DM,SHANGPIN.FJSX3 AS SX3DM, SHANGPIN.FJSX4 AS SX4DM,SHANGPIN.FJSX5 AS SX5DM,
                        (SELECT COUNT(1) FROM FSEND WHERE LXDJ=@0 AND YS='0') AS SLL,
                        SHANGPIN.FJSX6 AS SX6DM,SHANGPIN.BYZD8, PFJRDMX.GG1DM,PFJRDMX.GG2DM, ISNULL(SUM(PFJRDMX.SL),0) AS SL,ISNULL(SUM(PFJRDMX.SL_1),0) AS SL_1,ISNULL(SUM(PFJRDMX.SL_2),0) AS SL_2,
                        ISNULL((SELECT SUM(FSENDMX.SL) FROM FSEND,FSENDMX WHERE FSEND.DJBH=FSENDMX.DJBH AND FSEND.JZ='1' AND FSEND.JS='0' AND FSEND.SP='0'  AND FSENDMX.SPDM=PFJRDMX.SPDM AND FSEND.LXDJ=@0 AND FSENDMX.GG1DM=PFJRDMX.GG1DM AND FSENDMX.GG2DM=PFJRDMX.GG2DM ),0) AS SL_1N,
                        ISNULL((SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM=PFJRDMX.SPDM AND SPKCB.GG1DM=PFJRDMX.GG1DM AND SPKCB.GG2DM=PFJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000'),0) AS SL_3, 
                        ISNULL((SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM=PFJRDMX.SPDM AND SPKCB.GG1DM=PFJRDMX.GG1DM AND SPKCB.GG2DM=PFJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM='000' ),0) AS SL_3N,
                        ISNULL(SUM(PFJRDMX.SL),0)-ISNULL(SUM(PFJRDMX.SL_2),0) as SL_2N  FROM PFJRDMX,SHANGPIN LEFT JOIN SHANGPIN_A ON SHANGPIN_A.SPDM=SHANGPIN.SPDM  WHERE PFJRDMX.SPDM=SHANGPIN.SPDM AND PFJRDMX.DJBH=@0 
                        AND EXISTS ( SELECT 1 FROM PFJRDMX  A WHERE DJBH=PFJRDMX.DJBH AND SPDM=PFJRDMX.SPDM AND GG1DM=PFJRDMX.GG1DM AND GG2DM=PFJRDMX.GG2DM AND DJBH=@0  GROUP BY SPDM,GG1DM,GG2DM HAVING ISNULL(SUM(SL),0)-ISNULL(SUM(SL_2),0)>0 ) 
                        GROUP BY PFJRDMX.DJBH,PFJRDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SHANGPIN.BYZD3 ,SHANGPIN.BYZD4 ,SHANGPIN.BYZD5, SHANGPIN.FJSX1,SHANGPIN.FJSX2,SHANGPIN.FJSX3,SHANGPIN.FJSX4,SHANGPIN.FJSX5,SHANGPIN.FJSX6,SHANGPIN.BYZD8,PFJRDMX.GG1DM,PFJRDMX.GG2DM 
                        ";
            // The rows come back as untyped objects, so their shape is set entirely by the column
            // aliases in the SQL.
            var list =  db.Sql(sql, request["djbh"], request["ckdm"]).QueryMany<object>();
            return list;
        }

        /// <summary>
        /// 获取备注信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic RequestByzd(JObject data)
        {
            // Looks the bill up by the upper-case "DJBH" key of data.
            var param = ParamQuery.Instance().Select("BYZD2").From("PFJRD")
                .AndWhere("DJBH", data.Value<string>("DJBH"));
            var byzd2 = GetDynamicList(param);
            // A null result is replaced by an empty list so that the Count check below cannot
            // fail.
            if (byzd2 == null)
                byzd2 = new List<object>();

            // Returns only the first matching row, or null when no row matches.
            return byzd2.Count > 0 ? byzd2[0] : null;
        }

        /// <summary>
        /// 保存备注信息
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int SaveByzd(JObject data)
        {
            int result = 0;
            // result is set inside the callback, so it stays 0 if the update never runs.
            Logger("批发销货单打印", () =>
            {
                // Here DJBH is read in upper case and byzd2 in lower case, unlike the other edit
                // methods, which use lower-case "djbh".
                var djbh = data.Value<string>("DJBH");
                string byzd2 = data.Value<string>("byzd2");
                string sql = "update PFJRD set BYZD2 = @0 where DJBH = @1";
                result = db.Sql(sql, byzd2, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// 保存打印状态
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditPrint(JObject data)
        {
            int result = 0;
            Logger("批发销货通知单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                // Adds to BYZD9 rather than overwriting it, and a null counts as 0: BYZD9 null
                // with count 2 gives 2, and a later count of 1 gives 3.
                string sql = "update PFJRD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// 删除通知单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic EditDelete(JObject data)
        {
            int result = 0;
            Logger("批发销货通知单删除", () =>
            {
                var djbh = data.Value<string>("djbh");
                // Both deletes run in one batch, the PFJRDMX rows first and then the PFJRD header,
                // matched on the same DJBH parameter.
                var sql = "delete from PFJRDMX where DJBH=@0;delete from PFJRD where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });
            return  result;
        }

        /// <summary>
        /// 编辑批发销货通知单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic Edit(JObject data)
        {
            #region sql构建
            // The master settings match PFJRD on DJBH. The detail settings match PFJRDMX on DJBH,
            // SPDM, GG1DM and GG2DM, so a detail row is identified by product plus both GG codes.
            // The ignore lists name fields such as SPMC, ZJF, GG1MC and GG2MC that
            // GetDetailsOfGoods takes from joined tables and not from PFJRDMX.
            string masterXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFJRD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,GLKWMC,GLCKMC,KWMC,PPMC'></columns>
                         </settings>";
            string detailXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFJRDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            RequestWrapper wrapperMaster = RequestWrapper.Instance().LoadSettingXmlString(masterXml);
            RequestWrapper wrapperDetail = RequestWrapper.Instance().LoadSettingXmlString(detailXml);
            #endregion

            // The int returned by Edit is not used; the outcome reaches the caller through Msg,
            // together with the DJBH read from data["form"].
            int result = Edit(wrapperMaster, wrapperDetail, data);
            var returnData = new { DJBH = data["form"].Value<string>("DJBH") };
            return GenRet.Msg(Msg, returnData);
        }

        /// <summary>
        /// 执行进货
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic EditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");//批发销货单号
            string qddm = data.Value<string>("qddm");//渠道代码
            string ckdm = data.Value<string>("ckdm");//单据仓库
            int gentype = data.Value<int>("gentype");//是否跟单
            string username = data.Value<string>("username");
            string FSENDBillNo;//销售订单单号
            // spArr is iterated dynamically below, and each element must expose SPDM, GG1DM and
            // GG2DM.
            var spList = data.Value<dynamic>("spArr");
            var sql = "SELECT DM1 FROM dbo.PFJRD WHERE DJBH = @0";
            // The DM1 of the source bill is handed to GetDebtMoney as dm1, which passes it on as
            // khdm.
            string dm1 = db.Sql(sql, djbh).QuerySingle<string>();
            var wrapper = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            // scqk is later stored in FSEND.JE_2 of the new header.
            decimal scqk = GetDebtMoney(wrapper);//设置额度
            // The FSEND key is reserved before any write; if it is already taken, the method
            // returns the error without touching the database.
            var tuple = this.GetNewKey("FA2", "FSEND");
            if (!tuple.Item1)
                return GenRet.Error(tuple.Item2);
            FSENDBillNo = tuple.Item2;
            Logger("进货订单执行", () =>
            {

                #region 构造销售单
                // The transaction begins inside the Logger callback. It is committed at the end of
                // that callback, and the second lambda, which receives the exception, rolls it
                // back.
                db.UseTransaction(true);
                // Copies the header from PFJRD and sets LXDJ to the source DJBH, the link the
                // later subqueries follow. DM2 is ckdm, JE_2 is scqk, ZDR is username, RQ is the
                // current date and RQ_4 the current date and time. Totals and the YS, JZ, JS and
                // SP flags start at 0.
                sql = @"INSERT INTO FSEND(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4, DM4_1,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4, DM4_1,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, DJBH AS LXDJ, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.PFJRD WHERE DJBH = @7";
                db.Sql(sql, FSENDBillNo, Grady.Utils.GDateTime.GetDate(), qddm, ckdm,
                    scqk, username, Grady.Utils.GDateTime.GetDateTime(), djbh).Execute();

                // This statement is reused once per item, with @1 written to SL and @2 to SL_1;
                // the other columns are copied from each PFJRDMX row that matches the product and
                // both GG codes.
                sql = @"INSERT INTO FSENDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, SL_3, CKJ, ZK, DJ, JE, BZJE, BZ)
                                      SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, ISNULL(@1,0) AS SL, 
                                      ISNULL(@2,0) AS SL_1, 0 AS SL_2, 0 AS SL_3, CKJ, ZK, DJ, JE, BZJE, BZ
                                      FROM PFJRDMX WHERE DJBH = @3 AND SPDM = @4 AND GG1DM = @5 AND GG2DM =@6";

                // This runs after the header insert in the same transaction, so the new FSEND row,
                // whose LXDJ is djbh, is itself found whenever the PFJRD row exists.
                string isdndjbh = @"SELECT TOP 1 1 A FROM FSEND WHERE LXDJ = @0";
                //判断该单据是否存在订单
                int isdngyz = db.Sql(isdndjbh, djbh).QuerySingle<int>();

                // A correlated subquery on PFJRDMX. It sums FSENDMX.SL for FSEND bills linked to
                // djbh with JZ '1', JS '0' and SP '0' and the same product and GG codes, so it is
                // only valid inside a query over PFJRDMX.
                string ysldgy = @"(SELECT SUM(FSENDMX.SL) FROM FSEND, FSENDMX WHERE FSEND.DJBH=FSENDMX.DJBH AND FSEND .JZ='1' AND FSEND.JS='0' AND FSEND.SP='0' AND FSENDMX.GG1DM = PFJRDMX.GG1DM AND FSENDMX.GG2DM = PFJRDMX.GG2DM AND FSEND.LXDJ = @0 AND FSENDMX.SPDM = PFJRDMX.SPDM )";
                //预算量(已预占)
                string yslyyz = @"(SELECT SUM(FSENDMX.SL) FROM FSEND, FSENDMX WHERE FSEND.DJBH=FSENDMX.DJBH AND FSEND .YS='1' AND FSEND.JS='0' AND FSEND.SP='0' AND FSENDMX.GG1DM = PFJRDMX.GG1DM AND FSENDMX.GG2DM = PFJRDMX.GG2DM AND FSEND.LXDJ = @0 AND FSENDMX.SPDM = PFJRDMX.SPDM )";
                //预算量判断条件
                isdndjbh = @"SELECT FLAG13 FROM MAIN2 WHERE ID='3'";
               
                // A FLAG13 of 1 in the MAIN2 row with ID '3' switches SL_3 to the YS '1' sum; the
                // new header has JZ and YS set to 0, so it adds to neither sum.
                int byzd2_3= db.Sql(isdndjbh).QuerySingle<int>();
                //判断是否预算量预占
                if (byzd2_3 == 1)
                {
                    ysldgy = yslyyz;
                }
                //查询是否存在数量信息，存在则用关联订单的数量，否则为0
                if (isdngyz == 0)
                {
                    ysldgy = "0";
                }
                string sl_3chazhi = "";
                // Builds the per-item SELECT. gentype 3 adds SL_4 as the SPKCB SL sum for
                // warehouse @1, and 4 adds the SL minus SL1 sum instead. Gentype 5 sets SL_4 to SL
                // minus SL_2 minus the YS '1' sum, whatever FLAG13 is, and 6 adds both that SL_4
                // and the SL minus SL1 stock as SL_5. Gentypes 0, 1, 2, 7, 8 and 9 select only the
                // base columns.
                switch (gentype)
                {
                    case 0:
                    case 1:
                    case 2:
                    case 8:
                    case 9:
                       sl_3chazhi = $"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2,{ysldgy} AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                    case 3:
                        sl_3chazhi = $"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2,{ysldgy} AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ ,(SELECT SUM(SPKCB.SL) FROM SPKCB WHERE SPKCB.SPDM = PFJRDMX.SPDM "
                            + " AND SPKCB.GG1DM = PFJRDMX.GG1DM AND SPKCB.GG2DM = PFJRDMX.GG2DM AND SPKCB.CKDM = @1 AND SPKCB.KWDM= '000') AS SL_4 ";
                        break;
                    case 4:
                        sl_3chazhi = $"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2,{ysldgy} AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = PFJRDMX.SPDM "
                            + " AND SPKCB.GG1DM = PFJRDMX.GG1DM AND SPKCB.GG2DM = PFJRDMX.GG2DM  AND SPKCB.CKDM=@1 AND SPKCB.KWDM = '000') AS SL_4 ";
                        break;
                    case 5:
                        sl_3chazhi = $"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2,{ysldgy} AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL({yslyyz},0) AS SL_4 ";
                        break;
                    case 6:
                        sl_3chazhi = $"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2,{ysldgy} AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ  ,ISNULL(SL,0)-ISNULL(SL_2,0)-ISNULL({yslyyz},0) AS SL_4  ,(SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB WHERE SPKCB.SPDM = PFJRDMX.SPDM "
                            + " AND SPKCB.GG1DM = PFJRDMX.GG1DM AND SPKCB.GG2DM = PFJRDMX.GG2DM  AND SPKCB.CKDM =@1 AND SPKCB.KWDM = '000') AS SL_5 ";
                        break;
                    case 7:
                        sl_3chazhi = $"SELECT SPDM,GG1DM,GG2DM,HH,SL,SL_1,SL_2,{ysldgy} AS SL_3,CKJ,ZK,DJ,DJ_1,DJ_2,DJ_3,JE,BYZD1,BYZD12,BYZD13,BYZD8,BZ";
                        break;
                }
                //删除
                var delSql = @"DELETE FROM FSENDMX WHERE DJBH = @0 AND ISNULL(SL, 0) <= 0";

                foreach (var sp in spList)
                {
                    string spdm = sp.SPDM;
                    string gg1dm = sp.GG1DM;
                    string gg2dm = sp.GG2DM;
                    // Parameters are bound by position: @0 djbh, @1 ckdm, which only the SPKCB
                    // subqueries use, and @2 to @4 the item's codes; ckdm is passed even when no
                    // subquery needs it.
                    string wcSql = sl_3chazhi + " FROM PFJRDMX WHERE DJBH = @0 AND SPDM = @2 AND GG1DM = @3 AND GG2DM = @4";
                    var tempsp = db.Sql(wcSql, djbh, ckdm, spdm, gg1dm, gg2dm).QuerySingle<dynamic>();
                    decimal wcSl_1 = 0;
                    decimal wcSl_2 = 0;
                    decimal kcsl = 0;
                    decimal sl_5 = 0;
                    decimal sl = tempsp.SL != null ? tempsp.SL : 0;
                    decimal sl_1 = tempsp.SL_1 != null ? tempsp.SL_1 : 0;
                    decimal sl_2 = tempsp.SL_2 != null ? tempsp.SL_2 : 0;
                    decimal sl_3 = tempsp.SL_3 != null ? tempsp.SL_3 : 0;
                    if (tempsp != null)
                    {
                        // Example: SL 10, SL_1 3, SL_2 4 and SL_3 2 give wcSl_1 7 and wcSl_2 4.
                        wcSl_1 = sl - sl_1;
                        wcSl_2 = sl - sl_2 - sl_3;
                    }
                    // gentype picks the SL and SL_1 values for the insert. Gentypes 0, 8 and 9
                    // insert nothing. Gentype 1 inserts wcSl_1 and wcSl_2, and 2 inserts wcSl_2
                    // twice. The remaining cases cap SL by a stock figure and keep SL_1 at wcSl_2.
                    switch (gentype)
                    {
                        case 0:
                        case 8:
                            break;
                        case 1:
                            db.Sql(sql, FSENDBillNo, wcSl_1, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 2:
                            db.Sql(sql, FSENDBillNo, wcSl_2, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 3:
                        case 4:
                            if (tempsp != null)
                            {
                                kcsl = tempsp.SL_4 != null ? tempsp.SL_4 : 0;
                            }
                            // SL becomes the smaller of wcSl_2 and SL_4: with wcSl_2 4 and SL_4 3
                            // the row gets SL 3 and SL_1 4; with SL_4 6 it gets SL 4.
                            if (wcSl_2 > kcsl)
                                db.Sql(sql, FSENDBillNo, kcsl, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            else
                                db.Sql(sql, FSENDBillNo, wcSl_2, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 5:
                            if (tempsp != null)
                            {
                                kcsl = tempsp.SL_4 != null ? tempsp.SL_4 : 0;
                            }
                            // Gentype 5 uses SL_4 as SL without comparing it to wcSl_2.
                            db.Sql(sql, FSENDBillNo, kcsl, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 6:
                            if (tempsp != null)
                            {
                                kcsl = tempsp.SL_4 != null ? tempsp.SL_4 : 0;
                                sl_5 = tempsp.SL_5 != null ? tempsp.SL_5 : 0;
                            }
                            // SL becomes the smaller of SL_4 and SL_5, e.g. SL_4 5 and SL_5 2 give
                            // SL 2.
                            if (kcsl > sl_5)
                                db.Sql(sql, FSENDBillNo, sl_5, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            else
                                db.Sql(sql, FSENDBillNo, kcsl, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 7:
                            // Stock for gentype 7 comes from fun_GetCommodityStocks for the
                            // warehouse and product, summing SL minus SL1 for the two GG codes; SL
                            // is then the smaller of wcSl_2 and that stock.
                            string stockSql = @"SELECT  ISNULL(SUM(SPKCB.SL - SPKCB.SL1), 0) SL FROM dbo.fun_GetCommodityStocks(@0, '000', @1, '1') SPKCB WHERE SPKCB.GG1DM = @2 AND SPKCB.GG2DM = @3";
                            int kcsl_2 = db.Sql(stockSql, ckdm, spdm, gg1dm, gg2dm).QuerySingle<int>();
                            //库存量
                            if (wcSl_2 > kcsl_2)
                                db.Sql(sql, FSENDBillNo, kcsl_2, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            else
                                db.Sql(sql, FSENDBillNo, wcSl_2, wcSl_2, djbh, spdm, gg1dm, gg2dm).Execute();
                            break;
                        case 9:
                            break;
                    }
                   

                }
                //删除空行
                db.Sql(delSql, FSENDBillNo).Execute();

                //更新金额总数
                sql = @"UPDATE FSEND SET SL=(SELECT ISNULL(SUM(SL), 0) FROM FSENDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM FSENDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM FSENDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM FSENDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM FSENDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                db.Sql(sql, FSENDBillNo).Execute();
                #endregion
                db.Commit();
                Msg.Set(MsgType.Success, "执行成功");                    
            },(e)=>
            {
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });
            // FSENDBillNo is returned whether the transaction committed or rolled back; Msg
            // carries which of the two happened.
            return GenRet.Msg(Msg, FSENDBillNo);
        }

        /// <summary>
        /// 校验是否已经审批通过进货单
        /// </summary>
        /// <param name="arg"></param>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // Any bill whose JZ is '1' is refused before anything else, with the error placed in
            // Msg by VerifyStatus.
            bool isTrue = this.VerifyStatus(arg);
            if (!isTrue)
                return false;
            // An existing bill returns true here without calling the base hook.
            if (!arg.formIsNew)
                return true;
            // A new bill gets a key made of FA1 and a number from the coding rule; YXRQ comes from
            // GDateTime.GetDate(30).
            var tuple = GetNewKey("FA1", "PFJRD");
            if (!tuple.Item1)
            {
                Msg.Set(MsgType.Error,tuple.Item2);
                return false;
            }
            arg.form["DJBH"] = tuple.Item2;
            arg.form["YXRQ"] = Grady.Utils.GDateTime.GetDate(30);
            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)
            {
                // Added rows take the form's DJBH, which for a new bill is the key
                // OnBeforEditMaster wrote, provided the master hook ran first.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// Joins the prefix to the next key from BillCodingRuleService and checks that DJBH is
        /// unused in tableName. If the service returns 0001 with prefix FA2, the key is FA20001,
        /// and a duplicate yields false and a message in Item2.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix,string tableName)
        {
            BillCodingRuleService bcrService = new BillCodingRuleService();
            string newKey = bcrService.GetNewKey(tableName);
            string djbh = string.Format("{0}{1}", prefix, newKey);
            string sql = $"select top 1 1 from {tableName} where DJBH = @0";
            int existRecord = db.Sql(sql, djbh).QuerySingle<int>();
            if (existRecord == 0)
                return Tuple.Create(true, djbh);
            return Tuple.Create(false, $"单号:{djbh}重复");        
        }

        /// <summary>
        /// 判断批发销货通知单是否已经通过审批
        /// </summary>
        private bool VerifyStatus(EditEventArgs arg)
        {
            // A null JZ counts as '0'. A form with no matching DJBH, such as a new bill, gives a
            // count of 0 and passes.
            var sql = "select count(1) from PFJRD where DJBH = @0 and Isnull(JZ,'0')='1'";
            var flag = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (flag > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审批不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取批发额度
        /// </summary>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            // Builds a new wrapper that carries dm1 as khdm plus fzxx, asks
            // YSYFService.GetDebtMoney with mode 1, and converts its DebtMoney member to decimal
            // with GConvert.ToDecimal.
            decimal DebtMoney = 0;
            YSYFService serviceBase = new YSYFService();
            RequestWrapper wrapper = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            wrapper.SetRequestData("fzxx", data["fzxx"]);
            dynamic SCQK = serviceBase.GetDebtMoney(wrapper, 1);//当前欠款
            DebtMoney = GConvert.ToDecimal(SCQK.DebtMoney);//当前欠款
            return DebtMoney;
        }
    }
}
