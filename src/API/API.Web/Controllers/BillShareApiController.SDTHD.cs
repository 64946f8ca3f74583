/*
 * Returns the header and line items of one SDTHD bill, which the success message calls a shop
 * return bill. The header query and the item query both run through SDTHDService and filter on
 * A.djbh. The request's "level" value decides how finely items are grouped: by product only, by
 * product and GG1DM, or by product, GG1DM and GG2DM. Each item gets an image from ShangPinService.
 * The header's YSJE and LJQKJE are recomputed before both parts are wrapped in a success result.
 */
using System.Web.Mvc;
using System.Web;
using System;
using System.Web.Configuration;
using System.Web.Http;
using Grady.Core;
using Grady.Utils;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Grady.Data;
using Newtonsoft.Json;
using API.Web.Models;

namespace API.Web.Controllers
{
    public partial class BillShareApiController : ApiController
    {
    
        private object GetBillInfoForSDTHD(RequestWrapper request)
        {
            #region 构造查询方案

            string queryMainXml = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC,
                                    A.SL, A.JE, A.FYJE, A.ZRJE, A.YSJE, A.BYZD8 AS SSJE,
                                    A.JE_2 AS SCQKJE, 0.00 AS LJQKJE, '' AS SKFS,
                                    A.BZ
                                </select>
                                <from>
                                    dbo.SDTHD A WITH (NOLOCK) 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";

            string queryDetailsXml = @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, SUM(A.SL) AS SL, SUM(A.JE) AS JE, A.BZ
                               </select>
                                <from>
                                    SDTHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            #endregion

            #region 查询输入参数
            string level = request["level"];

            #endregion

            SDTHDService sdthdService = new SDTHDService();

            #region 查询主表
            string grpby = "";
            string order = "";

            if(level == "0")
            {
                 // The Replace text must match the select list exactly, including spaces. If it
                 // doesn't, the GG columns stay selected but are missing from grpby. With level
                 // "0", rows that share HH, SPDM, CKJ, ZK, DJ and BZ merge across all GG1DM and
                 // GG2DM values.
                 queryDetailsXml = queryDetailsXml.Replace("A.GG1DM, GuiGe1.GGMC AS GG1MC, A.GG2DM, GuiGe2.GGMC AS GG2MC,","");
                grpby = "A.HH,A.SPDM,SHANGPIN.SPMC,A.CKJ, A.ZK, A.DJ, A.BZ ";
                order = "A.HH,A.SPDM";
            }else if (level == "1")
            {
                queryDetailsXml = queryDetailsXml.Replace("A.GG2DM, GuiGe2.GGMC AS GG2MC,", "");
                grpby = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                order = "A.HH,A.SPDM,A.GG1DM";
            }
            else
            {
                // Any level other than "0" or "1", null included, keeps both GG dimensions.
                grpby = "A.HH,A.SPDM,SHANGPIN.SPMC,A.GG1DM,GuiGe1.GGMC,A.GG2DM,GuiGe2.GGMC,A.CKJ,A.ZK,A.DJ,A.BZ";
                order = "A.HH,A.SPDM,A.GG1DM,A.GG2DM";
            }
            request.LoadSettingXmlString(queryMainXml);
            ParamQuery paramQuery = request.ToParamQuery();
            dynamic objMain = sdthdService.GetDynamic(paramQuery);

            #endregion

            #region 查询明细数据
            request.LoadSettingXmlString(queryDetailsXml);
            paramQuery = request.ToParamQuery();
            paramQuery.GroupBy(grpby);
            paramQuery.OrderBy(order);
            List<object> listDetails = sdthdService.GetDynamicList(paramQuery);

            foreach (dynamic item in listDetails)
            {
                ShangPinService goodsDb = new ShangPinService();
                // The image lookup runs once per grouped detail row.
                item.IMG = goodsDb.GetGoodsPicFromMulImages(item.SPDM);
            }
            #endregion

            objMain.SKFS=GetSKInfo(request);
            objMain.YSJE = GConvert.ToDecimal(objMain.JE) + GConvert.ToDecimal(objMain.FYJE) - GConvert.ToDecimal(objMain.ZRJE);
            objMain.LJQKJE = GConvert.ToDecimal(objMain.SCQKJE) - GConvert.ToDecimal(objMain.YSJE);
            object entity = new
            {
                Table = objMain, //表头数据
                Detail = listDetails//表体商品详细数据
            };
            return GenRet.Success("商店退货单详细信息", entity);
        }
    }
}
