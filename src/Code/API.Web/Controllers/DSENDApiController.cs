/*
 * Serves list, detail, goods summary, Edit, EditJS, EditDelete and EditPrint requests for two bill
 * kinds, DSEND and DTSND, through one Web API controller. Every public action reads a bill type,
 * either from the request wrapper or from a JSON body, and sends 0 to a DSEND branch and any other
 * value to a DTSND branch. Each branch creates a fresh DSENDService or DTSNDService for that call.
 * The list branches build a paged query from an inline XML settings block plus extra SQL
 * conditions, while the other branches pass the request straight to the service. Get, EditJS and
 * EditDelete first run a parameter check that returns a pass flag and the message for the first
 * missing value.
 */
using Grady.Core;
using Grady.Utils;
using API.Web.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;

namespace API.Web.Controllers
{
    /// <summary>
    /// Holds no fields, so each action works only with the service objects it creates during that
    /// call.
    /// </summary>
    public class DSENDApiController : ApiController
    {
        /// <summary>
        /// 取得调拨通知单列表
        /// http://localhost:7988/api/DSENDApiProvider?usercode=demo.user&rq=2014-01-01~2014-12-01&billtype=0&billstatus=0&qddm=001&allrkstocks=1&allstocks=1&allcustomers=1&dm1=CK001&dm2=CK002&ygdm=CGY002&ys=-1&bz=中文
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Get(RequestWrapper request)
        {
            // 校验参数是否已填
            var checkArgument = CheckArgumentForGet(request);

            // On failure, Item2 holds the message for the first missing parameter, and it is
            // returned as an error with empty data.
            if (!checkArgument.Item1)
                return GenRet.Error(checkArgument.Item2, "");

            int billType = GConvert.To<int>(request["billtype"], 0); // 单据类型(0渠道调拨通知单, 1渠道退货单)
            // Any bill type other than 0, for example 1 or 7, takes the DTSND branch.
            if (billType == 0)
                return GetForDSEND(request); // 渠道调拨通知单
            else
                return GetForDTSND(request); // 渠道退货单
        }

        /// <summary>
        /// Builds the DSEND list in steps. It loads the XML query settings into the request, turns
        /// them into a ParamQuery, adds status, channel and detail-remark conditions, asks for SL
        /// and JE totals, and returns the page the service produces.
        /// </summary>
        private object GetForDSEND(RequestWrapper request)
        {
            // 初始化条件
            string xmlsetting =
                        @"<settings defaultOrderBy='DSEND.RQ Desc,DSEND.DJBH Desc'>
                            <select>
                                 DSEND.DJBH, 0 AS BillType, DSEND.RQ,
                                 DSEND.QDDM, QUDAO.QDMC, DSEND.DM1,DRCK.CKMC AS DRCKMC, DSEND.DM1_1, DM6, KEHU.KHMC, '' AS GLCK, '' AS GLKW,
                                 DSEND.QYDM, DSEND.DM2,DCCK.CKMC AS DCCKMC, DSEND.DM2_1,
                                 DSEND.YGDM, YUANGONG.YGMC, DSEND.DM4, FHLX.LXMC, DSEND.DM4_1, ZKLB.ZKMC, DSEND.BYZD1, DSEND.BYZD12,
                                 DSEND.DM5, PINPAI.PPMC, DSEND.FZXX, FZXX.FZMC,
                                 DSEND.SL, DSEND.JE, DSEND.BZJE, DSEND.SCQKJE,
                                 IsNull(DSEND.YS,'0') AS YS, DSEND.YSR, DSEND.YSRQ, IsNull(DSEND.JS,'0') AS JS, IsNull(DSEND.SP,'0') AS SP,
                                 Isnull(DSEND.LLR,0) AS LLR, Isnull(DSEND.BYZD9,0) AS BYZD9,
                                 DSEND.ZDR, DSEND.RQ_4, DSEND.BYZD5, DSEND.RQ_3, DSEND.BZ
                            </select>
                            <from>
                                 DSEND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON DSEND.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU AS DRCK ON DSEND.DM1 = DRCK.CKDM 
                                 INNER JOIN CANGKU AS DCCK ON DSEND.DM2 = DCCK.CKDM 
                                 LEFT JOIN KEHU ON DSEND.DM6 = KEHU.KHDM 
                                 LEFT JOIN YUANGONG ON DSEND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON DSEND.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON DSEND.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON DSEND.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON DSEND.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='DSEND.djbh' cp='like'></field>
                                <field name='DSEND.rq' cp='daterange'></field>
                                <field name='DSEND.dm1' cp='equal'></field>
                                <field name='DSEND.dm2' cp='equal'></field>
                                <field name='DSEND.ygdm' cp='equal'></field>
                                <field name='DSEND.ys' cp='equal'></field>
                                <field name='DSEND.bz' cp='like'></field>
                            </where>
                        </settings>";
            // The settings order rows by date and then by bill number, both descending, and list
            // the request fields allowed as filters, each with its comparison mode. The constant 0
            // AS BillType tags every row with the value Get dispatches on. The inner joins on
            // QUDAO, both CANGKU aliases and FHLX drop any bill without a matching row there. The
            // left joins keep the bill and leave the joined name null.
            request.LoadSettingXmlString(xmlsetting);

