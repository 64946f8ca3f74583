/*
 * Serves two kinds of bill through one set of Web API actions: PFJRD (销货单) and FTSQD (退货申请单). Each
 * public action reads a bill type from the request and dispatches on it, 0 going to PFJRD and any
 * other value to FTSQD. The matching private method creates the right service and, for most
 * actions, wraps the result with GenRet. The list action alone builds its query here: it loads an
 * XML settings block into the RequestWrapper, turns it into a ParamQuery, adds further SQL
 * conditions, and asks the service for a paged list with totals. Get, EditJS and EditDelete run an
 * argument check before they dispatch.
 */
using Grady.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using API.Web.Models;
using Grady.Data;
using Grady.Utils;

namespace API.Web.Controllers
{
    /// <summary>
    /// The controller has no fields, and every action creates a new service object per call, so the
    /// controller itself carries no state from one request to the next.
    /// </summary>
    public class PFJRDApiController : ApiController
    {
        /// <summary>
        /// 获取销货单或退货申请单列表
        /// </summary>
        /// <param name="request">Json格式的字符串,例: {'rq':'','billtype':'','billstatus':''}</param>
        /// <returns></returns>
        public object Get(RequestWrapper request)
        {
            // The check runs before any query is built, so a request missing rq, billtype,
            // billstatus, allstocks or usercode gets the check's message as an error. The filters
            // allcustomers, qddm, onlyeditselfbill and mxzy are optional.
            var checkArgumentResult = CheckArgumentForGet(request);
            // Item1 is the pass flag and Item2 the message. After this, a billtype that converts
            // to 0 lists PFJRD rows and any other converted value lists FTSQD rows.
            if (!checkArgumentResult.Item1)
                return GenRet.Error(checkArgumentResult.Item2, "");

            //销货单
            if (GConvert.To<int>(request["billtype"], 0) == 0)
                return GetForPFJRD(request);
            //退货申请单
            else
                return GetForFTSQD(request);
        }

