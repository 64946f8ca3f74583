/*
 * Builds the shared view of one FTSND bill by running a header query and a detail query. The
 * header query joins the bill with warehouse and customer names, and with employee names where a
 * match exists. The detail query reads FTSNDMX and sums quantity and amount per line. The
 * request's level value decides how many spec columns the detail rows keep and group on. Both
 * queries come from the same request: settings XML is loaded, then ToParamQuery is called, so each
 * load must come before its query is taken. Each detail row gets an IMG value, the header gets
 * YSJE, and both are returned under master and detail.
 */
using Grady.Data;
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.Http;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        /// <summary>
        /// 查询配货通知单信息。
        /// 说明：
        /// 本方法返回数据格式为：
        /// {“master”:自己,“detail”:[自己,自己……]}
        /// 例如：
        /// { "master":
        ///     { "DJBH": "BFSND-0-11-11-13-05-63"，"RQ": "2016-11-12 17:57:38"，"CKDM": "01"，"KHDM": "000003"，……},
        ///     "detail":[{"SPDM": "1511270093"，"ZK": 1.0000000},……,{ "SPDM": "1511270094"，"ZK": 1.0000000} ] }
        /// 客户端解析该结果时，应当首先将结果解析为一个object，
        ///     然后从结果对象中分别获取master和detail对象（master是object，detail是List<object>，获取时无需添加任何参数）。
        /// </summary>
        /// <returns>配货通知单信息结果状态，若单据存在则 master中返回单据主表数据，detail为该单据明细表数据的List对象</returns>
        [HttpGet]
        private Object GetBillInfoForFTSND(RequestWrapper request)
        {
            /******************构建主单数据查询参数*************************/
            string masterSettingXML = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.FTSND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            /******************构建明细查询参数*************************/
            string detailSettingXML = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    FTSNDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            //初始化单据服务类
            FTSNDService mFTSNDService = new FTSNDService();
            // Any level other than "0" or "1", including a missing one, falls through to the else
            // branch, which keeps both spec levels.
            string level = request["level"];
            //分组条件
            string groupby = "";
            string orderby = "";
            //无规格
            if (level == "0")
            {
                // Replace must match the select text exactly, spaces and commas included;
                // otherwise the spec columns stay selected but are not in the group by. Dropping
                // both spec columns merges lines that differ only in spec: two rows of one item,
                // line number and price with SL 2 and SL 3 come back as one row with SL 5.
                detailSettingXML = detailSettingXML.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupby = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderby = "A.HH,A.SPDM";
            }
            //1级规格
            else if (level == "1")
            {
                detailSettingXML = detailSettingXML.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupby = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderby = "A.HH,A.SPDM,A.GG1DM";
            }
            //2级规格
            else
            {
                // SL and JE are the only aggregates, so every other selected column must be listed
                // here. DJBH and HH are grouped on without being selected, so lines with different
                // line numbers stay as separate rows.
                groupby = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderby = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            /******************开始查询*************************/
            request.LoadSettingXmlString(masterSettingXML);
            // The header query is taken right after its settings are loaded; its where clause
            // compares A.djbh for equality.
            ParamQuery pq = request.ToParamQuery();
            //主单数据
            dynamic masterData = mFTSNDService.GetDynamic(pq);

            request.LoadSettingXmlString(detailSettingXML);
            // Loading the detail settings again before building a second query gives the detail
            // its own columns and joins, with the same A.djbh equality filter.
            pq = request.ToParamQuery();
            //分组
            pq.GroupBy(groupby);
            //排序
            pq.OrderBy(orderby);

            List<dynamic> detailDatas = mFTSNDService.GetDynamicList(pq);
            // Each detail row gets an IMG member looked up by its goods code. An empty list makes
            // no lookups.
            foreach (var item in detailDatas)
            {
                ShangPinService ss = new ShangPinService();
                item.IMG = ss.GetGoodsPicFromMulImages(item.SPDM);
            }

            //设置 应收金额 = 总金额
            masterData.YSJE = GConvert.ToDecimal(masterData.JE);
            // The anonymous object produces the master/detail shape that the client parses.
            var billShare = new
            {
                master = masterData,
                detail = detailDatas
            };
            //返回记录经过方法整理过的数据
            return GenRet.Success("配货通知单信息", billShare);
        }
    }
}
