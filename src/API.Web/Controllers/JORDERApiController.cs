/*
 * Exposes Web API actions that list bills, return bill details and per-goods summaries, and run
 * Edit, EditJS, EditDelete and EditPrint for two bill kinds. A bill type of 0 selects the JORDER
 * path and any other value selects the JTSQD path. Each public action runs its argument checker
 * where one exists, reads the bill type and passes the request to a private method. That method
 * creates the matching service (JORDERService or JTSQDService) for the call and wraps its result
 * with GenRet. The list actions build a ParamQuery from an XML settings block plus raw SQL
 * conditions, then ask for a paged list with SL and JE totals.
 */
using Grady.Core;
using Grady.Utils;
using API.Web.Models;
using Newtonsoft.Json.Linq;
using Grady.Data;
using System;
using System.Web;
using System.Web.Http;

namespace API.Web.Controllers
{
    /// <summary>
    /// Keeps no fields, so each action depends only on its request and the service instance it
    /// creates for that call.
    /// </summary>
    public class JORDERApiController : ApiController
    {
        /// <summary>
        /// The list endpoint. CheckArgumentForGet must pass before anything reads billtype, so a
        /// request missing any required key returns an error and never reaches the database.
        /// </summary>
        public object Get(RequestWrapper request)
        {
            //基本参数验证
            var valider = CheckArgumentForGet(request);
            if (!valider.Item1) return GenRet.Error(valider.Item2);
            //获取单据类别
            int billType = request["billtype"].To<int>(0); //0:进货订单,1:退货申请单
            // Only an exact 0 takes the JORDER branch; 1, 2 or any other number falls through to
            // JTSQD.
            if (billType == 0)
            {
                return GetForJORDER(request);
            }
            else
            {
                return GetForJTSQD(request);
            }
        }

        //批发
        private object GetForJORDER(RequestWrapper request)
        {
            // Defines the list query. Rows are sorted newest date first, then by bill number
            // descending. QUDAO, GONGHUOSHANG, CANGKU and DDLX are inner joins, so a bill with no
            // matching row in any of them drops out of the list. YUANGONG and PINPAI are left
            // joins, so YGMC and PPMC can be null. The where block maps request keys to
            // comparisons (like, daterange, equal), and empty values are ignored.
            string settingXml = @"<settings defaultOrderBy='JORDER.RQ Desc,JORDER.DJBH Desc'>
                            <select>
                                 JORDER.DJBH, 0 AS BillType, JORDER.RQ,JORDER.QYDM,JORDER.QDDM,QUDAO.QDMC,
                                 JORDER.DM1,GONGHUOSHANG.GHSMC,JORDER.DM2,CANGKU.CKMC as CKMC,JORDER.DM2_1,
                                 JORDER.DM4,DDLX.LXMC,JORDER.YGDM,YUANGONG.YGMC,JORDER.BYZD1,JORDER.BYZD12,isnull(JORDER.YXRQ,'') AS YXRQ,
                                 JORDER.SL,JORDER.JE,JORDER.BZJE,JORDER.SCQKJE,JORDER.DM5,PINPAI.PPMC,
                                 Isnull(JORDER.LLR,0) AS LLR,Isnull(JORDER.BYZD9,0) AS BYZD9,
                                 JORDER.SH,JORDER.SHR,JORDER.SHRQ,JORDER.JZ,JORDER.ZS,JORDER.SP,
                                 JORDER.ZDR,JORDER.RQ_4,JORDER.BYZD5,JORDER.RQ_3,
                                 JORDER.BZ
                            </select>
                            <from>
                                 JORDER WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON JORDER.QDDM = QUDAO.QDDM 
                                 INNER JOIN GONGHUOSHANG ON JORDER.DM1 = GONGHUOSHANG.GHSDM 
                                 INNER JOIN CANGKU ON JORDER.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON JORDER.YGDM = YUANGONG.YGDM 
                                 INNER JOIN DDLX ON JORDER.DM4 = DDLX.LXDM 
                                 LEFT JOIN PINPAI ON JORDER.DM5 = PINPAI.PPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='JORDER.djbh' cp='like'></field>
                                <field name='JORDER.rq' cp='daterange'></field>
                                <field name='JORDER.dm1' cp='equal'></field>
                                <field name='JORDER.dm2' cp='equal'></field>
                                <field name='JORDER.ygdm' cp='equal'></field>
                                <field name='JORDER.ys' cp='equal'></field>
                                <field name='JORDER.bz' cp='like'></field>
                            </where>
                        </settings>";
            //加载模型参数
            request.LoadSettingXmlString(settingXml);
            // The settings must be loaded on the request before this conversion so the select,
            // from, order and filter definitions above are part of the query.
            ParamQuery param = request.ToParamQuery();
            // Values of 1, 2 and 3 add a status filter. Zero, negative numbers and anything above
            // 3 leave the status unrestricted.
            int billStatus = request["billstatus"].To<int>();
            if (billStatus > 0) this.CreateStatusConditionForJORDER(param, billStatus);
            if(!ValidateHelper.IsNull(request["qddm"]))
            {
                // Adds an exact-match channel filter on top of the XML filters.
                param.AndWhere("JORDER.QDDM", request["qddm"]);
            }

