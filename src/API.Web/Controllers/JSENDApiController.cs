/*
 * Serves list, detail, edit, JS, delete and print requests for two kinds of bill. A billtype of 0
 * selects the JSEND tables and JSENDService, and any other value selects the JTSND tables and
 * JTSNDService. Each public action reads the bill type, in some cases checks required arguments
 * first, and then hands off to a private per-type method, with results and errors wrapped by
 * GenRet. The list path loads an XML query setting into the RequestWrapper, turns it into a
 * ParamQuery, adds extra SQL conditions, and asks the service for a paged list with SL and JE
 * totals.
 */
using System;
using System.Linq;
using System.Web.Http;
using Grady.Core;
using Grady.Utils;
using API.Web.Models;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    /// <summary>
    /// Each JSEND method here has a JTSND twin that differs only in table, service and message, so
    /// a change to one branch normally needs the same change in the other.
    /// </summary>
    public class JSENDApiController : ApiController
    {
        /// <summary>
        /// Validation runs before the billtype conversion, so a request missing any required key
        /// gets an error from GenRet instead of a list.
        /// </summary>
        public object Get(RequestWrapper request)
        {            
            var check = CheckArgumentForGet(request);
            if (!check.Item1)
                return GenRet.Error(check.Item2);
            // Only a converted value of exactly 0 takes the JSEND branch, and every other value,
            // such as 1 or 2, falls to JTSND.
            var billType = GConvert.To<int>(request["billtype"]);
            if(billType == 0)
                return GetForJSEND(request);
            else
                return GetForJTSND(request);
        }

        private object GetForJSEND(RequestWrapper request)
        {
            // The select adds a constant BillType of 0 to each row, which tells JSEND rows from
            // JTSND rows, whose query uses 1. YUANGONG and PINPAI are left joins, so a bill with
            // no matching YGDM or DM5 still appears with null names. The other joins are inner, so
            // a bill whose QDDM, DM1, DM2 or DM4 has no match is dropped. The where block names
            // the request fields that become filters by their cp kind, and defaultIgnoreEmpty
            // marks empty ones to be skipped.
            var setting = @"<settings defaultOrderBy='JSEND.RQ Desc,JSEND.DJBH Desc'>
                            <select>
                                 JSEND.DJBH, 0 AS BillType, JSEND.RQ,JSEND.QYDM,JSEND.QDDM,QUDAO.QDMC,
                                 JSEND.DM1,GONGHUOSHANG.GHSMC,JSEND.DM2,CANGKU.CKMC as CKMC,JSEND.DM2_1,
                                 JSEND.DM4,RKLX.LXMC,JSEND.YGDM,YUANGONG.YGMC,JSEND.BYZD1,JSEND.BYZD12,isnull(JSEND.YXRQ,'') AS YXRQ,
                                 JSEND.SL,JSEND.JE,JSEND.BZJE,JSEND.SCQKJE,JSEND.DM5,PINPAI.PPMC,
                                 Isnull(JSEND.LLR,0) AS LLR,Isnull(JSEND.BYZD9,0) AS BYZD9,
                                 JSEND.YS,JSEND.YSR,JSEND.YSRQ,JSEND.JZ,JSEND.JS,JSEND.SP,
                                 JSEND.ZDR,JSEND.RQ_4,JSEND.BYZD5,JSEND.RQ_3,
                                 JSEND.BZ
                            </select>
                            <from>
                                 JSEND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON JSEND.QDDM = QUDAO.QDDM 
                                 INNER JOIN GONGHUOSHANG ON JSEND.DM1 = GONGHUOSHANG.GHSDM 
                                 INNER JOIN CANGKU ON JSEND.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON JSEND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN RKLX ON JSEND.DM4 = RKLX.LXDM 
                                 LEFT JOIN PINPAI ON JSEND.DM5 = PINPAI.PPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='JSEND.djbh' cp='like'></field>
                                <field name='JSEND.rq' cp='daterange'></field>
                                <field name='JSEND.dm1' cp='equal'></field>
                                <field name='JSEND.dm2' cp='equal'></field>
                                <field name='JSEND.ygdm' cp='equal'></field>
                                <field name='JSEND.ys' cp='equal'></field>
                                <field name='JSEND.bz' cp='like'></field>
                            </where>
                        </settings>";

            // The setting must be loaded before ToParamQuery, because the query is built from it.
            request.LoadSettingXmlString(setting);
            var param = request.ToParamQuery();
            // Zero or a negative status adds no status condition, and values above 3 are passed on
            // but match no branch in the helper.
            var billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
                CreateStatusConditionForJSEND(param, billStatus);
            // A non-empty qddm adds an equality filter on JSEND.QDDM on top of the declared where
            // fields.
            if (ValidateHelper.IsNull(request["qddm"]) == false)
            {
                param.AndWhere("JSEND.QDDM", request["qddm"]);
            }
            // Only the exact string "0" narrows the list to bills whose DM1 appears in USERGHS for
            // the given usercode. Any other value, such as "1", leaves every DM1 in the list.
            if (ValidateHelper.IsNull(request["allvendors"]) == false && request["allvendors"] == "0")
            {
                param.AndWhere("", "", data =>
                   {
                       // The usercode is placed inside a quoted SQL literal, so it goes through
                       // EscapeSql to double its single quotes first.
                       return string.Format("Exists(select top 1 1 from USERGHS where USERGHS.USERID='{0}' and USERGHS.GHSDM=JSEND.DM1)"
                           , EscapeSql(request["usercode"]));
                   });
            }
            // Same rule as allvendors: "0" keeps only bills whose DM2 is listed in USERRK for the
            // usercode.
            if (ValidateHelper.IsNull(request["allrkstocks"]) == false && request["allrkstocks"] == "0")
            {
                param.AndWhere("", "", data =>
                {
                    return string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=JSEND.DM2)"
                        , EscapeSql(request["usercode"]));
                });
            }
            // mxzy keeps a bill when at least one of its JSENDMX lines with the same DJBH has a BZ
            // containing the given text. For example, mxzy "ab" becomes LIKE '%ab%'.
            if (ValidateHelper.IsNull(request["mxzy"]) == false)
            {
                // The condition text is built once here, and the lambda returns that same string.
                var condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.JSENDMX WITH (NOLOCK) WHERE JSENDMX.DJBH = JSEND.DJBH AND JSENDMX.BZ LIKE '%{0}%')", EscapeSql(request["mxzy"]));
                param.AndWhere("", "", data => condition);
            }
            // Summary adds totals over the filtered bills. isnull turns an empty result into 0
            // rather than null.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            var service = new JSENDService();
            var list = service.GetDynamicListWithPaging(param);
            return GenRet.Success("商品进货通知单列表", list);
        }

        /// <summary>
        /// The statuses read YS, JS and SP, and isnull treats a null flag as 0. Status 1 keeps
        /// bills with neither YS nor SP set. Status 2 keeps bills with YS = 1 while JS and SP are
        /// still 0. Status 3 keeps bills with SP = 1 whatever the other flags are.
        /// </summary>
        private void CreateStatusConditionForJSEND(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0, data => { return "(isnull(JSEND.YS,0) = 0 and isnull(JSEND.SP,0) = 0)"; });
            else if (billStatus == 2)
                param.AndWhere("", 0, data => { return "(isnull(JSEND.YS,0) = 1 and isnull(JSEND.JS,0) = 0 and isnull(JSEND.SP,0) = 0)"; });
            else if(billStatus == 3)
                param.AndWhere("", 0, data => { return "isnull(JSEND.SP,0) = 1"; });
        }

        /// <summary>
        /// Mirrors GetForJSEND over JTSND, JTSNDMX and JTSNDService. It returns BillType 1 and has
        /// its own message.
        /// </summary>
        private object GetForJTSND(RequestWrapper request)
        {
            // The join set matches the JSEND query. Only YUANGONG and PINPAI are left joins, so a
            // missing QDDM, DM1, DM2 or DM4 match removes the bill.
            var setting = @"<settings defaultOrderBy='JTSND.RQ Desc,JTSND.DJBH Desc'>
                            <select>
                                 JTSND.DJBH,1 AS BillType,JTSND.RQ,JTSND.QYDM,JTSND.QDDM,QUDAO.QDMC,
                                 JTSND.DM1,GONGHUOSHANG.GHSMC,JTSND.DM2,CANGKU.CKMC as CKMC,JTSND.DM2_1,
                                 JTSND.DM4,RKLX.LXMC,JTSND.YGDM,YUANGONG.YGMC,JTSND.BYZD1,JTSND.BYZD12,isnull(JTSND.YXRQ,'') AS YXRQ,
                                 JTSND.SL,JTSND.JE,JTSND.BZJE,JTSND.SCQKJE,JTSND.DM5,PINPAI.PPMC,
                                 Isnull(JTSND.LLR,0) AS LLR,Isnull(JTSND.BYZD9,0) AS BYZD9,
                                 JTSND.YS,JTSND.YSR,JTSND.YSRQ,JTSND.JZ,JTSND.JS,JTSND.SP,
                                 JTSND.ZDR, JTSND.RQ_4,JTSND.BYZD5,JTSND.RQ_3,JTSND.BZ
                            </select>
                            <from>
                                 JTSND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON JTSND.QDDM = QUDAO.QDDM 
                                 INNER JOIN GONGHUOSHANG on JTSND.DM1 = GONGHUOSHANG.GHSDM 
                                 INNER JOIN CANGKU ON JTSND.DM2 = CANGKU.CKDM 
                                 INNER JOIN RKLX ON JTSND.DM4 = RKLX.LXDM 
                                 LEFT JOIN YUANGONG ON JTSND.YGDM = YUANGONG.YGDM 
                                 LEFT JOIN PINPAI ON JTSND.DM5 = PINPAI.PPDM 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='JTSND.djbh' cp='like'></field>
                                <field name='JTSND.rq' cp='daterange'></field>
                                <field name='JTSND.dm1' cp='equal'></field>
                                <field name='JTSND.dm2' cp='equal'></field>
                                <field name='JTSND.ygdm' cp='equal'></field>
                                <field name='JTSND.ys' cp='equal'></field>
                                <field name='JTSND.bz' cp='like'></field>
                            </where>
                        </settings>";

            request.LoadSettingXmlString(setting);
            var param = request.ToParamQuery();
            var billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0)
                CreateStatusConditionForJTSND(param, billStatus);
            // Like the JSEND branch, a qddm value is added as an extra equality filter, here on
            // JTSND.QDDM.
            if (ValidateHelper.IsNull(request["qddm"]) == false)
            {
                param.AndWhere("JTSND.QDDM", request["qddm"]);
            }
            // A value of "0" limits the list to DM1 codes in USERGHS for the usercode, now matched
            // against JTSND.DM1.
            if (ValidateHelper.IsNull(request["allvendors"]) == false && request["allvendors"] == "0")
            {
                param.AndWhere("", "", data =>
                {
                    return string.Format("Exists(select top 1 1 from USERGHS where USERGHS.USERID='{0}' and USERGHS.GHSDM=JTSND.DM1)"
                        , EscapeSql(request["usercode"]));
                });
            }
            // A value of "0" limits the list to DM2 codes in USERRK for the usercode, matched
            // against JTSND.DM2.
            if (ValidateHelper.IsNull(request["allrkstocks"]) == false && request["allrkstocks"] == "0")
            {
                param.AndWhere("", "", data =>
                {
                    return string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=JTSND.DM2)"
                        , EscapeSql(request["usercode"]));
                });
            }
            if (ValidateHelper.IsNull(request["mxzy"]) == false)
            {
                // Detail remarks are searched in JTSNDMX, linked to the bill by DJBH.
                var condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.JTSNDMX WITH (NOLOCK) WHERE JTSNDMX.DJBH = JTSND.DJBH AND JTSNDMX.BZ LIKE '%{0}%')", EscapeSql(request["mxzy"]));
                param.AndWhere("", "", data => condition);
            }
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE");
            var service = new JTSNDService();
            var list = service.GetDynamicListWithPaging(param);
            return GenRet.Success("商品退货通知单列表", list);
        }

        /// <summary>
        /// Uses the same status numbering and flag tests as the JSEND helper, applied to JTSND
        /// columns.
        /// </summary>
        private void CreateStatusConditionForJTSND(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", 0, data => { return "(isnull(JTSND.YS,0) = 0 and isnull(JTSND.SP,0) = 0)"; });
            else if (billStatus == 2)
                param.AndWhere("", 0, data => { return "(isnull(JTSND.YS,0) = 1 and isnull(JTSND.JS,0) = 0 and isnull(JTSND.SP,0) = 0)"; });
            else if(billStatus == 3)
                param.AndWhere("", 0, data => { return "isnull(JTSND.SP,0) = 1"; });
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal. For example,
        /// a'b becomes a''b, and a null value stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Unlike Get, no arguments are checked here. The request passes straight to the chosen
        /// service's GetDetails.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            var billType = GConvert.To<int>(request["billtype"]);
            if (billType == 0)
                return GetDetailsForJSEND(request);
            else
                return GetDetailsForJTSND(request);
        }

        private object GetDetailsForJSEND(RequestWrapper request)
        {
            var service = new JSENDService();
            var data = service.GetDetails(request);
            return GenRet.Success("商品进货通知单单据明细", data);
        }

        private object GetDetailsForJTSND(RequestWrapper request)
        {
            var service = new JTSNDService();
            var data = service.GetDetails(request);
            return GenRet.Success("商品退货通知单单据明细", data);
        }

        /// <summary>
        /// Routes on billtype the same way as GetDetails, with no argument check, and returns the
        /// service's goods-level data.
        /// </summary>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            var billType = GConvert.To<int>(request["billtype"]);
            if (billType == 0)
                return GetDetailsByGoodsForJSEND(request);
            else
                return GetDetailsByGoodsForJTSND(request);
        }

        private object GetDetailsByGoodsForJSEND(RequestWrapper request)
        {
            var service = new JSENDService();
            var data = service.GetDetailsByGoods(request);
            return GenRet.Success("批发订单商品汇总明细", data);
        }

        private object GetDetailsByGoodsForJTSND(RequestWrapper request)
        {
            var service = new JTSNDService();
            var data = service.GetDetailsByGoods(request);
            return GenRet.Success("批发退货申请单商品汇总明细", data);
        }

        /// <summary>
        /// The bill type comes from BillType inside the "form" object, not from a top-level
        /// billtype key. The request must therefore be a JObject that has a form entry, or the
        /// lookup throws.
        /// </summary>
        public object Edit(object request)
        {
            JObject data = request as JObject;
            var billType = data["form"].Value<int>("BillType");
            if (billType == 0)
                return EditForJSEND(request);
            else
                return EditForJTSND(request);
        }

        /// <summary>
        /// The request is typed dynamic, so the call to service.Edit is bound at run time, and its
        /// result is returned without being wrapped in GenRet.
        /// </summary>
        private object EditForJSEND(dynamic request)
        {
            var service = new JSENDService();
            var result = service.Edit(request);
            return result;
        }

        private object EditForJTSND(dynamic request)
        {
            var service = new JTSNDService();
            var result = service.Edit(request);
            return result;
        }

        /// <summary>
        /// After CheckArgumentForEditJS passes, billtype is read again as an int to choose the
        /// service.
        /// </summary>
        public object EditJS(object request)
        {
            var check = CheckArgumentForEditJS(request as JObject);
            if (!check.Item1)
                return GenRet.Error(check.Item2);
            var billType = (request as JObject)["billtype"].Value<int>();
            if(billType == 0)
                return EditJSForJSEND(request);
            else
                return EditJSForJTSND(request);
        }

        /// <summary>
        /// The service's EditJS result is returned as is, without a GenRet wrapper.
        /// </summary>
        private object EditJSForJSEND(dynamic request)
        {
            var service = new JSENDService();
            var result = service.EditJS(request);
            return result;
        }

        private object EditJSForJTSND(dynamic request)
        {
            var service = new JTSNDService();
            var result = service.EditJS(request);
            return result;
        }

        /// <summary>
        /// A missing djbh or billtype yields an error before any service is created.
        /// </summary>
        public object EditDelete(object request)
        {
            var check = CheckArgumentForEditDelete(request);
            if (!check.Item1)
                return GenRet.Error(check.Item2);
            var billType = (request as JObject)["billtype"].Value<int>();
            if (billType == 0)
                return EditDeleteForJSEND(request);
            else
                return EditDeleteForJTSND(request);
        }

        /// <summary>
        /// The service's return value is treated as a count. Anything above 0 reports success, and
        /// 0 or less reports failure.
        /// </summary>
        private object EditDeleteForJSEND(dynamic request)
        {
            var count = new JSENDService().EditDelete(request);
            if (count > 0)
                return GenRet.Success("删除成功");
            else
                return GenRet.Error("删除失败");
        }

        private object EditDeleteForJTSND(dynamic request)
        {
            var count = new JTSNDService().EditDelete(request);
            if (count > 0)
                return GenRet.Success("删除成功");
            else
                return GenRet.Error("删除失败");
        }

        /// <summary>
        /// Reads billtype from the top level of the JObject with no prior argument check, so a
        /// missing key makes the conversion throw.
        /// </summary>
        public object EditPrint(object request)
        {
            JObject data = request as JObject;
            var billType = data["billtype"].Value<int>();
            if(billType == 0)
                return EditPrintForJSEND(request);
            else
                return EditPrintForJTSND(request);
        }

        /// <summary>
        /// As with delete, a result above 0 means success and anything else means failure.
        /// </summary>
        private object EditPrintForJSEND(dynamic request)
        {
            var service = new JSENDService();
            var result = service.EditPrint(request);
            if (result > 0)
                return GenRet.Success("打印成功");
            else
                return GenRet.Error("打印失败");
        }

        private object EditPrintForJTSND(dynamic request)
        {
            var service = new JTSNDService();
            var result = service.EditPrint(request);
            if (result > 0)
                return GenRet.Success("打印成功");
            else
                return GenRet.Error("打印失败");
        }

        /// <summary>
        /// The keys are checked in a fixed order and the first empty or missing one is reported.
        /// Item1 is false with that message, or true with an empty string when all seven are
        /// present. All seven must be present even though the list query only narrows by some of
        /// them.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            var rq = request["rq"];
            var billType = request["billtype"];
            var billStatus = request["billstatus"];
            var qddm = request["qddm"];
            var allRkStocks = request["allrkstocks"];
            var allVendors = request["allvendors"];
            var userCode = request["usercode"];            
            // string.IsNullOrEmpty rejects both an absent key and an empty value, so a parameter
            // sent as "" counts as missing.
            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数biltype");
            else if (string.IsNullOrEmpty(billStatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            else if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            else if (string.IsNullOrEmpty(allRkStocks))
                return Tuple.Create(false, "对不起,缺少参数allrkstocks");
            else if (string.IsNullOrEmpty(allVendors))
                return Tuple.Create(false, "对不起,缺少参数allvendors");
            else if (string.IsNullOrEmpty(userCode))
                return Tuple.Create(false, "对不起,缺少参数usercode");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// All five values are read as strings, so a numeric billtype such as 1 still passes as
        /// "1". The first empty one in declaration order is reported.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditJS(JObject data)
        {
            var djbh = data.Value<string>("djbh");
            var ckdm = data.Value<string>("ckdm");
            var genType = data.Value<string>("gentype");
            var userName = data.Value<string>("username");
            var billType = data.Value<string>("billtype");
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            else if (string.IsNullOrEmpty(genType))
                return Tuple.Create(false, "对不起,缺少参数gentype");
            else if (string.IsNullOrEmpty(userName))
                return Tuple.Create(false, "对不起,缺少参数username");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// The request is cast to JObject here, and its djbh and billtype are checked in that
        /// order.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            var data = request as JObject;
            var djbh = data.Value<string>("djbh");
            var billType = data.Value<string>("billtype");
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }
    }
}
