/*
 * Builds the response for two bill kinds, purchase orders (JORDER) and JTSQD bills, as one header
 * row plus detail lines whose spec breakdown depends on the level request value. Each method has
 * two XML query settings, one for the header and one for the details. Both settings are loaded in
 * turn into the same RequestWrapper, and each is turned into a query against the bill's service.
 * Detail rows then get a product image, the header gets YSJE copied from JE, and both are returned
 * through GenRet.Success.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using API.Web.Models;
using Grady.Pay;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        #region 进货订单按层级显示
        /// <summary>
        /// 进货订单按层级显示
        /// ?level=0:显示商户单据和商品单据，不显示规格
        /// ?level=1:显示商户单据和商品单据，只显示规格1
        /// ?level=2:显示商户单据和商品单据，显示规格1，显示规格2
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetBillInfoForJORDER(RequestWrapper request)
        {
            // Header query: one bill row looked up by bill number, with warehouse, supplier and
            // staff names joined in; LJQKJE and SKFS come back as the fixed values 0.00 and empty
            // text. Staff is a left join, so a bill with no staff code still returns with a null
            // YGMC.
            string headerSetting = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.JORDER A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // Detail query sums SL and JE, so every other select column must appear in the
            // group-by set below. The spec columns here are removed by exact-text Replace calls,
            // so editing this select text breaks those Replace calls without any error.
            string detailSetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    JORDERMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            var service = new JORDERService();
            // The level value selects how many spec columns stay in the details; only "0" and "1"
            // are matched, and anything else gets the full breakdown.
            var level = request["level"]; //层级
            //根据不同的层级，GROUP需要去掉不想要的规格列和规格显示 
            string groupBySql = string.Empty;
            string orderBySql = string.Empty;
            if (level == "0")
            {
                // Level 0 drops both spec columns, so rows that share line number, product, price
                // and note merge. For example, two rows with SL 3 and 2 that differ only by spec
                // become one row with SL 5.
                detailSetting = detailSetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBySql = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBySql = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                // Level 1 keeps spec 1 and drops spec 2, so sizes under one spec-1 value are
                // summed together.
                detailSetting = detailSetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBySql = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBySql = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                // Reached for "2", a missing level or any other value; every spec column is kept
                // and grouped.
                groupBySql = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBySql = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }
            //表头：单头信息
            request.LoadSettingXmlString(headerSetting);
            // Build the header query now, because the next LoadSettingXmlString call replaces the
            // settings held by this same request.
            var headerQuery = request.ToParamQuery();
            var headerInfo = service.GetDynamic(headerQuery); //获取单头信息
            //表身：单身信息
            request.LoadSettingXmlString(detailSetting);
            var detailQuery = request.ToParamQuery();
            // The group-by and order-by chosen above are applied here, which keeps the select text
            // and the grouping in step for the chosen level.
            detailQuery.GroupBy(groupBySql);
            detailQuery.OrderBy(orderBySql);
            var detailInfo = service.GetDynamicList(detailQuery);//获取单身信息（明细）
            //添加商品的主图 
            foreach (var item in detailInfo) //商品主图
            {
                // One service call per detail row, each with a new ShangPinService, so the number
                // of image lookups grows with the number of detail rows.
                item.IMG = new ShangPinService().GetGoodsPicFromMulImages(item.SPDM);
            }

            // YSJE is filled from the header's JE total, converted to decimal.
            headerInfo.YSJE = GConvert.ToDecimal(headerInfo.JE);


            return GenRet.Success("商品进货订单信息", new { Header = headerInfo, Details = detailInfo });

        }
        #endregion
        #region 加退商品单按层次显示
        /// <summary>
        /// 加退商品单按层级显示
        /// ?level=0:显示商户单据和商品单据，不显示规格
        /// ?level=1:显示商户单据和商品单据，只显示规格1
        /// ?level=2:显示商户单据和商品单据，显示规格1，显示规格2
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetBillInfoForJTSQD(RequestWrapper request)
        {
            // Same header shape as the purchase order query, read from JTSQD, so both bill kinds
            // return the same fields.
            string headerSetting = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.JTSQD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // Detail query over JTSQDMX; the Replace calls below depend on this select text
            // matching exactly, as in the purchase order query.
            string detailSetting = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    JTSQDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            var service = new JTSQDService();
            var level = request["level"]; //层级
            //根据不同的层级，GROUP需要去掉不想要的规格列和规格显示 
            string groupBySql = string.Empty;
            string orderBySql = string.Empty;
            // Same level handling as the purchase order method: "0" drops both specs, "1" drops
            // spec 2, and any other value keeps both.
            if (level == "0")
            {
                detailSetting = detailSetting.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBySql = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBySql = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                detailSetting = detailSetting.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBySql = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBySql = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                groupBySql = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBySql = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }
            //表头：单头信息
            request.LoadSettingXmlString(headerSetting);
            // The header query must be built before the detail settings are loaded into the shared
            // request.
            var headerQuery = request.ToParamQuery();
            var headerInfo = service.GetDynamic(headerQuery); //获取单头信息
            //表身：单身信息
            request.LoadSettingXmlString(detailSetting);
            var detailQuery = request.ToParamQuery();
            detailQuery.GroupBy(groupBySql);
            detailQuery.OrderBy(orderBySql);
            // Detail rows come back aggregated by the level's group-by, ordered by line number and
            // then product and specs.
            var detailInfo = service.GetDynamicList(detailQuery);//获取单身信息（明细）
            //添加商品的主图 
            foreach (var item in detailInfo) //商品主图
            {
                item.IMG = new ShangPinService().GetGoodsPicFromMulImages(item.SPDM);
            }

            // YSJE mirrors JE, as in the purchase order response.
            headerInfo.YSJE = GConvert.ToDecimal(headerInfo.JE);


            // Uses the same success message and the same Header/Details shape as the purchase
            // order method.
            return GenRet.Success("商品进货订单信息", new { Header = headerInfo, Details = detailInfo });

        }
        #endregion
    }

}
