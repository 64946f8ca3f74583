/*
 * Serves Web API report endpoints. Each one checks its request parameters, builds SQL through
 * RequestWrapper setting XML and ParamQuery, and returns the service's paged result wrapped by
 * GenRet. The two stock reports and the by-product sales report build their query in two stages.
 * The first settings XML produces a grouped query, which is formatted into a derived table aliased
 * A. A second settings XML then builds a new ParamQuery from the same request, and that table is
 * spliced into its FROM in place of the TempTable placeholder. Per-user restrictions are appended
 * as raw EXISTS clauses that carry the user code through EscapeSql. The account, cash-flow, bill
 * and plan endpoints hand the whole request to a service, and private CheckArgument helpers return
 * a (success, message) tuple that callers turn into GenRet.Error.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Grady.Core;
using Grady.Data;
using System.Data;
using API.Web.Models;
using Newtonsoft.Json;
using Grady.Utils;


namespace API.Web.Controllers
{
    /// <summary>
    /// Controller whose public methods each take a RequestWrapper, read parameters by key, and
    /// return either a GenRet envelope or, in GetBillInfo, the service result itself.
    /// </summary>
    public class ReportApiController : ApiController
    {

        /// <summary>
        /// 库存/汇总统计
        /// </summary>
        /// <param name="request">
        /// qddm：渠道代码,必填
        /// jjdm：结合代码,必填 左边加[  ]
        /// dldm：大类代码，支持左边加[ ],必填 
        /// ppdm：品牌代码，支持左边加[ ],必填
        /// spdm：商品代码，支持左边加[ ],必填
        /// ckdm:仓库代码,必填
        /// qrrq:确认日期，必填
        /// qr:是否只是确认数据,1,代表是，0，代表导出确认并且未确认的数据,必填
        /// zerokcflag：空库存标志,1,代表是，0，代表全库存,必填
        /// stocksbrowseanalyse: 是否查看全部仓库的库存,1,代表是，0，代表否,必填
        /// usercode: 用户代码
        /// </param>
        public object GetSPKCHZTJ(RequestWrapper request)
        {
            // Validation runs before any SQL is assembled; a false first item returns GenRet.Error
            // with the tuple's message and nothing is queried.
            var checkArgument = CheckArgumentForGetSPKCHZTJ(request);
            if (!checkArgument.Item1) return GenRet.Error(checkArgument.Item2);
            // 先拼一个A数据集合
            string settingxmldata = @"<settings defaultOrderBy='A.SPDM'>
                            <select>
                                 A.CKDM,CANGKU.CKMC,A.SPDM,SUM(A.SL) AS SL
                            </select>
                            <from>
                                 VW_CKJXCMX A WITH (NOLOCK) 
                                 INNER JOIN CANGKU on A.CKDM = CANGKU.CKDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                                <field name='CANGKU.qddm' cp='equal'></field>
                                <field name='A.ckdm' cp='equal'></field>
                                <field name='A.qrrq' cp='lessequal'></field>
                                <field name='A.qr' cp='greaterequal'></field>
                                <field name='A.spdm' cp='equal'></field>
                            </where>
                        </settings>";
            // The where fields map request keys to columns: qrrq uses lessequal, so every movement
            // up to the confirm date is summed into the balance, and qr uses greaterequal rather
            // than equality.
            request.LoadSettingXmlString(settingxmldata);
            ParamQuery paramquery = request.ToParamQuery();
            // Only the value "0" restricts warehouses; "1" or any other value adds no warehouse
            // filter, and the validator has already required the key to be present.
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                // The lambda ignores its argument and returns a fixed EXISTS clause, correlated on
                // A.CKDM, that keeps warehouses linked to usercode in USERTJCK; the user code is
                // passed through EscapeSql before being placed inside quotes.
                paramquery.AndWhere("", "",
                    data =>
                        $"Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{EscapeSql(request["usercode"])}' and USERTJCK.CKDM=A.CKDM)");
            }
            // Grouping by the three non-aggregate select columns yields one SUM(A.SL) per
            // warehouse and product. The pieces are then read back from GetData and formatted into
            // text like "(select A.CKDM,CANGKU.CKMC,A.SPDM,SUM(A.SL) AS SL from VW_CKJXCMX A ...
            // where ... group by A.CKDM,CANGKU.CKMC,A.SPDM) as A", with no ORDER BY, so
            // defaultOrderBy from this first XML does not reach the final query.
            paramquery.GroupBy("A.CKDM,CANGKU.CKMC,A.SPDM");
            // 子查询条件
            var tempsql = string.Format("(select {0} from {1} where {2} group by {3}) as A", paramquery.GetData().Select,
                paramquery.GetData().From, paramquery.GetData().WhereSql, paramquery.GetData().GroupBy);

            // 再拼一个主数据集合
            settingxmldata = @"<settings defaultOrderBy='A.SPDM'>
                            <select>
                                 A.CKDM,A.CKMC,SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,
                                 PINPAI.PPMC,DALEI.DLMC,JIJIE.JJMC,SHANGPIN.BYZD8 AS SPNF,FJSX1.SXMC AS SXMC1,
                                 A.SL
                            </select>
                            <from>
                                 TempTable
                                 INNER JOIN SHANGPIN WITH (NOLOCK) ON A.SPDM=SHANGPIN.SPDM 
                                 INNER JOIN dbo.PINPAI ON PINPAI.PPDM=SHANGPIN.BYZD3 
                                 INNER JOIN dbo.DALEI ON DALEI.DLDM=SHANGPIN.BYZD4 
                                 INNER JOIN dbo.JIJIE ON JIJIE.JJDM=SHANGPIN.BYZD5 
                                 INNER JOIN dbo.FJSX1 ON FJSX1.SXDM=SHANGPIN.FJSX1
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                                    <field name='SHANGPIN.byzd3' cp='equal'></field>
                                    <field name='SHANGPIN.byzd4' cp='equal'></field>
                                    <field name='SHANGPIN.byzd5' cp='equal'></field>
                                    <field name='SHANGPIN.byzd8' cp='equal'></field>
                                    <field name='SHANGPIN.fjsx1' cp='equal'></field>
                            </where>
                        </settings>";
            // The same request is reused, so its byzd3, byzd4, byzd5, byzd8 and fjsx1 values now
            // filter the outer query against SHANGPIN columns.
            request.LoadSettingXmlString(settingxmldata);
            // The variable now holds a fresh ParamQuery; the EXISTS filter and grouping from the
            // first stage survive only inside the tempsql text.
            paramquery = request.ToParamQuery();
            // The TempTable placeholder becomes the derived table, so the outer columns A.CKDM,
            // A.CKMC and A.SL resolve to the subquery's output columns (CANGKU.CKMC comes out as
            // CKMC).
            paramquery.GetData().From = paramquery.GetData().From.Replace("TempTable", tempsql);
            // With zerokcflag "1", rows whose summed quantity is exactly zero are dropped, while
            // negative balances are kept; SL here is the subquery's column.
            if (!ValidateHelper.IsNull(request["zerokcflag"]) && request["zerokcflag"] == "1")
            {
                paramquery.AndWhere("", "", cp => "SL<>0");
            }
            // The summary totals SL over all matching rows, not just the current page, and isnull
            // makes the total 0 when nothing matches.
            paramquery.Summary("isnull(sum(SL),0) SL");
            var service = new SPKCHZTJService();
            // The service runs the assembled query with paging; its result, including rows and the
            // summary, goes back unchanged inside GenRet.Success.
            var result = service.GetDynamicListWithPaging(paramquery);
            return GenRet.Success("商品库存汇总统计", result);
        }

        /// <summary>
        /// 库存/汇总扩展统计
        /// </summary>
        /// <param name="request">
        /// qddm：渠道代码,必填
        /// jjdm：结合代码,必填 左边加[  ]
        /// dldm：大类代码，支持左边加[ ],必填 
        /// ppdm：品牌代码，支持左边加[ ],必填
        /// spdm：商品代码，支持左边加[ ],必填
        /// ckdm:仓库代码,必填
        /// qrrq:确认日期，必填
        /// qr:是否只是确认数据,1,代表是，0，代表导出确认并且未确认的数据,必填
        /// zerokcflag：空库存标志,1,代表是，0，代表全库存,必填
        /// stocksbrowseanalyse: 是否查看全部仓库的库存,1,代表是，0，代表否,必填
        /// usercode: 用户代码
        /// </param>
        public object GetSPKCHZTJOfKZ(RequestWrapper request)
        {
            // Shares the validator of GetSPKCHZTJ, so the same three keys are required.
            var checkArgument = CheckArgumentForGetSPKCHZTJ(request);
            if (!checkArgument.Item1) return GenRet.Error(checkArgument.Item2);
            // 先拼一个A数据集合
            string settingxmldata = @"<settings defaultOrderBy='A.SPDM'>
                            <select>
                                 A.CKDM,CANGKU.CKMC,A.SPDM,A.GG1DM,A.GG2DM,SUM(SL) AS SL
                            </select>
                            <from>
                                 VW_CKJXCMX A WITH (NOLOCK) 
                                 INNER JOIN CANGKU on A.CKDM = CANGKU.CKDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                                <field name='CANGKU.qddm' cp='equal'></field>
                                <field name='A.ckdm' cp='equal'></field>
                                <field name='A.qrrq' cp='lessequal'></field>
                                <field name='A.qr' cp='greaterequal'></field>
                                <field name='A.spdm' cp='equal'></field>
                            </where>
                        </settings>";
            // This first stage differs from the plain report only in also selecting and grouping
            // GG1DM and GG2DM, so each warehouse, product and size-spec pair gets its own
            // quantity.
            request.LoadSettingXmlString(settingxmldata);
            ParamQuery paramquery = request.ToParamQuery();
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                paramquery.AndWhere("", "",
                    data =>
                        $"Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{EscapeSql(request["usercode"])}' and USERTJCK.CKDM=A.CKDM)");
            }
            // Grouping must list every non-aggregate column of the inner select; adding GG1DM and
            // GG2DM here is what splits quantities by spec before the outer query regroups them.
            paramquery.GroupBy("A.CKDM,CANGKU.CKMC,A.SPDM,A.GG1DM,A.GG2DM");
            // 子查询条件
            var tempsql = string.Format("(select {0} from {1} where {2} group by {3}) as A", paramquery.GetData().Select,
                paramquery.GetData().From, paramquery.GetData().WhereSql, paramquery.GetData().GroupBy);

            // 再拼一个主数据集合
            settingxmldata = @"<settings defaultOrderBy='SHANGPIN.SPDM'>
                            <select>
                                 A.CKDM,A.CKMC,SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,GUIGe1.GGDM AS GG1DM,GUIGe1.GGMC AS GG1MC,SUM(A.SL) AS SL,WZCOL,
                                 PINPAI.PPMC,DALEI.DLMC,JIJIE.JJMC,SHANGPIN.BYZD8 AS SPNF,FJSX1.SXMC AS SXMC1
                            </select>
                            <from>
                                 TempTable
                                 INNER JOIN SHANGPIN WITH (NOLOCK) ON A.SPDM=SHANGPIN.SPDM 
                                 INNER JOIN dbo.GUIGe1 ON GUIGe1.GGDM = A.GG1DM 
                                 INNER JOIN dbo.GUIGe2 ON GUIGe2.GGDM = A.GG2DM 
                                 INNER JOIN dbo.PINPAI ON PINPAI.PPDM=SHANGPIN.BYZD3 
                                 INNER JOIN dbo.DALEI ON DALEI.DLDM=SHANGPIN.BYZD4 
                                 INNER JOIN dbo.JIJIE ON JIJIE.JJDM=SHANGPIN.BYZD5 
                                 INNER JOIN dbo.FJSX1 ON FJSX1.SXDM=SHANGPIN.FJSX1
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                                    <field name='SHANGPIN.byzd3' cp='equal'></field>
                                    <field name='SHANGPIN.byzd4' cp='equal'></field>
                                    <field name='SHANGPIN.byzd5' cp='equal'></field>
                                    <field name='SHANGPIN.fjsx1' cp='equal'></field>
                            </where>
                        </settings>";
            // The outer select carries a WZCOL placeholder and SUM(A.SL), so this stage aggregates
            // again instead of just joining.
            request.LoadSettingXmlString(settingxmldata);
            paramquery = request.ToParamQuery();
            var sizeservice = new SizeService();
            // The column count from GetMaxCol is shared by GenSql and GenSumSql, so the per-column
            // select expressions and their summary sums cover the same Col_ columns.
            var maxnumber = sizeservice.GetMaxCol();
            var colsqlselect = sizeservice.GenSql(maxnumber, "A", "SL", "Col_");
            // The replacement removes ",WZCOL" including its comma, so the generated fragment has
            // to supply its own leading separator for the select list to stay valid.
            paramquery.GetData().Select = paramquery.GetData().Select.Replace(",WZCOL", colsqlselect);
            // The derived table from the first stage replaces TempTable; the GUIGe1 and GUIGe2
            // inner joins drop any subquery row whose spec codes have no match.
            paramquery.GetData().From = paramquery.GetData().From.Replace("TempTable", tempsql);
            // GUIGe2 is not in this grouping, so rows that differ only in GG2DM collapse: two
            // inner rows with GG1DM X and quantities 3 and 4 become one row with SL 7.
            paramquery.GroupBy(
                "A.CKDM,A.CKMC,SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,GUIGe1.GGDM,GUIGe1.GGMC,PINPAI.PPMC,DALEI.DLMC,JIJIE.JJMC,SHANGPIN.BYZD8,FJSX1.SXMC");
            if (!ValidateHelper.IsNull(request["zerokcflag"]) && request["zerokcflag"] == "1")
            {
                // Here the zero filter is a HAVING on SUM(A.SL) > 0, so negative totals are
                // removed as well as zeros, unlike the SL<>0 test in the plain report.
                paramquery.Having("SUM(A.SL) > 0");
            }
            // The summary string is "isnull(sum(SL),0) as SL" followed by whatever GenSumSql
            // returns for the same column count and Col_ prefix.
            string summarysql = "isnull(sum(SL),0) as SL" + sizeservice.GenSumSql(maxnumber, "Col_");
            paramquery.Summary(summarysql);
            var service = new SPKCHZTJService();
            var result = service.GetDynamicListWithPaging(paramquery);
            return GenRet.Success("商品汇总扩展统计", result);
        }

        /// <summary>
        /// 零售销货分析
        /// </summary>
        /// <param name="request">
        /// qddm：渠道代码,必填
        /// khdm:客户代码
        /// allareas:门店区域信息,必填,1,代表全部区域,0,代表只查看自己管辖区域
        /// usercode: 用户代码
        /// rq：日期
        /// allchannels: 是否所有专柜销售,1,代表是，0,代表否
        /// stocksbrowseanalyse: 是否查看全部仓库的库存,1,代表是，0，代表否,必填
        /// </param>
        public object GetOfStoreData(RequestWrapper request)
        {
            // Only qddm is required; the user-based filters below apply only when their flag keys
            // are present and equal to "0".
            var checkArgument = CheckArgumentForGetOfStoreData(request);
            if (!checkArgument.Item1) return GenRet.Error(checkArgument.Item2);
            
            // The inner subquery keeps only DJLX values '6', '7' and 'XP' and exposes just CKDM,
            // RQ, SL and JE. KeHu is joined with its KHDM equal to the row's CKDM. The rq key uses
            // a daterange comparison.
            string settingxmldata = @"<settings defaultOrderBy='KeHu.KHDM Asc'>
                            <select>
                                 QuDao.QDMC,QuDao.QDDM,KeHu.KHDM,KeHu.KHMC,SUM(SL) AS SL,SUM(JE) AS JE
                            </select>
                            <from>
                                (SELECT CKDM,RQ,SL,JE FROM dbo.VW_CKJXCMX_XP WHERE DJLX IN ('6', '7', 'XP')) AS LSD
                                INNER JOIN dbo.KeHu ON LSD.CKDM = KeHu.KHDM
                                INNER JOIN dbo.QuDao ON KeHu.QDDM = dbo.QuDao.QDDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='KeHu.qddm' cp='equal'></field>
                                <field name='KeHu.khdm' cp='equal' variable = 'dm1'></field>
                                <field name='LSD.rq' cp='daterange'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingxmldata);
            var paramquery = request.ToParamQuery();
            // A supplied khdm adds an explicit equality on Kehu.KHDM, on top of the khdm field
            // declared in the settings XML.
            if (!ValidateHelper.IsNull(request["khdm"]))
            {
                paramquery.AndWhere("Kehu.KHDM",request["khdm"]);
            }
            // With allareas "0", customers are limited to the regions linked to usercode in USERQY
            // through KEHU.QYDM; any other value leaves all regions.
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                paramquery.AndWhere("", "",
                    cp =>
                        $"Exists(select top 1 1 from USERQY where USERQY.USERID='{EscapeSql(request["usercode"])}' and USERQY.QYDM=KEHU.QYDM)");
            }
            // The same warehouse restriction as the stock reports, but correlated on LSD.CKDM, the
            // store code of each sales row.
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                paramquery.AndWhere("", "",
                    cp =>
                        $"Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{EscapeSql(request["usercode"])}' and USERTJCK.CKDM=LSD.CKDM)");
            }
            // One row per channel and customer; SL and JE are summed across all their qualifying
            // sales rows.
            paramquery.GroupBy("QuDao.QDMC,QuDao.QDDM,KeHu.KHDM,KeHu.KHMC");
            // Page-independent totals of quantity and amount, each defaulting to 0 when no rows
            // match.
            paramquery.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            var service = new LSXHFXService();
            var result = service.GetDynamicListWithPaging(paramquery);
            return GenRet.Success("零售销货分析", result);
        }

        /// <summary>
        /// 按商品分析
        /// </summary>
        /// <param name="request">
        /// qddm：渠道代码,必填
        /// khdm:客户代码
        /// spdm：商品代码，支持左边加[ ],必填
        /// rq: 日期范围,必填,格式为: 2016-01-01到2016-02-05
        /// </param>
        public object GetSalesDataByGoods(RequestWrapper request)
        {
            // Requires rq and qddm only; rq is not checked for the range separator, so a single
            // date is accepted.
            var checkArgument = CheckArgumentForGetLSDataByStore(request);
            if (!checkArgument.Item1) return GenRet.Error(checkArgument.Item2);

            // The select holds a dataSql placeholder filled with CASE sums below. The subquery
            // takes every DJLX from the view, and here KeHu is joined on its CKDM column.
            string settingxmldata = @"<settings>
                            <select>
                                 ShangPin.SPDM,
                                 dataSql
                            </select>
                            <from>
                                (SELECT DJLX,CKDM,RQ,SPDM,SL,JE FROM dbo.VW_CKJXCMX_XP) AS LS 
                                INNER JOIN dbo.KeHu ON LS.CKDM = KeHu.CKDM 
                                INNER JOIN dbo.SHANGPIN ON LS.SPDM = SHANGPIN.SPDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='KeHu.qddm' cp='equal'></field>
                                <field name='KeHu.khdm' cp='equal'></field>
                                <field name='SHANGPIN.SPDM' cp='equal'></field>
                                <field name='SHANGPIN.fjsx1' cp='equal'></field>
                                <field name='SHANGPIN.fjsx2' cp='equal'></field>
                                <field name='SHANGPIN.fjsx3' cp='equal'></field>
                                <field name='SHANGPIN.fjsx4' cp='equal'></field>
                                <field name='SHANGPIN.fjsx5' cp='equal'></field>
                                <field name='SHANGPIN.fjsx6' cp='equal'></field>
                                <field name='SHANGPIN.SPMC' cp='like' ></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingxmldata);
            var paramquery = request.ToParamQuery();
            // A fixed condition KEHU.XZDM = "2" is always added, whatever the request holds.
            paramquery.AndWhere("KEHU.XZDM", "2");

            var rqstr = "";
            var rqend = "";
            // A value like "D1到D2" gives rqstr D1 and rqend D2; a value without the separator is
            // used as both ends, so the range covers that single day.
            if (request["rq"].Contains("到"))
            {
                var rqs = request["rq"].Split('到');
                rqstr = rqs[0];
                rqend = rqs[1];
            }
            else
            {
                rqstr = request["rq"];
                rqend = request["rq"];
            }
            // SL and JE sum only DJLX 6, 7 and XP rows with RQ between rqstr and rqend inclusive.
            // KCSL sums SL of every row type dated up to rqend, giving a balance as of the range
            // end. Both bounds go through EscapeSql before being quoted.
            var datasql = string.Format(@"SUM(CASE WHEN LS.DJLX IN ('6','7','XP') AND LS.RQ>='{0}' AND LS.RQ<='{1}' THEN LS.SL ELSE 0 END) AS SL,
                                 SUM(CASE WHEN LS.DJLX IN ('6','7','XP') AND LS.RQ>='{0}' AND LS.RQ<='{1}' THEN LS.JE ELSE 0 END) AS JE,
                                 SUM(CASE WHEN LS.RQ<='{1}' THEN LS.SL ELSE 0 END) AS KCSL", EscapeSql(rqstr), EscapeSql(rqend));
            // The CASE text replaces the dataSql placeholder, so the inner select becomes SPDM
            // plus the three conditional sums.
            paramquery.GetData().Select = paramquery.GetData().Select.Replace("dataSql", datasql);
            // Grouping by SPDM alone yields one row per product, which is then frozen into the
            // derived table A.
            paramquery.GroupBy("ShangPin.SPDM");
            // 子查询条件
            var tempsql = string.Format("(select {0} from {1} where {2} group by {3}) as A", paramquery.GetData().Select,
                paramquery.GetData().From, paramquery.GetData().WhereSql, paramquery.GetData().GroupBy);

            // The outer where section is empty, so request values no longer filter here; all
            // filtering already happened inside the subquery.
            settingxmldata = @"<settings defaultOrderBy='ShangPin.SPDM Asc'>
                            <select>
                                 ShangPin.SPDM,ShangPin.SPMC,ShangPin.PIC,ShangPin.ZJF,A.SL,A.JE,A.KCSL
                            </select>
                            <from>
                                TempTable
                                INNER JOIN dbo.SHANGPIN ON A.SPDM = SHANGPIN.SPDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingxmldata);
            paramquery = request.ToParamQuery();
            // SHANGPIN is joined again outside so that name, picture and price come from the
            // product table rather than the grouped subquery.
            paramquery.GetData().From = paramquery.GetData().From.Replace("TempTable", tempsql);

            // Totals of SL, JE and KCSL across every product row, not just the returned page.
            paramquery.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(KCSL), 0) as KCSL");
            var service = new LSXHFXService();
            var result = service.GetDynamicListWithPaging(paramquery);

            // Only rows of the returned page are visited. Each row is treated as dynamic, so
            // assigning PIC relies on the row object accepting that member at run time.
            foreach (dynamic row in result.rows)
            {
                ShangPinService shangpinservice = new ShangPinService();
                // The PIC value read from SHANGPIN is overwritten with the result looked up by
                // SPDM; a new ShangPinService is created for every row.
                row.PIC = shangpinservice.GetGoodsPicFromMulImages(row.SPDM);
            }

            return GenRet.Success("按商品汇总", result);
        }

        /// <summary>
        /// 客户往来账
        /// </summary>
        /// <param name="request">
        /// rq：日期
        /// allareas: 是否所有区域,1,代表是，0,代表否,必填
        /// allcustomers:是否所有客户,1,代表是,否则0,必填
        /// customername:客户名称
        /// qddm:渠道代码，必填
        /// khdm:客户代码 左边加 [ ]
        /// usercode: 用户代码
        /// </param>
        public object GetKHWLZ(RequestWrapper request)
        {
            // The validator requires rq to contain the range separator, plus allareas,
            // allcustomers and qddm.
            var checkArgument = CheckArgumentForGetKHWLZ(request);
            if (!checkArgument.Item1) return GenRet.Error(checkArgument.Item2);
            var service = new KHWLZService();
            // The whole request is handed to the service, which reads its own keys and builds the
            // account data.
            var result = service.GetWLZ(request);
            return GenRet.Success("客户往来账", result);
        }

        /// <summary>
        /// 客户往来账流水
        /// </summary>
        /// <param name="request">
        /// qddm:渠道代码,必填
        /// khdm:客户代码,必填
        /// </param>
        public object GetKHWLZMX(RequestWrapper request)
        {
            // No argument check runs here; the service receives the raw request.
            var service = new KHWLZService();
            var result = service.GetWLZMX(request);
            return GenRet.Success("客户往来账流水", result);
        }

        /// <summary>
        /// 厂商往来账(厂商对账单)
        /// </summary>
        /// <param name="request">
        /// rq：日期
        /// allareas: 是否所有区域,1,代表是，0,代表否,必填
        /// allvendors:是否所有厂商,1,代表是,否则0,必填
        /// vendorname:厂商名称
        /// ghsdm：厂商代码，左边加[ ] 必填
        /// usercode: 用户代码
        /// </param>
        public object GetWLZForGHS(RequestWrapper request)
        {
            // Requires allareas and allvendors; no other key is checked before the service call.
            var checkArgument = CheckArgumentForGetWLZForGHS(request);
            if (!checkArgument.Item1) return GenRet.Error(checkArgument.Item2);
            var service = new GHSWLZService();
            // Like the customer version, the service takes the full request and decides filtering
            // itself.
            var result =service.GetWLZ(request);
            return GenRet.Success("厂商往来账", result);
        }

        /// <summary>
        /// 厂商往来账流水(厂商对账单流水)
        /// </summary>
        /// <param name="request">
        /// ghsdm:厂商代码,必填
        /// </param>
        public object GetWLZMXForGHS(RequestWrapper request)
        {
            // No validation precedes the service call, so any key checks rely on the service.
            var service = new GHSWLZService();
            var result = service.GetWLZMX(request);
            return GenRet.Success("厂商对账单流水", result);
        }

        /// <summary>
        /// 资金流水账
        /// </summary>
        /// <param name="request">
        /// rq:日期
        /// skfs: 收款方式 1,门店零售,2:客户往来,3:厂商往来
        /// qddm：渠道代码,可空
        /// khdm：客户代码,收款方式等于1和2的时候必填
        /// ghsdm: 厂商代码,当收款方式等于3的时候,必填
        /// </param>
        public object GetSKLSZ(RequestWrapper request)
        {
            // The request goes straight to the service; the skfs-dependent required keys listed
            // above are not checked in this controller.
            var service = new SKLSZService();
            var result = service.GetSKLSZ(request);
            return GenRet.Success("资金流水账", result);
        }

        /// <summary>
        /// 提示获取单据基础信息
        /// </summary>
        /// <param name="request">
        /// djlx: 单据类型(8:批发销货,9:批发退货,0:商品进货,1:商品退货,4:配货单,5:调退单)
        /// dh: 单据号码
        /// ckdm: 门店代码
        /// rq: 日期
        /// </param>
        public object GetBillInfo(RequestWrapper request)
        {
            // Dispatch is by exact string match of djlx against the six documented codes, each
            // handled by its own bill service.
            string djlx = request["djlx"];
            if (djlx.Equals("8")) {
                var service = new PFXHDService();
                var info = service.GetBillInfo(request);
                // The service result is returned as is, not wrapped in GenRet like the other
                // endpoints.
                return info;
            }else if (djlx.Equals("9"))
            {
                var service = new PFTHDService();
                var info = service.GetBillInfo(request);
                return info;
            }else if (djlx.Equals("0"))
            {
                var service = new SPJHDService();
                var info = service.GetBillInfo(request);
                return info;
            }
            else if (djlx.Equals("1"))
            {
                var service = new SPTHDService();
                var info = service.GetBillInfo(request);
                return info;
            }
            else if (djlx.Equals("4"))
            {
                var service = new SDPHDService();
                var info = service.GetBillInfo(request);
                return info;
            }
            else if (djlx.Equals("5"))
            {
                var service = new SDTHDService();
                var info = service.GetBillInfo(request);
                return info;
            }
            // A djlx that matches none of the six codes gets a null response.
            return null;
        }

        /// <summary>
        /// 买手总计划完成情况
        /// </summary>
        /// <param name="request">
        /// spnf：商品年份,必填
        /// ckdm:仓库代码，选填
        /// </param>
        public object GetPurchasePlan(RequestWrapper request)
        {
            // The plan service reads spnf and ckdm from the request itself; nothing is validated
            // here.
            var service = new PurchasePlanService();
            var result = service.GetPurchasePlan(request);
            return GenRet.Success("买手总计划完成情况", result);
        }

        /// <summary>
        /// 买手明细计划完成情况(集合)
        /// </summary>
        /// <param name="request">
        /// spnf：商品年份,必填
        /// ckdm:仓库代码，选填
        /// </param>
        public object GetPurchasePlanAnalyze(RequestWrapper request)
        {
            // Same service as the overall plan, calling its analyze method on the same request
            // keys.
            var service = new PurchasePlanService();
            var result = service.GetPurchasePlanAnalyze(request);
            return GenRet.Success("买手明细计划完成情况", result);
        }

        #region 辅助方法

        /// <summary>
        /// Checks run in a fixed order and the first failure wins: a request missing both rq and
        /// qddm gets the rq message. A present rq without the separator fails with a format
        /// message.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetKHWLZ(RequestWrapper request)
        {
            var rq = request["rq"];
            var allareas = request["allareas"];
            var allcustomers = request["allcustomers"];
            var qddm = request["qddm"];
            var usercode = request["usercode"];
            if (string.IsNullOrEmpty(rq)) return Tuple.Create(false, "对不起,缺少参数rq");
            if (!rq.Contains("到")) return Tuple.Create(false, "对不起,参数rq格式不对");
            if (string.IsNullOrEmpty(allareas)) return Tuple.Create(false, "对不起,缺少参数allareas");
            if (string.IsNullOrEmpty(allcustomers)) return Tuple.Create(false, "对不起,缺少参数allcustomers");
            if (string.IsNullOrEmpty(qddm)) return Tuple.Create(false, "对不起,缺少参数qddm");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// 汇总/库存统计
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetSPKCHZTJ(RequestWrapper request)
        {
            // usercode is required because the EXISTS warehouse filter in both stock reports
            // embeds it when stocksbrowseanalyse is "0".
            var qddm = request["qddm"];
            var usercode = request["usercode"];
            var stocksbrowseanalyse = request["stocksbrowseanalyse"];
            if (string.IsNullOrEmpty(qddm)) return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(usercode)) return Tuple.Create(false, "对不起,缺少参数usercode");
            if (string.IsNullOrEmpty(stocksbrowseanalyse)) return Tuple.Create(false, "对不起,缺少参数stocksbrowseanalyse");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Only qddm is required; allareas, stocksbrowseanalyse and usercode stay optional for the
        /// caller.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetOfStoreData(RequestWrapper request)
        {
            var qddm = request["qddm"];
            var allchannels = request["allchannels"];
            if (string.IsNullOrEmpty(qddm)) return Tuple.Create(false, "对不起,缺少参数qddm");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// rq must only be non-empty; GetSalesDataByGoods then treats a value without the separator
        /// as a single day.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetLSDataByStore(RequestWrapper request)
        {
            var rq = request["rq"];
            var qddm = request["qddm"];
            if (string.IsNullOrEmpty(rq)) return Tuple.Create(false, "对不起,缺少参数rq");
            if (string.IsNullOrEmpty(qddm)) return Tuple.Create(false, "对不起,缺少参数qddm");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Only allareas and allvendors are required for the vendor account report.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetWLZForGHS(RequestWrapper request)
        {
            var usercode = request["usercode"];
            var allareas = request["allareas"];
            var allvendors = request["allvendors"];
            if (string.IsNullOrEmpty(allareas)) return Tuple.Create(false, "对不起,缺少参数allareas");
            if (string.IsNullOrEmpty(allvendors)) return Tuple.Create(false, "对不起,缺少参数allvendors");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Each single quote is doubled so the value stays inside one quoted SQL literal, for
        /// example ab'c becomes ab''c; a null input returns null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
    }
}
