/*
 * Serves stock-transfer bills (SPYCD) over Web API: a filtered, paged and totalled bill list, bill
 * details, price and stock lookups for one item, history queries, and edit, delete and print
 * actions. The list queries each build their SQL from an XML settings string that RequestWrapper
 * loads and turns into a ParamQuery. The controller then adds further conditions to that query
 * before SPYCDService runs it. The lookup actions first run a Check method, which returns a (bool,
 * message) tuple; a false result is returned to the caller as an error before any service is
 * called. Every reply is wrapped by GenRet.Success or GenRet.Error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Http;
using System.Web.Mvc;
using API.Web.Models;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    public class SPYCDAPiController : ApiController
    {
        /// <summary>
        /// 商品进货单列表
        /// </summary>
        /// <param name="request"></param>
        public object Get(RequestWrapper request)
        {
            // The select list joins each bill to its channel, its two warehouses (DM2 as YRCK, DM1
            // as YCCK), its optional employee and its FHLX type; the where block lists the request
            // fields that can filter the list, each with its comparison.
            string settingXmlString = @"<settings defaultOrderBy='SPYCD.RQ Desc,SPYCD.DJBH Desc'>
                            <select>
                                 SPYCD.DJBH,SPYCD.RQ,SPYCD.QDDM,QUDAO.QDMC,SPYCD.FPLX,
                                 SPYCD.DM2,YRCK.CKMC as YRCKMC,SPYCD.DM1,YCCK.CKMC as YCCKMC,
                                 SPYCD.BYZD1, SPYCD.BYZD12, SPYCD.YGDM,YUANGONG.YGMC,SPYCD.DM4,FHLX.LXMC,
                                 SPYCD.SL,SPYCD.JE,SPYCD.BZJE,
                                 SPYCD.YS, SPYCD.YSR, SPYCD.YSRQ,SPYCD.SH, SPYCD.SHR, SPYCD.SHRQ,
                                 SPYCD.ZDR, SPYCD.RQ_4,SPYCD.BYZD5,SPYCD.RQ_3,SPYCD.BZ
                            </select>
                            <from>
                                 SPYCD WITH (NOLOCK)
                                 INNER JOIN QUDAO on SPYCD.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU as YRCK on SPYCD.DM2 = YRCK.CKDM 
                                 INNER JOIN CANGKU as YCCK on SPYCD.DM1 = YCCK.CKDM 
                                 LEFT JOIN YUANGONG ON SPYCD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON SPYCD.DM4 = FHLX.LXDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                                <field name='SPYCD.djbh' cp='like'></field>
                                <field name='SPYCD.rq' cp='daterange'></field>
                                <field name='SPYCD.dm1' cp='equal'></field>
                                <field name='SPYCD.dm2' cp='equal'></field>
                                <field name='SPYCD.fplx' cp='equal'></field>
                                <field name='SPYCD.ygdm' cp='equal'></field>
                                <field name='SPYCD.zdr' cp='like'></field>
                                <field name='SPYCD.bz' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(
                settingXmlString);
            ParamQuery param = request.ToParamQuery();

            // Only the values 1 and 2 add a condition, through CreateStatusCondition; 0, negative
            // numbers and other positive values leave the list unfiltered by status.
            int billStatus = request["billstatus"].To<int>();

            if (billStatus > 0)
                CreateStatusCondition(param, billStatus);

            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("SPYCD.QDDM", request["qddm"]);
            }
            // When allcustomers is "0", rows are kept only if USERKH links the requesting usercode
            // to the bill's DM1; any other value, or no value, adds no restriction.
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                param.AndWhere("",
                    "", data => string.Format(@"Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=SPYCD.DM1)", SqlEscape(request["usercode"])));
            }
            // Same rule as above, but checks the bill's DM2 against the USERCK table.
            if (!ValidateHelper.IsNull(request["allstocks"]) && request["allstocks"] == "0")
            {
                param.AndWhere("",
                    "", data => string.Format(@"Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=SPYCD.DM2)", SqlEscape(request["usercode"])));
            }
            // Limits the list to bills whose ZDR equals the caller's username, unless the usercode
            // is "admin" in any letter case.
            if (!ValidateHelper.IsNull(request["onlyeditselfbill"]) && request["onlyeditselfbill"] == "1" && !request["usercode"].ToLower().Equals("admin"))
            {
                param.AndWhere("",
                    "", data => string.Format(@"SPYCD.ZDR='{0}'", SqlEscape(request["username"])));
            }

            // Adds totals for quantity and amounts over the filtered rows; Isnull makes each total
            // 0 when no row matches.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(BZJE), 0) as BZJE");

            SPYCDService service = new SPYCDService();

            var result = service.GetDynamicListWithPaging(param);

            return GenRet.Success(@"商品进货单列表", result);
        }

        /// <summary>
        /// Turns a bill status into a condition on the YS and SH flags: 1 gives YS='1' and SH='0',
        /// 2 gives YS='1' and SH='1'.
        /// </summary>
        private void CreateStatusCondition(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("",
                    0, data => @"(SPYCD.YS='1' and SPYCD.SH='0')");
            else if (billStatus == 2)
                param.AndWhere("",
                    0, data => @"(SPYCD.YS='1' and SPYCD.SH='1')");
        }

        /// <summary>
        /// 商品移仓单单据明细
        /// </summary>
        /// <param name="request"></param>
        public object GetDetails(RequestWrapper request)
        {
            SPYCDService svc = new SPYCDService();

            var result = svc.GetDetails(request);

            return GenRet.Success(@"商品移仓单单据明细", result);
        }

        /// <summary>
        /// 二维框获取商品上次价、库存
        /// </summary>
        /// <param name="request"></param>
        public object GetInfo(RequestWrapper request)
        {
            // If the check fails, its message is returned as the error. A missing pricekind is not
            // an error: the check fills it with "BZSJ".
            var checkArgResult = CheckArgumentForGetInfo(request);

            if (checkArgResult.Item1 == false)
                return GenRet.Error(checkArgResult.Item2);
            // Copies pricekind and khdm into the keys pricestyle and jcode before the services are
            // called, so the services can read them under those names.
            request.SetRequestData("pricestyle", request["pricekind"]).SetRequestData("jcode", request["khdm"]);

            // Runs four separate lookups, each on a new service instance; the Chinese property
            // names become the keys of the reply.
            var result = new { 便捷信息 = new ShangPinService().GetGoodsPic(request), 包含价格信息 = new ShangPinService().GetPriceInfo(request), 上次移仓价 = new SPYCDService().GetLatestPrice(request), 库存 = new SPKCBService().GetInventory(request) };

            return GenRet.Success(@"二维框取上次价和库存", result);
        }

        /// <summary>
        /// 点击查历史销售
        /// </summary>
        /// <param name="request"></param>
        public object GetHistorySale(RequestWrapper request)
        {
            var checkArgResult = CheckArgumentForGetHistorySale(request);

            if (checkArgResult.Item1 == false)
                return GenRet.Error(checkArgResult.Item2);

            // One SPKCBService instance serves both stock totals: the total by warehouse and the
            // available amount.
            var KCBService = new SPKCBService();

            var result = new
            {
                便捷信息 = new ShangPinService().GetGoodsPic(request),
                库存 = new { 总库存 = KCBService.GetTotalByCKDM(request), 可用 = KCBService.GetTotal(request) },
                历史移仓记录 = new SPYCDService().GetLatestSale(request)
            };

            return GenRet.Success(@"产品信息和历史移仓记录", result);
        }

        public object GetMoreHistorySale(RequestWrapper request)
        {
            // ckdm and khdm from the request filter A.dm1 and A.dm2 through the variable
            // attribute; qddm, spdm and the date range filter under their own names.
            string settingXmlString = @"<settings defaultOrderBy='A.RQ DESC, A.DJBH DESC'>
                            <select>
                                A.DJBH,A.RQ,ShangPin.SPDM,ShangPin.SPMC,A.YGDM,YUANGONG.YGMC,A.DJ,SUM(A.SL) AS SL,SUM(A.JE) AS JE,'' as ZY
                            </select>
                            <from>
                                dbo.VW_SPYCMX A WITH (NOLOCK)
                                LEFT JOIN dbo.YUANGONG on A.YGDM = YUANGONG.YGDM  
                                INNER JOIN dbo.SHANGPIN ON A.SPDM = SHANGPIN.SPDM
                            </from>
                            <where defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm1' cp='equal' variable='ckdm'></field>
                                <field name='A.dm2' cp='equal' variable='khdm'></field>
                                <field name='A.spdm' cp='equal'></field>
                                <field name='A.RQ' cp='daterange'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(
                settingXmlString);
            ParamQuery param = request.ToParamQuery();

            // Keeps only rows where YS is "1"; Isnull treats a null YS as "0", so those rows are
            // left out.
            param.AndWhere("Isnull(A.YS,'0')", "1");

            // The grouping has to list every non-aggregated column of the select, so that SUM(SL)
            // and SUM(JE) add up per bill line; if one list changes, change the other too.
            param.GroupBy(@"A.DJBH,A.RQ,ShangPin.SPDM,ShangPin.SPMC,A.YGDM,YUANGONG.YGMC,A.DJ");

            SPYCDService service = new SPYCDService();

            var result = service.GetDynamicListWithPaging(param);

            return GenRet.Success(@"更多移仓记录", result);
        }

        public object Edit(dynamic request)
        {
            SPYCDService svc = new SPYCDService();

            dynamic result = svc.Edit(request);

            return result;
        }

        public object EditDelete(dynamic request)
        {
            dynamic result = new SPYCDService().EditDelete(request);

            // The service result is treated as a count: above 0 means success, and 0 or less
            // returns the delete error.
            if (result > 0)
                return GenRet.Success("删除成功");
            else
                return GenRet.Error("删除失败");
        }

        public object EditPrint(dynamic request)
        {
            SPYCDService svc = new SPYCDService();

            dynamic result = svc.EditPrint(request);

            if (result > 0)
                return GenRet.Success("打印成功");
            else
                return GenRet.Error("打印失败");
        }

        /// <summary>
        /// Builds the item lines for the bills named in data["condition"] and prices them with the
        /// column chosen by data["form"].BYZD1.
        /// </summary>
        private object GetDetailsData(JObject data)
        {
            string settingXmlString = @"<settings defaultOrderBy='A.SPDM,A.GG1DM,A.GG2DM'>
                           <select>
                                A.SPDM,A.GG1DM,A.GG2DM,SHANGPIN.BZSJ AS CKJ,1 AS ZK,SHANGPIN.BZSJ AS DJ,SUM(A.SL) AS SL
                           </select>
                            <from>
                                (
                                    select DJBH,SPDM,GG1DM,GG2DM,SL from DKGZT_FH WITH (NOLOCK) 
                                    UNION ALL 
                                    select DJBH,SPDM,GG1DM,GG2DM,-SL from DKGZT_TH WITH (NOLOCK) 
                                ) AS A 
                                INNER JOIN SHANGPIN WITH (NOLOCK) ON A.SPDM=SHANGPIN.SPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.djbh' cp='in'></field>
                            </where>
                        </settings>";

            RequestWrapper request = RequestWrapper.Instance().LoadSettingXmlString(
                settingXmlString);
            request.SetRequestData(data["condition"]);
            ParamQuery param = request.ToParamQuery();

            string priceField = "BZSJ";

            // Indexed by the price kind: 1 gives "JJ1" and 9 gives "SJ5", while indexes 3 and 4
            // both give "BZSJ".
            string[] priceFields = new[] { "BZJJ", "JJ1", "JJ2", "BZSJ", "BZSJ", "SJ1", "SJ2", "SJ3", "SJ4", "SJ5" };

            int priceKind = data["form"].Value<int>("BYZD1");

            // A price kind of 0 or less keeps the default column, BZSJ.
            if (priceKind > 0)
                priceField = priceFields[priceKind];

            // Replaces every BZSJ in the select list, so CKJ and DJ both read the chosen column.
            // With kind 1, both become SHANGPIN.JJ1, and the grouping below adds SHANGPIN.JJ1 so
            // the query stays valid.
            param.GetData().Select = param.GetData().Select.Replace("BZSJ", priceField);
            param.GroupBy("A.SPDM,A.GG1DM,A.GG2DM,SHANGPIN." + priceField);

            SPYCDService service = new SPYCDService();

            List<object> list = service.GetDynamicList(param);

            return list;
        }
        #region 辅助方法
        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: O'Neil
        /// becomes O''Neil. A null value is returned as null.
        /// </summary>
        private static string SqlEscape(string value)
        {
            if (value == null)
                return null;

            return value.Replace("'", "''");
        }

        private Tuple<bool, string> CheckArgumentForGetHistorySale(RequestWrapper request)
        {
            string qddm = request["qddm"];
            string ckdm = request["ckdm"];
            string khdm = request["khdm"];
            string spdm = request["spdm"];

            // The checks run in order and report only the first missing parameter.
            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            else if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            else if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");
            else if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");

            return Tuple.Create(true, "");
        }


        private Tuple<bool, string> CheckArgumentForGetInfo(RequestWrapper request)
        {
            string qddm = request["qddm"];
            string ckdm = request["ckdm"];
            string khdm = request["khdm"];
            string spdm = request["spdm"];
            string pricekind = request["pricekind"];
            string rebate = request["rebate"];
            string adjustprice = request["adjustprice"];

            // Same order as the history check, with the price checks after it. If pricekind is
            // empty, the method writes "BZSJ" into the request and returns success at once, so
            // rebate is not checked in that case.
            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            else if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            else if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");
            else if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");
            else if (string.IsNullOrEmpty(pricekind))
            {
                request["pricekind"] = "BZSJ";
                return Tuple.Create(true, "");
            }
            else if(string.IsNullOrEmpty(rebate))
                return Tuple.Create(false, "对不起,缺少参数rebate");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// Requires rq, billstatus, allchannels, stocksbrowse and usercode in that order, and
        /// reports the first one missing.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            string rq = request["rq"];
            string billstatus = request["billstatus"];
            string allchannels = request["allchannels"];
            string stocksbrowse = request["stocksbrowse"];
            string usercode = request["usercode"];

            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            else if (string.IsNullOrEmpty(billstatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            else if (string.IsNullOrEmpty(allchannels))
                return Tuple.Create(false, "对不起,缺少参数allchannels");
            else if (string.IsNullOrEmpty(stocksbrowse))
                return Tuple.Create(false, "对不起,缺少参数stocksbrowse");
            else if (string.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");

            return Tuple.Create(true, "");
        }
        #endregion
    }
}
