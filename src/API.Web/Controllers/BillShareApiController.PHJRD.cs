/*
 * Builds the header and detail data for a single bill from either the PHJRD or the PTSQD tables,
 * keyed by the request's djbh value. Each method runs two queries through the same RequestWrapper:
 * first the header settings, then the detail settings, grouped and ordered according to the
 * request's level value. Each detail row gets an IMG value from ShangPinService. The header gets
 * YSJE set from JE, and both are returned together through GenRet.Success.
 */
using Grady.Core;
using Grady.Pay;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using API.Web.Models;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        #region 配货订单信息
        /// <summary>
        /// Returns an object wrapping { header, list } for one PHJRD bill, where list holds the
        /// detail lines summed to the depth chosen by the level parameter.
        /// </summary>
        private object GetBillInfoForPHJRD(RequestWrapper request)
        {
            string key_defSetting = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.PHJRD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // SL and JE are aggregated with SUM, so every selected column that is not aggregated
            // must appear in groupFields below. The level handling keeps the select list and the
            // group list in step.
            string key_mxSetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PHJRDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            PHJRDService phjrdService = new PHJRDService();

            // Level is read as a raw string. Only "0" and "1" are special; any other value,
            // including a missing one, falls through to the full two-spec grouping.
            string level = request["level"];
            string groupFields = "";
            string orderFields = "";
            // Level 0 collapses an item's spec rows into one row per HH and SPDM. For example,
            // spec codes X and Y under GG1 combined with S and M under GG2 give four PHJRDMX rows,
            // which sum into one row here.
            if (level == "0")
            {
                // Replace only works if this text matches the select list in key_mxSetting
                // character for character. If the literal is edited without updating this text,
                // the spec columns stay selected but are not grouped.
                key_mxSetting = key_mxSetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupFields = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderFields = "A.HH,A.SPDM";

            }
            else if (level == "1")
            {
                // Level 1 drops only the GG2 columns, so the four-row example above becomes two
                // rows, one for X and one for Y.
                key_mxSetting = key_mxSetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupFields = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderFields = "A.HH,A.SPDM,A.GG1DM";

            }
            else
            {
                // Default depth keeps GG1 and GG2, so the four-row example stays as four rows with
                // SL and JE summed per HH, SPDM and spec combination.
                groupFields = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderFields = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }


            // The header query must run before the detail settings are loaded, because
            // LoadSettingXmlString replaces the settings the next ToParamQuery call is built from.
            // Both queries take djbh from the same request.
            request.LoadSettingXmlString(key_defSetting);
            var pq = request.ToParamQuery();
            dynamic header = phjrdService.GetDynamic(pq);

            request.LoadSettingXmlString(key_mxSetting);

            pq = request.ToParamQuery();
            // GroupBy and OrderBy are applied to the fresh query built from the detail settings,
            // after ToParamQuery.
            pq.GroupBy(groupFields);
            pq.OrderBy(orderFields);
            var list = phjrdService.GetDynamicList(pq);
            // A ShangPinService is created for each row, and IMG is looked up by that row's SPDM.
            foreach (dynamic item in list)
            {
                ShangPinService shangPinService = new ShangPinService();
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }
            // YSJE is added to the header as the decimal form of its JE column, so JE and YSJE
            // carry the same amount.
            header.YSJE = GConvert.ToDecimal(header.JE);
            var val = new { header = header, list = list };

            return GenRet.Success("配货订单信息", val);
        }
        #endregion

        #region 配送申请单信息
        /// <summary>
        /// Follows the same steps as GetBillInfoForPHJRD, but reads from PTSQD and PTSQDMX through
        /// PTSQDService. Level handling and the response shape are the same.
        /// </summary>
        private object GetBillInfoForPTSQD(RequestWrapper request)
        {
            string key_defSetting = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.PTSQD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            string key_mxSetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PTSQDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            PTSQDService ptsqdService = new PTSQDService();
            string level = request["level"];
            string groupFields = "";
            string orderFields = "";
            // Same level rules as the PHJRD method: "0" keeps no spec columns, "1" keeps GG1 only,
            // and any other value keeps both GG1 and GG2.
            if (level == "0")
            {
                key_mxSetting = key_mxSetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupFields = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderFields = "A.HH,A.SPDM";

            }
            else if (level == "1")
            {
                key_mxSetting = key_mxSetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupFields = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderFields = "A.HH,A.SPDM,A.GG1DM";

            }
            else
            {
                groupFields = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderFields = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // The order matters here too: the header is read first, then the detail settings are
            // loaded and a new query is built from them.
            request.LoadSettingXmlString(key_defSetting);
            var pq = request.ToParamQuery();
            dynamic header = ptsqdService.GetDynamic(pq);

            request.LoadSettingXmlString(key_mxSetting);
            pq = request.ToParamQuery();
            pq.GroupBy(groupFields);
            pq.OrderBy(orderFields);
            var list = ptsqdService.GetDynamicList(pq);
            foreach (dynamic item in list)
            {
                ShangPinService shangPinService = new ShangPinService();
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }
            // As in the PHJRD method, YSJE is the header's JE converted to decimal.
            header.YSJE = GConvert.ToDecimal(header.JE);
            var val = new { header = header, list = list };
            return GenRet.Success("配货订单信息", val);
        }
        #endregion
    }
}
