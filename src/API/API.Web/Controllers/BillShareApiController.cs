/*
 * Returns one bill's header and its grouped line items to a mobile client. The request object is
 * reused: the header query settings are loaded and turned into a parameter query, then the detail
 * settings replace them for the second query. The optional "level" value picks how finely line
 * items are split by the two spec columns. After both queries, each item gets a picture, the
 * header gets a payment-method text if one exists, and two totals are recomputed before being
 * wrapped in a success result.
 */
#region

using System;
using System.Data;
using System.Data.SqlClient;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using API.Web.Models;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Linq;

#endregion

namespace API.Web.Controllers
{
    /// <summary>
    /// 针对移动端提供单据共享的数据服务控制器
    /// </summary>
    public partial class BillShareApiController : System.Web.Http.ApiController
    {
        /// <summary>
        /// 批发销货单详情
        /// </summary>
        private object GetBillInfoForPFXHD(RequestWrapper request)
        {
            // LJQKJE and SKFS are selected as placeholder values so that the dynamic header object
            // already has these members when they are filled in below.
            string master = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC,
                                    A.SL, A.JE, A.FYJE, A.ZRJE, A.YSJE, A.BYZD8 AS SSJE,
                                    A.JE_2 AS SCQKJE, 0.00 AS LJQKJE, '' AS SKFS,
                                    A.BZ
                                </select>
                                <from>
                                    dbo.PFXHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            string detail = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PFXHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            //显示等级
            string lev = request["level"];
            var service = new PFXHDService();

            string group = "";
            string order = "";

            // Any value other than "0" or "1", including a missing level, keeps both spec columns.
            // Because SL and JE are summed, the group list must name every non-summed selected
            // column, so each Replace on the select list is paired with a matching group list.
            switch (lev)
            {
                // Example: at level "0", rows of the same item, price, discount and note but
                // different specs merge into one row with their SL and JE added together.
                case "0":
                    detail = detail.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                    group = "A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                    order = "A.HH,A.SPDM";
                    break;
                case "1":
                    detail = detail.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                    group = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                    order = "A.HH,A.SPDM,A.GG1DM";
                    break;
                default:
                    group = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                    order = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
                    break;
            }

            // 主档数据
            request.LoadSettingXmlString(master);
            var p = request.ToParamQuery();
            dynamic masterInfo = service.GetDynamic(p);

            // 明细数据
            request.LoadSettingXmlString(detail);
            // ToParamQuery is called right after each load, so this query is built from the detail
            // settings rather than the header settings.
            p = request.ToParamQuery();
            p.GroupBy(group);
            p.OrderBy(order);

            var billDetails = service.GetDynamicList(p);

            foreach (dynamic detailInfo in billDetails)
            {
                var ss = new ShangPinService();
                detailInfo.IMG = ss.GetGoodsPicFromMulImages(detailInfo.SPDM);
            }

            // When no payment text is found, SKFS keeps the empty placeholder from the header
            // query.
            if (!String.IsNullOrEmpty(GetSKInfo(request)))
            {
                //付款方式
                masterInfo.SKFS = GetSKInfo(request);
            }

            // Example: JE 1000, FYJE 50, ZRJE 30 gives YSJE 1020. This must run before the next
            // line, which reads the recomputed YSJE.
            masterInfo.YSJE = (GConvert.ToDecimal(masterInfo.JE) + GConvert.ToDecimal(masterInfo.FYJE)) - GConvert.ToDecimal(masterInfo.ZRJE);
            // Example: SCQKJE 200, YSJE 1020, SSJE 900 gives LJQKJE 200 + 120 = 320.
            masterInfo.LJQKJE = GConvert.ToDecimal(masterInfo.SCQKJE) + (GConvert.ToDecimal(masterInfo.YSJE) - GConvert.ToDecimal(masterInfo.SSJE));

            var h = new {masterInfo = masterInfo, billDetails = billDetails};
            return GenRet.Success("批发销货单详情", h);
        }

    }
}