            ParamQuery param = request.ToParamQuery();

            // 单据状态条件(0全部, 1待整理, 2待审批, 3已审批)
            int billStatus = GConvert.To<int>(request["billstatus"]);
            // Only positive status values reach the mapping. A value of 0 or below adds no
            // condition, so bills in every state are listed.
            if (billStatus > 0)
                CreateStatusConditionForDSEND(param, billStatus);

            // 渠道条件
            if (!ValidateHelper.IsNull(request["qddm"]) && !request["qddm"].Equals("000"))
            {
                // Skipped when qddm is empty or equals "000", so both cases leave every channel in
                // the result.
                param.AndWhere("DSEND.QDDM", request["qddm"]);
            }

            // 摘要条件
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // Matches a bill when any of its DSENDMX detail rows has a BZ containing the text.
                // Single quotes are doubled so the value stays inside the SQL string literal: a'b
                // becomes LIKE '%a''b%'.
                string condition = string.Format(
                    "EXISTS(SELECT TOP 1 1 FROM dbo.DSENDMX WITH (NOLOCK) WHERE DSENDMX.DJBH = DSEND.DJBH AND DSENDMX.BZ LIKE '%{0}%')",
                     request["mxzy"].Replace("'", "''"));
                // The field name and value are empty because the callback supplies the whole SQL
                // fragment. It ignores its argument and returns the prebuilt EXISTS text.
                param.AndWhere("", "", (data) =>
                {
                    return condition;
                });
            }
            //合计
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            // The totals requested just above use Isnull, so SL and JE read 0 instead of NULL when
            // no bill matches.
            DSENDService service = new DSENDService();
            var list = service.GetDynamicListWithPaging(param);
            // The service result is wrapped unchanged in a success response with the list title as
            // message.
            return GenRet.Success("渠道调拨通知单列表", list);
        }

