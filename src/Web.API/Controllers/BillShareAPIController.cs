/*
 * Loads one stock-transfer bill for the API by running a header query against SPYCD and a line
 * query against SPYCDMX, both filtered by A.djbh, and returning the two together. The query text
 * lives in XML settings. The shared RequestWrapper is loaded with the header settings and turned
 * into a ParamQuery, then reloaded with the line settings and turned into a second one, so each
 * load must come before its ToParamQuery. Every line row then gets an IMG value looked up by its
 * SPDM. The two methods differ only in sign: the SPYCD variant negates SL and JE in both header
 * and lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.UI;

using System.Data.SqlClient;

using Grady.Core;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Grady.Data;
using System.Data.SqlTypes;
using Grady.Pay;
using API.Web.Models;

namespace API.Web.Controllers
{
    //BillShareApiController中添加用于查询单据的方法【根据ID查询单据中的所有信息】
    public partial class BillShareApiController : ApiController
    {
        //For SPYRD
        private Object GetBillInfoForSPYRD(RequestWrapper request)
        {
            // Header settings: the two CANGKU inner joins map DM1 to the outgoing warehouse (CKMC)
            // and DM2 to the receiving warehouse, returned as KHMC, so a bill missing either
            // warehouse row returns no header; the YUANGONG left join keeps the bill, with a null
            // YGMC, when no employee matches.
            String masterSql = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM1 AS CKDM, YCCK.CKMC as CKMC, A.DM2 AS KHDM, YRCK.CKMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    SPYCD A 
                                    INNER JOIN CANGKU as YRCK on A.DM2 = YRCK.CKDM 
                                    INNER JOIN CANGKU as YCCK on A.DM1 = YCCK.CKDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // Line settings are ordered by HH, SPDM, GG1DM, GG2DM; the inner joins to SHANGPIN and
            // both GuiGe tables drop any line whose goods or spec codes have no match. Unlike the
            // header, this where block leaves defaultIgnoreEmpty unset.
            String detailsSql = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, A.SL AS SL, A.JE AS JE, A.BZ
                               </select>
                                <from>
                                    SPYCDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            SPYCDService svc = new SPYCDService();

            // The query is built from whatever settings the request currently holds, so loading
            // must precede ToParamQuery.
            request.LoadSettingXmlString(masterSql);
            ParamQuery masterParamQuery = request.ToParamQuery();

            object master = svc.GetDynamic(masterParamQuery);
            // Reload with the line settings so the second ParamQuery targets SPYCDMX; the same
            // variable is reused for it.
            request.LoadSettingXmlString(detailsSql);
            masterParamQuery = request.ToParamQuery();

            // GetDynamicList returns every matching line, while GetDynamic above returns the
            // header as a single object.
            List<object> details = svc.GetDynamicList(masterParamQuery);

            foreach (dynamic item in details)
            {

                ShangPinService shangPinService = new ShangPinService();

                // item is dynamic, so IMG is attached at runtime to each line row from the picture
                // lookup for its SPDM.
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);

                

            }

            // The anonymous object carries the header under master and the lines under details.
            Object result = new { master, details };


            // GenRet.Success wraps the payload with a fixed success message.
            return GenRet.Success("移仓单详细信息", result);
        }


        private Object GetBillInfoForSPYCD(RequestWrapper request)
        {
            // Same header query as GetBillInfoForSPYRD except that SL and JE are negated: a stored
            // SL of -5 is returned as 5.
            String masterSql = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM1 AS CKDM, YCCK.CKMC as CKMC, A.DM2 AS KHDM, YRCK.CKMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, -A.SL AS SL, -A.JE AS JE, A.BZ
                                </select>
                                <from>
                                    SPYCD A 
                                    INNER JOIN CANGKU as YRCK on A.DM2 = YRCK.CKDM 
                                    INNER JOIN CANGKU as YCCK on A.DM1 = YCCK.CKDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // Line SL and JE are negated the same way, so header and line amounts keep matching
            // signs.
            String detailsSql = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, -A.SL AS SL, -A.JE AS JE, A.BZ
                               </select>
                                <from>
                                    SPYCDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            SPYCDService svc = new SPYCDService();

            request.LoadSettingXmlString(masterSql);
            ParamQuery masterParamQuery = request.ToParamQuery();

            object master = svc.GetDynamic(masterParamQuery);
            request.LoadSettingXmlString(detailsSql);
            masterParamQuery = request.ToParamQuery();

            List<object> details = svc.GetDynamicList(masterParamQuery);

            foreach (dynamic item in details)
            {

                // A new ShangPinService is created for each line row, as in the method above.
                ShangPinService shangPinService = new ShangPinService();

                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);


            }

            Object result = new { master, details };

            // Returns the same message as the SPYRD variant, so callers cannot tell the two apart
            // by message.
            return GenRet.Success("移仓单详细信息", result);
        }
    }
}
