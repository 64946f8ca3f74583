/*
 * Builds the data for sharing two kinds of purchase document: an incoming-goods notice (JSEND) and
 * a goods return (JTSND), each as a header record plus detail rows. Both methods take the same
 * steps. First, a header query filtered by document number joins warehouse, supplier and employee
 * names. Second, a detail query sums quantity and amount, grouped as deep as the "level" request
 * value asks. Each detail row then gets a goods image, the header gets YSJE from JE, and both go
 * out together as a success result.
 */
using System;
using System.CodeDom;
using System.Linq;
using System.Web;
using System.Web.Http;
using API.Web.Models;

using Grady.Core;
using Grady.Utils;

namespace API.Web.Controllers
{
    /// <summary>
    /// 单据分享接口（采用Json统一返回，HTTP-Status统一设为200）
    /// </summary>
    public partial class BillShareApiController : ApiController
    {
        // ================================ 内部函数 ================================

        /// <summary>
        /// 获取进货通知单基本信息（供分享显示）
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetBillInfoForJSEND(RequestWrapper request)
        {
            // The header query selects LJQKJE and SKFS as fixed constants (0.00 and an empty
            // string), so the result carries these fields without reading them from the table.
            string querySettingString = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.JSEND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // SL and JE are SUM aggregates, so every other selected column must also appear in the
            // groupBy string chosen below. The spec-column text here must match the Replace
            // strings below character for character; if it does not, Replace removes nothing and
            // the leftover spec columns fall outside the GROUP BY.
            string querySettingString2 = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    JSENDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            // 主表
            JSENDService service = new JSENDService();
            // Level "0" sums to one row per line number and goods, "1" keeps the first spec, and
            // any other value, including a missing one, keeps both specs. For example, at level
            // "1", two rows with the same goods and GG1DM but different GG2DM are summed into one
            // row.
            string level = request["level"];
            string groupBy = "";
            string orderBy = "";
            if (level == "0")
            {
                // Removes both spec code/name pairs from the select list, so the groupBy and
                // orderBy strings here leave them out as well.
                querySettingString2 = querySettingString2.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ";
                orderBy = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                // Removes only the second spec pair; GG1DM and its name stay in the select list
                // and in the grouping.
                querySettingString2 = querySettingString2.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // The header query must be built here, before the detail settings are loaded into the
            // same request. Both queries take the document number from the same request values.
            request.LoadSettingXmlString(querySettingString);
            var query = request.ToParamQuery();
            var entity = service.GetDynamic(query);

            // 明细表
            request.LoadSettingXmlString(querySettingString2);
            query = request.ToParamQuery();
            // Grouping includes A.HH and A.DJBH although they are not selected, so detail lines
            // with different line numbers stay separate even when all shown fields match.
            query.GroupBy(groupBy);
            query.OrderBy(orderBy);
            var list = service.GetDynamicList(query);

            // 图片图片处理
            foreach (var item in list)
            {
                // Runs one image lookup per detail row; an empty detail list means no lookups.
                ShangPinService shangPinService = new ShangPinService();
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }

            // YSJE, a field not in the select list, is set on the header to JE converted to a
            // decimal.
            entity.YSJE = GConvert.ToDecimal(entity.JE);

            // Callers receive the header as Master and the grouped rows as Detail.
            var dataObj = new
            {
                Master = entity,
                Detail = list
            };
            return GenRet.Success("商品进货通知单信息", dataObj);
        }


        /// <summary>
        /// 获取进货退单基本信息（供分享显示）
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetBillInfoForJTSND(RequestWrapper request)
        {
            // Same header query as the notice method, read from JTSND instead of JSEND.
            string querySettingString = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.JTSND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // Same detail query as the notice method, read from JTSNDMX. The same rule holds: the
            // select text must match the Replace strings below exactly.
            string querySettingString2 = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    JTSNDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            // 主表
            JTSNDService service = new JTSNDService();
            // Same level rules as the notice method: "0" groups by goods, "1" adds the first spec,
            // and anything else adds both specs.
            string level = request["level"];
            string groupBy = "";
            string orderBy = "";
            if (level == "0")
            {
                querySettingString2 = querySettingString2.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBy = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                querySettingString2 = querySettingString2.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // As in the notice method, the header query is built before the detail settings
            // replace it on the request.
            request.LoadSettingXmlString(querySettingString);
            var query = request.ToParamQuery();
            var entity = service.GetDynamic(query);

            // 明细表
            request.LoadSettingXmlString(querySettingString2);
            query = request.ToParamQuery();
            query.GroupBy(groupBy);
            query.OrderBy(orderBy);
            // SL and JE in each returned row are sums over the rows merged by the chosen grouping.
            var list = service.GetDynamicList(query);

            // 图片图片处理
            foreach (var item in list)
            {
                // One image lookup per returned row, keyed by goods code.
                ShangPinService shangPinService = new ShangPinService();
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }

            // YSJE is set to the header's JE as a decimal, as in the notice method.
            entity.YSJE = GConvert.ToDecimal(entity.JE);

            var dataObj = new
            {
                Master = entity,
                Detail = list
            };
            // Returns the same message text as the notice method, so the message does not tell the
            // two document kinds apart.
            return GenRet.Success("商品进货通知单信息", dataObj);
        }
    }
}
