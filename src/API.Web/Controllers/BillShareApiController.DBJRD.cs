/*
 * Returns the header and line items of a bill, looked up by bill number, for two bill kinds that
 * share the same layout but use different tables. Each method loads XML query settings into the
 * request twice: first a header query that joins warehouse, channel and staff names, then a line
 * query that sums quantity and amount. The request value "level" chooses how finely the lines are
 * split, and it sets both the columns removed from the line query and the GROUP BY and ORDER BY
 * text. Each line gets an image field, and the header gets YSJE copied from JE. The result goes
 * back as a banner and detail pair.
 */
using System;
using System.Linq;
using System.Web;
using System.Net.Http;
using System.Web.Http;
using Grady.Data;
using Grady.Core;
using Grady.Utils;
using Grady.Pay;
using API.Web.Models;
using System.Data;
using System.Security.Cryptography;
using System.Security;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        /// <summary>
        /// Reads DBJRD and DBJRDMX through DBJRDService and returns a success result holding the
        /// header object and the grouped line list.
        /// </summary>
        private object GetBillInfoForDBJRD(RequestWrapper request)
        {
            // The two inner joins mean a bill is only returned if its DM2 matches a CANGKU row and
            // its QDDM matches a QUDAO row. The left join keeps bills whose YGDM has no staff row,
            // so YGMC can be empty. The customer fields come from DM1 and QDMC.
            string MasterXmlString = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, QUDAO.QDMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.DBJRD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join QUDAO on A.QDDM = QUDAO.QDDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // SUM(SL) and SUM(JE) make this an aggregate query, so every selected column that is
            // not summed must also be in the group text built below. The order set below replaces
            // defaultOrderBy.
            string SlaveXmlString = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    DBJRDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            API.Web.Models.DBJRDService service = new API.Web.Models.DBJRDService();

            // "0" splits lines by product only, "1" by product and first spec, and any other value
            // (missing included) by product and both specs.
            string level = request["level"];
            string group = "";
            string order = "";
            switch (level)
            {
                case "0":
                    // Replace needs an exact, character-for-character match with the select text.
                    // If the text no longer matches, the spec columns stay selected but are not
                    // grouped, and the database rejects the query.
                    SlaveXmlString = SlaveXmlString.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                    // A.DJBH and A.HH are grouped but not selected, so lines with different HH
                    // stay separate rows. For example, two lines with the same SPDM and HH but
                    // sizes GG1DM=01 (SL 2) and 02 (SL 3) come back as one row with SL 5.
                    group = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                    order = "A.HH,A.SPDM";
                    break;
                case "1":
                    SlaveXmlString = SlaveXmlString.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                    group = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                    order = "A.HH,A.SPDM,A.GG1DM";
                    break;
                default:
                    group = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                    order = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
                    break;
            }

            // The same request object is reused, so each settings load must come before its
            // ToParamQuery call. The header query is built from the header XML, then the line XML
            // replaces it.
            request.LoadSettingXmlString(MasterXmlString);
            ParamQuery query = request.ToParamQuery();
            var master = service.GetDynamic(query);

            request.LoadSettingXmlString(SlaveXmlString);
            query = request.ToParamQuery();
            // Grouping and ordering are applied to the query built from the line settings, after
            // the column removal above.
            query.GroupBy(group);
            query.OrderBy(order);
            var slave = service.GetDynamicList(query);

            foreach (var item in slave)
            {
                // The image is looked up by product code, with one lookup per returned line.
                ShangPinService shangPinService = new API.Web.Models.ShangPinService();
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }

            // YSJE carries the header's JE amount as a decimal alongside the other header fields.
            master.YSJE = GConvert.ToDecimal(master.JE);

            // The anonymous object gives the response a "banner" header and a "detail" list.
            object result = new { banner = master, detail = slave };
            return GenRet.Success("调拨订单信息", result);
        }

        /// <summary>
        /// Same flow as GetBillInfoForDBJRD, but it reads DTSQD and DTSQDMX through DTSQDService
        /// and returns the same message text.
        /// </summary>
        private object GetBillInfoForDTSQD(RequestWrapper request)
        {
            // The joins match the DBJRD header, so a bill without a matching CANGKU or QUDAO row
            // is not returned.
            string MasterXmlString = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, QUDAO.QDMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.DTSQD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join QUDAO on A.QDDM = QUDAO.QDDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // The lines are summed per group exactly as for DBJRDMX, so the same select text must
            // match the Replace calls below.
            string SlaveXmlString = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                                <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    DTSQDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            API.Web.Models.DTSQDService service = new API.Web.Models.DTSQDService();

            string level = request["level"];
            string group = "";
            string order = "";
            // Level handling matches the DBJRD method: "0" groups by product only, "1" adds the
            // first spec, and any other value adds both specs.
            switch (level)
            {
                case "0":
                    SlaveXmlString = SlaveXmlString.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                    group = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                    order = "A.HH,A.SPDM";
                    break;
                case "1":
                    SlaveXmlString = SlaveXmlString.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                    group = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                    order = "A.HH,A.SPDM,A.GG1DM";
                    break;
                default:
                    group = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                    order = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
                    break;
            }

            // The header settings are loaded first, then the line settings replace them on the
            // same request.
            request.LoadSettingXmlString(MasterXmlString);
            ParamQuery query = request.ToParamQuery();
            var master = service.GetDynamic(query);

            request.LoadSettingXmlString(SlaveXmlString);
            query = request.ToParamQuery();
            query.GroupBy(group);
            query.OrderBy(order);
            var slave = service.GetDynamicList(query);

            foreach (var item in slave)
            {
                ShangPinService shangPinService = new API.Web.Models.ShangPinService();
                item.IMG = shangPinService.GetGoodsPicFromMulImages(item.SPDM);
            }

            // YSJE is copied from the header's JE amount, as in the DBJRD method.
            master.YSJE = GConvert.ToDecimal(master.JE);

            object result = new { banner = master, detail = slave };
            return GenRet.Success("调拨订单信息", result);
        }
    }
}
