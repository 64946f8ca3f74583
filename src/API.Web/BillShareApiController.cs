/*
 * Builds the response for a distribution notice document in two variants: one reads the PSEND and
 * PSENDMX tables, the other PTSND and PTSNDMX, and each returns a header record with its line
 * items. Both methods follow the same path. Inline XML settings describe the header and detail
 * queries, and the request's "level" value trims the detail query to the chosen size dimensions.
 * The same request object is loaded with each setting in turn to build query parameters for the
 * service. Detail rows then get a product picture, the header gets YSJE from JE, and the pair is
 * wrapped by GenRet.Success.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
namespace API.Web.Controllers
{
    /// <summary>
    /// 类名：BillShareApiController.cs
    /// 描述：单据共用接口
    /// </summary>
    public partial class BillShareApiController : ApiController
    {
        #region 获取配货通知单信息
        /// <summary>
        /// 获取配货通知单和配货通知单明细信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Object GetBillInfoForPSEND(RequestWrapper request)
        {
            // Header query returning one row per document number. Warehouse and customer use inner
            // joins, so a header whose DM2 or DM1 has no matching CANGKU or KEHU row is not
            // returned, while the employee uses a left join and may be empty. LJQKJE and SKFS are
            // constant values in the result shape.
            string mainSetting = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.PSEND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // The detail query sums SL and JE, so every other selected column must appear in the
            // group field list chosen below. The GG1 and GG2 column text here is exactly what the
            // level branches remove.
            string detailSetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PSENDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            PSENDService psendServ = new PSENDService();

            //实现按不同维度的查询
            string level = request["level"];
            string groupField = "";
            string orderField = "";
            // Level "0" drops sizes entirely: both GG1 and GG2 columns leave the select, and rows
            // are summed per line and product. For example, two rows for the same HH and SPDM in
            // different sizes with SL 3 and SL 2 become one row with SL 5.
            if (level == "0")
            {
                // The search text must match the select clause character for character, including
                // the spaces after commas; otherwise Replace changes nothing and the GG columns
                // stay selected without being grouped.
                detailSetting = detailSetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderField = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                // Level "1" keeps GG1 but removes GG2, so rows that differ only by GG2DM are
                // summed together.
                detailSetting = detailSetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderField = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                // Any other value, including a missing level, keeps both size dimensions and gives
                // one row per line, product, GG1 and GG2 combination.
                groupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderField = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // The header parameters are built before the request is reloaded with the detail
            // settings, because both queries come from the same request object.
            request.LoadSettingXmlString(mainSetting);
            ParamQuery param = request.ToParamQuery();
            var main = psendServ.GetDynamic(param);

            // ToParamQuery is called again after loading, so the detail query takes its select,
            // from and filter from the detail settings; grouping and ordering then come from the
            // level branch.
            request.LoadSettingXmlString(detailSetting);
            param = request.ToParamQuery();
            param.GroupBy(groupField);
            param.OrderBy(orderField);
            List<dynamic> details = psendServ.GetDynamicList(param);
            // A new ShangPinService is created for each detail row to look up the picture by SPDM,
            // and the result is stored as IMG on the dynamic row.
            foreach (var item in details)
            {
                item.IMG = new ShangPinService().GetGoodsPicFromMulImages(item.SPDM);
            }
            //计算应收金额
            main.YSJE = GConvert.ToDecimal(main.JE);
            // main is the single header record, now also carrying YSJE equal to JE as a decimal;
            // details is the grouped line list.
            var result = new
            {
                main = main,
                details = details
            };
            return GenRet.Success("配货通知单信息", result);
        }
        #endregion

        #region 获取配货通知单信息
        /// <summary>
        /// 获取配货通知单和配货通知单明细信息
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private Object GetBillInfoForPTSND(RequestWrapper request)
        {
            // Same header shape as the PSEND query but read from PTSND, so callers get identical
            // fields for both document kinds.
            string mainSetting = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.PTSND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";//显示获取信息设置
            string detailSetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PTSNDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            // Both the header and the detail query for this document kind go through this service
            // instance.
            FTSNDService ptsndServ = new FTSNDService();

            //实现按不同维度的查询
            string level = request["level"];
            string groupField = "";
            string orderField = "";
            // These level branches mirror the PSEND method; the Replace strings and group lists
            // must be kept in step with this method's detail select.
            if (level == "0")
            {
                detailSetting = detailSetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderField = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                detailSetting = detailSetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderField = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                groupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderField = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            request.LoadSettingXmlString(mainSetting);
            ParamQuery param = request.ToParamQuery();
            var main = ptsndServ.GetDynamic(param);

            // The request is reloaded with the detail settings before param is rebuilt, so the
            // grouped detail query does not reuse the header settings.
            request.LoadSettingXmlString(detailSetting);
            param = request.ToParamQuery();
            param.GroupBy(groupField);
            param.OrderBy(orderField);
            List<dynamic> details = ptsndServ.GetDynamicList(param);
            foreach (var item in details)
            {
                item.IMG = new ShangPinService().GetGoodsPicFromMulImages(item.SPDM);
            }
            //计算应收金额
            main.YSJE = GConvert.ToDecimal(main.JE);
            var result = new
            {
                main = main,
                details = details
            };
            // Returned in the same main and details shape as the PSEND method.
            return GenRet.Success("配货通知单信息", result);
        }
        #endregion
    }
}
