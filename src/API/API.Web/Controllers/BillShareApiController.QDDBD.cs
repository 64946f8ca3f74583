/*
 * Assembles one QDDBD document for display by loading its master row and then its detail rows
 * through the same request. Each query is driven by a settings XML string loaded into the request
 * just before it is turned into a query. The "level" parameter picks how finely the detail rows
 * are grouped. Each detail row gets an image, and the master row has its SKFS, YSJE and LJQKJE
 * values filled in. The master row and the detail list are returned together in a success result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Mvc;
using System.Web.Http;
using System.Web.Http.Filters;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Grady.Pay;
using API.Web.Models;
using Newtonsoft.Json;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        /// <summary>
        /// Reads the document number from the request field bound to A.djbh, which both settings
        /// strings filter on by equality.
        /// </summary>
        private object GetBillInfoForQDDBD(RequestWrapper request)
        {
            //1.查询单据主单信息数据
            string settingsMaster1 =
            @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, QUDAO.QDMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.FYJE, A.ZRJE, A.YSJE, A.SSJE,A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.QDDBD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join QUDAO on A.QDDM = QUDAO.QDDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            //2.查询单据明细数据
            string settingsMX = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    QDDBDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            // The same service runs both queries; ShangPinService is used only for images.
            var curService = new QDDBDService();
            //查询一级明细，需要去掉具体规格数据
            string level = request["level"];
            string groupby_level = "";
            string orderby_level = "";
            // Level "0" keeps only goods columns, level "1" adds GG1, and any other value, null
            // included, keeps GG1 and GG2.
            if (level == "0")
            {
                // The column text is removed by exact substring match, so it must stay identical
                // to the select list above.
                settingsMX = settingsMX.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupby_level = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderby_level = "A.HH,A.SPDM";
            }
            else if (level == "1")//以SPDM进行第一次明细分组
            {
                settingsMX = settingsMX.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupby_level = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderby_level = "A.HH,A.SPDM,A.GG1DM";
            }
            else//以SPDM,SGG1DM进行第二次明细分组
            {
                groupby_level = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderby_level = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // The request is reloaded with each settings string before ToParamQuery, so each query
            // must be built right after its own load.
            request.LoadSettingXmlString(settingsMaster1);
            var paramQuery1 = request.ToParamQuery();
            dynamic billMaster = curService.GetDynamic(paramQuery1);
            

            request.LoadSettingXmlString(settingsMX);
            paramQuery1 = request.ToParamQuery();
            // Every non-summed column is in the GROUP BY, so rows that differ only in dropped
            // columns merge; at level "1", two GG2 rows with SL 3 and 2 become one row with SL 5.
            paramQuery1.GroupBy(groupby_level);
            paramQuery1.OrderBy(orderby_level);
            List<object> billMXList = curService.GetDynamicList(paramQuery1);
            foreach(dynamic billMX in billMXList)
            {
                //为明细list添加图片信息
                var shangPinService = new ShangPinService();
                // Adds an IMG member to each dynamic row, looked up by that row's SPDM.
                billMX.IMG = shangPinService.GetGoodsPicFromMulImages(billMX.SPDM);
            }


            // SKFS keeps its selected default '' unless GetSKInfo returns a non-empty value.
            if (!string.IsNullOrEmpty(GetSKInfo(request)))
                billMaster.SKFS = GetSKInfo(request);

            // YSJE is recalculated rather than read, e.g. JE 100 + FYJE 10 − ZRJE 5 = 105.
            billMaster.YSJE = GConvert.ToDecimal(billMaster.JE) + GConvert.ToDecimal(billMaster.FYJE) - GConvert.ToDecimal(billMaster.ZRJE);
            // This uses the new YSJE, e.g. SCQKJE 20 + (105 − SSJE 80) = 45.
            billMaster.LJQKJE = GConvert.ToDecimal(billMaster.SCQKJE) + (GConvert.ToDecimal(billMaster.YSJE) - GConvert.ToDecimal(billMaster.SSJE));

            // Key holds the master row and Value holds the detail list.
            var masterMX = new { Key = billMaster, Value = billMXList };

            return GenRet.Success("渠道调拨单信息", masterMX);
        }
    }
}
