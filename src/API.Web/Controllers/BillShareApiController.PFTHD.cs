/*
 * Returns the details of one PFTHD document, picked by its number (djbh), as a header object plus
 * its grouped detail rows. Both are fetched through PFTHDService: two XML query settings are
 * loaded into the same request one after the other, and each yields a ParamQuery. The request
 * value "level" decides whether the detail rows are grouped down to GG1, to GG2, or to product
 * only. Each row then gets a goods picture, and the header gets payment info and amounts worked
 * out here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Grady.Core;
using API.Web.Models;
using Grady.Utils;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using ThoughtWorks.QRCode.Codec;
using System.Transactions;
using System.Data.Common;

namespace API.Web.Controllers
{
    public partial class BillShareApiController
    {
        private object GetBillInfoForPFTHD(RequestWrapper request)
        {
            // LJQKJE and SKFS are constant placeholders in the select; both are overwritten
            // further down, once the header has been loaded.
            string xml = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC,
                                    A.SL AS SL, A.JE AS JE, A.FYJE, A.ZRJE, A.YSJE, A.BYZD8 AS SSJE,
                                    A.JE_2 AS SCQKJE, 0.00 AS LJQKJE, '' AS SKFS,
                                    A.BZ
                                </select>
                                <from>
                                    dbo.PFTHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // SL and JE are summed, so every other column in this select must also appear in the
            // GROUP BY list chosen below.
            string formsetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PFTHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            string level = request["level"];
            var service = new PFTHDService();
            string field = "";
            string orderBy = "";
            // Level 0 groups by product only. The Replace removes both spec columns from the
            // select, so the text it searches for must match the select above exactly.
            if (level == "0")
            {
                formsetting = formsetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                field = "A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBy = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                formsetting = formsetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                field = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ ";
                orderBy = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                // Any other level value, including a missing one, keeps both spec columns.
                field = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            request.LoadSettingXmlString(xml);
            ParamQuery q = request.ToParamQuery();
            dynamic PFTHD = service.GetDynamic(q);
            // This replaces the header settings in the request, so the header query must already
            // have been built from them and run.
            request.LoadSettingXmlString(formsetting);
            q = request.ToParamQuery();
            q.GroupBy(field);
            q.OrderBy(orderBy);
            List<dynamic> PFTHDMX = service.GetDynamicList(q);
            foreach (var item in PFTHDMX)
            {
                var goodsService = new ShangPinService();
                item.IMG = goodsService.GetGoodsPicFromMulImages(item.SPDM);
            }
            // The payment info is read from the same request, which now holds the detail settings.
            PFTHD.SKFS = GetSKInfo(request);
            // YSJE is recomputed rather than taken from the table, e.g. JE 100 + FYJE 10 - ZRJE 5
            // = 105.
            PFTHD.YSJE = GConvert.ToDecimal(PFTHD.JE) + GConvert.ToDecimal(PFTHD.FYJE) - GConvert.ToDecimal(PFTHD.ZRJE);
            // With SCQKJE 300 and the YSJE of 105 above, LJQKJE comes to 195.
            PFTHD.LJQKJE = GConvert.ToDecimal(PFTHD.SCQKJE) - GConvert.ToDecimal(PFTHD.YSJE);
            var res = new { PFTHD = PFTHD, PFTHDMX = PFTHDMX };

            return GenRet.Success("批发退货单详情", res);
        }
    }
}
