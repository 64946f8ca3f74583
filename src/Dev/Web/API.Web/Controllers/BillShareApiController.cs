/*
 * Builds the header and line items of one bill, looked up by the bill number in the request, for
 * two bill tables that share the same layout. Each method fills an XML query-settings template,
 * loads it into the request wrapper and turns it into a ParamQuery: first for the header row, then
 * for the grouped detail rows. A request value named level decides whether detail rows are summed
 * per product, per product and first spec, or per product and both specs. Each detail row then
 * gets an image field, and the header and list are returned together in a success result.
 */
using Grady.Core;
using API.Web.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grady.Utils;
using System.Data;
using Grady.Data.Hibernate;
namespace API.Web.Controllers
{
    #region BASE
    /// <summary>
    /// API控制器
    /// </summary>
    public partial class BillShareApiController : ApiController
    {
        /// <summary>
        /// Reads one PFJRD bill: the header row from PFJRD joined to warehouse, customer and
        /// employee names, and its detail rows from PFJRDMX.
        /// </summary>
        private Object GetBillInfoForPFJRD(RequestWrapper request)
        {
            // Inner joins mean a bill whose warehouse or customer code has no match returns no
            // header. The employee join is a left join, so a missing employee only leaves YGMC
            // null. LJQKJE and SKFS are fixed values, 0.00 and an empty string.
            string mainSql = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.PFJRD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // SL and JE are summed, so every other selected column must also appear in the GROUP
            // BY list chosen below. The level branches remove columns from this select and from
            // the group list together.
            string detailSql = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    PFJRDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            PFJRDService pfjrdSvr = new PFJRDService();
            // Any level other than "0" or "1", including a missing one, falls through to the full
            // per-spec breakdown.
            string groupLevel = request["level"];
            string otherGroupField = "";
            string otherOrderBy = "";
            // The Replace text must match the select clause character for character. If it does
            // not, nothing is removed, and the spec columns would still be selected without being
            // in the group list.
            if (groupLevel == "0")
            {
                //按商品级不汇总归并规格
                detailSql = detailSql.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                otherGroupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                otherOrderBy = "A.HH,A.SPDM";
            }
            else if (groupLevel == "1")
            {
                //按商品+规格1级汇总
                detailSql = detailSql.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                // Keeps the first spec, so rows that differ only in the second spec are summed
                // into one.
                otherGroupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                otherOrderBy = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                // 不额外处理
                otherGroupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                // Both specs stay in the grouping, so each spec combination on a line is its own
                // row.
                otherOrderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }
            // 订单主信息
            request.LoadSettingXmlString(mainSql);
            // The query is built from whatever settings were loaded last, so it must be created
            // right after each LoadSettingXmlString call. Loading the detail settings replaces the
            // header settings.
            ParamQuery query = request.ToParamQuery();
            var orderMainInfo = pfjrdSvr.GetDynamic(query);

            // 订单商品信息
            request.LoadSettingXmlString(detailSql);
            query = request.ToParamQuery();
            // Grouping and ordering are set on the query after it is built, using the lists picked
            // for the chosen level.
            query.GroupBy(otherGroupField);
            query.OrderBy(otherOrderBy);
            List<dynamic> orderDetailInfo = pfjrdSvr.GetDynamicList(query);
            foreach (var item in orderDetailInfo)
            {
                // Each row's product code is used to fetch its picture, which is stored in a new
                // IMG field on the dynamic row.
                ShangPinService goodsSvr = new ShangPinService();
                item.IMG = goodsSvr.GetGoodsPicFromMulImages(item.SPDM);
            }
            // YSJE copies the header amount JE as a decimal; a JE of 120.50 gives a YSJE of
            // 120.50.
            orderMainInfo.YSJE = GConvert.ToDecimal(orderMainInfo.JE);
            // The header object and the detail list are returned as one pair.
            h<dynamic, List<dynamic>> result = new h<dynamic, List<dynamic>>(orderMainInfo, orderDetailInfo);
            return GenRet.Success("配货订单信息", result);
        }

        /// <summary>
        /// Runs the same steps as the PFJRD reader, against the FTSQD header table and the FTSQDMX
        /// detail table, through FTSQDService.
        /// </summary>
        private Object GetBillInfoForFTSQD(RequestWrapper request)
        {
            string mainSql = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.FTSQD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            string detailSql = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    FTSQDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            FTSQDService ftsqdSvr = new FTSQDService();
            string groupLevel = request["level"];
            string otherGroupField = "";
            string otherOrderBy = "";
            // The same level rules apply: "0" merges both specs, "1" keeps only the first spec,
            // anything else keeps both.
            if (groupLevel == "0")
            {
                //按商品级不汇总归并规格
                detailSql = detailSql.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                otherGroupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                otherOrderBy = "A.HH,A.SPDM";
            }
            else if (groupLevel == "1")
            {
                //按商品+规格1级汇总
                detailSql = detailSql.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                otherGroupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                otherOrderBy = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                // 不额外处理
                otherGroupField = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                otherOrderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }
            // 订单主信息
            request.LoadSettingXmlString(mainSql);
            // As above, this query takes the header settings loaded just before; the detail load
            // that follows replaces them.
            ParamQuery query = request.ToParamQuery();
            var orderMainInfo = ftsqdSvr.GetDynamic(query);

            // 订单商品信息
            request.LoadSettingXmlString(detailSql);
            query = request.ToParamQuery();
            query.GroupBy(otherGroupField);
            query.OrderBy(otherOrderBy);
            // Detail rows come back grouped and ordered by the lists chosen for the level, then
            // each gets its IMG field.
            List<dynamic> orderDetailInfo = ftsqdSvr.GetDynamicList(query);
            foreach (var item in orderDetailInfo)
            {
                ShangPinService goodsSvr = new ShangPinService();
                item.IMG = goodsSvr.GetGoodsPicFromMulImages(item.SPDM);
            }
            // YSJE mirrors JE as a decimal, as in the PFJRD reader.
            orderMainInfo.YSJE = GConvert.ToDecimal(orderMainInfo.JE);
            h<dynamic, List<dynamic>> result = new h<dynamic, List<dynamic>>(orderMainInfo, orderDetailInfo);
            return GenRet.Success("配货订单信息", result);
        }
    }
    #endregion
}
