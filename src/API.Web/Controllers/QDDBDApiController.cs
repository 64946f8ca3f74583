/*
 * Routes the channel transfer bill (billtype 0) and the channel return bill (other values) calls
 * to QDDBDService or QDTHDService. Read calls get a RequestWrapper filled from the query string;
 * edit calls get the JSON body as a JObject. Edit takes the type from form.BillType, while
 * EditDelete and EditPrint use the top-level billtype. The latest price and latest sale lookups
 * always use the transfer bill service, after the three keys qddm, khdm and spdm are checked.
 * Delete and print answer success only for a positive row count.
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
    /// 渠道调拨单(billtype 0, QDDBD)与渠道退货单(billtype 1, QDTHD)相关的API
    /// </summary>
    public class QDDBDApiController : ApiController
    {
        /// <summary>
        /// 获取单据明细
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            // Only 0 selects the transfer bill service; every other value goes to the return bill
            // service.
            int billType = GConvert.To<int>(request["billtype"], 0);
            if (billType == 0)
                return GenRet.Success("渠道调拨单单据明细", new QDDBDService().GetDetails(request));
            return GenRet.Success("渠道退货单单据明细", new QDTHDService().GetDetails(request));
        }

        /// <summary>
        /// 上次调拨价(渠道调拨单)
        /// </summary>
        public object GetLatestPrice(RequestWrapper request)
        {
            // Both latest lookups share this check; the first empty key among qddm, khdm, spdm is
            // the one reported.
            var checkedData = CheckArgumentForGetLatest(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            // Billtype plays no part here: the lookup always runs on QDDBDService.
            return GenRet.Success("上次调拨价", new QDDBDService().GetLatestPrice(request));
        }

        /// <summary>
        /// 上次调拨记录(渠道调拨单)
        /// </summary>
        public object GetLatestSale(RequestWrapper request)
        {
            var checkedData = CheckArgumentForGetLatest(request);
            if (!checkedData.Item1)
                return GenRet.Error(checkedData.Item2);
            return GenRet.Success("上次调拨记录", new QDDBDService().GetLatestSale(request));
        }

        /// <summary>
        /// 编辑: 保存, 出库(YS=1)记账, 入库(SH=1)
        /// </summary>
        public object Edit(dynamic request)
        {
            var data = request as JObject;
            // The type is read from the nested form object, so the body must carry form.BillType;
            // a top-level billtype is not consulted.
            int billType = data["form"].Value<int>("BillType");
            if (billType == 0)
                return new QDDBDService().Edit(data);
            return new QDTHDService().Edit(data);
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
            // The billtype is checked for presence as text before this line; here it is read as a
            // number, so "1" and 1 both pick the return bill service.
            int result = data.Value<int>("billtype") == 0 ? new QDDBDService().EditDelete(data) : new QDTHDService().EditDelete(data);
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
            // No argument check precedes printing: a body without billtype reads as 0 and goes to
            // QDDBDService.
            int result = data.Value<int>("billtype") == 0 ? new QDDBDService().EditPrint(data) : new QDTHDService().EditPrint(data);
            if (result > 0)
                return GenRet.Success("打印成功");
            return GenRet.Error("打印失败");
        }

        private Tuple<bool, string> CheckArgumentForEditDelete(JObject data)
        {
            // The billtype is read as a string, so a numeric 0 becomes "0" and counts as present.
            if (string.IsNullOrEmpty(data.Value<string>("djbh")))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            else if (string.IsNullOrEmpty(data.Value<string>("billtype")))
                return Tuple.Create(false, "对不起,缺少参数billType");
            return Tuple.Create(true, "");
        }

        private Tuple<bool, string> CheckArgumentForGetLatest(RequestWrapper request)
        {
            // Request values are read by key from the query string; an absent key and an empty
            // value both count as missing.
            if (string.IsNullOrEmpty(request["qddm"]))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            else if (string.IsNullOrEmpty(request["khdm"]))
                return Tuple.Create(false, "对不起,缺少参数khdm");
            else if (string.IsNullOrEmpty(request["spdm"]))
                return Tuple.Create(false, "对不起,缺少参数spdm");
            return Tuple.Create(true, "");
        }
    }
}