            //供货商权限
            if (!ValidateHelper.IsNull(request["allvendors"]) && request["allvendors"] == "0")
            {
                // When allvendors is exactly "0", only bills whose DM1 is linked to usercode in
                // USERGHS are kept. Any other value, such as "1", adds no vendor restriction.
                // Single quotes in usercode are doubled so the value stays inside the SQL literal;
                // for example, a'b becomes a''b.
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERGHS where USERGHS.USERID='{0}' and USERGHS.GHSDM=JORDER.DM1)", (request["usercode"] ?? "").Replace("'", "''")));
            }

            //仓库权限
            if (!ValidateHelper.IsNull(request["allrkstocks"]) && request["allrkstocks"] == "0")
            {
                // Works the same way as the vendor scope, but uses USERRK and the warehouse column
                // DM2, and is controlled by allrkstocks.
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=JORDER.DM2)", (request["usercode"] ?? "").Replace("'", "''")));
            }
            //明细摘要
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // Keeps a bill only if at least one JORDERMX detail row with the same DJBH has a
                // BZ containing the text. For example, mxzy "red" becomes LIKE '%red%'. The string
                // is built once here, and the lambda returns it unchanged.
                string condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.JORDERMX WITH (NOLOCK) WHERE JORDERMX.DJBH = JORDER.DJBH AND JORDERMX.BZ LIKE '%{0}%')", request["mxzy"].Replace("'", "''"));
                param.AndWhere("", "", data => condition);
            }
            // Wrapping the sums in Isnull makes an empty result report totals of 0 rather than
            // null.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            JORDERService jorderService = new JORDERService();
            // Runs the assembled query with the paging carried by the request and returns the page
            // together with the totals.
            dynamic result = jorderService.GetDynamicListWithPaging(param);
            return GenRet.Success("商品进货订单列表", result);
        }

        /// <summary>
        /// 为其设置相应的状态内容
        /// </summary>
        /// <param name="param"></param>
        /// <param name="billStatus"></param>
        private void CreateStatusConditionForJORDER(ParamQuery param,int billStatus)
        {
            // Each status adds one raw condition, and isnull(...,0) treats null columns as 0.
            // Status 1 needs JZ=0 and SP=0. Status 2 needs JZ=1, JS=0 and SP=0. Status 3 needs
            // only SP=1, whatever the values of JZ and JS.
            if (billStatus == 1)
            {
                param.AndWhere("", 0, data => "(isnull(JORDER.JZ,0) = 0 and isnull(JORDER.SP,0) = 0)");
            }
            else if(billStatus == 2)
            {
                param.AndWhere("", 0, data => "(isnull(JORDER.JZ,0) = 1 and isnull(JORDER.JS,0) = 0 and isnull(JORDER.SP,0) = 0)");
            }
            else if(billStatus == 3)
            {
                param.AndWhere("", 0, data => "isnull(JORDER.SP,0) = 1");
            }
        }

        //退货
        private object GetForJTSQD(RequestWrapper request)
        {
            // Matches the JORDER settings column for column with JTSQD tables, except that
            // BillType is the constant 1. This lets callers tell the two kinds apart in mixed
            // results.
            string settingXml = @"<settings defaultOrderBy='JTSQD.RQ Desc,JTSQD.DJBH Desc'>
                            <select>
                                 JTSQD.DJBH,1 AS BillType,JTSQD.RQ,JTSQD.QYDM,JTSQD.QDDM,QUDAO.QDMC,
                                 JTSQD.DM1,GONGHUOSHANG.GHSMC,JTSQD.DM2,CANGKU.CKMC as CKMC,JTSQD.DM2_1,
                                 JTSQD.DM4,DDLX.LXMC,JTSQD.YGDM,YUANGONG.YGMC,JTSQD.BYZD1,JTSQD.BYZD12,isnull(JTSQD.YXRQ,'') AS YXRQ,
                                 JTSQD.SL,JTSQD.JE,JTSQD.BZJE,JTSQD.SCQKJE,JTSQD.DM5,PINPAI.PPMC,
                                 Isnull(JTSQD.LLR,0) AS LLR,Isnull(JTSQD.BYZD9,0) AS BYZD9,
                                 JTSQD.SH,JTSQD.SHR,JTSQD.SHRQ,JTSQD.JZ,JTSQD.ZS,JTSQD.SP,
                                 JTSQD.ZDR, JTSQD.RQ_4,JTSQD.BYZD5,JTSQD.RQ_3,JTSQD.BZ
                            </select>
                            <from>
                                 JTSQD WITH (NOLOCK) 
                                 INNER JOIN QUDAO on JTSQD.QDDM = QUDAO.QDDM 
                                 INNER JOIN GONGHUOSHANG on JTSQD.DM1 = GONGHUOSHANG.GHSDM 
                                 INNER JOIN CANGKU on JTSQD.DM2 = CANGKU.CKDM 
                                 INNER JOIN DDLX ON JTSQD.DM4 = DDLX.LXDM 
                                 LEFT JOIN YUANGONG ON JTSQD.YGDM = YUANGONG.YGDM 
                                 LEFT JOIN PINPAI ON JTSQD.DM5 = PINPAI.PPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='JTSQD.djbh' cp='like'></field>
                                <field name='JTSQD.rq' cp='daterange'></field>
                                <field name='JTSQD.dm1' cp='equal'></field>
                                <field name='JTSQD.dm2' cp='equal'></field>
                                <field name='JTSQD.ygdm' cp='equal'></field>
                                <field name='JTSQD.ys' cp='equal'></field>
                                <field name='JTSQD.bz' cp='like'></field>
                            </where>
                        </settings>";
            //加载模型参数
            request.LoadSettingXmlString(settingXml);
            // The same build order as the JORDER list applies: settings are loaded first, then the
            // query is created, then the extra conditions are appended.
            ParamQuery param = request.ToParamQuery();
            int billStatus = request["billstatus"].To<int>();
            if (billStatus > 0) this.CreateStatusConditionForJTSQD(param, billStatus);
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("JTSQD.QDDM", request["qddm"]);
            }

            //供货商权限
            if (!ValidateHelper.IsNull(request["allvendors"]) && request["allvendors"] == "0")
            {
                // Restricts the list to vendors linked to usercode in USERGHS, keyed on JTSQD.DM1,
                // only when allvendors is "0".
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERGHS where USERGHS.USERID='{0}' and USERGHS.GHSDM=JTSQD.DM1)", (request["usercode"] ?? "").Replace("'", "''")));
            }

            //仓库权限
            if (!ValidateHelper.IsNull(request["allrkstocks"]) && request["allrkstocks"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=JTSQD.DM2)", (request["usercode"] ?? "").Replace("'", "''")));
            }
            //明细摘要
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // Searches the remarks of JTSQDMX detail rows rather than JORDERMX rows, and
                // otherwise works exactly like the JORDER detail-remark filter.
                string condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.JTSQDMX WITH (NOLOCK) WHERE JTSQDMX.DJBH = JTSQD.DJBH AND JTSQDMX.BZ LIKE '%{0}%')", request["mxzy"].Replace("'", "''"));
                param.AndWhere("", "", data => condition);
            }
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            // The variable name is shared with the JORDER path, but this is a JTSQDService, so the
            // query runs against the return-request tables.
            JTSQDService jorderService = new JTSQDService();
            dynamic result = jorderService.GetDynamicListWithPaging(param);
            return GenRet.Success("商品退货申请单列表", result);
        }

        /// <summary>
        /// 为其设置相应的状态内容
        /// </summary>
        /// <param name="param"></param>
        /// <param name="billStatus"></param>
        private void CreateStatusConditionForJTSQD(ParamQuery param, int billStatus)
        {
            // Uses the same three status rules as CreateStatusConditionForJORDER, applied to the
            // JTSQD columns.
            if (billStatus == 1)
            {
                param.AndWhere("", 0, data => "(isnull(JTSQD.JZ,0) = 0 and isnull(JTSQD.SP,0) = 0)");
            }
            else if (billStatus == 2)
            {
                param.AndWhere("", 0, data => "(isnull(JTSQD.JZ,0) = 1 and isnull(JTSQD.JS,0) = 0 and isnull(JTSQD.SP,0) = 0)");
            }
            else if (billStatus == 3)
            {
                param.AndWhere("", 0, data => "isnull(JTSQD.SP,0) = 1");
            }
        }

        /// <summary>
        /// 获取单据明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetails(RequestWrapper request)
        {
            //获取单据类别
            int billType = request["billtype"].To<int>(0); //0:进货订单,1:退货申请单
            // No argument check runs here, so the service receives the request as-is and applies
            // its own handling of a missing bill number.
            if (billType == 0)
            {
                return GetDetailsForJORDER(request);
            }
            else
            {
                return GetDetailsForJTSQD(request);
            }
        }

        //批发
        private object GetDetailsForJORDER(RequestWrapper request)
        {
            JORDERService jOrderService = new JORDERService();
            dynamic result = jOrderService.GetDetails(request);
            return GenRet.Success("商品进货订单单据明细", result);
        }

        //退货
        private object GetDetailsForJTSQD(RequestWrapper request)
        {
            JTSQDService jTSQDService = new JTSQDService();
            dynamic result = jTSQDService.GetDetails(request);
            return GenRet.Success("商品退货申请单单据明细", result);
        }

        /// <summary>
        /// Returns goods-level summary rows for a bill, routed by billtype in the same
        /// 0-versus-other way as Get.
        /// </summary>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            //获取单据类别
            int billType = request["billtype"].To<int>(0); //0:进货订单,1:退货申请单
            if (billType == 0)
            {
                return GetDetailsByGoodsForJORDER(request);
            }
            else
            {
                return GetDetailsByGoodsForJTSQD(request);
            }
        }

        //批发商品汇总
        private object GetDetailsByGoodsForJORDER(RequestWrapper request)
        {
            JORDERService jorderService = new JORDERService();
            dynamic result = jorderService.GetDetailsByGoods(request);
            return GenRet.Success("批发订单商品汇总明细", result);
        }

        //退货商品汇总
        private object GetDetailsByGoodsForJTSQD(RequestWrapper request)
        {
            JTSQDService jTSQDService = new JTSQDService();
            dynamic result = jTSQDService.GetDetailsByGoods(request);
            return GenRet.Success("批发退货申请单商品汇总明细", result);
        }

        public object Edit(object request)
        {
            // Unlike the other edit actions, this one reads the type from the nested form object
            // and from a key with a capital B (BillType), so callers must put it there.
            int billType = ((JObject)request)["form"].Value<int>("BillType");
            if (billType == 0)
            {
                return EditForJORDER(request);
            }
            else
            {
                return EditForJTSQD(request);
            }
        }

        //批发
        private object EditForJORDER(dynamic request)
        {
            JORDERService jorderService = new JORDERService();
            // The request is passed as dynamic, so the service overload is bound at run time, and
            // the service's return value goes back to the caller without GenRet wrapping.
            object result = jorderService.Edit(request);
            return result;
        }

        //退货
        private object EditForJTSQD(dynamic request)
        {
            JTSQDService jTSQDService = new JTSQDService();
            object result = jTSQDService.Edit(request);
            return result;
        }

        public object EditJS(object request)
        {
            //参数验证
            var valider = CheckArgumentForEditJS(request as JObject);
            // The checker needs every required key as a non-empty string before billtype is read
            // as an integer.
            if (!valider.Item1) return GenRet.Error(valider.Item2);
            int billType = ((JObject)request).Value<int>("billtype");
            if (billType == 0)
            {
                return EditJSForJORDER(request);
            }
            else
            {
                return EditJSForJTSQD(request);
            }
        }

        //批发
        private object EditJSForJORDER(dynamic request)
        {
            JORDERService jorderService = new JORDERService();
            // The service result is returned as-is, so its shape is set by JORDERService.EditJS
            // rather than by this controller.
            object result = jorderService.EditJS(request);
            return result;
        }

        //退货
        private object EditJSForJTSQD(dynamic request)
        {
            JTSQDService jTSQDService = new JTSQDService();
            object result = jTSQDService.EditJS(request);
            return result;
        }

        public object EditDelete(object request)
        {
            //参数验证
            var valider = CheckArgumentForEditDelete(request);
            // Only djbh and billtype are checked before the delete is dispatched.
            if (!valider.Item1) return GenRet.Error(valider.Item2);
            int billType = ((JObject)request).Value<int>("billtype");
            if (billType == 0)
            {
                return EditDeleteForJORDER(request);
            }
            else
            {
                return EditDeleteForJTSQD(request);
            }
        }

        //批发
        private object EditDeleteForJORDER(dynamic request)
        {
            int count = new JORDERService().EditDelete(request);
            // The service returns an affected-row count. Zero is reported as a failed delete, and
            // any positive count is reported as success.
            if (count > 0) 
                return GenRet.Success("删除成功");
            else 
                return GenRet.Error("删除失败");
        }

        //退货
        private object EditDeleteForJTSQD(dynamic request)
        {
            int count = new JTSQDService().EditDelete(request);
            if (count > 0)
                return GenRet.Success("删除成功");
            else
                return GenRet.Error("删除失败");
        }

        public object EditPrint(object request)
        {
            // No argument check runs before printing, so only billtype is read here.
            int billType = ((JObject)request).Value<int>("billtype");
            if (billType == 0)
            {
                return EditPrintForJORDER(request);
            }
            else
            {
                return EditPrintForJTSQD(request);
            }
        }

        //批发
        private object EditPrintForJORDER(dynamic request)
        {
            JORDERService jorderService = new JORDERService();
             // As with delete, a count of 0 becomes the print-failure message and anything above 0
             // becomes success.
             int count = jorderService.EditPrint(request);
            if (count > 0) return GenRet.Success("打印成功");
            return GenRet.Error("打印失败");
        }

        //退货
        private object EditPrintForJTSQD(dynamic request)
        {
            JTSQDService jTSQDService = new JTSQDService();
            int count = jTSQDService.EditPrint(request);
            if (count > 0) return GenRet.Success("打印成功");
            return GenRet.Error("打印失败");
        }

        /// <summary>
        /// Returns a pair of a pass flag and a message. Keys are checked in a fixed order and the
        /// first empty one is reported. For example, if both rq and qddm are missing, only rq is
        /// named.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            var rq = request["rq"];
            var billType = request["billtype"];
            var billStatus = request["billstatus"];
            var qddm = request["qddm"];
            var allrkstocks = request["allrkstocks"];
            var allvendors = request["allvendors"];
            var usercode = request["usercode"];
            // Every one of these seven keys must be present and non-empty, even when the caller
            // wants no channel filter.
            if (string.IsNullOrEmpty(rq)) return Tuple.Create(false, "对不起,缺少参数rq");
            if (string.IsNullOrEmpty(billType)) return Tuple.Create(false, "对不起,缺少参数biltype");
            if (string.IsNullOrEmpty(billStatus)) return Tuple.Create(false, "对不起,缺少参数billstatus");
            if (string.IsNullOrEmpty(qddm)) return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(allrkstocks)) return Tuple.Create(false, "对不起,缺少参数allrkstocks");
            if (string.IsNullOrEmpty(allvendors)) return Tuple.Create(false, "对不起,缺少参数allvendors");
            if (string.IsNullOrEmpty(usercode)) return Tuple.Create(false, "对不起,缺少参数usercode");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Reads each key as a string, so a numeric billtype such as 0 still passes as the text
        /// "0".
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditJS(JObject data)
        {
            var billNo = data.Value<string>("djbh");
            var ckdm = data.Value<string>("ckdm");
            var genType = data.Value<string>("gentype");
            var userName = data.Value<string>("username");
            var billType = data.Value<string>("billtype");
            if (string.IsNullOrEmpty(billNo)) return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(ckdm)) return Tuple.Create(false, "对不起,缺少参数ckdm");
            if (string.IsNullOrEmpty(genType)) return Tuple.Create(false, "对不起,缺少参数gentype");
            if (string.IsNullOrEmpty(userName)) return Tuple.Create(false, "对不起,缺少参数username");
            if (string.IsNullOrEmpty(billType)) return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// Needs only a bill number and a bill type, both non-empty. The first missing one is
        /// reported.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            var data = request as JObject;
            var billNo = data.Value<string>("djbh");
            var billType = data.Value<string>("billtype");
            if (string.IsNullOrEmpty(billNo)) return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(billType)) return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }
    }
}