        /// <summary>
        /// Maps the status to a test on the YS, SP and JS flags, treating each null flag as 0.
        /// Status 1 needs YS and SP both 0. Status 2 needs YS 1 with JS and SP 0. Status 3 needs SP
        /// 1 and JS 0. Any other positive value falls through every branch and adds nothing, so
        /// status 4 lists the same bills as status 0.
        /// </summary>
        private void CreateStatusConditionForDSEND(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0, (data) => "(isnull(DSEND.YS,0) = 0 and isnull(DSEND.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0, (data) => "(isnull(DSEND.YS,0) = 1 and isnull(DSEND.JS,0) = 0 and isnull(DSEND.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0, (data) => "(isnull(DSEND.SP,0) = 1 and isnull(DSEND.JS,0) = 0)");
        }

        /// <summary>
        /// Mirrors GetForDSEND against DTSND and its detail table DTSNDMX, with 1 AS BillType in
        /// every row. The two methods differ only in table names, that constant, the service and
        /// the response message, so the shared filters stay aligned only when both are edited.
        /// </summary>
        private object GetForDTSND(RequestWrapper request)
        {
            // 初始化条件
            string xmlsetting =
                        @"<settings defaultOrderBy='DTSND.RQ Desc,DTSND.DJBH Desc'>
                            <select>
                                 DTSND.DJBH, 1 AS BillType, DTSND.RQ,
                                 DTSND.QDDM, QUDAO.QDMC, DTSND.DM1,DRCK.CKMC AS DRCKMC, DTSND.DM1_1, DM6, KEHU.KHMC, '' AS GLCK, '' AS GLKW,
                                 DTSND.QYDM, DTSND.DM2,DCCK.CKMC AS DCCKMC, DTSND.DM2_1,
                                 DTSND.YGDM, YUANGONG.YGMC, DTSND.DM4, FHLX.LXMC, DTSND.DM4_1, ZKLB.ZKMC, DTSND.BYZD1, DTSND.BYZD12,
                                 DTSND.DM5, PINPAI.PPMC, DTSND.FZXX, FZXX.FZMC,
                                 DTSND.SL, DTSND.JE, DTSND.BZJE, DTSND.SCQKJE,
                                 IsNull(DTSND.YS,'0') AS YS, DTSND.YSR, DTSND.YSRQ, IsNull(DTSND.JS,'0') AS JS, IsNull(DTSND.SP,'0') AS SP,
                                 Isnull(DTSND.LLR,0) AS LLR, Isnull(DTSND.BYZD9,0) AS BYZD9,
                                 DTSND.ZDR, DTSND.RQ_4, DTSND.BYZD5, DTSND.RQ_3, DTSND.BZ
                            </select>
                            <from>
                                 DTSND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON DTSND.QDDM = QUDAO.QDDM 
                                 INNER JOIN CANGKU AS DRCK ON DTSND.DM1 = DRCK.CKDM 
                                 INNER JOIN CANGKU AS DCCK ON DTSND.DM2 = DCCK.CKDM 
                                 LEFT JOIN KEHU ON DTSND.DM6 = KEHU.KHDM 
                                 LEFT JOIN YUANGONG ON DTSND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON DTSND.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON DTSND.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON DTSND.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON DTSND.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='DTSND.djbh' cp='like'></field>
                                <field name='DTSND.rq' cp='daterange'></field>
                                <field name='DTSND.dm1' cp='equal'></field>
                                <field name='DTSND.dm2' cp='equal'></field>
                                <field name='DTSND.ygdm' cp='equal'></field>
                                <field name='DTSND.ys' cp='equal'></field>
                                <field name='DTSND.bz' cp='like'></field>
                            </where>
                        </settings>";
            // The same join rules apply as in the DSEND list: a bill without a matching QUDAO,
            // CANGKU or FHLX row is left out.
            request.LoadSettingXmlString(xmlsetting);


            ParamQuery param = request.ToParamQuery();

            // 单据状态条件(0全部, 1待整理, 2待审批, 3已审批)
            int billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
                CreateStatusConditionForDTSND(param, billStatus);

            // 渠道条件
            if (!ValidateHelper.IsNull(request["qddm"]) && !request["qddm"].Equals("000"))
            {
                // Skipped for an empty qddm or "000", matching the DSEND list.
                param.AndWhere("DTSND.QDDM", request["qddm"]);
            }

            // 摘要条件
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // The correlated subquery ties DTSNDMX rows to the outer bill by DJBH, and quotes
                // in mxzy are doubled before insertion.
                string condition = string.Format(
                    "EXISTS(SELECT TOP 1 1 FROM dbo.DTSNDMX WITH (NOLOCK) WHERE DTSNDMX.DJBH = DTSND.DJBH AND DTSNDMX.BZ LIKE '%{0}%')",
                     request["mxzy"].Replace("'", "''"));
                // The callback returns the prebuilt EXISTS fragment and ignores its argument.
                param.AndWhere("", "", (data) =>
                {
                    return condition;
                });
            }
            //合计
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            DTSNDService service = new DTSNDService();
            // The query carries the settings, the extra conditions and the SL and JE totals added
            // above.
            var list = service.GetDynamicListWithPaging(param);
            return GenRet.Success("渠道退货单列表", list);
        }

