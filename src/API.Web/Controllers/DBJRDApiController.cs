/*
 * Serves list, detail, edit, print, delete and JS requests for two bill tables, DBJRD and DTSQD,
 * and picks between them by a billtype value: 0 selects DBJRD and any other value selects DTSQD.
 * List requests are first checked for required parameters. The query is then built from an XML
 * settings string into a ParamQuery, narrowed by extra SQL conditions, and handed to the matching
 * service, which returns a paged result with totals. Detail, goods-summary, edit and JS calls pass
 * the request unchanged to DBJRDService or DTSQDService, while print and delete turn the service's
 * numeric result into a success or error reply. Each call creates its own service instance, and
 * the controller keeps no state between requests.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using API.Web.Models;
using ThoughtWorks.QRCode.Codec;
using Newtonsoft.Json;
using Grady.Utils;
using Grady.Core;
using Grady.Pay;
using Grady.Data;
using Newtonsoft.Json.Linq;
using System.IO;

namespace API.Web.Controllers
{
    /// <summary>
    /// 调拨单相关的API
    /// </summary>
    public class DBJRDApiController : ApiController
    {
        /// <summary>
        /// 获取调拨单列表
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Get(RequestWrapper request)
        {
            // Validation runs before billtype is read, so a list request missing any required
            // parameter gets an error reply and no query is built.
            var checkedData = CheckArgumentForGet(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            // A billtype that converts to 0 routes to DBJRD. Every other number, such as 1 or 5,
            // routes to DTSQD.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GetForDBJRD(request);
            return GetForDTSQD(request);
        }

        /// <summary>
        /// Builds the paged DBJRD list. Settings come first, then the ParamQuery. Optional filters
        /// are appended only when their request values are present, and totals are added before the
        /// service runs the query.
        /// </summary>
        private object GetForDBJRD(RequestWrapper request)
        {
            // The select emits a constant BillType of 0, so each row records which table it came
            // from. Edit later reads the same value back from form.BillType. The INNER JOINs to
            // QUDAO, both CANGKU aliases and FHLX drop bills that have no matching row in those
            // tables. The LEFT JOINs keep the bill and leave the joined names null. Each where
            // field names its comparison (like, daterange or equal), and empty request values are
            // set to be ignored.
            string setting = @"<settings defaultOrderBy='DBJRD.RQ Desc,DBJRD.DJBH Desc'>
                            <select>
                                 DBJRD.DJBH, 0 AS BillType, DBJRD.RQ,
                                 DBJRD.QDDM, QUDAO.QDMC, DBJRD.DM1,DRCK.CKMC AS DRCKMC, DBJRD.DM1_1, DM6, KEHU.KHMC, '' AS GLCK, '' AS GLKW,
                                 DBJRD.QYDM, DBJRD.DM2,DCCK.CKMC AS DCCKMC, DBJRD.DM2_1,
                                 DBJRD.YGDM, YUANGONG.YGMC, DBJRD.DM4, FHLX.LXMC, DBJRD.DM4_1, ZKLB.ZKMC, DBJRD.BYZD1, DBJRD.BYZD12,
                                 DBJRD.DM5, PINPAI.PPMC, DBJRD.FZXX, FZXX.FZMC,
                                 DBJRD.SL, DBJRD.JE, DBJRD.BZJE, 
                                 IsNull(DBJRD.YS,'0') AS YS, DBJRD.YSR, DBJRD.YSRQ, IsNull(DBJRD.JS,'0') AS JS, IsNull(DBJRD.SP,'0') AS SP,
                                 Isnull(DBJRD.LLR,0) AS LLR, Isnull(DBJRD.BYZD9,0) AS BYZD9,DBJRD.JZ,
                                 DBJRD.ZDR, DBJRD.RQ_4, DBJRD.BYZD5, DBJRD.RQ_3, DBJRD.BZ
                            </select>
                            <from>
                                 DBJRD WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON DBJRD.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU AS DRCK ON DBJRD.DM1 = DRCK.CKDM 
                                 INNER JOIN CANGKU AS DCCK ON DBJRD.DM2 = DCCK.CKDM 
                                 LEFT JOIN KEHU ON DBJRD.DM6 = KEHU.KHDM 
                                 LEFT JOIN YUANGONG ON DBJRD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON DBJRD.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON DBJRD.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON DBJRD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON DBJRD.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='DBJRD.djbh' cp='like'></field>
                                <field name='DBJRD.rq' cp='daterange'></field>
                                <field name='DBJRD.dm1' cp='equal'></field>
                                <field name='DBJRD.dm2' cp='equal'></field>
                                <field name='DBJRD.ygdm' cp='equal'></field>
                                <field name='DBJRD.ys' cp='equal'></field>
                                <field name='DBJRD.bz' cp='like'></field>
                            </where>
                        </settings>";
            // ToParamQuery is called only after these settings are loaded, so the query it returns
            // is built against this select, from and where.
            request.LoadSettingXmlString(setting);
            var param = request.ToParamQuery();
            // Status filters are added only for positive values. 0 or a negative number leaves
            // bills of every status in the list.
            int billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
            {
                CreateStatusConditionForDBJRD(param, billStatus);
            }
            // The channel code "000" is treated like an empty value and adds no QDDM filter. Any
            // other non-empty code must match DBJRD.QDDM exactly.
            if (!ValidateHelper.IsNull(request["qddm"]) && !request["qddm"].Equals("000"))
            {
                param.AndWhere("DBJRD.QDDM", request["qddm"]);
            }
            // Only the exact string "0" limits the list. Any other non-empty value and an empty
            // value both leave it unfiltered.
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                // Doubling single quotes keeps the user code inside the SQL string literal. For
                // example, O'Ray becomes O''Ray. A null usercode becomes an empty string rather
                // than throwing.
                string userCode = (request["usercode"] ?? "").Replace("'", "''");
                param.AndWhere("", "", (data) => string.Format(@"Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=DBJRD.DM1)", userCode));
            }
            if (!ValidateHelper.IsNull(request["onlyeditselfbill"]) && request["onlyeditselfbill"] == "1")
            {
                param.AndWhere("DBJRD.ZDR", request["username"]);
            }
            // mxzy matches bills having at least one detail row in DBJRDMX whose BZ contains the
            // text anywhere, using a LIKE '%text%' pattern. Quotes are doubled in the same way as
            // the user code.
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                string condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.DBJRDMX WITH (NOLOCK) WHERE DBJRDMX.DJBH = DBJRD.DJBH AND DBJRDMX.BZ LIKE '%{0}%')", (request["mxzy"] ?? "").Replace("'", "''"));
                param.AndWhere("", "", (data) => condition);
            }
            // The totals wrap each sum in Isnull, so an empty result reports 0 for SL, JE and BZJE
            // instead of null.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(BZJE), 0) as BZJE");
            var model = new DBJRDService();
            // Paging, ordering and the summary are all applied by the service from this one
            // ParamQuery.
            var ret = model.GetDynamicListWithPaging(param);
            return GenRet.Success("调拨订列表", ret);
        }

        /// <summary>
        /// Maps a status number to a fixed SQL condition built from the JZ, SP and JS flags, each
        /// read with a null counted as 0. Values above 3 fall through every branch and add no
        /// filter.
        /// </summary>
        private void CreateStatusConditionForDBJRD(ParamQuery param, int billStatus)
        {
            // Status 1 requires JZ and SP both 0. Status 2 requires JZ 1 with JS and SP still 0.
            // Status 3 requires SP 1 and JS 0, whatever JZ holds.
            if (billStatus == 1)
                param.AndWhere("", 0, data => "(isnull(DBJRD.JZ,0) = 0 and isnull(DBJRD.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0, data => "(isnull(DBJRD.JZ,0) = 1 and isnull(DBJRD.JS,0) = 0 and isnull(DBJRD.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0, data => "(isnull(DBJRD.SP,0) = 1 and isnull(DBJRD.JS,0) = 0)");
        }

        /// <summary>
        /// Builds the paged DTSQD list in the same order and with the same optional filters as the
        /// DBJRD version, but against the DTSQD and DTSQDMX tables and DTSQDService.
        /// </summary>
        private object GetForDTSQD(RequestWrapper request)
        {
            // The constant BillType of 1 here marks rows as DTSQD bills. The joins have the same
            // INNER and LEFT split as the DBJRD query, so DTSQD bills lacking a channel, either
            // warehouse or an FHLX row are excluded from the list.
            string setting = @"<settings defaultOrderBy='DTSQD.RQ Desc,DTSQD.DJBH Desc'>
                            <select>
                                 DTSQD.DJBH, 1 AS BillType, DTSQD.RQ,
                                 DTSQD.QDDM, QUDAO.QDMC, DTSQD.DM1,DRCK.CKMC AS DRCKMC, DTSQD.DM1_1, DM6, KEHU.KHMC, '' AS GLCK, '' AS GLKW,
                                 DTSQD.QYDM, DTSQD.DM2,DCCK.CKMC AS DCCKMC, DTSQD.DM2_1,
                                 DTSQD.YGDM, YUANGONG.YGMC, DTSQD.DM4, FHLX.LXMC, DTSQD.DM4_1, ZKLB.ZKMC, DTSQD.BYZD1, DTSQD.BYZD12,
                                 DTSQD.DM5, PINPAI.PPMC, DTSQD.FZXX, FZXX.FZMC,
                                 DTSQD.SL, DTSQD.JE, DTSQD.BZJE,
                                 IsNull(DTSQD.YS,'0') AS YS, DTSQD.YSR, DTSQD.YSRQ, IsNull(DTSQD.JS,'0') AS JS, IsNull(DTSQD.SP,'0') AS SP,
                                 Isnull(DTSQD.LLR,0) AS LLR, Isnull(DTSQD.BYZD9,0) AS BYZD9,DTSQD.JZ,
                                 DTSQD.ZDR, DTSQD.RQ_4, DTSQD.BYZD5, DTSQD.RQ_3, DTSQD.BZ
                            </select>
                            <from>
                                 DTSQD WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON DTSQD.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU AS DRCK ON DTSQD.DM1 = DRCK.CKDM 
                                 INNER JOIN CANGKU AS DCCK ON DTSQD.DM2 = DCCK.CKDM 
                                 LEFT JOIN KEHU ON DTSQD.DM6 = KEHU.KHDM 
                                 LEFT JOIN YUANGONG ON DTSQD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON DTSQD.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON DTSQD.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON DTSQD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON DTSQD.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='DTSQD.djbh' cp='like'></field>
                                <field name='DTSQD.rq' cp='daterange'></field>
                                <field name='DTSQD.dm1' cp='equal'></field>
                                <field name='DTSQD.dm2' cp='equal'></field>
                                <field name='DTSQD.ygdm' cp='equal'></field>
                                <field name='DTSQD.ys' cp='equal'></field>
                                <field name='DTSQD.bz' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);
            var param = request.ToParamQuery();
            // As with DBJRD, a status of 0 or below, or above 3, adds no status condition.
            int billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
            {
                CreateStatusConditionForDTSQD(param, billStatus);
            }
            // "000" again means every channel.
            if (!ValidateHelper.IsNull(request["qddm"]) && !request["qddm"].Equals("000"))
            {
                param.AndWhere("DTSQD.QDDM", request["qddm"]);
            }
            // When set to "0", limits bills to those whose DTSQD.DM1 has a USERKH row for the
            // given usercode.
            if (!ValidateHelper.IsNull(request["allcustomers"]) && request["allcustomers"] == "0")
            {
                string userCode = (request["usercode"] ?? "").Replace("'", "''");
                param.AndWhere("", "", (data) => string.Format(@"Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=DTSQD.DM1)", userCode));
            }
            if (!ValidateHelper.IsNull(request["onlyeditselfbill"]) && request["onlyeditselfbill"] == "1")
            {
                param.AndWhere("DTSQD.ZDR", request["username"]);
            }
            // Searches the BZ column of DTSQDMX detail rows, not the header's own BZ, which the
            // settings filter separately.
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                string condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.DTSQDMX WITH (NOLOCK) WHERE DTSQDMX.DJBH = DTSQD.DJBH AND DTSQDMX.BZ LIKE '%{0}%')", (request["mxzy"] ?? "").Replace("'", "''"));
                param.AndWhere("", "", (data) => condition);
            }
            // The same three totals as the DBJRD list, so both bill types return the same summary
            // shape.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(BZJE), 0) as BZJE");
            var model = new DTSQDService();
            var ret = model.GetDynamicListWithPaging(param);
            return GenRet.Success("调拨订单列表", ret);
        }

        /// <summary>
        /// Same status rules as the DBJRD version, applied to the DTSQD flag columns.
        /// </summary>
        private void CreateStatusConditionForDTSQD(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0, data => "(isnull(DTSQD.JZ,0) = 0 and isnull(DTSQD.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0, data => "(isnull(DTSQD.JZ,0) = 1 and isnull(DTSQD.JS,0) = 0 and isnull(DTSQD.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0, data => "(isnull(DTSQD.SP,0) = 1 and isnull(DTSQD.JS,0) = 0)");
        }

        /// <summary>
        /// 获取单据明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetails(RequestWrapper request)
        {
            // Unlike Get, no parameters are checked here. The request goes straight to the
            // service, which decides how to treat missing values.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GetDetailsForDBJRD(request);
            return GetDetailsForDTSQD(request);
        }

        /// <summary>
        /// Returns the service result wrapped in a success reply. Any failure inside the service is
        /// not turned into an error reply here.
        /// </summary>
        private object GetDetailsForDBJRD(RequestWrapper request)
        {
            var model = new DBJRDService();
            var result = model.GetDetails(request);
            return GenRet.Success("批发销货通知单单据明细", result);
        }

        private object GetDetailsForDTSQD(RequestWrapper request)
        {
            var model = new DTSQDService();
            var result = model.GetDetails(request);
            return GenRet.Success("批发退货货通知单单据明细", result);
        }

        /// <summary>
        /// 获取单据商品汇总明细数据
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Routes by billtype in the same way as GetDetails: 0 goes to DBJRD, anything else to
            // DTSQD.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GetDetailsByGoodsForDBJRD(request);
            return GetDetailsByGoodsForDTSQD(request);
        }

        private object GetDetailsByGoodsForDBJRD(RequestWrapper request)
        {
            var model = new DBJRDService();
            var result = model.GetDetailsByGoods(request);
            return GenRet.Success("调拨订单商品汇总明细", result);
        }

        private object GetDetailsByGoodsForDTSQD(RequestWrapper request)
        {
            var model = new DTSQDService();
            var result = model.GetDetailsByGoods(request);
            return GenRet.Success("调拨退货申请单商品汇总明细", result);
        }

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Edit(dynamic request)
        {
            // The request must be a JObject containing a form object. If the cast yields null, or
            // form is absent, the indexing below throws instead of returning an error reply.
            var data = request as JObject;
            // BillType is read from inside form, matching the BillType column the list queries
            // emit. The other Edit-style calls read a top-level billtype instead.
            int billType = data["form"].Value<int>("BillType");
            if (billType == 0)
                return EditForDBJRD(request);
            return EditForDTSQD(request);
        }

        /// <summary>
        /// The service's return value is passed back as-is, so the reply format is whatever
        /// DBJRDService.Edit produces.
        /// </summary>
        private object EditForDBJRD(dynamic request)
        {
            var model = new DBJRDService();
            var result = model.Edit(request);
            return result;
        }

        private object EditForDTSQD(dynamic request)
        {
            var model = new DTSQDService();
            var result = model.Edit(request);
            return result;
        }

        /// <summary>
        /// 编辑打印
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditPrint(dynamic request)
        {
            // Here billtype is read from the top level of the JSON body, and no other parameters
            // are validated before printing.
            var obj = request as JObject;
            int billType = obj.Value<int>("billtype");
            if (billType == 0)
                return EditPrintForDBJRD(request);
            return EditPrintForDTSQD(request);
        }

        private object EditPrintForDBJRD(dynamic request)
        {
            var model = new DBJRDService();
            var result = model.EditPrint(request);
            // Only a positive count counts as printed. Zero or a negative value yields the error
            // reply.
            if (result > 0)
                return GenRet.Success("打印成功");
            else
                return GenRet.Error("打印失败");
        }

        private object EditPrintForDTSQD(dynamic request)
        {
            var model = new DTSQDService();
            var result = model.EditPrint(request);
            if (result > 0)
                return GenRet.Success("打印成功");
            else
                return GenRet.Error("打印失败");
        }

        /// <summary>
        /// 编辑删除
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditDelete(dynamic request)
        {
            // The dynamic argument is bound at run time. A body that is not a JObject reaches the
            // check as null, and the first Value call there throws.
            var checkedData = CheckArgumentForEditDelete(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            // The check has already ensured billtype is a non-empty string, but it must still
            // convert to an int here, or Value<int> throws.
            var data = request as JObject;
            int billType = data.Value<int>("billtype");
            if (billType == 0)
                return EditDeleteForDBJRD(request);
            return EditDeleteForDTSQD(request);
        }

        private object EditDeleteForDBJRD(dynamic request)
        {
            var model = new DBJRDService();
            var result = model.EditDelete(request);
            if (result > 0)
                return GenRet.Success("删除成功");
            else
                return GenRet.Error("删除失败");
        }

        private object EditDeleteForDTSQD(dynamic request)
        {
            var model = new DTSQDService();
            var result = model.EditDelete(request);
            if (result > 0)
                return GenRet.Success("删除成功");
            else
                return GenRet.Error("删除失败");
        }

        /// <summary>
        /// 编辑结算
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditJS(dynamic request)
        {
            // CheckArgumentForEditJS takes a JObject parameter, so the runtime binder needs
            // request to be a JObject at run time. Any other type fails when the call is bound,
            // before any check runs.
            var checkedData = CheckArgumentForEditJS(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            // After validation passes, billtype 0 sends the JS step to DBJRD and any other number
            // sends it to DTSQD.
            var data = request as JObject;
            int billType = data.Value<int>("billtype");
            if (billType == 0)
                return EditJSForDBJRD(request);
            return EditJSForDTSQD(request);
        }

        /// <summary>
        /// The result is returned without interpretation, unlike print and delete, which map a
        /// count to a success or error reply.
        /// </summary>
        private object EditJSForDBJRD(dynamic request)
        {
            var model = new DBJRDService();
            var result = model.EditJS(request);
            return result;
        }

        private object EditJSForDTSQD(dynamic request)
        {
            var model = new DTSQDService();
            var result = model.EditJS(request);
            return result;
        }

        /// <summary>
        /// Requires djbh and billtype, checked in that order, so only the first missing one is
        /// reported. An empty string counts as missing.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            var data = request as JObject;
            string djbh = data.Value<string>("djbh");
            string billType = data.Value<string>("billtype");
            // The error text names the first missing field. billType is only checked when djbh is
            // present.
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Requires djbh, ckdm, gentype, username and billtype, checked in that order. Each one is
        /// read as a string, and null or empty fails.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string ckdm = data.Value<string>("ckdm");
            string genType = data.Value<string>("gentype");
            string username = data.Value<string>("username");
            string billType = data.Value<string>("billtype");
            // The first missing parameter in this order decides the message. For example, a body
            // lacking both ckdm and username reports only ckdm.
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            else if (string.IsNullOrEmpty(genType))
                return Tuple.Create(false, "对不起,缺少参数gentype");
            else if (string.IsNullOrEmpty(username))
                return Tuple.Create(false, "对不起,缺少参数username");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Validates a list request by requiring rq, billtype, billstatus, allstocks and usercode
        /// to be non-empty. Their numeric values are checked later, during conversion in the
        /// callers.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            string rq = request["rq"];
            string billType = request["billtype"];
            string billStatus = request["billstatus"];
            string allStocks = request["allstocks"];
            string usercode = request["usercode"];
            // Checked in order, so a request missing both rq and usercode reports rq. A billstatus
            // of "0" passes here and later means no status filter.
            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数biltype");
            else if (string.IsNullOrEmpty(billStatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            else if (string.IsNullOrEmpty(allStocks))
                return Tuple.Create(false, "对不起,缺少参数allstocks");
            else if (string.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");
            // An empty message accompanies success, and callers read only the bool in that case.
            return Tuple.Create(true, "");
        }
    }
}
