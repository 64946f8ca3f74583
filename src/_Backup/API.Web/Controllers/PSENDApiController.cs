/*
 * Serves Web API actions for store distribution notices (PSEND) and store return notices (PTSND),
 * picking the table from a billtype value. A billtype of 0 selects PSEND and any other value
 * selects PTSND. Listing builds a query from an XML settings string and turns the request into a
 * ParamQuery. It then appends SQL conditions for status, channel, user warehouses and detail
 * remarks, and passes the query to the matching service for paged results with totals. The other
 * actions forward the request to PSENDService or PTSNDService, and Get, EditJS and EditDelete
 * return an error before calling any service when a required argument is missing.
 */
using System;
using System.Linq;
using System.Web.Http;
using Grady.Core;
using API.Web.Models;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    /// <summary>
    /// Has no fields, and every action creates its own service instance, so nothing is shared
    /// between calls.
    /// </summary>
    public class PSENDApiController : ApiController
    {
        /**
         * 获取商店配货通知单列表
         **/
        public Object Get(RequestWrapper request)
        {
            // Validation runs first, so billtype is known to be non-empty before it is parsed;
            // only the first missing argument's message is returned.
            var checkResult = CheckArgumentForGet(request);
            if (!checkResult.Item1) return GenRet.Error(checkResult.Item2, "");

            // 0 selects the distribution query; every other value, such as 1 or 5, selects the
            // return query.
            var billType = request["billtype"].To<int>(0);

            // 类型为配送
            if (billType == 0) return GetForPSEND(request);

            // 所有情况为退货
            else return GetForPTSND(request);
        }

        private Object GetForPSEND(RequestWrapper request)
        {
            // The select adds a constant 0 AS BillType to tag each row as a distribution bill, and
            // the default order is newest date first, then bill number descending. The where block
            // maps request fields to comparisons: djbh and bz use like, rq uses a date range, and
            // dm1, dm2, ygdm and ys use equality.
            string settingStr = @"<settings defaultOrderBy='PSEND.RQ Desc,PSEND.DJBH Desc'>
                            <select>
                                 PSEND.DJBH, 0 AS BillType, PSEND.RQ, PSEND.QDDM,QUDAO.QDMC,
                                 PSEND.DM1,DRCK.CKMC AS KHMC,PSEND.DM2,DCCK.CKMC as CKMC,
                                 PSEND.YGDM,YUANGONG.YGMC,PSEND.DM4,FHLX.LXMC,PSEND.DM4_1,ZKLB.ZKMC, PSEND.BYZD1, PSEND.BYZD12, PSEND.LL,
                                 PSEND.DM5,PINPAI.PPMC,PSEND.FZXX,FZXX.FZMC,
                                 PSEND.SL,PSEND.JE,PSEND.BZJE,PSEND.SCQKJE,
                                 PSEND.YS, PSEND.YSR, PSEND.YSRQ, PSEND.JZ, PSEND.JS, PSEND.SP,
                                 Isnull(PSEND.LLR,0) AS LLR,Isnull(PSEND.BYZD9,0) AS BYZD9,
                                 PSEND.ZDR, PSEND.RQ_4, PSEND.BYZD5, PSEND.RQ_3, PSEND.BZ
                            </select>
                            <from>
                                 PSEND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON PSEND.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU AS DRCK ON PSEND.DM1 = DRCK.CKDM 
                                 INNER JOIN CANGKU AS DCCK ON PSEND.DM2 = DCCK.CKDM 
                                 LEFT JOIN YUANGONG ON PSEND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON PSEND.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON PSEND.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON PSEND.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON PSEND.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='PSEND.djbh' cp='like'></field>
                                <field name='PSEND.rq' cp='daterange'></field>
                                <field name='PSEND.dm1' cp='equal'></field>
                                <field name='PSEND.dm2' cp='equal'></field>
                                <field name='PSEND.ygdm' cp='equal'></field>
                                <field name='PSEND.ys' cp='equal'></field>
                                <field name='PSEND.bz' cp='like'></field>
                            </where>
                        </settings>";
            // The settings are loaded before ToParamQuery so the conversion uses these columns,
            // joins and filters; the AndWhere calls below add further conditions to that query.
            request.LoadSettingXmlString(settingStr);
            ParamQuery param = request.ToParamQuery();

            // 单据状态
            var billstatus = request["billstatus"].To<int>();
            // A status of zero or below adds no condition, so bills in every state are listed.
            if (billstatus > 0) CreateStatusConditionForPSEND(param, billstatus);

            // 渠道
            if (!ValidateHelper.IsNull(request["qddm"])) {
                // Restricts results to one channel code by equality on PSEND.QDDM.
                param.AndWhere("PSEND.QDDM", request["qddm"]);
            }

            // Single quotes are doubled because the code is placed inside SQL string literals
            // below, e.g. a'b becomes a''b; a missing usercode becomes an empty string.
            var usercode = (request["usercode"] ?? "").Replace("'", "''");

            // 所有入库
            if (!ValidateHelper.IsNull(request["allrkstocks"]) && request["allrkstocks"] == "0")
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=PSEND.DM1)", usercode));

            // 所有出库
            if (!ValidateHelper.IsNull(request["allstocks"]) && request["allstocks"] == "0")
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=PSEND.DM2)", usercode));

            // 明细摘要
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // Keeps only bills with at least one PSENDMX detail row whose BZ contains the mxzy
                // text, e.g. mxzy x'y yields LIKE '%x''y%'. The string is built once here, so the
                // lambda returns fixed text.
                var condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.PSENDMX WITH (NOLOCK) WHERE PSENDMX.DJBH = PSEND.DJBH AND PSENDMX.BZ LIKE '%{0}%')", (request["mxzy"] ?? "").Replace("'", "''"));
                param.AndWhere("", "", data => condition);
            }
            
            // 合计
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");

            // Summary sums SL and JE; ISNULL turns the NULL sum of an empty match into 0, so
            // totals read 0 rather than null.
            var ret = new PSENDService().GetDynamicListWithPaging(param);
            return GenRet.Success("商店配货通知单列表", ret);
        }

        /// <summary>
        /// Status 1 means neither YS nor SP is set, 2 means YS set with JS and SP unset, and 3
        /// means SP set with JS unset. A null column counts as 0 through isnull, and values above 3
        /// add no condition.
        /// </summary>
        private void CreateStatusConditionForPSEND(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0,
                    data =>
                        "(isnull(PSEND.YS,0) = 0 and isnull(PSEND.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0,
                    data =>
                        "(isnull(PSEND.YS,0) = 1 and isnull(PSEND.JS,0) = 0 and isnull(PSEND.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0,
                    data => "(isnull(PSEND.SP,0) = 1 and isnull(PSEND.JS,0) = 0)");
        }

        /// <summary>
        /// Follows the same steps as GetForPSEND against PTSND, PTSNDMX and PTSNDService, so a
        /// change to one listing usually has a counterpart here.
        /// </summary>
        private Object GetForPTSND(RequestWrapper request)
        {
            // Tags rows with BillType 1. Unlike the PSEND column list, this one has no BZJE, so
            // rows from the two branches do not carry identical columns.
            string settingStr = @"<settings defaultOrderBy='PTSND.RQ Desc,PTSND.DJBH Desc'>
                            <select>
                                 PTSND.DJBH, 1 AS BillType, PTSND.RQ, PTSND.QDDM,QUDAO.QDMC,
                                 PTSND.DM1,DRCK.CKMC AS KHMC,PTSND.DM2,DCCK.CKMC as CKMC,
                                 PTSND.YGDM,YUANGONG.YGMC,PTSND.DM4,FHLX.LXMC,PTSND.DM4_1,ZKLB.ZKMC,PTSND.BYZD1, PTSND.BYZD12, PTSND.LL,
                                 PTSND.DM5,PINPAI.PPMC,PTSND.FZXX,FZXX.FZMC,
                                 PTSND.SL,PTSND.JE,PTSND.SCQKJE,
                                 PTSND.YS, PTSND.YSR, PTSND.YSRQ, PTSND.JZ, PTSND.JS, PTSND.SP,
                                 Isnull(PTSND.LLR,0) AS LLR,Isnull(PTSND.BYZD9,0) AS BYZD9,
                                 PTSND.ZDR, PTSND.RQ_4, PTSND.BYZD5, PTSND.RQ_3, PTSND.BZ
                            </select>
                            <from>
                                 PTSND WITH (NOLOCK)
                                 INNER JOIN QUDAO on PTSND.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU AS DRCK ON PTSND.DM1 = DRCK.CKDM 
                                 INNER JOIN CANGKU AS DCCK ON PTSND.DM2 = DCCK.CKDM 
                                 LEFT JOIN YUANGONG ON PTSND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON PTSND.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON PTSND.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON PTSND.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON PTSND.FZXX = FZXX.FZDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='PTSND.djbh' cp='like'></field>
                                <field name='PTSND.rq' cp='daterange'></field>
                                <field name='PTSND.dm1' cp='equal'></field>
                                <field name='PTSND.dm2' cp='equal'></field>
                                <field name='PTSND.ygdm' cp='equal'></field>
                                <field name='PTSND.ys' cp='equal'></field>
                                <field name='PTSND.bz' cp='like'></field>
                            </where>
                        </settings>";
            // The settings must be loaded before ToParamQuery, for the same reason as in the PSEND
            // listing.
            request.LoadSettingXmlString(settingStr);
            ParamQuery param = request.ToParamQuery();

            // 单据状态
            var billstatus = request["billstatus"].To<int>();
            // Uses the same status numbering as the PSEND listing, applied to the PTSND columns.
            if (billstatus > 0) CreateStatusConditionForPTSND(param, billstatus);
            
            // 渠道
            if (!ValidateHelper.IsNull(request["qddm"])) {
                param.AndWhere("PTSND.QDDM", request["qddm"]);
            }

            // The doubled quotes let the code sit inside the quoted USERID values of the EXISTS
            // conditions.
            var usercode = (request["usercode"] ?? "").Replace("'", "''");

            // 所有入库
            if (!ValidateHelper.IsNull(request["allrkstocks"]) && request["allrkstocks"] == "0")
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=PTSND.DM1)", usercode));

            // 所有出库
            if (!ValidateHelper.IsNull(request["allstocks"]) && request["allstocks"] == "0")
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=PTSND.DM2)", usercode));

            // 明细摘要
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // Matches on PTSNDMX detail rows, not PSENDMX, tied to the header by DJBH.
                var condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.PTSNDMX WITH (NOLOCK) WHERE PTSNDMX.DJBH = PTSND.DJBH AND PTSNDMX.BZ LIKE '%{0}%')", (request["mxzy"] ?? "").Replace("'", "''"));
                param.AndWhere("", "", data => condition);
            }
            
            // 合计
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");

            // The message text identifies the result as a return notice list, while Get's own
            // heading names only distribution.
            var ret = new PTSNDService().GetDynamicListWithPaging(param);
            return GenRet.Success("商店退货通知单列表", ret);
        }

        /// <summary>
        /// Mirrors CreateStatusConditionForPSEND column by column on PTSND; keep the two mappings
        /// in step.
        /// </summary>
        private void CreateStatusConditionForPTSND(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0,
                    data =>
                        "(isnull(PTSND.YS,0) = 0 and isnull(PTSND.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0,
                    data =>
                        "(isnull(PTSND.YS,0) = 1 and isnull(PTSND.JS,0) = 0 and isnull(PTSND.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0,
                    data => "(isnull(PTSND.SP,0) = 1 and isnull(PTSND.JS,0) = 0)");
        }

        /**
         * 商店配货通知单单据明细
         **/
        public Object GetDetails(RequestWrapper request)
        {
            // This action does no argument check, so a missing billtype reaches To<int> directly.
            var billType = request["billtype"].To<int>(0);

            // 类型为配送
            if (billType == 0) return GetDetailsForPSEND(request);

            // 所有情况为退货
            else return GetDetailsForPTSND(request);
        }

        private Object GetDetailsForPSEND(RequestWrapper request)
        {
            // The whole request is passed to the service, which reads its own parameters.
            var res = new PSENDService().GetDetails(request);

            return GenRet.Success("商店配货通知单单据明细", res);
        }

        private Object GetDetailsForPTSND(RequestWrapper request)
        {
            var res = new PTSNDService().GetDetails(request);

            return GenRet.Success("商店退货通知单单据明细", res);
        }

        // 调拨退货申请单 - 商品汇总明细表
        public Object GetDetailsByGoods(RequestWrapper request)
        {
            var billType = request["billtype"].To<int>(0);

            // Same split as Get: 0 goes to PSEND, anything else goes to PTSND.
            return billType == 0 ? GetDetailsByGoodsForPSEND(request) : GetDetailsByGoodsForPTSND(request);
        }

        private Object GetDetailsByGoodsForPSEND(RequestWrapper request)
        {
            var res = new PSENDService().GetDetailsByGoods(request);

            return GenRet.Success("调拨通知单商品汇总明细", res);
        }

        private Object GetDetailsByGoodsForPTSND(RequestWrapper request)
        {
            var res = new PTSNDService().GetDetailsByGoods(request);

            return GenRet.Success("调拨退货申请单商品汇总明细", res);
        }
        
        /**
         * 反结
         **/
        public Object EditJS(dynamic request) {
            // The dynamic request is bound at runtime to the JObject parameter of
            // CheckArgumentForEditJS.
            var checkResult = CheckArgumentForEditJS(request);
            if (!checkResult.Item1) return GenRet.Error(checkResult.Item2, "");

            Newtonsoft.Json.Linq.JObject o = request as Newtonsoft.Json.Linq.JObject;
            // Validation only proved billtype is a non-empty string; here it is read as an int for
            // the branch.
            var billType = o.Value<int>("billtype");

            if (billType == 0) return EditJSForPSEND(request);
            else return EditJSForPTSND(request);
        }

        private Object EditJSForPSEND(dynamic request) {
            PSENDService Service = new PSENDService();
            // The service result is returned as is, without a GenRet wrapper, unlike delete and
            // print.
            var res = Service.EditJS(request);

            return res;
        }

        private Object EditJSForPTSND(dynamic request) {
            PTSNDService Service = new PTSNDService();
            var res = Service.EditJS(request);

            return res;
        }

        /**
         * 编辑
         **/
        public Object Edit(dynamic request) {
            // No argument check is made here. The type comes from a nested form object under the
            // key BillType, not the top-level billtype used by the other actions.
            Newtonsoft.Json.Linq.JObject o = request as Newtonsoft.Json.Linq.JObject;

            // BillType is the same column the list queries emit as 0 or 1, so a row's value
            // chooses the matching service.
            var billType = o["form"].Value<int>("BillType");

            if (billType == 0) return EditForPSEND(request);
            else return EditForPTSND(request);
        }

        private Object EditForPSEND(dynamic request) {
            PSENDService Service = new PSENDService();
            var res = Service.Edit(request);

            return res;
        }

        private Object EditForPTSND(dynamic request) {
            PTSNDService Service = new PTSNDService();
            var res = Service.Edit(request);

            return res;
        }

        /**
         * 删除
         **/
        public Object EditDelete(dynamic request) {
            var checkResult = CheckArgumentForEditDelete(request);
            if (!checkResult.Item1) return GenRet.Error(checkResult.Item2, "");

            Newtonsoft.Json.Linq.JObject o = request as Newtonsoft.Json.Linq.JObject;
            var billType = o.Value<int>("billtype");

            if (billType == 0) return EditDeleteForPSEND(request);
            else return EditDeleteForPTSND(request);
        }

        private Object EditDeleteForPSEND(dynamic request) {
            PSENDService Service = new PSENDService();
            // The service returns a count; any value above 0 is reported as success and 0 or less
            // as failure.
            var ret = Service.EditDelete(request);
            if (ret > 0)
                return GenRet.Success("删除成功", "");
            else
                return GenRet.Error("删除失败", "");
        }

        private Object EditDeleteForPTSND(dynamic request) {
            PTSNDService Service = new PTSNDService();
            var ret = Service.EditDelete(request);
            if (ret > 0)
                return GenRet.Success("删除成功", "");
            else
                return GenRet.Error("删除失败", "");
        }

        public Object EditPrint(dynamic request) {
            Newtonsoft.Json.Linq.JObject o = request as Newtonsoft.Json.Linq.JObject;
            // No argument check is made, so billtype is read straight from the JObject.
            var billType = o.Value<int>("billtype");

            if (billType == 0) return EditPrintForPSEND(request);
            else return EditPrintForPTSND(request);
        }

        private Object EditPrintForPSEND(dynamic request) {
            PSENDService Service = new PSENDService();
            // Any count above 0 is reported as a successful print.
            var ret = Service.EditPrint(request);
            if (ret > 0)
                return GenRet.Success("打印成功", "");
            else
                return GenRet.Error("打印失败", "");
        }

        private Object EditPrintForPTSND(dynamic request) {
            var Service = new PTSNDService();
            var ret = Service.EditPrint(request);
            if (ret > 0)
                return GenRet.Success("打印成功", "");
            else
                return GenRet.Error("打印失败", "");
        }

        #region 方法:检查参数
        /// <summary>
        /// Checks djbh, ckdm, gentype, username and billtype in that order and stops at the first
        /// empty or absent one. For example, if ckdm and username are both missing, only the ckdm
        /// message is returned.
        /// </summary>
        private Tuple<Boolean, String> CheckArgumentForEditJS(JObject data)
        {
            var djbh = data.Value<String>("djbh");
            var ckdm = data.Value<String>("ckdm");
            var gentype = data.Value<String>("gentype");
            var username= data.Value<String>("username");
            var billType = data.Value<String>("billtype");
            if (String.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (String.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            if (String.IsNullOrEmpty(gentype))
                return Tuple.Create(false, "对不起,缺少参数gentype");
            if (String.IsNullOrEmpty(username))
                return Tuple.Create(false, "对不起,缺少参数username");
            if (String.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// All seven values must be non-empty even though GetForPSEND and GetForPTSND treat qddm,
        /// allrkstocks and allstocks as optional. For example, if rq and qddm are both absent, the
        /// error names only rq.
        /// </summary>
        private Tuple<Boolean, String> CheckArgumentForGet(RequestWrapper request)
        {
            var rq = request["rq"];
            var billtype = request["billtype"];
            var billstatus = request["billstatus"];
            var qddm = request["qddm"];
            var allrkstocks = request["allrkstocks"];
            var allstocks = request["allstocks"];
            var usercode = request["usercode"];
            if (String.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            if (String.IsNullOrEmpty(billtype))
                return Tuple.Create(false, "对不起,缺少参数biltype");
            if (String.IsNullOrEmpty(billstatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            if (String.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            if (String.IsNullOrEmpty(allrkstocks))
                return Tuple.Create(false, "对不起,缺少参数allrkstocks");
            if (String.IsNullOrEmpty(allstocks))
                return Tuple.Create(false, "对不起,缺少参数allstocks");
            if (String.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");
            return Tuple.Create(true, "");
        }
        
        /// <summary>
        /// Requires only djbh and billtype; each is read as a string so that an absent key fails
        /// IsNullOrEmpty.
        /// </summary>
        private Tuple<Boolean, String> CheckArgumentForEditDelete(Object request)
        {
            Newtonsoft.Json.Linq.JObject o = request as Newtonsoft.Json.Linq.JObject;
            var djbh = o.Value<String>("djbh");
            var billType = o.Value<String>("billtype");
            
            if (String.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (String.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }
        #endregion
    }
}
