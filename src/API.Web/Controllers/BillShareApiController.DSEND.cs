/*
 * Builds the head-and-body payload for two bill types, DSEND and DTSND, with the same steps for
 * each. The header is read by bill number. The body is then read with quantity and amount summed,
 * at a detail depth chosen by the request's "level" value. Each body row gets an IMG looked up by
 * its SPDM, and the header gets YSJE copied from its JE. Both methods load their settings XML into
 * the shared request, so the header query has to be built and run before the body settings replace
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using API.Web.Models;
using Grady.Core;
using Grady.Data;
using Grady.Utils;

namespace API.Web.Controllers {
public partial class BillShareApiController : ApiController {
        /// <summary>
        /// Returns a success wrapper holding the DSEND header as BillHeadInfo and its summed detail
        /// rows as BillBodyInfo, both read using the bill number filter taken from the request.
        /// </summary>
        private object GetBillInfoForDSEND(RequestWrapper request) {
            //DSEND:领用通知单
            //单据头信息
            var settingXml = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, QUDAO.QDMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.DSEND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join QUDAO on A.QDDM = QUDAO.QDDM
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            //单据表体信息
            var settingXml2 = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    DSENDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            // A missing or unrecognised "level" value falls through to the else branch, which
            // keeps both spec columns.
            var service = new DSENDService();
            var level = request["level"];
            var groupBy = "";
            var orderBy = "";
            if (level == "0") {
                // The search text must match the select list exactly, spacing included. Otherwise
                // the spec columns stay selected while groupBy leaves them out, and SQL requires
                // every selected column that is not summed to appear in the grouping.
                settingXml2 = settingXml2.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBy = "A.HH,A.SPDM";
            } else if (level == "1") {
                settingXml2 = settingXml2.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM";
            } else {
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }

            // The header settings are loaded first and turned into a query at once, because the
            // body settings loaded below overwrite them on the same request.
            request.LoadSettingXmlString(settingXml);
            var pq = request.ToParamQuery();
            dynamic data = service.GetDynamic(pq);
            // ToParamQuery is called again here, so the body query picks up the body settings and
            // not the header ones.
            request.LoadSettingXmlString(settingXml2);
            pq = request.ToParamQuery();
            // The grouping and ordering use only the columns the level branch kept, so they stay
            // consistent with the edited select list.
            pq.GroupBy(groupBy);
            pq.OrderBy(orderBy);
            List<object> data2 = service.GetDynamicList(pq);
            // The image is looked up once per body row, so a bill with N rows makes N picture
            // lookups.
            foreach (dynamic d in data2) {
                var service2 = new ShangPinService();
                d.IMG = service2.GetGoodsPicFromMulImages(d.SPDM);
            }
            // YSJE is set to the header's total amount JE, converted to decimal by
            // GConvert.ToDecimal.
            data.YSJE = GConvert.ToDecimal(data.JE);//领用单没有已收金额
            var rData = new {
                BillHeadInfo = data,
                BillBodyInfo = data2
            };
            return GenRet.Success("调拨通知单信息", rData);
        }

        /// <summary>
        /// Follows the same steps as the DSEND method, but reads the DTSND and DTSNDMX tables
        /// through DTSNDService.
        /// </summary>
        private object GetBillInfoForDTSND(RequestWrapper request) {
            //DTSND:调拨通知单
            //单据头信息
            var settingXml = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, QUDAO.QDMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ, A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.DTSND A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join QUDAO on A.QDDM = QUDAO.QDDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            //单据表体信息
            var settingXml2 = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    DTSNDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            var service = new DTSNDService();
            var level = request["level"];
            var groupBy = "";
            var orderBy = "";
            // The level mapping is the same as in the DSEND method: "0" drops both spec columns,
            // "1" drops GG2, and any other value keeps both.
            if (level == "0") {
                settingXml2 = settingXml2.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderBy = "A.HH,A.SPDM";
            } else if (level == "1") {
                settingXml2 = settingXml2.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM";
            } else {
                groupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderBy = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }
            // Header before body, for the same reason as above: each settings load replaces the
            // previous settings on the request.
            request.LoadSettingXmlString(settingXml);
            var pq = request.ToParamQuery();
            dynamic data = service.GetDynamic(pq);
            request.LoadSettingXmlString(settingXml2);
            pq = request.ToParamQuery();
            pq.GroupBy(groupBy);
            pq.OrderBy(orderBy);
            List<object> data2 = service.GetDynamicList(pq);
            // Each row is a dynamic object, so IMG is added to it at runtime, next to the columns
            // the query returned.
            foreach (dynamic d in data2) {
                var service2 = new ShangPinService();
                d.IMG = service2.GetGoodsPicFromMulImages(d.SPDM);
            }
            data.YSJE = GConvert.ToDecimal(data.JE);//调拨单没有已收金额
            var rData = new {
                BillHeadInfo = data,
                BillBodyInfo = data2
            };
            return GenRet.Success("调拨通知单信息", rData);
        }
    }
}
