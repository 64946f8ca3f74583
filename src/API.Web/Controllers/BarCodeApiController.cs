/*
 * Looks up a barcode and returns its goods identifiers and price details. GetInfo first runs
 * CheckArgumentForGetInfo, then resolves the barcode through TMService and writes derived values
 * back onto the request. It then hands that request to ShangPinService for pricing and wraps the
 * result with GenRet. The request wrapper is the shared state, and validation may write a default
 * pricekind into it, so validation must run before that value is copied.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using System;
using System.Web;
using System.Web.Http;

namespace API.Web.Controllers
{
    public class BarCodeApiController : ApiController
    {
        public object GetInfo(RequestWrapper request)
        {
            var check = CheckArgumentForGetInfo(request);

            if (!check.Item1)
                return GenRet.Error(check.Item2, "");

            var json = new TMService().BarCodeDiscern(request["barcode"]);

            if (json == null)
                return GenRet.Error("商品条码无效", json);

            // A Success value that fails to convert becomes 0, so only exactly 1 keeps SPDM;
            // otherwise spdm is empty.
            var spdm = GConvert.To<int>(json.Success, 0) == 1 ? json.SPDM : string.Empty;

            request.SetRequestData("spdm", spdm);
            request.SetRequestData("pricestyle", request["pricekind"]).SetRequestData("jcode", request["khdm"]);

            var data = new { Type = 0, Goods = new { SpuKcDm = json.SPDM, SkuKcDm = json.GG1DM, GGDM = json.GG2DM }, Details = new ShangPinService().GetPriceInfo(request) };

            return GenRet.Success("条码识别", data);
        }

        private Tuple<bool, string> CheckArgumentForGetInfo(RequestWrapper request)
        {
            var qddm = request["qddm"];
            var khdm = request["khdm"];
            var pricekind = request["pricekind"];
            var rebate = request["rebate"];
            var adjustprice = request["adjustprice"];

            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");

            if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");

            // A missing pricekind is set to BZSJ and returns at once, so rebate and adjustprice
            // are checked only when pricekind is given.
            if (string.IsNullOrEmpty(pricekind))
            {
                request["pricekind"] = "BZSJ";
                return Tuple.Create(true, "");
            }

            if (string.IsNullOrEmpty(rebate))
                return Tuple.Create(false, "对不起,缺少参数rebate");

            if (string.IsNullOrEmpty(adjustprice))
                return Tuple.Create(false, "对不起,缺少参数adjustprice");

            return Tuple.Create(true, "");
        }
    }
}
