/*
 * Web API endpoints for two bill kinds, SPJHD and SPTHD, covering listing, detail, product
 * lookups, statistics, edit, delete and print, with a billtype value choosing between them (0
 * selects SPJHD, any other value SPTHD). The query endpoints load an XML settings string into the
 * RequestWrapper, turn it into a ParamQuery, add raw SQL conditions built from request flags, and
 * pass the query to a service's GetDynamicListWithPaging. Edit, delete and print take a dynamic
 * JSON body, read it as a JObject and forward it to SPJHDService or SPTHDService. Several
 * endpoints first run a CheckArgument helper that returns a (bool, message) pair and stop with
 * GenRet.Error when it fails. User-supplied text spliced into quoted SQL literals first passes
 * through EscapeSql.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Text.RegularExpressions;
using Grady.Core;
using Grady.Utils;
using Grady.Data;
using API.Web.Models;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    public class SPJHDApiController : ApiController
    {
        #region
        /// <summary>
        /// Rejects the request unless CheckArgumentForGet finds every required key, then lists
        /// SPJHD bills when the converted billtype is 0 and SPTHD bills for every other value.
        /// </summary>
        public object Get(RequestWrapper request)
        {
            Tuple<bool, string> resCheckArgument = CheckArgumentForGet(request);
            if (!resCheckArgument.Item1) return GenRet.Error(resCheckArgument.Item2);

            // The check above only ensures billtype is non-empty; this conversion decides the
            // branch, so a value like "1" or "2" both end up in GetForSPTHD.
            int billType = GConvert.To<int>(request["billtype"], 0);

            if (billType == 0) return GetForSPJHD(request);
            else return GetForSPTHD(request);
        }
        /// <summary>
        /// Pages through SPJHD headers joined to their lookup tables, filtered by the settings'
        /// field list plus conditions for status, channel, the user's vendors and warehouses, and
        /// detail-line remarks, with totals of the money and quantity columns.
        /// </summary>
        private object GetForSPJHD(RequestWrapper request)
        {
            // The where block names the request fields that become filters and their comparison
            // (like, equal, daterange); the defaultOrderBy sorts newest date first, then by bill
            // number descending.
            string settingXmlString = @"<settings defaultOrderBy='SPJHD.RQ Desc,SPJHD.DJBH Desc'>
                            <select>
                                 SPJHD.DJBH, 0 AS BillType, SPJHD.RQ, SPJHD.QDDM,QUDAO.QDMC,
                                 SPJHD.DM1,GONGHUOSHANG.GHSMC,SPJHD.DM2,CANGKU.CKMC as CKMC,SPJHD.DM2_1,
                                 SPJHD.DM4,RKLX.LXMC,SPJHD.YGDM,YUANGONG.YGMC,SPJHD.BYZD3,SPJHD.LXDJ,SPJHD.BYZD1,SPJHD.BYZD12,isnull(SPJHD.YXRQ,'') AS YXRQ,
                                 SPJHD.DJXZ,SPJHD.LL,SPJHD.FPLX,SPJHD.DM5,PINPAI.PPMC,SPJHD.FZXX,FZXX.FZMC,
                                 SPJHD.SL,SPJHD.JE,SPJHD.BZJE,SPJHD.SCQKJE,SPJHD.FYJE,SPJHD.ZRJE,SPJHD.ZRHJE,SPJHD.YSJE,SPJHD.SSJE,SPJHD.SFKFS,SFKFS.FSMC,
                                 Isnull(SPJHD.LLR,0) AS LLR,Isnull(SPJHD.BYZD9,0) AS BYZD9,
                                 SPJHD.SH,SPJHD.SHR,SPJHD.SHRQ,SPJHD.JZ,SPJHD.ZS,SPJHD.SP,
                                 SPJHD.ZDR,SPJHD.RQ_4,SPJHD.BYZD5,SPJHD.RQ_3,
                                 SPJHD.BZ
                            </select>
                            <from>
                                 SPJHD WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON SPJHD.QDDM = QUDAO.QDDM 
                                 INNER JOIN GONGHUOSHANG ON SPJHD.DM1 = GONGHUOSHANG.GHSDM 
                                 INNER JOIN CANGKU ON SPJHD.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON SPJHD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN RKLX ON SPJHD.DM4 = RKLX.LXDM 
                                 LEFT JOIN SFKFS ON SPJHD.SFKFS = SFKFS.FSDM 
                                 LEFT JOIN PINPAI ON SPJHD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON SPJHD.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='SPJHD.djbh' cp='like'></field>
                                <field name='SPJHD.rq' cp='daterange'></field>
                                <field name='SPJHD.dm1' cp='equal'></field>
                                <field name='SPJHD.dm2' cp='equal'></field>
                                <field name='SPJHD.ygdm' cp='equal'></field>
                                <field name='SPJHD.ys' cp='equal'></field>
                                <field name='SPJHD.bz' cp='like'></field>
                            </where>
                        </settings>";
            // Settings must be loaded before ToParamQuery, because the query is built from them;
            // every extra AndWhere below is appended to that query.
            request.LoadSettingXmlString(settingXmlString);
            ParamQuery param = request.ToParamQuery();
            int billStatus = GConvert.To<int>(request["billstatus"]);
            // Zero or a missing status adds no condition; 1, 2 and 3 each add one status clause,
            // and any larger value adds nothing.
            if (billStatus > 0) CreateStatusConditionForSPJHD(param, billStatus);
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("SPJHD.QDDM", request["qddm"]);
            }
            // When allvendors is "0" the list is limited to bills whose DM1 appears in USERGHS for
            // the calling usercode; any other value leaves vendors unrestricted.
            if (!ValidateHelper.IsNull(request["allvendors"]) && request["allvendors"] == "0")
            {
                // usercode is doubled on single quotes by EscapeSql so it stays inside the quoted
                // literal; Get has already required it to be non-empty.
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERGHS where USERGHS.USERID='{0}' and USERGHS.GHSDM=SPJHD.DM1)", EscapeSql(request["usercode"])));
            }
            // Same restriction on warehouse DM2 through USERRK when allrkstocks is "0".
            if (!ValidateHelper.IsNull(request["allrkstocks"]) && request["allrkstocks"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=SPJHD.DM2)", EscapeSql(request["usercode"])));
            }
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                // Keeps a bill only if at least one of its SPJHDMX detail lines has a BZ
                // containing mxzy; for example mxzy "ab" produces LIKE '%ab%'.
                string condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.SPJHDMX WITH (NOLOCK) WHERE SPJHDMX.DJBH = SPJHD.DJBH AND SPJHDMX.BZ LIKE '%{0}%')", EscapeSql(request["mxzy"]));
                param.AndWhere("", "", data => condition);
            }
            // Totals are requested for SL, JE, FYJE, ZRJE, YSJE and SSJE with ISNULL so an empty
            // result reports 0 rather than NULL.
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(FYJE), 0) as FYJE,Isnull(sum(ZRJE), 0) as ZRJE,Isnull(sum(YSJE), 0) as YSJE,Isnull(sum(SSJE), 0) as SSJE");
            SPJHDService svc = new SPJHDService();
            dynamic ret2 = svc.GetDynamicListWithPaging(param);
            return GenRet.Success("商品进货单列表", ret2);
        }
        /// <summary>
        /// Maps a status code to a condition on SSJE and BYZD9, with a NULL BYZD9 read as 0: 1
        /// means SSJE non-zero and BYZD9 zero, 2 means SSJE zero and BYZD9 positive, 3 means both
        /// zero.
        /// </summary>
        private void CreateStatusConditionForSPJHD(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", "", data => "(SPJHD.SSJE<>0 and Isnull(SPJHD.BYZD9,0)=0)");
            else if (billStatus == 2)
                param.AndWhere("", "", data => "(SPJHD.SSJE=0 and Isnull(SPJHD.BYZD9,0)>0)");
            else if (billStatus == 3)
                param.AndWhere("", "", data => "(SPJHD.SSJE=0 and Isnull(SPJHD.BYZD9,0)=0)");
        }
        /// <summary>
        /// Same flow as GetForSPJHD against SPTHD, its SPTHDMX detail lines and SPTHDService; the
        /// select also returns JE_3 and tags rows with BillType 1.
        /// </summary>
        private object GetForSPTHD(RequestWrapper request)
        {
            string settingXmlString = @"<settings defaultOrderBy='SPTHD.RQ Desc,SPTHD.DJBH Desc'>
                            <select>
                                 SPTHD.DJBH,1 AS BillType,SPTHD.RQ,SPTHD.QDDM,QUDAO.QDMC,
                                 SPTHD.DM1,GONGHUOSHANG.GHSMC,SPTHD.DM2,CANGKU.CKMC as CKMC,SPTHD.DM2_1,
                                 SPTHD.DM4,RKLX.LXMC,SPTHD.YGDM,YUANGONG.YGMC,SPTHD.BYZD3,SPTHD.LXDJ,SPTHD.BYZD1,SPTHD.BYZD12,isnull(SPTHD.YXRQ,'') AS YXRQ,
                                 SPTHD.DJXZ,SPTHD.LL,SPTHD.FPLX,SPTHD.DM5,PINPAI.PPMC,SPTHD.FZXX,FZXX.FZMC,
                                 SPTHD.SL,SPTHD.JE,SPTHD.BZJE,SPTHD.FYJE,SPTHD.ZRJE,SPTHD.ZRHJE,SPTHD.YSJE,SPTHD.SSJE,SPTHD.SCQKJE,SPTHD.JE_3,SPTHD.SFKFS,SFKFS.FSMC,
                                 Isnull(SPTHD.LLR,0) AS LLR,Isnull(SPTHD.BYZD9,0) AS BYZD9,
                                 SPTHD.SH,SPTHD.SHR,SPTHD.SHRQ,SPTHD.JZ,SPTHD.ZS,SPTHD.SP,
                                 SPTHD.ZDR, SPTHD.RQ_4,SPTHD.BYZD5,SPTHD.RQ_3,SPTHD.BZ
                            </select>
                            <from>
                                 SPTHD WITH (NOLOCK) 
                                 INNER JOIN QUDAO on SPTHD.QDDM = QUDAO.QDDM 
                                 INNER JOIN GONGHUOSHANG on SPTHD.DM1 = GONGHUOSHANG.GHSDM 
                                 INNER JOIN CANGKU on SPTHD.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON SPTHD.YGDM = YUANGONG.YGDM 
                                 INNER JOIN RKLX ON SPTHD.DM4 = RKLX.LXDM 
                                 LEFT JOIN SFKFS ON SPTHD.SFKFS = SFKFS.FSDM 
                                 LEFT JOIN PINPAI ON SPTHD.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON SPTHD.FZXX = FZXX.FZDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='SPTHD.djbh' cp='like'></field>
                                <field name='SPTHD.rq' cp='daterange'></field>
                                <field name='SPTHD.dm1' cp='equal'></field>
                                <field name='SPTHD.dm2' cp='equal'></field>
                                <field name='SPTHD.ygdm' cp='equal'></field>
                                <field name='SPTHD.ys' cp='equal'></field>
                                <field name='SPTHD.bz' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingXmlString);
            ParamQuery param = request.ToParamQuery();
            int billStatus = GConvert.To<int>(request["billstatus"]);
            if (billStatus > 0) CreateStatusConditionForSPTHD(param, billStatus);
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("SPTHD.QDDM", request["qddm"]);
            }
            if (!ValidateHelper.IsNull(request["allvendors"]) && request["allvendors"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERGHS where USERGHS.USERID='{0}' and USERGHS.GHSDM=SPTHD.DM1)", EscapeSql(request["usercode"])));
            }
            if (!ValidateHelper.IsNull(request["allrkstocks"]) && request["allrkstocks"] == "0")
            {
                param.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERRK where USERRK.USERID='{0}' and USERRK.CKDM=SPTHD.DM2)", EscapeSql(request["usercode"])));
            }
            if (!ValidateHelper.IsNull(request["mxzy"]))
            {
                string condition = string.Format("EXISTS(SELECT TOP 1 1 FROM dbo.SPTHDMX WITH (NOLOCK) WHERE SPTHDMX.DJBH = SPTHD.DJBH AND SPTHDMX.BZ LIKE '%{0}%')", EscapeSql(request["mxzy"]));
                param.AndWhere("", "", data => condition);
            }
            param.Summary("Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE,Isnull(sum(FYJE), 0) as FYJE,Isnull(sum(ZRJE), 0) as ZRJE,Isnull(sum(YSJE), 0) as YSJE,Isnull(sum(SSJE), 0) as SSJE");
            SPTHDService svc = new SPTHDService();
            dynamic ret2 = svc.GetDynamicListWithPaging(param);
            return GenRet.Success("商品退货单列表", ret2);
        }
        /// <summary>
        /// Status mapping identical to CreateStatusConditionForSPJHD, applied to SPTHD columns.
        /// </summary>
        private void CreateStatusConditionForSPTHD(ParamQuery param, int billStatus)
        {
            if (billStatus == 1)
                param.AndWhere("", "", data => "(SPTHD.SSJE<>0 and Isnull(SPTHD.BYZD9,0)=0)");
            else if (billStatus == 2)
                param.AndWhere("", "", data => "(SPTHD.SSJE=0 and Isnull(SPTHD.BYZD9,0)>0)");
            else if (billStatus == 3)
                param.AndWhere("", "", data => "(SPTHD.SSJE=0 and Isnull(SPTHD.BYZD9,0)=0)");
        }
        /// <summary>
        /// No argument check here; the converted billtype picks the service, 0 for SPJHD and
        /// anything else for SPTHD, and the whole request goes to that service's GetDetails.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            int billType = GConvert.To<int>(request["billtype"], 0);

            if (billType == 0) return GetDetailsForSPJHD(request);
            else return GetDetailsForSPTHD(request);
        }
        private object GetDetailsForSPJHD(RequestWrapper request)
        {
            SPJHDService svc = new SPJHDService();
            dynamic ret = svc.GetDetails(request);
            return GenRet.Success("商品进货单单据明细", ret);
        }
        private object GetDetailsForSPTHD(RequestWrapper request)
        {
            SPTHDService svc = new SPTHDService();
            dynamic ret = svc.GetDetails(request);
            return GenRet.Success("商品退货单单据明细", ret);
        }
        /// <summary>
        /// Returns the result of YSYFService.GetDebtMoney with a fixed second argument of 0,
        /// passing the request through unchanged.
        /// </summary>
        public object GetLedger(RequestWrapper request)
        {
            YSYFService svc = new YSYFService();
            dynamic ret = svc.GetDebtMoney(request, 0);

            return GenRet.Success("供货商欠款", ret);
        }
        #endregion

        #region
        /// <summary>
        /// Gathers one product's images, price information, last purchase price, stock and virtual
        /// stock into a single object after CheckArgumentForGetInfo has passed.
        /// </summary>
        public object GetInfo(RequestWrapper request)
        {
            // The check must run first: besides rejecting missing keys it fills pricestyle with a
            // default that GetPriceInfo later reads from the request.
            Tuple<bool, string> resCheckArgument = CheckArgumentForGetInfo(request);
            if (!resCheckArgument.Item1) return GenRet.Error(resCheckArgument.Item2);
            // Copies khdm into a jcode entry on the request before any service call, so the
            // services below see both keys.
            request.SetRequestData("jcode", request["khdm"]);
            List<object> pics = new ShangPinService().GetMulImages(request);

            //获取价格与折扣率
            object priceInfo = new ShangPinService().GetPriceInfo(request);

            //获取进货上次的进价
            object latestPrice = new SPJHDService().GetLatestPrice(request);

            // Stock and virtual stock come from two separate SPKCBService calls on the same
            // request.
            var inventory = new SPKCBService().GetInventory(request);
            var inventoryVirtual = new SPKCBService().GetVirtualInventory(request);

            var data = new
            {
                Pics = pics,
                PriceInfo = priceInfo,
                LatestPrice = latestPrice,
                Inventory = inventory,
                InventoryVirtual = inventoryVirtual,
            };
            return GenRet.Success("二维框取上次价和库存", data);
        }
        /// <summary>
        /// Returns a product's images, two stock totals and its latest purchase rows once qddm,
        /// ckdm, khdm and spdm are all present.
        /// </summary>
        public object GetHistorySale(RequestWrapper request)
        {
            Tuple<bool, string> resCheckArgument = CheckArgumentForGetHistorySale(request);
            if (!resCheckArgument.Item1) return GenRet.Error(resCheckArgument.Item2);

            SPKCBService spkcbSvc = new SPKCBService();

            // CKKC comes from GetTotalByCKDM and GBKC from GetTotal on one SPKCBService instance;
            // List comes from SPJHDService.GetLatestSale.
            var data = new
            {
                Pics = new ShangPinService().GetMulImages(request),
                Inventorys = new
                {
                    CKKC = spkcbSvc.GetTotalByCKDM(request),
                    GBKC = spkcbSvc.GetTotal(request),
                },
                List = new SPJHDService().GetLatestSale(request)
            };
            return GenRet.Success("产品信息和历史购买记录", data);
        }
        /// <summary>
        /// Pages through purchase lines from VW_SPJHD for one product and khdm, one row per bill,
        /// date, product, employee, unit price and remark, with SL and JE summed over lines sharing
        /// those values.
        /// </summary>
        public object GetMoreHistorySale(RequestWrapper request)
        {
            #region 读参数

            // The A.dm1 field takes its value from the khdm request key, so khdm filters on DM1.
            string settingXmlString = @"<settings defaultOrderBy='A.RQ DESC, A.DJBH DESC'>
                            <select>
                                A.DJBH,A.RQ,ShangPin.SPDM,ShangPin.SPMC,A.YGDM,YUANGONG.YGMC,A.DJ,SUM(A.SL) AS SL,SUM(A.JE) AS JE,A.ZY
                            </select>
                            <from>
                                dbo.VW_SPJHD A WITH (NOLOCK)
                                INNER JOIN dbo.SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                LEFT JOIN dbo.YUANGONG on A.YGDM = YUANGONG.YGDM  
                            </from>
                            <where defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm1' cp='equal' variable='khdm'></field>
                                <field name='A.spdm' cp='equal'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingXmlString);
            ParamQuery param = request.ToParamQuery();
            // Only rows whose YS equals "1" are kept; a NULL YS counts as "0" and is excluded.
            param.AndWhere("Isnull(A.YS,'0')", "1");
            // The group list must contain every non-aggregated column in the select, otherwise SQL
            // Server rejects the query.
            param.GroupBy("A.DJBH,A.RQ,ShangPin.SPDM,ShangPin.SPMC,A.YGDM,YUANGONG.YGMC,A.DJ,A.ZY");
            #endregion

            // The built query is run through PFXHDService.GetDynamicListWithPaging.
            PFXHDService svc = new PFXHDService();
            dynamic ret = svc.GetDynamicListWithPaging(param);

            return GenRet.Success("更多进货记录", ret);
        }
        #endregion

        #region
        /// <summary>
        /// Lists VW_SPJHMX lines grouped per bill, product, price, size codes and warehouse, with
        /// summed SL and JE, and attaches a picture to each returned row.
        /// </summary>
        public object GetStatisticsDetails(RequestWrapper request)
        {
            // All joins are inner, so a line whose vendor, warehouse, product or either GUIGE code
            // has no matching row is left out.
            string settingXmlString = @"<settings defaultOrderBy='ShangPin.SPDM'>
                           <select>
                               A.DJLX,A.DJBH,A.RQ,GongHuoShang.GHSDM,GongHuoShang.GHSMC,SHANGPIN.SPDM,SHANGPIN.SPMC,
                               A.CKJ,A.ZK,A.DJ,SUM(A.SL) AS SL,SUM(A.JE) AS JE,A.ZDR,A.ZY,A.BZ,CANGKU.CKMC, 
                               A.GG1DM,A.GG2DM,GUIGE1.GGMC AS GG1MC,GUIGE2.GGMC AS GG2MC
                           </select>
                            <from>
                                VW_SPJHMX AS A WITH (NOLOCK)
                                INNER JOIN GongHuoShang ON GongHuoShang.GHSDM = A.DM1 
                                INNER JOIN CANGKU ON CANGKU.CKDM = A.DM2 
                                INNER JOIN ShangPin ON ShangPin.SPDM = A.SPDM 
                                INNER JOIN GUIGE1 ON GUIGE1.GGDM = A.GG1DM
                                INNER JOIN GUIGE2 ON GUIGE2.GGDM = A.GG2DM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm1' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.spdm' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.djxz' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                                <field name='A.ys' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                                <field name='SHANGPIN.SPMC' cp='like' ></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingXmlString);
            ParamQuery param = request.ToParamQuery();

            // When allareas is "0", only vendors whose QYDM is assigned to usercode in USERQY are
            // kept; this endpoint does not check that usercode is present.
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                param.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' and USERQY.QYDM=GongHuoShang.QYDM)", EscapeSql(request["usercode"])));
            }
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("A.QDDM", request["qddm"]);
            }
            // When stocksbrowseanalyse is "0", warehouse DM2 must appear in USERTJCK for the user.
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                param.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
            }
            // The group list repeats every non-aggregated select column (plus A.DM1) so that
            // SUM(A.SL) and SUM(A.JE) total the matching lines.
            param.GroupBy("A.DJBH,A.RQ,A.DM1,GongHuoShang.GHSDM,GongHuoShang.GHSMC,SHANGPIN.SPDM,SHANGPIN.SPMC,A.CKJ,A.ZK,A.DJ,A.ZDR,A.ZY,A.BZ,A.GG1DM,A.GG2DM,GUIGE1.GGMC,GUIGE2.GGMC,CANGKU.CKMC,A.DJLX");
            param.Summary("isnull(sum(SL),0) SL,isnull(sum(JE),0) JE");

            //获取数据
            SDPHDService svc = new SDPHDService();
            dynamic ret = svc.GetDynamicListWithPaging(param);

            // Each row of the returned page gets a PIC value from its SPDM, one ShangPinService
            // lookup per row.
            foreach (var item in ret.rows)
            {
                //增加稍后在图片
                item.PIC = new ShangPinService().GetGoodsPicFromMulImages(item.SPDM);
            }

            object obj = GenRet.Success("按明细查询", ret);
            return obj;
        }
        /// <summary>
        /// Sums VW_SPJHMX lines per product into quantity, amount and reference amount at a chosen
        /// price column, then derives an average unit price and picture for each row.
        /// </summary>
        public object GetSummaryByGoods(RequestWrapper request)
        {
            // CKJ and CKJE use SHANGPIN.BZJJ here; the text BZJJ is replaced below by the column
            // named in ckj, and DJ starts at 0 and is filled in after the query.
            string settingXmlString = @"<settings defaultOrderBy='ShangPin.SPDM'>
                           <select>
                               A.DJLX,SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,DANWEI.DWMC,
                               SHANGPIN.BZJJ AS CKJ,SUM(SHANGPIN.BZJJ * SL) AS CKJE,SUM(A.SL) AS SL,SUM(A.JE) AS JE,0 AS DJ
                           </select>
                            <from>
                                VW_SPJHMX AS A WITH (NOLOCK) 
                                INNER JOIN GongHuoShang ON GongHuoShang.GHSDM = A.DM1 
                                INNER JOIN ShangPin ON ShangPin.SPDM = A.SPDM 
                                INNER JOIN DanWei ON DanWei.DWMC = ShangPin.DWMC 
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='A.qddm' cp='equal'></field>
                                <field name='A.dm1' cp='equal'></field>
                                <field name='A.dm2' cp='equal'></field>
                                <field name='A.spdm' cp='equal'></field>
                                <field name='A.rq' cp='daterange'></field>
                                <field name='A.djxz' cp='equal'></field>
                                <field name='A.ygdm' cp='equal'></field>
                                <field name='A.zdr' cp='like'></field>
                                <field name='A.ys' cp='equal'></field>
                                <field name='A.jz' cp='equal'></field>
                                <field name='SHANGPIN.SPMC' cp='like' ></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingXmlString);

            ParamQuery param = request.ToParamQuery();
            // A missing ckj falls back to BZJJ.
            string ckj = request["ckj"] ?? "BZJJ";
            // Only names made of letters, digits and underscores are kept; anything else, such as
            // "BZJJ;x" or an empty string, reverts to BZJJ, since the name is inserted into SQL
            // unquoted.
            if (!Regex.IsMatch(ckj, "^[A-Za-z0-9_]+$")) ckj = "BZJJ";
            // Every BZJJ in the select becomes the chosen name; for ckj "ABC" the select reads
            // SHANGPIN.ABC AS CKJ and SUM(SHANGPIN.ABC * SL) AS CKJE.
            param.GetData().Select = param.GetData().Select.Replace("BZJJ", ckj);
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")
            {
                param.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from USERQY where USERQY.USERID='{0}' and USERQY.QYDM=GongHuoShang.QYDM)", EscapeSql(request["usercode"])));
            }
            if (!ValidateHelper.IsNull(request["qddm"]))
            {
                param.AndWhere("A.QDDM", request["qddm"]);
            }
            if (!ValidateHelper.IsNull(request["stocksbrowseanalyse"]) && request["stocksbrowseanalyse"] == "0")
            {
                param.AndWhere("", "", cp => string.Format("Exists(select top 1 1 from USERTJCK where USERTJCK.USERID='{0}' and USERTJCK.CKDM=A.DM2)", EscapeSql(request["usercode"])));
            }
            // The chosen price column is added to the group list because it is selected without
            // aggregation; with ckj "ABC" the list ends in SHANGPIN.ABC.
            param.GroupBy("A.DJLX,SHANGPIN.SPDM,SHANGPIN.SPMC,SHANGPIN.ZJF,DANWEI.DWMC,SHANGPIN." + ckj);
            param.Summary("isnull(sum(SL),0) SL,isnull(sum(JE),0) JE,isnull(sum(CKJE),0) CKJE");

            SDPHDService svc = new SDPHDService();
            dynamic ret = svc.GetDynamicListWithPaging(param);
            foreach (var item in ret.rows)
            {
                // Average price is JE divided by SL; a row with JE 150 and SL 4 gives 37.5, and SL
                // 0 gives 0 instead of dividing by zero.
                var dj = item.SL != 0 ? GConvert.To<decimal>(item.JE) / GConvert.To<decimal>(item.SL) : 0;
                // For JE 100 and SL 3 the quotient 33.333… is passed to GConvert.ToDecimal with 2
                // before being stored in DJ.
                item.DJ = GConvert.ToDecimal(dj, 2);
                //增加稍后在图片
                item.PIC = new ShangPinService().GetGoodsPicFromMulImages(item.SPDM);
            }

            return GenRet.Success("按商品汇总", ret);
        }
        #endregion

        #region
        /// <summary>
        /// Reads BillType from the nested form object of the JSON body, not from the top level as
        /// EditDelete and EditPrint do, and hands the whole body to the matching service's Edit.
        /// </summary>
        public object Edit(dynamic request)
        {
            JObject jRequest = request as JObject;
            var billType = jRequest["form"].Value<int>("BillType");
            if (billType == 0)
                return this.EditForSPJHD(request);
            else
                return this.EditForSPTHD(request);
        }
        /// <summary>
        /// Returns whatever SPJHDService.Edit produces, without wrapping it in GenRet.
        /// </summary>
        private object EditForSPJHD(dynamic request)
        {
            var svc = new SPJHDService();
            var ret = svc.Edit(request);

            return ret;
        }
        private object EditForSPTHD(dynamic request)
        {
            var svc = new SPTHDService();
            var ret = svc.Edit(request);

            return ret;
        }
        /// <summary>
        /// Requires djbh and billtype at the top level of the JSON body, then deletes through
        /// SPJHDService for billtype 0 and SPTHDService otherwise.
        /// </summary>
        public object EditDelete(dynamic request)
        {
            var resCheckArgument = CheckArgumentForEditDelete(request);
            if (!resCheckArgument.Item1) return GenRet.Error(resCheckArgument.Item2, "");

            JObject form = request as JObject;
            // billtype is read again as an int here; the check above only confirmed it is a
            // non-empty string.
            int billType = form.Value<int>("billtype");
            if (billType == 0)
                return this.EditDeleteForSPJHD(request);
            else
                return this.EditDeleteForSPTHD(request);
        }
        /// <summary>
        /// A positive count from EditDelete is reported as success; zero or a negative count is
        /// reported as an error with an empty payload.
        /// </summary>
        private object EditDeleteForSPJHD(dynamic request)
        {
            var svc = new SPJHDService();
            var n = svc.EditDelete(request);

            if (n > 0) return GenRet.Success("删除成功", "");
            else return GenRet.Error("删除失败", "");
        }
        private object EditDeleteForSPTHD(dynamic request)
        {
            var svc = new SPTHDService();
            var n = svc.EditDelete(request);

            if (n > 0) return GenRet.Success("删除成功", "");
            else return GenRet.Error("删除失败", "");
        }
        #endregion
        #region
        /// <summary>
        /// Unlike EditDelete there is no argument check; the top-level billtype chooses the service
        /// and a positive count from EditPrint means success.
        /// </summary>
        public object EditPrint(dynamic request)
        {
            JObject jRequest = request as JObject;
            var billType = jRequest.Value<int>("billtype");
            if (billType == 0)
                return this.EditPrintForSPJHD(request);
            else
                return this.EditPrintForSPTHD(request);
        }
        private object EditPrintForSPJHD(dynamic request)
        {
            var svc = new SPJHDService();
            var n = svc.EditPrint(request);

            if (n > 0) return GenRet.Success("打印成功", "");
            else return GenRet.Error("打印失败", "");
        }
        private object EditPrintForSPTHD(dynamic request)
        {
            var svc = new SPTHDService();
            var n = svc.EditPrint(request);

            if (n > 0) return GenRet.Success("打印成功", "");
            else return GenRet.Error("打印失败", "");
        }
        #endregion

        #region 辅助函数
        /// <summary>
        /// Checks that rq, billtype, billstatus, qddm, allrkstocks, allvendors and usercode are all
        /// non-empty, in that order, and returns the message for the first one missing.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            var rq = request["rq"];
            var billtype = request["billtype"];
            var billstatus = request["billstatus"];
            var qddm = request["qddm"];
            var allrkstocks = request["allrkstocks"];
            var allvendors = request["allvendors"];
            var usercode = request["usercode"];

            if (string.IsNullOrEmpty(rq))
                return Tuple.Create(false, "对不起,缺少参数rq");
            if (string.IsNullOrEmpty(billtype))
                return Tuple.Create(false, "对不起,缺少参数biltype");
            if (string.IsNullOrEmpty(billstatus))
                return Tuple.Create(false, "对不起,缺少参数billstatus");
            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");
            if (string.IsNullOrEmpty(allrkstocks))
                return Tuple.Create(false, "对不起,缺少参数allrkstocks");
            if (string.IsNullOrEmpty(allvendors))
                return Tuple.Create(false, "对不起,缺少参数allvendors");
            if (string.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// Requires qddm, ckdm, khdm, spdm, rebate and iskehu; a missing pricestyle is not an error
        /// but is written back into the request as "3", so this method changes the request it
        /// checks.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetInfo(RequestWrapper request)
        {
            var qddm = request["qddm"];
            var ckdm = request["ckdm"];
            var khdm = request["khdm"];
            var spdm = request["spdm"];
            var pricestyle = request["pricestyle"];
            var rebate = request["rebate"];
            var iskehu = request["iskehu"];
            var zklb = request["zklb"];

            if (string.IsNullOrEmpty(qddm))
                return Tuple.Create(false, "对不起,缺少参数qddm");

            if (string.IsNullOrEmpty(ckdm))
                return Tuple.Create(false, "对不起,缺少参数ckdm");

            if (string.IsNullOrEmpty(khdm))
                return Tuple.Create(false, "对不起,缺少参数khdm");

            if (string.IsNullOrEmpty(spdm))
                return Tuple.Create(false, "对不起,缺少参数spdm");

            // This default is set before the later checks, so it stays on the request even when
            // rebate or iskehu then fails.
            if (string.IsNullOrEmpty(pricestyle))
            {
                request["pricestyle"] = "3";
            }

            if (string.IsNullOrEmpty(rebate))
                return Tuple.Create(false, "对不起,缺少参数rebate");

            if (string.IsNullOrEmpty(iskehu))
                return Tuple.Create(false, "对不起,缺少参数iskehu");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// Needs only the four keys that identify the channel, warehouse, khdm and product; the
        /// first empty one decides the message.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForGetHistorySale(RequestWrapper request)
        {
            var qddm = request["qddm"];
            var ckdm = request["ckdm"];
            var khdm = request["khdm"];
            var spdm = request["spdm"];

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
        /// <summary>
        /// Reads djbh and billtype as strings from the top level of the JSON body; both must be
        /// non-empty.
        /// </summary>
        private Tuple<bool, string> CheckArgumentForEditDelete(object request)
        {
            JObject form = request as JObject;
            var djbh = form.Value<string>("djbh");
            var billType = form.Value<string>("billtype");
            if (string.IsNullOrEmpty(djbh))
                return Tuple.Create(false, "对不起,缺少参数djbh");
            if (string.IsNullOrEmpty(billType))
                return Tuple.Create(false, "对不起,缺少参数billType");

            return Tuple.Create(true, "");
        }
        /// <summary>
        /// Doubles each single quote so a value such as O'Neil becomes O''Neil inside a quoted SQL
        /// literal; null is returned as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
    }
}
