/*
 * Loads one channel bill (QDTHD) as a master record plus detail lines for the bill-sharing API.
 * Two XML query settings are loaded in turn into the same request, and each is turned into a query
 * run through SPTHDService. The request's "level" value decides whether detail lines are summed
 * per product, per product and first spec, or per both specs. Each detail line then gets an image,
 * and the master gets payment info and recomputed amounts before both are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {

        private object GetBillInfoForQDTHD(RequestWrapper request)
        {
            // Master query for the bill. SL and JE are negated here, so later sums that use
            // master.JE work on the negated value. LJQKJE and SKFS are only placeholders, filled
            // further down.
            string settingxmlM = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, QUDAO.QDMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, -A.SL AS SL, -A.JE AS JE, A.BZ, A.FYJE, A.ZRJE, A.YSJE, A.SSJE,A.SCQKJE, 0.00 AS LJQKJE, '' AS SKFS
                                </select>
                                <from>
                                    dbo.QDTHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join QUDAO on A.QDDM = QUDAO.QDDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            // SL and JE are summed, so the query only works once a matching GROUP BY is added. The
            // Replace calls below must match this select text exactly, or spec columns stay
            // selected while missing from the grouping.
            string settingxmlD = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    QDTHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";

            SPTHDService service = new SPTHDService();
            string level = request["level"];

            //根据用户选择的不同级次处理商品信息

            string groupby = "";

            string orderby = "";

            // "0" drops both spec columns and "1" drops the second spec. Any other value,
            // including a missing one, keeps both.
            if (level == "0")
            {
                settingxmlD = settingxmlD.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupby = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                orderby = "A.HH,A.SPDM";
            }
            else if (level == "1")
            {
                settingxmlD = settingxmlD.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                groupby = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderby = "A.HH,A.SPDM,A.GG1DM";

            }
            else
            {
                groupby = "A.DJBH,A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                orderby = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }



            // The master query is built and run before the detail settings are loaded into the
            // same request.
            request.LoadSettingXmlString(settingxmlM);
            var paramQuery = request.ToParamQuery();

            dynamic master = service.GetDynamic(paramQuery);

            
            request.LoadSettingXmlString(settingxmlD);
            paramQuery = request.ToParamQuery();
            // The grouping also lists A.DJBH and A.HH, which are not selected, so lines with
            // different HH values stay separate.
            paramQuery.GroupBy(groupby);
            paramQuery.OrderBy(orderby);
            List<dynamic> details = service.GetDynamicList(paramQuery);
            foreach (var item in details)
            {

                // A new ShangPinService is created for each detail row to look up that product's
                // image by SPDM.
                ShangPinService ss = new ShangPinService();


                item.IMG = ss.GetGoodsPicFromMulImages(item.SPDM);


            }

            //判断结算方式是否需要增加结算信息，如果存在结算信息则结算方式不为空，则需要增加结算信息
            if (!string.IsNullOrEmpty(this.GetSKInfo(request)))
            {
                // GetSKInfo is called a second time here, so the request is evaluated twice.
                master.SKFS = this.GetSKInfo(request);
            }

            //计算因为有特殊字段引起的单据不平衡问题
            master.YSJE = GConvert.ToDecimal(master.JE) + GConvert.ToDecimal(master.FYJE) - GConvert.ToDecimal(master.ZRJE);

            // The line above sets YSJE to JE + FYJE − ZRJE. LJQKJE adds the previous balance to
            // what is still unpaid: SCQKJE 100, YSJE 500, SSJE 300 gives 300.
            master.LJQKJE = GConvert.ToDecimal(master.SCQKJE) + (GConvert.ToDecimal(master.YSJE) - GConvert.ToDecimal(master.SSJE));
                
                 

            // The master is a single object and the detail is a list, wrapped as MASTER and
            // DETAIL.
            return GenRet.Success("渠道调拨单信息", new { MASTER = master, DETAIL = details });
        }
    }
}
