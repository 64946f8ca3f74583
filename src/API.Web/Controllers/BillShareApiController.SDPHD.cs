/*
 * Returns the details of one SDPHD document. It runs a header query and a line-item query from two
 * XML settings blocks, reusing the same request for both. The line-item query is trimmed and
 * grouped according to the request's "level" value. An image is attached to each line and several
 * header amounts are recomputed before both parts are returned in a success response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web;
using Grady.Utils;
using Grady.Core;
using System.Data;
using System.Data.Common;
using API.Web.Models;
using System.Security.Claims;
using System.Security.Principal;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        /// <summary>
        /// Loading settings into the request must come before each ToParamQuery call, because the
        /// request keeps only the last settings loaded.
        /// </summary>
        private object GetBillInfoForSDPHD(RequestWrapper request)
        {
            string xmlSettingMain = @"<settings>
                                <select>
                                   A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC,
                                    A.SL, A.JE, A.FYJE, A.ZRJE, A.YSJE, A.BYZD8 AS SSJE,
                                    A.JE_2 AS SCQKJE, 0.00 AS LJQKJE, '' AS SKFS,
                                    A.BZ
                                </select>
                                <from>
                                    dbo.SDPHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // SL and JE are summed, so every other selected column must appear in the GROUP BY
            // chosen below.
            string xmlSettingDetail = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    SDPHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            string level = request["level"];

            SDPHDService svr = new SDPHDService();

            string groupBy = "";
            string orderBy = "";
            // Any level other than "0" or "1", including a missing one, falls through to grouping
            // by both spec dimensions.
            if (level == "0")
            {
                // The Replace text must match the select list character for character, or the spec
                // columns stay selected while groupBy leaves them out.
                xmlSettingDetail = xmlSettingDetail.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBy = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                xmlSettingDetail = xmlSettingDetail.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                groupBy = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            request.LoadSettingXmlString(xmlSettingMain);
            ParamQuery q = request.ToParamQuery();
            dynamic mainInfo = svr.GetDynamic(q);

            // Reloading settings on the same request swaps in the detail query, keeping the same
            // document-number filter value.
            request.LoadSettingXmlString(xmlSettingDetail);
            q = request.ToParamQuery();
            q.GroupBy(groupBy);
            q.OrderBy(orderBy);
            List<dynamic> detailInfo = svr.GetDynamicList(q);

            foreach (var item in detailInfo)
            {
                // A new service instance is created for every line before its image is looked up.
                ShangPinService shangPinSvr = new ShangPinService();
                item.IMG = shangPinSvr.GetGoodsPicFromMulImages(item.SPDM);
            }

            // SKFS is filled from GetSKInfo, using the same request.
            mainInfo.SKFS = GetSKInfo(request);
            // YSJE is rebuilt from the amounts rather than taken from the database, for example JE
            // 100 + FYJE 10 − ZRJE 5 = 105.
            mainInfo.YSJE = GConvert.ToDecimal(mainInfo.JE) + GConvert.ToDecimal(mainInfo.FYJE) - GConvert.ToDecimal(mainInfo.ZRJE);
            // This must follow the YSJE line, since it uses the recomputed value, for example
            // SCQKJE 200 − YSJE 105 = LJQKJE 95.
            mainInfo.LJQKJE = GConvert.ToDecimal(mainInfo.SCQKJE) - GConvert.ToDecimal(mainInfo.YSJE);

            var result = new
            {
                MainInfo = mainInfo,
                DetailInfo = detailInfo
            };

            return GenRet.Success("商店配货单详细信息", result);
        }

    }
}