        /// <summary>
        /// 获取批发销货单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetForPFJRD(RequestWrapper request)
        {
            // The select returns a constant 0 AS BillType so every row carries the type value that
            // the other actions dispatch on. The GLCKMC and GLKWMC names come from scalar
            // subqueries, which yield NULL when DM3 or DM3_1 has no match. The INNER JOINs to
            // QUDAO, KEHU, CANGKU and FHLX drop any bill whose code has no row in those tables.
            // The LEFT JOINs keep the bill and leave the name column NULL. The where block lists
            // the columns that may be filtered and the comparison used for each: like, equal or
            // daterange.
            var settingStr = @"<settings defaultOrderBy='PFJRD.RQ Desc,PFJRD.DJBH Desc'>
                            <select>
                                 PFJRD.DJBH,PFJRD.YDJH,PFJRD.DM3,(select CKMC from cangku where cangku.CKDM = PFJRD.DM3) AS GLCKMC,0 AS BillType,PFJRD.RQ,PFJRD.BYZD2,PFJRD.QDDM,QUDAO.QDMC,DM3_1,(select KWMC from KUWEI where KUWEI.KWDM = PFJRD.DM3_1) AS GLKWMC,
                                 PFJRD.DM1,KEHU.KHMC,PFJRD.DM2,PFJRD.DM2_1,KUWEI.KWMC,CANGKU.CKMC AS CKMC,
                                 PFJRD.YGDM,YUANGONG.YGMC,PFJRD.DM4,FHLX.LXMC,PFJRD.DM4_1,ZKLB.ZKMC,PFJRD.BYZD1,PFJRD.BYZD12,PFJRD.DM5,PINPAI.PPMC,PFJRD.FZXX,FZXX.FZMC,
                                 isnull(PFJRD.YXRQ,'') AS YXRQ,
                                 PFJRD.SL,PFJRD.JE,PFJRD.BZJE,PFJRD.SCQKJE,
                                 PFJRD.YS,PFJRD.YSR,PFJRD.YSRQ,PFJRD.JZ,PFJRD.JS,PFJRD.SP,
                                 PFJRD.ZDR,PFJRD.RQ_4,PFJRD.BYZD5,PFJRD.RQ_3,
                                 PFJRD.BZ
                            </select>
                            <from>
                                 PFJRD WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON PFJRD.QDDM = QUDAO.QDDM 
                                 INNER JOIN KEHU ON PFJRD.DM1 = KEHU.KHDM 
                                 INNER JOIN CANGKU ON PFJRD.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON PFJRD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON PFJRD.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON PFJRD.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON PFJRD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON PFJRD.FZXX = FZXX.FZDM
                                 LEFT JOIN KUWEI ON PFJRD.DM2_1 = KUWEI.KWDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='PFJRD.djbh' cp='like'></field>
                                <field name='PFJRD.rq' cp='daterange'></field>
                                <field name='PFJRD.dm2' cp='equal'></field>
                                <field name='PFJRD.dm1' cp='equal'></field>
                                <field name='PFJRD.ygdm' cp='equal'></field>
                                <field name='PFJRD.bz' cp='like'></field>
                            </where>
                        </settings>";

            // The settings must be loaded before ToParamQuery, because the ParamQuery comes from
            // the request plus these settings. Every AndWhere below adds to that query.
            request.LoadSettingXmlString(settingStr);
            var param = request.ToParamQuery();

            // A billstatus of 0 or below adds no status filter, and values above 3 are ignored
            // inside the helper. Either way, bills of every status are listed.
            var billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
                CreateStatusConditionForPFJRD(param, billStatus);

            // qddm is not one of the XML where fields, so it is added here as an equality on
            // PFJRD.QDDM whenever it is present.
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("PFJRD.QDDM", request["qddm"]);
            }
            // The customer filter applies only when allcustomers is exactly "0". Any other value,
            // or no value, lists bills for every customer.
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                // The bill's DM1 must appear in USERKH for the given usercode. Single quotes are
                // doubled so the code stays inside the SQL literal; for example, ab'c becomes
                // ab''c.
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=PFJRD.DM1)", request["usercode"].Replace("'", "''")));
            }
            // This mirrors the customer filter. When allstocks is "0", the bill's DM2 must be a
            // CKDM linked to usercode in USERCK.
            if (!ValidateHelper.IsNull(request["allstocks"]) && request["allstocks"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=PFJRD.DM2)", request["usercode"].Replace("'", "''")));
            }
            // When onlyeditselfbill is "1", only bills whose ZDR equals the request's username are
            // listed.
            if (!ValidateHelper.IsNull(request["onlyeditselfbill"]) && request["onlyeditselfbill"] == "1")
            {
                param.AndWhere("PFJRD.ZDR", request["username"]);
            }
            
            // mxzy filters on the bill's detail lines rather than its header. A bill matches if at
            // least one PFJRDMX row with the same DJBH has a BZ containing the text.
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // The text is placed between % wildcards for a substring match, after doubling its
                // single quotes. The string is built right away, so the lambda below only returns
                // it.
                var condition = string.Format(@"EXISTS(SELECT TOP 1 1 FROM dbo.PFJRDMX WITH (NOLOCK) WHERE PFJRDMX.DJBH = PFJRD.DJBH AND PFJRDMX.BZ LIKE '%{0}%')", request["mxzy"].Replace("'", "''"));
                param.AndWhere("", "", data => condition);
            }
            // Totals of SL, JE and BZJE are requested along with the page. Isnull turns the NULL
            // that SUM gives over zero rows into 0, so an empty list reports totals of 0.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(BZJE), 0) as BZJE");
            
            var service = new PFJRDService();
            // The service runs the built ParamQuery and returns the page together with the
            // summary.
            var result = service.GetDynamicListWithPaging(param);

            return GenRet.Success("批发销货单列表", result);
        }

        /// <summary>
        /// 开单状态
        /// </summary>
        /// <param name="param"></param>
        /// <param name="billStatus"></param>
        private void CreateStatusConditionForPFJRD(ParamQuery param, int billStatus)
        {
            // Status values are compared with isnull(…,0), so a NULL flag counts as 0. Example:
            // billstatus 2 keeps bills with JZ = 1 and both JS and SP at 0. Status 3 keeps bills
            // with SP = 1 and JS = 0, whatever their JZ.
            if (billStatus == 1)
                param.AndWhere("", 0, data => "(isnull(PFJRD.JZ,0) = 0 and isnull(PFJRD.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0, data => "(isnull(PFJRD.JZ,0) = 1 and isnull(PFJRD.JS,0) = 0 and isnull(PFJRD.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0, data => "(isnull(PFJRD.JS,0) = 0 and isnull(PFJRD.SP,0) = 1)");
        }

        /// <summary>
        /// This reads BillType with a capital B at the top level of the JSON. JObject key lookups
        /// are case-sensitive, so this differs from EditJS, EditPrint and EditDelete, which read
        /// lowercase billtype.
        /// </summary>
        public object EditByzd(dynamic request)
        {
            var requestJson = request as JObject;
            var billType = requestJson.Value<int>("BillType");
            
            if (billType == 0) //销货单
            {
                return QueryByzdForPFJRD(request);
            }
            else //退货申请单
            {
                return QueryByzdForFTSQD(request);
            }
        }

        private object QueryByzdForPFJRD(dynamic request)
        {
            var service = new PFJRDService();
            // The whole dynamic request is passed on, and the service's result is returned inside
            // GenRet.Success unchanged.
            var data = service.RequestByzd(request);
            return GenRet.Success("获取成功", data);
        }

        private object QueryByzdForFTSQD(dynamic request)
        {
            var service = new FTSQDService();
            // Same handoff as the PFJRD branch, but to FTSQDService.
            var data = service.RequestByzd(request);
            return GenRet.Success("获取成功", data);
        }

        /// <summary>
        /// 保存销货单 或 退货申请单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditSave(dynamic request)
        {            
            // Like EditByzd, this takes BillType from the top level with a capital B. A value of 0
            // saves through PFJRDService and anything else through FTSQDService.
            var requestJson = request as JObject;
            var bllType = requestJson.Value<int>("BillType");


            if (bllType == 0)
                return EditSaveForPFJRD(request);
            else
                return EditSaveForFTSQD(request);
        }

        private object EditSaveForPFJRD(dynamic request)
        {
            var service = new PFJRDService();
            // SaveByzd returns a number. Any value above 0 is reported as success, and 0 or a
            // negative value as 保存失败.
            var ret = service.SaveByzd(request);

            if (ret > 0)
                return GenRet.Success("保存成功", "");
            else
                return GenRet.Error("保存失败", "");
        }

        private object EditSaveForFTSQD(dynamic request)
        {
            var service = new FTSQDService();
            // Same success rule as the PFJRD save: a positive count means saved.
            var ret = service.SaveByzd(request);

            if (ret > 0)
                return GenRet.Success("保存成功", "");
            else
                return GenRet.Error("保存失败", "");
        }

        private object GetForFTSQD(RequestWrapper request)
        {
            // The query is the same as the PFJRD one, with table FTSQD in place of PFJRD. The
            // select returns the constant 1 AS BillType, and the mxzy filter below uses detail
            // table FTSQDMX. Join and where rules carry over unchanged.
            var settingStr = @"<settings defaultOrderBy='FTSQD.RQ Desc,FTSQD.DJBH Desc'>
                            <select>
                                 FTSQD.DJBH,FTSQD.YDJH,FTSQD.DM3,(select CKMC from cangku where cangku.CKDM = FTSQD.DM3) AS GLCKMC,1 AS BillType,FTSQD.RQ,FTSQD.BYZD2,FTSQD.QDDM,QUDAO.QDMC,DM3_1,(select KWMC from KUWEI where KUWEI.KWDM = FTSQD.DM3_1) AS GLKWMC,
                                 FTSQD.DM1,KEHU.KHMC,FTSQD.DM2,FTSQD.DM2_1,KUWEI.KWMC,CANGKU.CKMC AS CKMC,
                                 FTSQD.YGDM,YUANGONG.YGMC,FTSQD.DM4,FHLX.LXMC,FTSQD.DM4_1,ZKLB.ZKMC,FTSQD.BYZD1,FTSQD.BYZD12,FTSQD.DM5,PINPAI.PPMC,FTSQD.FZXX,FZXX.FZMC,
                                 isnull(FTSQD.YXRQ,'') AS YXRQ,
                                 FTSQD.SL,FTSQD.JE,FTSQD.BZJE,FTSQD.SCQKJE,
                                 FTSQD.YS,FTSQD.YSR,FTSQD.YSRQ,FTSQD.JZ,FTSQD.JS,FTSQD.SP,
                                 FTSQD.ZDR,FTSQD.RQ_4,FTSQD.BYZD5,FTSQD.RQ_3,
                                 FTSQD.BZ
                            </select>
                            <from>
                                 FTSQD WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON FTSQD.QDDM = QUDAO.QDDM 
                                 INNER JOIN KEHU ON FTSQD.DM1 = KEHU.KHDM 
                                 INNER JOIN CANGKU ON FTSQD.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON FTSQD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON FTSQD.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON FTSQD.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON FTSQD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON FTSQD.FZXX = FZXX.FZDM
                                 LEFT JOIN KUWEI ON FTSQD.DM2_1 = KUWEI.KWDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='FTSQD.djbh' cp='like'></field>
                                <field name='FTSQD.rq' cp='daterange'></field>
                                <field name='FTSQD.dm2' cp='equal'></field>
                                <field name='FTSQD.dm1' cp='equal'></field>
                                <field name='FTSQD.ygdm' cp='equal'></field>\
                                <field name='FTSQD.bz' cp='like'></field>
                            </where>
                        </settings>";

            // As in the PFJRD list, the settings are loaded before the ParamQuery is made. The
            // conditions below are added in the same order.
            request.LoadSettingXmlString(settingStr);
            var param = request.ToParamQuery();

            // billstatus values 1 to 3 map to the same JZ, JS and SP conditions as for PFJRD,
            // applied to FTSQD columns.
            var billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
                CreateStatusConditionForFTSQD(param, billStatus);

            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("FTSQD.QDDM", request["qddm"]);
            }
            // allcustomers "0" limits rows to customers linked to usercode in USERKH through
            // FTSQD.DM1. Single quotes in usercode are doubled first.
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=FTSQD.DM1)", request["usercode"].Replace("'", "''")));
            }
            // allstocks "0" limits rows to warehouses linked to usercode in USERCK through
            // FTSQD.DM2.
            if (!ValidateHelper.IsNull(request["allstocks"]) && request["allstocks"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=FTSQD.DM2)", request["usercode"].Replace("'", "''")));
            }
            // onlyeditselfbill "1" keeps only bills whose ZDR equals username.
            if (!ValidateHelper.IsNull(request["onlyeditselfbill"]) && request["onlyeditselfbill"] == "1")
            {
                param.AndWhere("FTSQD.ZDR", request["username"]);
            }

            // A bill matches if any FTSQDMX row with the same DJBH has a BZ containing mxzy.
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                var condition = string.Format(@"EXISTS(SELECT TOP 1 1 FROM dbo.FTSQDMX WITH (NOLOCK) WHERE FTSQDMX.DJBH = FTSQD.DJBH AND FTSQDMX.BZ LIKE '%{0}%')", request["mxzy"].Replace("'", "''"));
                param.AndWhere("", "", data => condition);
            }
            // The same Isnull totals as the PFJRD list, so an empty result gives 0 rather than
            // NULL.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(BZJE), 0) as BZJE");
            
            var service = new FTSQDService();
            var result = service.GetDynamicListWithPaging(param);
            
            return GenRet.Success("批发销货单列表", result);
        }

        /// <summary>
        /// 开单状态
        /// </summary>
        /// <param name="param"></param>
        /// <param name="billStatus"></param>
        private void CreateStatusConditionForFTSQD(ParamQuery param, int billStatus)
        {
            // Example: billstatus 1 keeps FTSQD bills where neither JZ nor SP is set, with NULL
            // treated as 0.
            if (billStatus == 1)
                param.AndWhere("", 0, data => "(isnull(FTSQD.JZ,0) = 0 and isnull(FTSQD.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0, data => "(isnull(FTSQD.JZ,0) = 1 and isnull(FTSQD.JS,0) = 0 and isnull(FTSQD.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0, data => "(isnull(FTSQD.JS,0) = 0 and isnull(FTSQD.SP,0) = 1)");
        }

        /// <summary>
        /// 通知单明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetails(RequestWrapper request)
        {
            // GetDetails runs no argument check. The billtype is converted with a default of 0,
            // and 0 reads details through PFJRDService.
            var billType = GConvert.To<int>(request["billtype"], 0);

            if (billType == 0)
                return GetDetailsForPFJRD(request);
            else
                return GetDetailsForFTSQD(request);
        }

        /// <summary>
        /// 获取批发销货通知单明细
        /// </summary>
        /// <returns></returns>
        private object GetDetailsForPFJRD(RequestWrapper request)
        {
            var service = new PFJRDService();
            // The whole RequestWrapper is handed to the service, which picks out the keys it
            // needs.
            var data = service.GetDetails(request);

            return GenRet.Success("批发销货通知单单据明细", data);
        }

        /// <summary>
        /// 获取批发退货通知单明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetDetailsForFTSQD(RequestWrapper request)
        {
            var service = new FTSQDService();
            // Same handoff for billtype values other than 0, through FTSQDService.
            var data = service.GetDetails(request);

            return GenRet.Success("批发退货货通知单单据明细", data);
        }

        /// <summary>
        /// 获取物料明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Dispatch works as in GetDetails: a billtype converted to 0 reads PFJRD goods
            // details, and anything else reads FTSQD.
            var billType = GConvert.To<int>(request["billtype"], 0);

            if (billType == 0)
                return GetDetailsByGoodsForPFJRD(request);
            else
                return GetDetailsByGoodsForFTSQD(request);
        }

        /// <summary>
        /// 获取调拨通知单商品明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetDetailsByGoodsForPFJRD(RequestWrapper request)
        {
            var service = new PFJRDService();
            // The service receives the unchanged RequestWrapper, and its data is returned inside
            // GenRet.Success.
            var data = service.GetDetailsByGoods(request);

            return GenRet.Success("调拨通知单商品汇总明细", data);
        }

        /// <summary>
        /// 获取调拨退货申请单商品汇总明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetDetailsByGoodsForFTSQD(RequestWrapper request)
        {
            var service = new FTSQDService();
            // Same as the PFJRD branch, but through FTSQDService.
            var data = service.GetDetailsByGoods(request);

            return GenRet.Success("调拨退货申请单商品汇总明细", data);
        }

        /// <summary>
        /// 结算
        /// command eg:
        /// {
        ///     "ckdm": "10014",
        ///     "djbh": "03/PFJRD/2019/03060001",
        ///     "gentype": "1",
        ///     "username": "admin",
        ///     "paytype": "1",
        ///     "arrears": "1",
        ///     "amount": "0.00"
        /// }
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditJS(dynamic request)
        {
            // The check requires djbh, ckdm, gentype, username and billtype. The paytype, arrears
            // and amount fields shown in the sample are not checked here.
            var checkArgResult = CheckArgumentForEditJS(request);
            if (!checkArgResult.Item1)
                return GenRet.Error(checkArgResult.Item2, "");


            var requestJson = request as JObject;
            // The key here is lowercase billtype, unlike BillType in EditByzd and EditSave. The
            // check above has already required it to be non-empty.
            var bllType = requestJson.Value<int>("billtype");

            if (bllType == 0)
                return EditJSForPFJRD(request);
            else
                return EditJSForFTSQD(request);
        }

        private object EditJSForPFJRD(dynamic request)
        {
            var service = new PFJRDService();
            // The service's result is returned as it is, without GenRet wrapping, so its shape
            // depends on PFJRDService.EditJS.
            var ret = service.EditJS(request);
            return ret;
        }

        private object EditJSForFTSQD(dynamic request)
        {
            var service = new FTSQDService();
            // As in the PFJRD branch, FTSQDService.EditJS's result goes back to the caller
            // unwrapped.
            var ret = service.EditJS(request);
            return ret;
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Edit(dynamic request)
        {
            var requestJson = request as JObject;
            // Edit expects the bill type under a nested form object, as form.BillType, rather than
            // at the top level.
            var bllType = requestJson["form"].Value<int>("BillType");

            if (bllType == 0) //销货单
                return EditForPFJRD(request);
            else //退货申请单
                return EditForFTSQD(request);
        }

        private object EditForPFJRD(dynamic request)
        {
            var service = new PFJRDService();
            // The service result is returned unwrapped, as in EditJS.
            var ret = service.Edit(request);
            return ret;
        }

        private object EditForFTSQD(dynamic request)
        {
            var service = new FTSQDService();
            var ret = service.Edit(request);
            return ret;
        }

        /// <summary>
        /// 打印
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditPrint(dynamic request)
        {
            var requestJson = request as JObject;
            // EditPrint runs no argument check and reads lowercase billtype. A 0 prints through
            // PFJRDService, and any other value through FTSQDService.
            var billType = requestJson.Value<int>("billtype");

            if (billType == 0) //销货单
                return EditPrintForPFJRD(request);
            else //退货申请单
                return EditPrintForFTSQD(request);
        }

        private object EditPrintForPFJRD(dynamic request)
        {
            var service = new PFJRDService();
            // EditPrint returns a number. A value above 0 is reported as 打印成功, otherwise 打印失败.
            var ret = service.EditPrint(request);
           
            if (ret > 0)
                return GenRet.Success("打印成功", "");
            else
                return GenRet.Error("打印失败", "");
        }

        private object EditPrintForFTSQD(dynamic request)
        {
            var service = new FTSQDService();
            // Same positive-count rule as the PFJRD print.
            var ret = service.EditPrint(request);

            if (ret > 0)
                return GenRet.Success("打印成功", "");
            else
                return GenRet.Error("打印失败", "");
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditDelete(dynamic request)
        {            
            // The delete goes ahead only if djbh and billtype are both present.
            var checkArgRet = CheckArgumentForEditDelete(request);
            if (!checkArgRet.Item1)
                return GenRet.Error(checkArgRet.Item2, "");


            var requestJson = request as JObject;
            var bllType = requestJson.Value<int>("billtype");

            if (bllType == 0)
                return EditDeleteForPFJRD(request);
            else
                return EditDeleteForFTSQD(request);
        }

        private object EditDeleteForPFJRD(dynamic request)
        {
            var service = new PFJRDService();
            // A positive count from EditDelete means success. Zero or a negative value is returned
            // as 删除失败.
            var ret = service.EditDelete(request);

            if (ret > 0)
                return GenRet.Success("删除成功", "");
            else
                return GenRet.Error("删除失败", "");
        }

        private object EditDeleteForFTSQD(dynamic request)
        {
            var service = new FTSQDService();
            // Same positive-count rule, applied to the FTSQD delete.
            var ret = service.EditDelete(request);

            if (ret > 0)
                return GenRet.Success("删除成功", "");
            else
                return GenRet.Error("删除失败", "");
        }

        /// <summary>
        /// 删除参数检查
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            // This checks only that each key is present and non-empty as a string. It does not
            // check that billtype is a number.
            var requestJson = request as JObject;

            var djbh = requestJson.Value<string>("djbh");
            var billtype = requestJson.Value<string>("billtype");

            // djbh is checked before billtype, so a request missing both reports only djbh.
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(billtype))
                return Tuple.Create(false, "对不起,缺少参数billType");

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// 结算参数检查
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private Tuple<bool, string> CheckArgumentForEditJS(JObject data)
        {
            // The checks run in this order: djbh, ckdm, gentype, username, billtype. The first
            // missing value decides the error message.
            var djbh = data.Value<string>("djbh");
            var ckdm = data.Value<string>("ckdm");

            var gentype = data.Value<string>("gentype");
            var username = data.Value<string>("username");
            var billType = data.Value<string>("billtype");

            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");

            if (string.IsNullOrEmpty(gentype))
                return Tuple.Create(false, "对不起,缺少参数gentype");
            if (string.IsNullOrEmpty(username))
                return Tuple.Create(false, "对不起,缺少参数username");
            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Get参数检查
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            // The five values are read through the RequestWrapper's string indexer. A null or
            // empty string for any of them fails the check in the order listed below.
            var rq = request["rq"];
            var billType = request["billtype"];
            var billStatus = request["billstatus"];
            var allstocks = request["allstocks"];
            var usercode = request["usercode"];

            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数biltype");
            if (string.IsNullOrEmpty(billStatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            if (string.IsNullOrEmpty(allstocks))
                return Tuple.Create(false, "对不起,缺少参数allstocks");
            if (string.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");

            // A passing result carries an empty message, which Get ignores.
            return Tuple.Create(true, "");
        }


    }
}
