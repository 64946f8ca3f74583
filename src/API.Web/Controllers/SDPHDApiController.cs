/*
 * Routes the store distribution bill (billtype 0) and the store return bill (other values) calls
 * to SDPHDService or SDTHDService. Read calls use a RequestWrapper filled from the query string.
 * Edit calls receive the JSON body, cast it to a JObject and dispatch on form.BillType for Edit,
 * or on the top-level billtype for delete and print. The latest price and latest distribution
 * lookups go only to SDPHDService after qddm, khdm and spdm are checked. Delete and print report
 * success only when the service reports more than zero rows.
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
    /// 商店配货单(billtype 0: SDPHD)与商店退货单(billtype 1: SDTHD)相关的API
    /// </summary>
    public class SDPHDApiController : ApiController
    {
        /// <summary>
        /// 获取单据明细
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            // Only 0 selects the distribution service; every other value selects the return
            // service.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GenRet.Success("商店配货单单据明细", new SDPHDService().GetDetails(request));
            return GenRet.Success("商店退货单单据明细", new SDTHDService().GetDetails(request));
        }

        /// <summary>
        /// 最近配货价格
        /// </summary>
        public object GetLatestPrice(RequestWrapper request)
        {
            // The first empty key among qddm, khdm and spdm ends the call with an error naming it.
            var checkedData = CheckArgumentForGetLatest(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            // There is no billtype dispatch for the latest lookups; they always query
            // SDPHDService.
            return GenRet.Success("最近配货价格", new SDPHDService().GetLatestPrice(request));
        }

        /// <summary>
        /// 最近一次配货
        /// </summary>
        public object GetLatestSale(RequestWrapper request)
        {
            var checkedData = CheckArgumentForGetLatest(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            return GenRet.Success("最近一次配货", new SDPHDService().GetLatestSale(request));
        }

        /// <summary>
        /// 编辑(审核: YS = 1)
        /// </summary>
        public object Edit(dynamic request)
        {
            var data = request as JObject;
            // The bill type sits inside the form object here, unlike the top-level billtype used
            // by EditDelete and EditPrint.
            int billType = data["form"].Value<int>("BillType");
            if (billType == 0)
                return new SDPHDService().Edit(data);
            return new SDTHDService().Edit(data);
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
            // Presence was checked as text; reading it as int accepts both "1" and 1.
            int billType = data.Value<int>("billtype");
            int result = billType == 0 ? new SDPHDService().EditDelete(data) : new SDTHDService().EditDelete(data);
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
            // Printing has no argument check; a missing billtype reads as 0 and so prints through
            // SDPHDService.
            int billType = data.Value<int>("billtype");
            int result = billType == 0 ? new SDPHDService().EditPrint(data) : new SDTHDService().EditPrint(data);
            if (result > 0)
                return GenRet.Success("打印成功");
            return GenRet.Error("打印失败");
        }

        private Tuple<bool, string> CheckArgumentForEditDelete(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            // Read as a string, so a numeric 0 becomes "0" and is not treated as missing.
            string billType = data.Value<string>("billtype");
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        private Tuple<bool, string> CheckArgumentForGetLatest(RequestWrapper request)
        {
            // Values come from the query string; an absent key and an empty value are treated
            // alike by IsNullOrEmpty.
            string qddm = request["qddm"];
            string khdm = request["khdm"];
            string spdm = request["spdm"];
            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            else if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");
            else if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");
            return Tuple.Create(true, "");
        }
    }
}
