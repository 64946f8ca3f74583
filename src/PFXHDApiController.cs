/*
 * Serves list, detail, edit, save, delete and print actions for two parallel bill kinds, PFXHD and
 * PFTHD, plus product price, stock and sales-history lookups. Every dispatcher sends bill type 0
 * to a PFXHD method and any other value to a PFTHD method. The list queries follow one path: an
 * XML settings block is loaded into the RequestWrapper and turned into a ParamQuery, SQL
 * conditions are added from request flags, and a service returns paged rows with column sums.
 * Edit-style actions pass the raw JSON body to PFXHDService or PFTHDService and turn a numeric
 * result into GenRet success or error. CheckArgumentFor* methods return a (passed, message) tuple
 * that their callers test before doing any work.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using API.Web.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grady.Core;
using Grady.Utils;

namespace API.Web.Controllers
{
    /// <summary>
    /// Has no fields: every action creates new service instances, so actions and requests share no
    /// state through this class.
    /// </summary>
    public class PFXHDApiController : ApiController
    {
        /// <summary>
        /// 获取批发销货单/批发退货单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Get(RequestWrapper request)
        {
            // GetForPFXHD and GetForPFTHD build SQL from usercode, allcustomers, allstocks and
            // billstatus, and this check requires each of them to be non-empty; on the first empty
            // one its message is returned instead of a list.
            var ret = CheckArgumentForGet(request);
            if (!ret.Item1)
                return GenRet.Error(ret.Item2);

            // Only 0 selects the PFXHD query; any other number, such as 1 or 2, falls through to
            // PFTHD.
            var billType = request["billtype"].To<int>(0);
            if (billType == 0) //0为批发销货单
            {
                return GetForPFXHD(request);
            }

            return GetForPFTHD(request);
        }

        /// <summary>
        /// 获取批发销货单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetForPFXHD(RequestWrapper request)
        {
            // BillType is the constant 0 here and 1 in the PFTHD query, the same values the
            // dispatchers test. DCQKJE is YSJE minus SSJE, and LJQKJE adds SCQKJE to it: with
            // SCQKJE 100, YSJE 30 and SSJE 10, DCQKJE is 20 and LJQKJE is 120. The INNER JOINs to
            // QUDAO, KEHU, CANGKU and FHLX drop bills whose codes match no row there, while the
            // LEFT JOINs keep the bill and leave the name null. The default order is newest RQ
            // first, then DJBH descending.
            string sSettings = @"<settings defaultOrderBy='PFXHD.RQ Desc,PFXHD.DJBH Desc'>
                            <select>
                                 PFXHD.DJBH,PFXHD.YDJH, PFXHD.DM3,(select CKMC from cangku where cangku.CKDM = PFXHD.DM3) AS GLCKMC,DM3_1,(select KWMC from KUWEI where KUWEI.KWDM = PFXHD.DM3_1) AS GLKWMC, 0 AS BillType, PFXHD.RQ, PFXHD.BYZD2, PFXHD.QDDM,QUDAO.QDMC,
                                 PFXHD.DM1,KEHU.KHMC,PFXHD.DM2,PFXHD.DM2_1,KUWEI.KWMC,CANGKU.CKMC as CKMC,
                                 PFXHD.BYZD1, PFXHD.BYZD12, PFXHD.YGDM,YUANGONG.YGMC,PFXHD.DM4,FHLX.LXMC,PFXHD.DM4_1,ZKLB.ZKMC,PFXHD.DM5,PINPAI.PPMC,PFXHD.FZXX,FZXX.FZMC,
                                 isnull(PFXHD.YXRQ,'') AS YXRQ,
                                 PFXHD.SL,PFXHD.JE,PFXHD.BZJE,PFXHD.FYJE,PFXHD.ZRJE,PFXHD.ZRHJE,PFXHD.HXJE,PFXHD.YSJE,PFXHD.SSJE,(PFXHD.YSJE - PFXHD.SSJE) AS DCQKJE,PFXHD.SCQKJE,(PFXHD.SCQKJE + PFXHD.YSJE - PFXHD.SSJE) AS LJQKJE,PFXHD.JE_3,PFXHD.SFKFS,SFKFS.FSMC,
                                 PFXHD.SH, PFXHD.SHR, PFXHD.SHRQ,
                                 Isnull(PFXHD.LLR,0) AS LLR,Isnull(PFXHD.BYZD9,0) AS BYZD9,
                                 PFXHD.ZDR, PFXHD.RQ_4,PFXHD.BYZD5,PFXHD.RQ_3,PFXHD.BZ
                            </select>
                            <from>
                                 PFXHD WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON PFXHD.QDDM = QUDAO.QDDM 
                                 INNER JOIN KEHU ON PFXHD.DM1 = KEHU.KHDM 
                                 INNER JOIN CANGKU ON PFXHD.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON PFXHD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON PFXHD.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON PFXHD.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN SFKFS ON PFXHD.SFKFS = SFKFS.FSDM 
                                 LEFT JOIN PINPAI ON PFXHD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON PFXHD.FZXX = FZXX.FZDM
                                 LEFT JOIN KUWEI ON PFXHD.DM2_1 = KUWEI.KWDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='PFXHD.djbh' cp='like'></field>
                                <field name='PFXHD.rq' cp='daterange'></field>
                                <field name='PFXHD.dm2' cp='equal'></field>
                                <field name='PFXHD.dm1' cp='equal'></field>
                                <field name='PFXHD.ygdm' cp='equal'></field>
                                <field name='PFXHD.ys' cp='equal'></field>
                                <field name='PFXHD.bz' cp='like'></field>
                            </where>
                        </settings>";
            // ToParamQuery is called only after the settings are loaded, and every later step adds
            // conditions to the ParamQuery it returns.
            request.LoadSettingXmlString(sSettings);
            var p = request.ToParamQuery();

            // Status 1 keeps bills with non-zero SSJE and BYZD9 null or 0. Status 2 keeps SSJE 0
            // with BYZD9 above 0, and status 3 keeps SSJE 0 with BYZD9 null or 0. A status of 0 or
            // below adds no filter. A value of 4 or more passes this test but matches no branch,
            // so it adds none either.
            var billStatus = request["billstatus"].To<int>();
            if (billStatus > 0)
                CreateStatusConditionForPFXHD(p, billStatus);

            // 先当作QDDM为必须传递的参数
            if (!request["qddm"].IsNull())
            {
                // The QDDM condition uses the request's qddm value as given.
                p.AndWhere("PFXHD.QDDM", request["qddm"]);
            }

            // 当客户等于0的时候，查询当前用户关联的客户信息
            if (!request["allcustomers"].IsNull() && request["allcustomers"] == "0")
            {
                // With allcustomers 0, only bills whose customer DM1 is linked to usercode in
                // USERKH remain. Single quotes in usercode are doubled before it is placed in the
                // quoted SQL literal. Any other value, such as 1, adds no limit.
                p.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=PFXHD.DM1)", request["usercode"].Replace("'", "''")));
            }
            if (!request["allstocks"].IsNull() && request["allstocks"] == "0")
            {
                // The same rule applies to warehouses: with allstocks 0, DM2 is limited to the
                // codes that USERCK links to usercode.
                p.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=PFXHD.DM2)", request["usercode"].Replace("'", "''")));
            }

            if (!request["onlyeditselfbill"].IsNull() && request["onlyeditselfbill"] == "1")
            {
                // With onlyeditselfbill 1, only bills whose ZDR equals the username value remain;
                // username is not among the values that CheckArgumentForGet requires.
                p.AndWhere("PFXHD.ZDR", request["username"]);
            }

            if (!request["mxzy"].IsNull())
            {
                // Keeps bills that have at least one PFXHDMX detail line whose BZ contains the
                // text anywhere; mxzy red becomes BZ LIKE '%red%'. The condition text is built
                // once, and the lambda only returns it.
                string condition = string.Format(@"EXISTS(SELECT TOP 1 1 FROM dbo.PFXHDMX WITH (NOLOCK) WHERE PFXHDMX.DJBH = PFXHD.DJBH AND PFXHDMX.BZ LIKE '%{0}%')", request["mxzy"].Replace("'", "''"));
                p.AndWhere("", "", data => condition);
            }

            // The totals cover the filtered rows, and DCQKJE is summed through its select alias.
            // Isnull turns the NULL that SUM gives over zero rows into 0, so an empty result still
            // reports zeros.
            p.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(FYJE), 0) as FYJE,Isnull(sum(ZRJE), 0) as ZRJE,Isnull(sum(YSJE), 0) as YSJE,Isnull(sum(SSJE), 0) as SSJE,Isnull(sum(DCQKJE), 0) as DCQKJE");
            var service = new PFXHDService();
            // The service runs the assembled ParamQuery, and its result goes back inside
            // GenRet.Success unchanged.
            var ret = service.GetDynamicListWithPaging(p);
            return GenRet.Success("批发销货单列表", ret);
        }

        /// <summary>
        /// 获取编辑所需要的字典数据
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditByzd(object request)
        {
            // Expects the body as a JObject with a BillType key. The key lookup is case-sensitive,
            // unlike the lowercase billtype read by EditDelete and EditPrint. A missing BillType
            // reads as 0 and so goes to PFXHD.
            JObject jobj = request as JObject;

            int billType = jobj.Value<int>("BillType");
            //0为批发销货单
            if (billType == 0)
            {
                return QueryByzdForPFXHD(request);
            }

            return QueryByzdForPFTHD(request);
        }
        /// <summary>
        /// The whole body, BillType included, goes to RequestByzd, and the result is always wrapped
        /// as success with no failure branch.
        /// </summary>
        private object QueryByzdForPFXHD(object request)
        {
            var service = new PFXHDService();
            var ret = service.RequestByzd(request);
            return GenRet.Success("获取成功", ret);
        }
        /// <summary>
        /// The parameter is dynamic, so the RequestByzd call is bound at run time and its result is
        /// dynamic. The other PFTHD helpers that take dynamic work the same way.
        /// </summary>
        private object QueryByzdForPFTHD(dynamic request)
        {
            var service = new PFTHDService();
            var ret = service.RequestByzd(request);
            return GenRet.Success("获取成功", ret);
        }

        /// <summary>
        /// 保存编辑的数据
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object EditSave(object request)
        {
            JObject jobj = request as JObject;

            // Uses the same dispatch rule as EditByzd: the exact-case BillType key, with 0 or a
            // missing key going to PFXHD.
            int billType = jobj.Value<int>("BillType");
            //0为批发销货单
            if (billType == 0)
            {
                return EditSaveForPFXHD(request);
            }

            return EditSaveForPFTHD(request);
        }
        private object EditSaveForPFXHD(object request)
        {
            var service = new PFXHDService();
            // SaveByzd returns a number: any value above 0 is reported as saved, and 0 or a
            // negative value as failed, with an empty data value.
            var retValue = service.SaveByzd(request);
            if (retValue > 0)
                return GenRet.Success("保存成功", "");
            return GenRet.Error("保存失败", "");
        }
        private object EditSaveForPFTHD(dynamic request)
        {
            var service = new PFTHDService();
            var retValue = service.SaveByzd(request);
            if (retValue > 0)
                return GenRet.Success("保存成功", "");
            return GenRet.Error("保存失败", "");
        }


        /// <summary>
        /// 创建批发销货单「状态」查询条件
        /// </summary>
        /// <param name="param"></param>
        /// <param name="billStatus"></param>
        private void CreateStatusConditionForPFXHD(ParamQuery param, int billStatus)
        {
            /*
                1、已审核
                2、已拒绝
                3、待审核
            */
            if (billStatus == 1)
                param.AndWhere("", "", data => "(PFXHD.SSJE<>0 and Isnull(PFXHD.BYZD9,0)=0)");
            else if (billStatus == 2)
                param.AndWhere("", "", data => "(PFXHD.SSJE=0 and Isnull(PFXHD.BYZD9,0)>0)");
            else if (billStatus == 3)
                param.AndWhere("", "", data => "(PFXHD.SSJE=0 and Isnull(PFXHD.BYZD9,0)=0)");
        }

        /// <summary>
        /// 获取批发退货单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private object GetForPFTHD(RequestWrapper request)
        {
            // Mirrors the PFXHD query on PFTHD tables, with BillType 1 and a reversed sign in
            // LJQKJE, which is SCQKJE minus YSJE plus SSJE. With SCQKJE 100, YSJE 30 and SSJE 10,
            // DCQKJE is still 20, but LJQKJE is 80 rather than 120. Both select lists carry the
            // same column names, in a slightly different order.
            string sSettings = @"<settings defaultOrderBy='PFTHD.RQ Desc,PFTHD.DJBH Desc'>
                            <select>
                                 PFTHD.DJBH,PFTHD.YDJH,PFTHD.DM3,(select CKMC from cangku where cangku.CKDM = PFTHD.DM3) AS GLCKMC,1 AS BillType, PFTHD.RQ,PFTHD.BYZD2, PFTHD.QDDM,QUDAO.QDMC,DM3_1,(select KWMC from KUWEI where KUWEI.KWDM = PFTHD.DM3_1) AS GLKWMC,
                                 PFTHD.DM1,KEHU.KHMC,PFTHD.DM2,PFTHD.DM2_1,KUWEI.KWMC,CANGKU.CKMC as CKMC,
                                 PFTHD.BYZD1, PFTHD.BYZD12, PFTHD.YGDM,YUANGONG.YGMC,PFTHD.DM4,FHLX.LXMC,PFTHD.DM4_1,ZKLB.ZKMC,PFTHD.DM5,PINPAI.PPMC,PFTHD.FZXX,FZXX.FZMC,
                                 isnull(PFTHD.YXRQ,'') AS YXRQ,
                                 PFTHD.SL,PFTHD.JE,PFTHD.BZJE,PFTHD.FYJE,PFTHD.ZRJE,PFTHD.ZRHJE,PFTHD.HXJE,PFTHD.YSJE,PFTHD.SSJE,(PFTHD.YSJE - PFTHD.SSJE) AS DCQKJE,PFTHD.SCQKJE,(PFTHD.SCQKJE - PFTHD.YSJE + PFTHD.SSJE) AS LJQKJE,PFTHD.JE_3,PFTHD.SFKFS,SFKFS.FSMC,
                                 PFTHD.SH, PFTHD.SHR, PFTHD.SHRQ,
                                 Isnull(PFTHD.LLR,0) AS LLR,Isnull(PFTHD.BYZD9,0) AS BYZD9,
                                 PFTHD.ZDR, PFTHD.RQ_4,PFTHD.BYZD5,PFTHD.RQ_3,PFTHD.BZ
                            </select>
                            <from>
                                 PFTHD WITH (NOLOCK)
                                 INNER JOIN QUDAO on PFTHD.QDDM = QUDAO.QDDM 
                                 INNER JOIN KEHU on PFTHD.DM1 = KEHU.KHDM 
                                 INNER JOIN CANGKU on PFTHD.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON PFTHD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON PFTHD.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON PFTHD.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN SFKFS ON PFTHD.SFKFS = SFKFS.FSDM 
                                 LEFT JOIN PINPAI ON PFTHD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON PFTHD.FZXX = FZXX.FZDM 
                                 LEFT JOIN KUWEI ON PFTHD.DM2_1 = KUWEI.KWDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='PFTHD.djbh' cp='like'></field>
                                <field name='PFTHD.rq' cp='daterange'></field>
                                <field name='PFTHD.dm2' cp='equal'></field>
                                <field name='PFTHD.dm1' cp='equal'></field>
                                <field name='PFTHD.ygdm' cp='equal'></field>
                                <field name='PFTHD.ys' cp='equal'></field>
                                <field name='PFTHD.bz' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(sSettings);
            var p = request.ToParamQuery();

            // Status 1 differs from PFXHD: it needs SSJE to be at least YSJE rather than non-zero.
            // SSJE 50 against YSJE 80 is not status 1 here, though the same amounts are status 1
            // on a PFXHD bill. Statuses 2 and 3 use the same tests as PFXHD.
            var billStatus = request["billstatus"].To<int>();
            if (billStatus > 0)
                CreateStatusConditionForPFTHD(p, billStatus);

            // 先当作QDDM为必须传递的参数
            if (!request["qddm"].IsNull())
            {
                // The QDDM, customer, warehouse, creator and detail-remark filters below match the
                // PFXHD query, bound to PFTHD columns and PFTHDMX detail rows.
                p.AndWhere("PFTHD.QDDM", request["qddm"]);
            }

            // 当客户等于0的时候，查询当前用户关联的客户信息
            if (!request["allcustomers"].IsNull() && request["allcustomers"] == "0")
            {
                p.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=PFTHD.DM1)", request["usercode"].Replace("'", "''")));
            }
            if (!request["allstocks"].IsNull() && request["allstocks"] == "0")
            {
                p.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=PFTHD.DM2)", request["usercode"].Replace("'", "''")));
            }

            if (!request["onlyeditselfbill"].IsNull() && request["onlyeditselfbill"] == "1")
            {
                p.AndWhere("PFTHD.ZDR", request["username"]);
            }

            if (!request["mxzy"].IsNull())
            {
                string condition = string.Format(@"EXISTS(SELECT TOP 1 1 FROM dbo.PFTHDMX WITH (NOLOCK) WHERE PFTHDMX.DJBH = PFTHD.DJBH AND PFTHDMX.BZ LIKE '%{0}%')", request["mxzy"].Replace("'", "''"));
                p.AndWhere("", "", data => condition);
            }

            p.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(FYJE), 0) as FYJE,Isnull(sum(ZRJE), 0) as ZRJE,Isnull(sum(YSJE), 0) as YSJE,Isnull(sum(SSJE), 0) as SSJE,Isnull(sum(DCQKJE), 0) as DCQKJE");
            var service = new PFTHDService();
            var ret = service.GetDynamicListWithPaging(p);
            return GenRet.Success("批发退货单列表", ret);
        }

        /// <summary>
        /// 创建批发退货单「状态」查询条件
        /// </summary>
        /// <param name="param"></param>
        /// <param name="billStatus"></param>
        private void CreateStatusConditionForPFTHD(ParamQuery param, int billStatus)
        {
            /*
                1、已审核
                2、已拒绝
                3、待审核
            */
            if (billStatus == 1)
                param.AndWhere("", "", data => "(PFTHD.SSJE>=PFTHD.YSJE and Isnull(PFTHD.BYZD9,0)=0)");
            else if (billStatus == 2)
                param.AndWhere("", "", data => "(PFTHD.SSJE=0 and Isnull(PFTHD.BYZD9,0)>0)");
            else if (billStatus == 3)
                param.AndWhere("", "", data => "(PFTHD.SSJE=0 and Isnull(PFTHD.BYZD9,0)=0)");
        }

        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDetails(RequestWrapper request)
        {
            // There is no argument check: billtype 0 goes to PFXHD, any other number to PFTHD, and
            // the whole request reaches the service's GetDetails.
            var billType = request["billtype"].To<int>(0);
            if (billType == 0) //0为批发销货单
            {
                return GetDetailsForPFXHD(request);
            }

            return GetDetailsForPFTHD(request);
        }

        private object GetDetailsForPFXHD(RequestWrapper request)
        {
            var service = new PFXHDService();
            var ret = service.GetDetails(request);
            return GenRet.Success("批发销货单单据明细", ret);
        }
        private object GetDetailsForPFTHD(RequestWrapper request)
        {
            var service = new PFTHDService();
            var ret = service.GetDetails(request);
            return GenRet.Success("批发退货单单据明细", ret);
        }
        /// <summary>
        /// 获取欠款账目
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetLedger(RequestWrapper request)
        {
            // Uses YSYFService rather than a bill service, so billtype plays no part; the literal
            // 1 is passed as the second argument of GetDebtMoney.
            var service = new YSYFService();
            var ret = service.GetDebtMoney(request, 1);
            return GenRet.Success("客户欠款", ret);
        }

        /// <summary>
        /// 获取产品信息+价格信息+历史交易信息+多图片+实际库存+虚拟库存
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetInfo(RequestWrapper request)
        {
            // Besides validating, the check writes a default: an empty pricestyle becomes 3 in the
            // request, so the price lookups below see 3.
            var ret = CheckArgumentForGetInfo(request);
            if (!ret.Item1)
                return GenRet.Error(ret.Item2);

            // These values are set after the check: iskehu must be present to pass validation but
            // is replaced with 1, and jcode is copied from khdm, so every lookup below reads them.
            request.SetRequestData("iskehu", "1");
            request.SetRequestData("jcode", request["khdm"]);

            // Each lookup gets a new service instance and the same request; no lookup uses
            // another's result.
            var mulImages = new ShangPinService().GetMulImages(request);

            var priceInfo = new ShangPinService().GetPriceInfo(request);

            var latestPrice = new PFXHDService().GetLatestPrice(request);

            var inventory = new SPKCBService().GetInventory(request);
            var virtualInventory = new SPKCBService().GetVirtualInventory(request);

            var returnValue = new
            {
                MulImages = mulImages,
                PriceInfo = priceInfo,
                LatestPrice = latestPrice,
                Inventory = inventory,
                VirtualInventory = virtualInventory
            };

            return GenRet.Success("二维框取上次价和库存", returnValue);
        }

        /// <summary>
        /// 该产品和客户的历史销售记录[包含库存和产品信息]
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetHistorySale(RequestWrapper request)
        {
            // Requires qddm, ckdm, khdm and spdm; unlike GetInfo, it sets no iskehu or jcode
            // before the lookups.
            var ret = CheckArgumentForGetHistorySale(request);
            if (!ret.Item1)
                return GenRet.Error(ret.Item2);

            // One SPKCBService serves both totals: the GetTotalByCKDM result goes under
            // ckInventory, and the GetTotal result under Inventory.
            var spkcbService = new SPKCBService();
            var returnValue = new
            {
                MulImages = new ShangPinService().GetMulImages(request),
                Inventory = new
                {
                    ckInventory = spkcbService.GetTotalByCKDM(request),
                    Inventory = spkcbService.GetTotal(request)
                },
                HistorySale = new PFXHDService().GetLatestSale(request)
            };
            return GenRet.Success("产品信息和历史购买记录", returnValue);
        }

        /// <summary>
        /// 获取更多销售记录
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetMoreHistorySale(RequestWrapper request)
        {
            // There is no argument check here; the where fields come from whatever matching values
            // the request holds. Only the VW_PFXHMX view is queried, and this method has no PFTHD
            // branch.
            string sSettings = @"<settings defaultOrderBy='A.RQ DESC, A.DJBH DESC'>
                            <select>
                                A.DJBH,A.RQ,ShangPin.SPDM,ShangPin.SPMC,A.YGDM,YUANGONG.YGMC,A.DJ,SUM(A.SL) AS SL,SUM(A.JE) AS JE,A.ZY
                            </select>
                            <from>
                                dbo.VW_PFXHMX A WITH (NOLOCK)
                                LEFT JOIN dbo.YUANGONG on A.YGDM = YUANGONG.YGDM  
                                INNER JOIN dbo.SHANGPIN ON A.SPDM = SHANGPIN.SPDM
                            </from>
                            <where defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm1' cp='equal' variable='khdm'></field>
                                <field name='A.spdm' cp='equal'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(sSettings);
            var p = request.ToParamQuery();
            // Isnull maps a null YS to '0', so only rows whose YS is 1 remain, and rows with no YS
            // value are left out.
            p.AndWhere("Isnull(A.YS,'0')", "1");
            // Lists every non-aggregated select column, as SQL requires for the SUMs. Lines of one
            // bill with the same product, employee, DJ and ZY merge into one row: two lines at DJ
            // 10 with SL 2 and 3 come back as one row with SL 5 and their JE added.
            p.GroupBy("A.DJBH,A.RQ,ShangPin.SPDM,ShangPin.SPMC,A.YGDM,YUANGONG.YGMC,A.DJ,A.ZY");
            var ret = new PFXHDService().GetDynamicListWithPaging(p);
            return GenRet.Success("更多销售记录", ret);
        }

        /// <summary>
        /// 查询库存
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetInventory(RequestWrapper request)
        {
            // Needs only ckdm and spdm; the result pairs the two SPKCBService stock results from a
            // single service instance.
            var ret = CheckArgumentForGetInventory(request);
            if (!ret.Item1)
                return GenRet.Error(ret.Item2);

            var spkcbService = new SPKCBService();
            var returnValue = new
            {
                Inventory = spkcbService.GetInventory(request),
                VirtualInventory = spkcbService.GetVirtualInventory(request)
            };
            return GenRet.Success("查询库存", returnValue);
        }

        /// <summary>
        /// 编辑批发销货单/批发退货单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object Edit(object request)
        {
            // BillType is read from the nested form object, not the top level. The full request,
            // not just form, is still passed on.
            JObject jobj = request as JObject;
            int billType = jobj["form"].Value<int>("BillType");
            //0为批发销货单
            if (billType == 0)
            {
                return EditForPFXHD(request);
            }

            return EditForPFTHD(request);
        }

        /// <summary>
        /// Returns the service's result directly, with no GenRet wrapping, unlike save, delete and
        /// print, which convert a number.
        /// </summary>
        private object EditForPFXHD(object request)
        {
            var service = new PFXHDService();
            var retValue = service.Edit(request);
            return retValue;
        }

        private object EditForPFTHD(dynamic request)
        {
            var service = new PFTHDService();
            var retValue = service.Edit(request);
            return retValue;
        }

        public object EditDelete(object request)
        {
            {
                // The braces keep ret scoped to this block. Validation must pass before billtype
                // is read, so djbh and billtype must both be present and non-empty.
                var ret = CheckArgumentForEditDelete(request);
                if (!ret.Item1)
                    return GenRet.Error(ret.Item2);
            }

            JObject jobj = request as JObject;
            // Reads lowercase billtype, the same key the check used; a string such as "1" converts
            // to 1 and goes to PFTHD.
            int billType = jobj.Value<int>("billtype");
            //0为批发销货单
            if (billType == 0)
            {
                return EditDeleteForPFXHD(request);
            }

            return EditDeleteForPFTHD(request);
        }

        private object EditDeleteForPFXHD(object request)
        {
            var service = new PFXHDService();
            // A result above 0 counts as deleted; 0 or below reports failure with an empty data
            // value.
            var retValue = service.EditDelete(request);
            if (retValue > 0)
                return GenRet.Success("删除成功", "");
            return GenRet.Error("删除失败", "");
        }

        private object EditDeleteForPFTHD(dynamic request)
        {
            var service = new PFTHDService();
            var retValue = service.EditDelete(request);
            if (retValue > 0)
                return GenRet.Success("删除成功", "");
            return GenRet.Error("删除失败", "");
        }

        public object EditPrint(object request)
        {
            JObject jobj = request as JObject;
            // There is no validation here, so a missing billtype reads as 0 and the call goes to
            // PFXHD.
            int billType = jobj.Value<int>("billtype");
            //0为批发销货单
            if (billType == 0)
            {
                return EditPrintForPFXHD(request);
            }

            return EditPrintForPFTHD(request);
        }

        private object EditPrintForPFXHD(object request)
        {
            var service = new PFXHDService();
            // The print result is judged like save and delete: only a value above 0 is success.
            var retValue = service.EditPrint(request);
            if (retValue > 0)
                return GenRet.Success("打印成功", "");
            return GenRet.Error("打印失败", "");
        }

        private object EditPrintForPFTHD(dynamic request)
        {
            var service = new PFTHDService();
            var retValue = service.EditPrint(request);
            if (retValue > 0)
                return GenRet.Success("打印成功", "");
            return GenRet.Error("打印失败", "");
        }


        /// <summary>
        /// Checks each required value in a fixed order and returns at the first empty one, so a
        /// request missing both qddm and usercode gets only the qddm message. Item1 true with an
        /// empty Item2 means every value was present.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            // billtype 0批发销货单，其他为批发退货单
            // billstatus 1已审核 2已拒绝 3待审核 0全部
            // qddm 渠道代码
            // allstocks 1所有仓库 0当前用户
            // allcustomers 1所有客户 0当前用户
            // onlyeditselfbill 1只能编辑自己创建的单据 0任意
            // usercode account code

            string rq = request["rq"];
            string billType = request["billtype"];
            string billStatus = request["billstatus"];
            string qddm = request["qddm"];
            string allstocks = request["allstocks"];
            string allcustomers = request["allcustomers"];
            string onlyeditselfbill = request["onlyeditselfbill"];
            string usercode = request["usercode"];

            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数biltype");
            if (string.IsNullOrEmpty(billStatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(allstocks))
                return Tuple.Create(false, "对不起,缺少参数allstocks");
            if (string.IsNullOrEmpty(allcustomers))
                return Tuple.Create(false, "对不起,缺少参数allcustomers");
            if (string.IsNullOrEmpty(onlyeditselfbill))
                return Tuple.Create(false, "对不起,缺少参数onlyeditselfbill");
            if (string.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// Of all the checks, this is the only one that changes the request, by writing pricestyle
        /// 3 when it is empty; every other key listed is required.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetInfo(RequestWrapper request)
        {
            string qddm = request["qddm"];
            string ckdm = request["ckdm"];
            string khdm = request["khdm"];
            string spdm = request["spdm"];
            string pricestyle = request["pricestyle"];
            string rebate = request["rebate"];
            string iskehu = request["iskehu"];
            string zklb = request["zklb"];

            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");
            if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");
            // An empty pricestyle is not an error: the default is stored and checking goes on to
            // rebate.
            if (string.IsNullOrEmpty(pricestyle))
            {
                request["pricestyle"] = "3";
            }
            if (string.IsNullOrEmpty(rebate))
                return Tuple.Create(false, "对不起,缺少参数rebate");
            if (string.IsNullOrEmpty(iskehu))
                return Tuple.Create(false, "对不起,缺少参数iskehu");
            if (string.IsNullOrEmpty(zklb))
                return Tuple.Create(false, "对不起,缺少参数zklb");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// Requires the same four keys that CheckArgumentForGetInfo checks first, but writes no
        /// defaults.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetHistorySale(RequestWrapper request)
        {
            string qddm = request["qddm"];
            string ckdm = request["ckdm"];
            string khdm = request["khdm"];
            string spdm = request["spdm"];

            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");
            if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");

            return Tuple.Create(true, "");
        }
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            // Value<string> returns null for a missing key, which IsNullOrEmpty treats as missing,
            // and turns a number such as 1 into the text "1", so a numeric billtype passes.
            JObject jobj = request as JObject;
            string sDJBH = jobj.Value<string>("djbh");
            string sBillType = jobj.Value<string>("billtype");

            if (string.IsNullOrEmpty(sDJBH))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(sBillType))
                return Tuple.Create(false, "对不起,缺少参数billType");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// The only check GetInventory runs: the warehouse and product codes must be non-empty.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetInventory(RequestWrapper request)
        {
            string ckdm = request["ckdm"];
            string spdm = request["spdm"];

            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");
            if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");

            return Tuple.Create(true, "");
        }
    }
}
