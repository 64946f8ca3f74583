/*
 * Serves wholesale sales reports over the VW_PFXHMX view: a line-level detail list, totals per
 * product, per customer and per salesperson, and totals per product and first spec with generated
 * size columns. Each action loads an XML settings string that sets the select list, joins, default
 * order and the request fields that can filter. It turns the request into a ParamQuery, then adds
 * permission EXISTS clauses keyed on usercode, a channel filter, GROUP BY and summary expressions.
 * PFXHDService runs the paged query, and the product actions then fill DJ row by row.
 * CheckArgumentForPFReport gates four of the five actions.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Http;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using API.Web.Models;

namespace API.Web.Controllers
{
    /// <summary>
    /// 批发报表处理接口
    /// </summary>
    public class PFReportApiController : ApiController
    {
        /// <summary>
        /// Returns one row per document line and product, with SL and JE summed over the view's
        /// rows. Fails early with the checker's message when a required parameter is absent.
        /// </summary>
        public object GetByDetails(RequestWrapper request)
        {
            Tuple<bool, string> ret = CheckArgumentForPFReport(request);
            if (!ret.Item1) return GenRet.Error(ret.Item2);
            // Each where field listed here can be matched from the request by that name. With
            // defaultIgnoreEmpty true, a parameter the client leaves empty adds no condition. A.rq
            // uses daterange and A.zdr and A.zy use like, while the rest use equality. WITH
            // (NOLOCK) lets SQL Server read the view without taking shared locks.
            string setString = @"<settings defaultOrderBy='A.RQ,A.DJBH Desc,ShangPin.SPDM'>
                           <select>
                               A.DJLX,A.RQ,A.DJBH,KEHU.KHMC,CANGKU.CKMC,SHANGPIN.SPDM,SHANGPIN.SPMC,
                               A.CKJ,A.ZK,A.DJ,SUM(A.SL) AS SL,SUM(A.JE) AS JE,A.ZDR,A.ZY,A.BZ 
                           </select>
                            <from>
                                VW_PFXHMX AS A WITH (NOLOCK)
                                INNER JOIN KEHU ON KEHU.KHDM = A.DM1
                                INNER JOIN CANGKU ON CANGKU.CKDM = A.DM2
                                INNER JOIN ShangPin ON ShangPin.SPDM = A.SPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.dm1' cp='equal'></field>
                                <field name='A.spdm' cp='equal'></field>
                                <field name='A.djlx' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                                <field name='A.sh' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                                <field name='A.zy' cp='like' ></field>
                            </where>
                        </settings>";
            // The settings must be loaded before ToParamQuery, because the query object is built
            // from them. Every AndWhere, GroupBy and Summary call below then extends that object.
            request.LoadSettingXmlString(setString);
            ParamQuery paramQuery = request.ToParamQuery();
            //其他参数
            //区域无权限
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                // Empty field and value arguments make AndWhere take the raw condition from the
                // lambda instead of a field comparison. It keeps only customers whose KEHU.QYDM is
                // one of the user's regions in USERQY. Only the exact value "0" restricts; "1" or
                // any other non-empty value leaves all regions visible.
                paramQuery.AndWhere("", "", cp =>
                    string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' " +
                                  "and USERQY.QYDM=KEHU.QYDM)", EscapeSql(request["usercode"])));

            }
            //渠道
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                // The channel is also declared as a where field, and this call adds A.QDDM = qddm
                // explicitly. Because the checker requires qddm, this branch always runs for the
                // checked actions.
                paramQuery.AndWhere("A.QDDM", request["qddm"]);
            }

            //客户无权限
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                // Limits rows to customers linked to the user in USERKH, matched on A.DM1. As in
                // the region clause, usercode passes through EscapeSql before it goes inside the
                // quoted literal.
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' " +
                          "and USERKH.KHDM=A.DM1)", EscapeSql(request["usercode"])));
            }
            //仓库无权限
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                // Limits rows to warehouses the user may analyse in USERTJCK, matched on A.DM2.
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' " +
                          "and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
            }
            // The GROUP BY list has to name every non-aggregated column in the select above.
            // Otherwise SQL Server rejects the statement, so both lists must change together.
            paramQuery.GroupBy("A.DJLX,A.RQ,A.DJBH,KEHU.KHMC,CANGKU.CKMC,SHANGPIN.SPDM,SHANGPIN.SPMC,A.CKJ,A.ZK,A.DJ,A.ZDR,A.ZY,A.BZ");
            // isnull turns a NULL sum over zero rows into 0. The names SL and JE refer to the
            // aliases in the select list.
            paramQuery.Summary("isnull(sum(SL),0) SL,isnull(sum(JE),0) JE");

            var xhdService = new PFXHDService();
            // The result is dynamic; the product actions below rely on it exposing a rows
            // collection.
            dynamic data = xhdService.GetDynamicListWithPaging(paramQuery);
            return GenRet.Success("按明细查询", data);
        }


        /// <summary>
        /// Totals quantity and amount per product and adds a reference price, CKJ, plus reference
        /// amount, CKJE = price × quantity. The price column comes from the request.
        /// </summary>
        public object GetSummaryByGoods(RequestWrapper request)
        {
            Tuple<bool, string> ret = CheckArgumentForPFReport(request);
            if (ret.Item1)
            {

                // DJ is selected as the constant 0 and only acts as a slot; it is overwritten
                // after the query runs.
                var setString = @"<settings defaultOrderBy='ShangPin.SPDM'>
                           <select>
                               SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,SHANGPIN.DWMC,
                               SHANGPIN.BZSJ AS CKJ,SUM(SHANGPIN.BZSJ * SL) AS CKJE,SUM(A.SL) AS SL,SUM(A.JE) AS JE,0 AS DJ
                           </select>
                            <from>
                                VW_PFXHMX AS A WITH (NOLOCK)
                                INNER JOIN KEHU ON A.DM1 = KEHU.KHDM 
                                INNER JOIN ShangPin ON ShangPin.SPDM = A.SPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.dm1' cp='equal'></field>
                                <field name='A.spdm' cp='equal'></field>
                                <field name='A.djlx' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                                <field name='A.sh' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                            </where>
                        </settings>";
                request.LoadSettingXmlString(setString);
                ParamQuery paramQuery = request.ToParamQuery();
                //其他参数
                var ckj = request["ckj"] ?? "BZSJ";//参考价
                // The reference price column name ends up in raw SQL, so only word characters are
                // accepted. For example, "ZJJ" passes, while "ZJJ,1" or an empty string falls back
                // to BZSJ.
                if (!Regex.IsMatch(ckj, @"^\w+$")) ckj = "BZSJ";
                //导读查询问题:如果参考价指定ZJJ,需要转换为SHANGPIN.ZJJ
                paramQuery.GetData().Select = paramQuery.GetData().Select.Replace("BZSJ", ckj);


                //区域无权限
                if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
                {
                    paramQuery.AndWhere("", "", cp =>
                        string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' " +
                                      "and USERQY.QYDM=KEHU.QYDM)", EscapeSql(request["usercode"])));

                }
                //渠道
                if (!ValidateHelper.IsNull(request["qddm"]))
                {
                    paramQuery.AndWhere("A.QDDM", request["qddm"]);
                }

                //客户无权限
                if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
                {
                    paramQuery.AndWhere("", "", cp =>
                    string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' " +
                              "and USERKH.KHDM=A.DM1)", EscapeSql(request["usercode"])));
                }
                //仓库无权限
                if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
                {
                    paramQuery.AndWhere("", "", cp =>
                    string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' " +
                              "and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
                }
                // The group key appends the same SHANGPIN column chosen for ckj. It must stay in
                // step with the replaced select text, or CKJ would be a non-grouped column.
                paramQuery.GroupBy("SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,SHANGPIN.DWMC,SHANGPIN." + ckj);
                // CKJE joins SL and JE in the summary here, since this select produces a reference
                // amount.
                paramQuery.Summary("isnull(sum(SL),0) SL,isnull(sum(JE),0) JE,isnull(sum(CKJE),0) CKJE");

                var xhdService = new PFXHDService();
                dynamic rowsData = xhdService.GetDynamicListWithPaging(paramQuery);
                foreach (dynamic data in rowsData.rows)//计算单价
                {
                    // The per-row price is JE / SL, passed through GConvert.ToDecimal with 2. A
                    // zero quantity gives 0 instead of dividing by zero. For example, JE 250 and
                    // SL 4 give 62.5.
                    data.DJ = data.SL == 0 ? 0 : GConvert.ToDecimal(GConvert.To<decimal>(data.JE) / GConvert.To<decimal>(data.SL), 2);
                }
                return GenRet.Success("按商品汇总", rowsData);
            }
            else
            {
                return GenRet.Error(ret.Item2);
            }
        }

        /// <summary>
        /// Gives one row per customer (A.DM1), split into shipments (DJLX '8') and returns (DJLX
        /// '9'), plus overall totals. With no sort from the client, rows are ordered by total
        /// amount, largest first.
        /// </summary>
        public object GetSummaryByCustomer(RequestWrapper request)
        {
            Tuple<bool, string> ret = CheckArgumentForPFReport(request);
            if (!ret.Item1) return GenRet.Error(ret.Item2);
            // Return rows are summed with the sign flipped, so a row with SL -2 adds 2 to THSL. SL
            // and JE still total all document types as stored. ZRJE is selected but has no entry
            // in the summary.
            string setString = @"<settings defaultOrderBy='Sum(A.JE) DESC'>
                           <select>
                               A.DM1,KeHu.KHMC,
                               SUM(CASE WHEN A.DJLX='8' THEN A.SL ELSE 0 END ) AS FHSL,
                               SUM(CASE WHEN A.DJLX='8' THEN A.JE ELSE 0 END ) AS FHJE,
                               SUM(CASE WHEN A.DJLX='9' THEN -A.SL ELSE 0 END ) AS THSL,
                               SUM(CASE WHEN A.DJLX='9' THEN -A.JE ELSE 0 END ) AS THJE,
                               SUM(A.SL) AS SL,
                               SUM(A.JE ) AS JE,
                                SUM(A.ZRJE ) AS ZRJE
                           </select>
                            <from>
                                VW_PFXHMX AS A WITH (NOLOCK)
                                INNER JOIN dbo.KeHu ON A.DM1 = KeHu.KHDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.dm1' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.djlx' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.sh' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setString);
            ParamQuery paramQuery = request.ToParamQuery();
            //其他参数
            //区域无权限
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                    string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' " +
                                  "and USERQY.QYDM=KEHU.QYDM)", EscapeSql(request["usercode"])));

            }
            //渠道
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                paramQuery.AndWhere("A.QDDM", request["qddm"]);
            }

            //客户无权限
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' " +
                          "and USERKH.KHDM=A.DM1)", EscapeSql(request["usercode"])));
            }
            //仓库无权限
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' " +
                          "and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
            }
            // Only the customer code and name are grouped. Every other select column is an
            // aggregate.
            paramQuery.GroupBy("A.DM1,KeHu.KHMC");
            paramQuery.Summary("isnull(sum(FHSL),0) FHSL,isnull(sum(FHJE),0) FHJE,isnull(sum(THSL),0) THSL,isnull(sum(THJE),0) THJE,isnull(sum(SL),0) SL,isnull(sum(JE),0) JE");

            var xhdService = new PFXHDService();
            dynamic data = xhdService.GetDynamicListWithPaging(paramQuery);
            return GenRet.Success("按客户汇总", data);
        }

        /// <summary>
        /// Same shipment and return split as the customer report, but grouped by A.YGDM. The LEFT
        /// JOIN keeps lines with no matching YuanGong row, and these show a null YGMC.
        /// </summary>
        public object GetSummaryBySalesMan(RequestWrapper request)
        {
            Tuple<bool, string> ret = CheckArgumentForPFReport(request);
            if (!ret.Item1) return GenRet.Error(ret.Item2);
            string setString = @"<settings defaultOrderBy='Sum(A.JE) DESC'>
                           <select>
                               A.YGDM,YuanGong.YGMC,
                               SUM(CASE WHEN A.DJLX='8' THEN A.SL ELSE 0 END ) AS FHSL,
                               SUM(CASE WHEN A.DJLX='8' THEN A.JE ELSE 0 END ) AS FHJE,
                               SUM(CASE WHEN A.DJLX='9' THEN -A.SL ELSE 0 END ) AS THSL,
                               SUM(CASE WHEN A.DJLX='9' THEN -A.JE ELSE 0 END ) AS THJE,
                               SUM(A.SL) AS SL,
                               SUM(A.JE ) AS JE
                           </select>
                            <from>
                                VW_PFXHMX AS A WITH (NOLOCK)
                                LEFT JOIN YuanGong ON A.YGDM = YuanGong.YGDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.djlx' cp='equal'></field>
                                <field name='A.sh' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                            </where>
                        </settings>";
            // This query joins no KEHU table, so only the channel and warehouse restrictions are
            // applied here. The region and customer clauses would refer to KEHU or customer data.
            request.LoadSettingXmlString(setString);
            ParamQuery paramQuery = request.ToParamQuery();
            //其他参数
            //渠道
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                paramQuery.AndWhere("A.QDDM", request["qddm"]);
            }
            //仓库无权限
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' " +
                          "and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
            }
            paramQuery.GroupBy("A.YGDM,YuanGong.YGMC");
            paramQuery.Summary("isnull(sum(FHSL),0) FHSL,isnull(sum(FHJE),0) FHJE,isnull(sum(THSL),0) THSL,isnull(sum(THJE),0) THJE,isnull(sum(SL),0) SL,isnull(sum(JE),0) JE");

            var xhdService = new PFXHDService();
            dynamic data = xhdService.GetDynamicListWithPaging(paramQuery);
            return GenRet.Success("按店员汇总", data);
        }

        /// <summary>
        /// Extends the product summary with a split by A.GG1DM and its GUIGe1 name, plus one
        /// quantity column per size. Both INNER JOINs on GUIGe1 and GUIGe2 drop lines whose spec
        /// codes have no match.
        /// </summary>
        public object GetSummaryByExtend(RequestWrapper request)
        {
            /* GetSummaryByGoods加上Size内容*/
            var setString = @"<settings defaultOrderBy='SHANGPIN.SPDM,A.GG1DM'>
                           <select>
                               SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,SHANGPIN.DWMC,A.GG1DM,GUIGe1.GGMC AS GG1MC,WZCOL,
                               SHANGPIN.BZSJ AS CKJ,SUM(SHANGPIN.BZSJ * SL) AS CKJE,SUM(A.SL) AS SL,SUM(A.JE) AS JE,0 AS DJ
                           </select>
                            <from>
                                VW_PFXHMX AS A WITH (NOLOCK) 
                                INNER JOIN KEHU ON A.DM1 = KEHU.KHDM 
                                INNER JOIN SHANGPIN WITH (NOLOCK) ON A.SPDM=SHANGPIN.SPDM 
                                INNER JOIN dbo.GUIGe1 ON A.GG1DM=GUIGe1.GGDM 
                                INNER JOIN dbo.GUIGe2 ON A.GG2DM=GUIGe2.GGDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm1' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.spdm' cp='equal'></field>
                                <field name='A.djxz' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                                <field name='A.ys' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                            </where>
                        </settings>";
            // WZCOL in the select text is a marker, not a column. It is replaced below, after the
            // settings are loaded and the query is built.
            request.LoadSettingXmlString(setString);
            ParamQuery paramQuery = request.ToParamQuery();
            //其他参数
            //区域无权限
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                    string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' " +
                                  "and USERQY.QYDM=KEHU.QYDM)", EscapeSql(request["usercode"])));

            }
            //渠道
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                paramQuery.AndWhere("A.QDDM", request["qddm"]);
            }

            //客户无权限
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' " +
                          "and USERKH.KHDM=A.DM1)", EscapeSql(request["usercode"])));
            }
            //仓库无权限
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                paramQuery.AndWhere("", "", cp =>
                string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' " +
                          "and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
            }

            // The same column-name check as the product summary. The replacement applies to the
            // select only, so it runs after the where clauses without affecting them.
            var ckj = request["ckj"] ?? "BZSJ"; //参考价
            if (!Regex.IsMatch(ckj, @"^\w+$")) ckj = "BZSJ";
            //导读查询问题:如果参考价指定ZJJ,需要转换为SHANGPIN.ZJJ
            paramQuery.GetData().Select = paramQuery.GetData().Select.Replace("BZSJ", ckj);

            var sizeService = new SizeService();
            // SizeService supplies the column count. GenSql builds a select fragment from it, the
            // alias A, the quantity column SL and the prefix Col_.
            var maxCol = sizeService.GetMaxCol();
            var sql = sizeService.GenSql(maxCol, "A", "SL", "Col_");
            // The comma before WZCOL is replaced along with the marker, so the fragment from
            // GenSql has to carry its own leading separator to keep the select list valid.
            paramQuery.GetData().Select = paramQuery.GetData().Select.Replace(",WZCOL", sql);

            /* 尺间商品与普通商品主要区别在于尺间战商品组合按  SPDM,GG1DM分组 颜色用隐含列来实现 */
            paramQuery.GroupBy("SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,SHANGPIN.DWMC,A.GG1DM,GUIGe1.GGMC,SHANGPIN." + ckj);
            // The size columns are not summarised; only SL, JE and CKJE get totals.
            paramQuery.Summary("isnull(sum(SL),0) SL,isnull(sum(JE),0) JE,isnull(sum(CKJE),0) CKJE");

            var xhdService = new PFXHDService();
            dynamic rowsData = xhdService.GetDynamicListWithPaging(paramQuery);
            foreach (dynamic data in rowsData.rows)//计算单价
            {
                // Fills DJ the same way as the product summary, so each product and spec row shows
                // JE / SL, or 0 when the quantity is zero.
                data.DJ = data.SL == 0 ? 0 : GConvert.ToDecimal(GConvert.To<decimal>(data.JE) / GConvert.To<decimal>(data.SL), 2);
            }
            return GenRet.Success("扩展统计", rowsData);
        }

        /// <summary>
        /// 检查客户端传入的参数是否完整
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Tuple<bool, string> CheckArgumentForPFReport(RequestWrapper request)
        {
            //检查所需参数并设置默认值
            var allareas = request["allareas"];
            var qddm = request["qddm"];
            var stocksbrowseanalyse = request["stocksbrowseanalyse"];
            var allcustomers = request["allcustomers"];
            var usercode = request["usercode"];
            // Checks run in a fixed order and the first missing one is reported alone. A null or
            // empty value counts as missing, while "0" is present, which lets the restriction
            // flags be sent as "0".
            if (string.IsNullOrEmpty(allareas)) return Tuple.Create(false, "对不起,缺少参数allareas");
            if (string.IsNullOrEmpty(qddm)) return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(stocksbrowseanalyse)) return Tuple.Create(false, "对不起,缺少参数stocksbrowseanalyse");
            if (string.IsNullOrEmpty(allcustomers)) return Tuple.Create(false, "对不起,缺少参数allcustomers");
            if (string.IsNullOrEmpty(usercode)) return Tuple.Create(false, "对不起,缺少参数usercode");
            // The empty message is ignored by callers whenever Item1 is true.
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside the surrounding '{0}' literal:
        /// O'Neil becomes O''Neil. Null stays null, and string.Format writes a null argument as an
        /// empty string, giving USERID=''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }

}
