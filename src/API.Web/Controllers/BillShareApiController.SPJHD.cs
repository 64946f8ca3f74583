/*
 * Builds one purchase receipt (SPJHD) for the API from a header query and a grouped detail query.
 * The request's "level" value sets the detail breakdown: "0" by item only, "1" adds the first
 * spec, and any other value adds both specs. The same request object is loaded first with the
 * header settings and then with the detail settings, and it is turned into a query after each
 * load. Each detail row then gets an image, and the header gets payment info and recomputed totals
 * before both are returned as a success result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Grady.Core;
using Grady.Utils;
using API.Web.Models;


namespace API.Web.Controllers
{
    /// <summary>
    /// 共享单据读取服务（物流，商品进货，商品销售等）
    /// </summary>
    public partial class BillShareApiController : ApiController
    {
        /// <summary>
        /// 获取商品进货单
        /// </summary>
        private object GetBillInfoForSPJHD(RequestWrapper request)
        {
            // 查询的头表设置(SPJHD)
            string MasterViewSettingXmlString =
                     "<settings> " +
                        "<select> " +
                         // 作为主商品进货单信息
                            "A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.FYJE, A.ZRJE, A.YSJE, A.SSJE,A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS " +
                        "</select> " +
                        "<from> " +
                            "dbo.SPJHD A " +
                                "inner join CANGKU on A.DM2 = CANGKU.CKDM " +
                                "inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM " +
                                "left join YUANGONG  on A.YGDM = YUANGONG.YGDM " +
                        "</from> " +
                        "<where defaultIgnoreEmpty='false'> " +
                           "<field name='A.djbh' cp='equal'></field> " +
                        "</where>" +
                     "</settings>"
                     ;
            // 查询的明细表设置(SPJHDMX)
            string DetailsViewSettingXmlString =
                    "<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'> " +
                        "<select> " +
                           "A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC," +
                           "A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ " +
                      "</select> " +
                        "<from> " +
                           "SPJHDMX A " +
                           "INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM " +
                           "INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM " +
                           "INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM " +
                        "</from> " +
                        "<where> " +
                           "<field name='A.djbh' cp='equal'></field> " +
                        "</where> " +
                  "</settings>";

            SPJHDService _service = new SPJHDService();

            // A missing or unexpected level falls through to the else branch and keeps both spec
            // columns.
            string level = request["level"];
            string GroupString = "";
            string OrderString = "";
            // The Replace only takes effect if its text matches the select fragment exactly,
            // spacing and trailing comma included.
            if (level == "0")
            {
                // 商品
                DetailsViewSettingXmlString = DetailsViewSettingXmlString.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");

                // The GROUP BY lists every non-summed column still selected, so SUM(SL) and
                // SUM(JE) merge rows that share the bill, line, item, price, discount and note.
                GroupString = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                // Sorts only on columns that remain selected at this level.
                OrderString = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                // Drops only the second spec, so rows are split by item and first spec.
                DetailsViewSettingXmlString = DetailsViewSettingXmlString.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");

                GroupString = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                OrderString = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                GroupString = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                OrderString = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // ================================== 商品进货单 ==================================

            // 查询主商品进货单信息
            request.LoadSettingXmlString(MasterViewSettingXmlString);
            // The header query is built before the detail settings are loaded into the same
            // request, so it uses the header XML.
            ParamQuery paramQuery = request.ToParamQuery();
            // A single dynamic row whose fields SKFS, YSJE and LJQKJE are overwritten below.
            dynamic masterObj = _service.GetDynamic(paramQuery);

            // 商品信息
            request.LoadSettingXmlString(DetailsViewSettingXmlString);
            paramQuery = request.ToParamQuery();
            // Grouping is applied to the query object, not the XML, and must pair with the select
            // trimmed for this level.
            paramQuery.GroupBy(GroupString);
            paramQuery.OrderBy(OrderString);

            // 查询商品进货单详情
            List<object> detailsObj = _service.GetDynamicList(paramQuery);
            // Runs one picture lookup per detail row, keyed by its SPDM.
            foreach (dynamic item in detailsObj)
            {
                ShangPinService shangPinService = new ShangPinService();

                //IMG
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }

            // ================================== 收款信息 ==================================

            if (!string.IsNullOrEmpty(GetSKInfo(request)))
            {
                // Set only when GetSKInfo returns text; otherwise SKFS keeps the empty value
                // selected in the header.
                masterObj.SKFS = GetSKInfo(request);
            }

            // 应收金额 = 金额 + 费用金额 - 折让金额
            masterObj.YSJE = GConvert.ToDecimal(masterObj.JE) + GConvert.ToDecimal(masterObj.FYJE) - GConvert.ToDecimal(masterObj.ZRJE);

            // 累计欠款金额 = 上次欠款金额 + (应收金额 - 实收金额)
            masterObj.LJQKJE = GConvert.ToDecimal(masterObj.SCQKJE) + (GConvert.ToDecimal(masterObj.YSJE) - GConvert.ToDecimal(masterObj.SSJE));

            // Example of the totals above: JE 100, FYJE 10 and ZRJE 5 give YSJE 105; with SCQKJE
            // 20 and SSJE 80, LJQKJE = 20 + (105 − 80) = 45.
            var result = new
            {
                masterObj,
                detailsObj
            };

            // 返回
            return GenRet.Success("商品进货单信息", result);
        }
    }
}
