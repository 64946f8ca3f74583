/*
 * Routes the API calls for the store distribution order and the distribution return request to one
 * of two services. The read calls take a RequestWrapper filled from the query string, and their
 * billtype picks the service. The edit calls take the JSON body, cast it to a JObject and read the
 * bill type from it: Edit reads form.BillType, while EditJS, EditDelete and EditPrint read the
 * top-level billtype. EditJS and EditDelete check their required keys first and answer with the
 * first missing one. Delete and print turn the service's row count into a success or failure
 * message.
 */
using System;
using System.Web.Http;
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    /// <summary>
    /// 商店配货订单(billtype 0: PHJRD)与配货退货申请单(billtype 1: PTSQD)相关的API
    /// </summary>
    public class PHJRDApiController : ApiController
    {
        /// <summary>
        /// 获取单据明细
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            // Only 0 selects PHJRDService; every other value selects PTSQDService, so billtype 1
            // and billtype 5 are served alike.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GenRet.Success("商店配货订单单据明细", new PHJRDService().GetDetails(request));
            return GenRet.Success("商店配货退货申请单单据明细", new PTSQDService().GetDetails(request));
        }

        /// <summary>
        /// 获取单据商品汇总明细数据
        /// </summary>
        public object GetDetailsByGoods(RequestWrapper request)
        {
            // Same routing rule as GetDetails: 0 goes to the order service, anything else to the
            // return request service.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GenRet.Success("商店配货订单商品汇总明细", new PHJRDService().GetDetailsByGoods(request));
            return GenRet.Success("商店配货退货申请单商品汇总明细", new PTSQDService().GetDetailsByGoods(request));
        }

        /// <summary>
        /// 编辑
        /// </summary>
        public object Edit(dynamic request)
        {
            // The as cast gives null when the bound body is not a JSON object; the next line then
            // has no form to read.
            var data = request as JObject;
            // The type comes from the nested form object (key BillType), not from a top-level
            // billtype as in the other edit calls, so the body must carry { form: { BillType, ...
            // } }.
            int billType = data["form"].Value<int>("BillType");
            if (billType == 0)
                return new PHJRDService().Edit(data);
            return new PTSQDService().Edit(data);
        }

        /// <summary>
        /// 编辑结算: 订单执行,生成配货通知单(PSEND)或退货通知单(PTSND)
        /// </summary>
        public object EditJS(dynamic request)
        {
            var data = request as JObject;
            // Validation runs before billtype is read, so a request lacking djbh, ckdm, gentype,
            // username or billtype never reaches a service.
            var checkedData = CheckArgumentForEditJS(data);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            // Value<int> also converts a string such as "1", so the client may send billtype as
            // text or number.
            int billType = data.Value<int>("billtype");
            if (billType == 0)
                return new PHJRDService().EditJS(data);
            return new PTSQDService().EditJS(data);
        }

        /// <summary>
        /// 编辑删除
        /// </summary>
        public object EditDelete(dynamic request)
        {
            var data = request as JObject;
            var checkedData = CheckArgumentForEditDelete(data);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            int billType = data.Value<int>("billtype");
            int result = billType == 0 ? new PHJRDService().EditDelete(data) : new PTSQDService().EditDelete(data);
            // Only a positive affected-row count counts as deleted; 0 rows, for example an unknown
            // djbh, gives the failure message.
            if (result > 0)
                return GenRet.Success("删除成功");
            return GenRet.Error("删除失败");
        }

        /// <summary>
        /// 编辑打印
        /// </summary>
        public object EditPrint(dynamic request)
        {
            var data = request as JObject;
            // EditPrint has no argument check: a body without billtype reads as 0 here and goes to
            // PHJRDService.
            int billType = data.Value<int>("billtype");
            int result = billType == 0 ? new PHJRDService().EditPrint(data) : new PTSQDService().EditPrint(data);
            if (result > 0)
                return GenRet.Success("打印成功");
            return GenRet.Error("打印失败");
        }

        private Tuple<bool, string> CheckArgumentForEditDelete(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            // billtype is read as a string, so a numeric 0 becomes "0" and counts as present; only
            // an absent key or an empty string fails.
            string billType = data.Value<string>("billtype");
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        private Tuple<bool, string> CheckArgumentForEditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string ckdm = data.Value<string>("ckdm");
            string genType = data.Value<string>("gentype");
            string username = data.Value<string>("username");
            string billType = data.Value<string>("billtype");
            // Checks run in this order and stop at the first empty value, so a request missing
            // both djbh and ckdm reports only djbh.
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
    }
}