        /// <summary>
        /// Uses the same status mapping as CreateStatusConditionForDSEND, applied to the DTSND
        /// flags; values outside 1 to 3 add no condition.
        /// </summary>
        private void CreateStatusConditionForDTSND(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0, (data) => "(isnull(DTSND.YS,0) = 0 and isnull(DTSND.SP,0) = 0)");
            else if (billStatus == 2)
                param.AndWhere("", 0, (data) => "(isnull(DTSND.YS,0) = 1 and isnull(DTSND.JS,0) = 0 and isnull(DTSND.SP,0) = 0)");
            else if (billStatus == 3)
                param.AndWhere("", 0, (data) => "(isnull(DTSND.SP,0) = 1 and isnull(DTSND.JS,0) = 0)");
        }

        /// <summary>
        /// 取得调拨通知单单据明细
        /// http://localhost:7988/api/DSENDApiProvider?usercode=demo.user&djbh=DS0001&billtype=0
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetails(RequestWrapper request)
        {
            int billType = GConvert.To<int>(request["billtype"], 0); // 单据类型(0渠道调拨通知单, 1渠道退货单)
            // Routes the same way as Get, but no parameter check runs before dispatch.
            if (billType == 0)
                return GetDetailsForDSEND(request); // 渠道调拨通知单
            else
                return GetDetailsForDTSND(request); // 渠道退货单
        }

        private object GetDetailsForDSEND(RequestWrapper request)
        {
            DSENDService service = new DSENDService();
            // The whole request wrapper is passed, so the service picks the bill number and any
            // other values it needs from it.
            var data = service.GetDetails(request);

            return GenRet.Success("渠道调拨通知单单据明细", data);
        }

        private object GetDetailsForDTSND(RequestWrapper request)
        {
            DTSNDService service = new DTSNDService();
            // Returns the DTSND detail data wrapped in a success response.
            var data = service.GetDetails(request);

            return GenRet.Success("调拨退货通知单单据明细", data);
        }

        /// <summary>
        /// 取得调拨通知单商品汇总明细
        /// http://localhost:7988/api/DSENDApiProvider?usercode=demo.user&djbh=DS0001&billtype=0
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            int billType = GConvert.To<int>(request["billtype"], 0); // 单据类型(0渠道调拨通知单, 1渠道退货单)
            // Any bill type other than 0 takes the DTSND goods summary branch.
            if (billType == 0)
                return GetDetailsByGoodsForDSEND(request); // 渠道调拨通知单
            else
                return GetDetailsByGoodsForDTSND(request); // 渠道退货单
        }

        private object GetDetailsByGoodsForDSEND(RequestWrapper request)
        {
            DSENDService service = new DSENDService();
            // Receives the full request wrapper and returns data that is wrapped in a success
            // response below.
            var data = service.GetDetailsByGoods(request);

            return GenRet.Success("调拨通知单商品汇总明细", data);
        }

        private object GetDetailsByGoodsForDTSND(RequestWrapper request)
        {
            DTSNDService service = new DTSNDService();
            // Returns the DTSND goods summary data wrapped in a success response.
            var data = service.GetDetailsByGoods(request);

            return GenRet.Success("调拨退货申请单商品汇总明细", data);
        }

        /// <summary>
        /// Reads the bill type from the BillType property of the nested form object in the JSON
        /// body, not from the top-level billtype used by EditJS, EditDelete and EditPrint.
        /// </summary>
        public object Edit(object request)
        {
            JObject json = request as JObject;
            // Value<int> converts the BillType token to an integer before the 0 test.
            int billType = json["form"].Value<int>("BillType"); // 单据类型(0渠道调拨通知单, 1渠道退货单)
            if (billType == 0)
                return EditForDSEND(request); // 渠道调拨通知单
            else
                return EditForDTSND(request); // 渠道退货单
        }

        private object EditForDSEND(dynamic request)
        {
            DSENDService service = new DSENDService();
            // The request is dynamic, so the Edit overload on the service is chosen at run time.
            // Its result is returned as the service gives it, without the GenRet wrapping used by
            // the list and detail actions.
            var data = service.Edit(request);
            return data;
        }

        private object EditForDTSND(dynamic request)
        {
            DTSNDService service = new DTSNDService();
            // The DTSND edit result is likewise returned without wrapping.
            var data = service.Edit(request);
            return data;
        }

        /// <summary>
        /// Requires djbh, ckdm, gentype, username and billtype at the top level of the JSON body
        /// before dispatching on billtype.
        /// </summary>
        public object EditJS(object request)
        {
            // 参数检查
            var checkArgument = CheckArgumentForEditJS(request as JObject);
            if (checkArgument.Item1)
            {
                JObject json = request as JObject;
                int billType = json.Value<int>("billtype"); // 单据类型(0渠道调拨通知单, 1渠道退货单)
                if (billType == 0)
                    return EditJSForDSEND(request); // 渠道调拨通知单
                else
                    return EditJSForDTSND(request); // 渠道退货单
            }
            else
            {
                return GenRet.Error(checkArgument.Item2, "");
            }
        }

        private object EditJSForDSEND(dynamic request)
        {
            DSENDService service = new DSENDService();
            // The service result is returned as is, so its shape is whatever EditJS on the service
            // produces.
            var data = service.EditJS(request);
            return data;
        }

        private object EditJSForDTSND(dynamic request)
        {
            DTSNDService service = new DTSNDService();
            // The DTSND EditJS result is passed back unwrapped in the same way.
            var data = service.EditJS(request);
            return data;
        }

        /// <summary>
        /// Requires djbh and billtype in the JSON body. It then turns the service result into a
        /// fixed success or failure message.
        /// </summary>
        public object EditDelete(object request)
        {
            // 参数检查
            var checkArgument = CheckArgumentForEditDelete(request);
            if (checkArgument.Item1)
            {
                JObject json = request as JObject;
                int billType = json.Value<int>("billtype"); // 单据类型(0渠道调拨通知单, 1渠道退货单)
                if (billType == 0)
                    return EditDeleteForDSEND(request); // 渠道调拨通知单
                else
                    return EditDeleteForDTSND(request); // 渠道退货单
            }
            else
            {
                return GenRet.Error(checkArgument.Item2, "");
            }
        }

        private object EditDeleteForDSEND(dynamic request)
        {
            DSENDService service = new DSENDService();
            dynamic ret = service.EditDelete(request);
            // Any result greater than zero counts as success. Zero or a negative value gives the
            // delete-failed error, and in both cases the data is an empty string.
            if (ret > 0)
                return GenRet.Success("删除成功", "");
            else
                return GenRet.Error("删除失败", "");
        }

        private object EditDeleteForDTSND(dynamic request)
        {
            DTSNDService service = new DTSNDService();
            dynamic ret = service.EditDelete(request);
            // Applies the same rule as the DSEND delete: only a result above zero reports success.
            if (ret > 0)
                return GenRet.Success("删除成功", "");
            else
                return GenRet.Error("删除失败", "");
        }

        /// <summary>
        /// Dispatches on the top-level billtype straight away, then maps the service result to a
        /// print success or failure message.
        /// </summary>
        public object EditPrint(object request)
        {
            JObject json = request as JObject;
            int billType = json.Value<int>("billtype"); // 单据类型(0渠道调拨通知单, 1渠道退货单)
            if (billType == 0)
                return EditPrintForDSEND(request); // 渠道调拨通知单
            else
                return EditPrintForDTSND(request); // 渠道退货单
        }

        private object EditPrintForDSEND(dynamic request)
        {
            DSENDService service = new DSENDService();
            dynamic ret = service.EditPrint(request);
            // A result above zero means success; anything else returns the print-failed error with
            // empty data.
            if (ret > 0)
                return GenRet.Success("打印成功", "");
            else
                return GenRet.Error("打印失败", "");
        }

        private object EditPrintForDTSND(dynamic request)
        {
            DTSNDService service = new DTSNDService();
            dynamic ret = service.EditPrint(request);
            // Applies the same greater-than-zero test to the DTSND print result.
            if (ret > 0)
                return GenRet.Success("打印成功", "");
            else
                return GenRet.Error("打印失败", "");
        }

        /// <summary>
        /// Reads each field as a string, so a numeric billtype such as 0 still counts as present.
        /// The first absent or empty field, in the order read, decides the message.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string ckdm = data.Value<string>("ckdm");
            string genType = data.Value<string>("gentype");
            string userName = data.Value<string>("username");
            string billType = data.Value<string>("billtype");

            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");

            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");

            if (string.IsNullOrEmpty(genType))
                return Tuple.Create(false, "对不起,缺少参数gentype");

            if (string.IsNullOrEmpty(userName))
                return Tuple.Create(false, "对不起,缺少参数username");

            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// All eight values must be non-empty. Checking stops at the first missing one, so a
        /// request lacking both rq and usercode reports only rq.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            string rq = request["rq"];
            string billType = request["billtype"];
            string billStatus = request["billstatus"];
            string qdCode = request["qddm"];
            string allrkstocks = request["allrkstocks"];
            string allstocks = request["allstocks"];
            string allcustomers = request["allcustomers"];
            string userName = request["usercode"];

            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");

            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数biltype");

            if (string.IsNullOrEmpty(billStatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");

            if (string.IsNullOrEmpty(qdCode))
                return Tuple.Create(false, "对不起,缺少参数qddm");

            if (string.IsNullOrEmpty(allrkstocks))
                return Tuple.Create(false, "对不起,缺少参数allrkstocks");

            if (string.IsNullOrEmpty(allstocks))
                return Tuple.Create(false, "对不起,缺少参数allstocks");

            if (string.IsNullOrEmpty(allcustomers))
                return Tuple.Create(false, "对不起,缺少参数allcustomers");

            if (string.IsNullOrEmpty(userName))
                return Tuple.Create(false, "对不起,缺少参数usercode");

            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Casts the body to JObject and requires a non-empty djbh and billtype, with djbh checked
        /// first.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            JObject json = request as JObject;
            string djbh = json.Value<string>("djbh");
            string billType = json.Value<string>("billtype");

            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");

            return Tuple.Create(true, "");
        }
    }
}
