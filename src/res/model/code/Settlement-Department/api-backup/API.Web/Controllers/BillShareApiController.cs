/*
 * Builds the shareable view of a goods-return bill: it loads one master row and its grouped detail
 * lines, both filtered by A.djbh from the request, attaches a product picture to each line, and
 * recomputes the receivable and cumulative-debt totals. The same request object feeds both
 * queries, so each settings XML must be loaded right before its ToParamQuery call. The "level"
 * parameter sets how finely detail lines are split by spec columns.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using Grady.Data;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json;
using API.Web.Models;
using Newtonsoft.Json.Linq;
using System.Data;
using Grady.Pay;
using ThoughtWorks.QRCode.Codec;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
        #region 根据主单编号 详情退货单

        /// <summary>
        /// Returns a success result whose payload holds the master record and the detail list for
        /// one return bill.
        /// </summary>
        private object GetBillInfoForSPTHD(RequestWrapper request)
        {
            // SL and JE are negated here, so the master shows the stored quantity and amount with
            // the sign flipped. LJQKJE and SKFS start as placeholders that are filled in further
            // down.
            var masterSettingSql = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, GONGHUOSHANG.GHSMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, -A.SL AS SL, -A.JE AS JE, A.BZ, A.FYJE, A.ZRJE, A.YSJE, A.SSJE,A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.SPTHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join GONGHUOSHANG on A.DM1 = GONGHUOSHANG.GHSDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // SL and JE are summed, so detail rows that share every group-by column chosen below
            // merge into one line.
            var detailSettingSql = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    SPTHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            var spthdService = new SPTHDService();
            var level = request["level"];
            var detailGroupBy = "";
            var detailOrderBy = "";

            // Level "0" removes both spec columns from the select and groups only by line number,
            // product and price fields. The text passed to Replace must match the select string
            // exactly, so changing one means changing the other.
            if (level == "0")
            {
                detailSettingSql = detailSettingSql.Replace(@"A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                detailGroupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";

                detailOrderBy = @"A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                // Level "1" keeps spec 1 and removes spec 2.
                detailSettingSql = detailSettingSql.Replace(@"A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                detailGroupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";

                detailOrderBy = @"A.HH,A.SPDM,A.GG1DM";
            }
            else
            {

                // Any other level value, including a missing one, keeps both spec columns.
                detailGroupBy = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";

                detailOrderBy = @"A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }


            // The request keeps whichever settings XML was loaded last, so the master query has to
            // be built before the detail XML is loaded.
            request.LoadSettingXmlString(masterSettingSql);

            var pq = request.ToParamQuery();
            var masterInfo = spthdService.GetDynamic(pq);


            request.LoadSettingXmlString(detailSettingSql);
            pq = request.ToParamQuery();
            // Grouping and ordering are set after ToParamQuery so that they match the columns left
            // in the select by the level branch.
            pq.GroupBy(detailGroupBy);
            pq.OrderBy(detailOrderBy);
            var detailList = spthdService.GetDynamicList(pq);
            foreach (var detail in detailList)
            {
                var shangPinService = new ShangPinService();
                // The picture is looked up separately for each line by its product code.
                detail.IMG = shangPinService.GetGoodsPicFromMulImages(detail.SPDM);
            }


            // The payment method overwrites the empty placeholder only when the lookup returns
            // text.
            if (!string.IsNullOrEmpty(GetSKInfo(request)))
                masterInfo.SKFS = GetSKInfo(request);

            //应收金额 = 金额 + 费用金额 - 调整金额
            masterInfo.YSJE = GConvert.ToDecimal(masterInfo.JE) + GConvert.ToDecimal(masterInfo.FYJE) - GConvert.ToDecimal(masterInfo.ZRJE);

            //累计欠款金额 = 上次欠款金额 + 应收金额 - 实收金额
            masterInfo.LJQKJE = GConvert.ToDecimal(masterInfo.SCQKJE) + (GConvert.ToDecimal(masterInfo.YSJE) - GConvert.ToDecimal(masterInfo.SSJE));

            //最终完成汇总
            var tuple = new { master = masterInfo, detail = detailList };
            // Totals are worked out from the negated master values. For example, JE 200, FYJE 10
            // and ZRJE 5 give YSJE 205, and then SCQKJE 50 with SSJE 150 give LJQKJE 105.
            return GenRet.Success("商品退货单信息", tuple);
        }

        #endregion
    }
}
