/*
 * Serves supplier data through SupplierService, and most of the actions are driven by an XML
 * settings string. Get, GetDifference and GetDifferenceOfGHSPP each load a settings string into
 * the RequestWrapper and turn it into a param query. They then run a paged dynamic list query and
 * wrap the rows with GenRet.Success. Get first checks its arguments. It can also add user-scoped
 * EXISTS conditions. The difference actions select rows by LastChanged read as a bigint. Edit
 * passes its body straight to the service.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using API.Web.Models;

using Grady.Core;
using Grady.Data;
using Grady.Utils;
using System.Web.Http.Controllers;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    public class SupplierApiController : ApiController
    {
        public Object Get(RequestWrapper request)
        {
            var result = CheckArgumentForGet(request);
            if (!result.Item1)
                return GenRet.Error(result.Item2);

            // The inner joins drop suppliers that have no matching QuYu or QuDao row. The left
            // joins keep suppliers that have no employee or category. Null BYZD1, DH2 and TZSY
            // values come back as '0', and DH2 is returned under the name AllBreeds. The
            // supplierextend filter matches its value against code, name, ZJF and mobile columns,
            // while ghsdm and qydm must match exactly.
            var settingString = @"<settings defaultOrderBy='GongHuoShang.LastChanged Desc'>
                            <select>
                                GongHuoShang.GHSDM,GongHuoShang.GHSMC,GongHuoShang.XZDM,GongHuoShang.ZJF,
                                GongHuoShang.QYDM,QuYu.QYMC,GongHuoShang.QDDM,QuDao.QDMC,GongHuoShang.YGDM,YUANGONG.YGMC,GongHuoShang.JGSD,GongHuoShang.ZK,
                                ISNULL(GongHuoShang.BYZD1,'0') AS BYZD1,ISNULL(GongHuoShang.DH2,'0') AS AllBreeds,
                                GongHuoShang.LXR,GongHuoShang.SJ,GongHuoShang.DH1,GongHuoShang.DZ,
                                ISNULL(GongHuoShang.TZSY,'0') AS TZSY,GongHuoShang.BZ,GongHuoShang.LBDM,GHSLB.LBMC,GongHuoShang.KHH,GongHuoShang.ZH,GongHuoShang.SH,GongHuoShang.PROVINCE
                            </select>
                            <from>
                                GongHuoShang 
                                inner join QuYu on GongHuoShang.QYDM = QuYu.QYDM 
                                inner join QuDao on GongHuoShang.QDDM = QuDao.QDDM 
                                left join YUANGONG on GongHuoShang.YGDM = YUANGONG.YGDM 
                                left join GHSLB on GongHuoShang.LBDM = GHSLB.LBDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='supplierextend' cp='extendmullike' extend='GongHuoShang.GHSDM,GongHuoShang.GHSMC,GongHuoShang.ZJF,GongHuoShang.SJ'></field>
                                <field name='GongHuoShang.ghsdm' cp='equal'></field>
                                <field name='GongHuoShang.qydm' cp='equal'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingString);

            var p = request.ToParamQuery();
            // Single quotes are doubled so that the user code can sit inside the quoted SQL
            // literals of the EXISTS clauses below.
            var usercode = request["usercode"].Replace("'", "''");
            // Only the value "0" limits the result to suppliers in areas linked to the user in
            // USERQY. Any other non-empty value leaves areas open, and CheckArgumentForGet has
            // already rejected an empty value.
            if (!ValidateHelper.IsNull(request["allareas"]) && request["allareas"] == "0")//不是全部区域，仅用户的供货商
            {
                p.AndWhere(cp => $@"Exists(select top 1 1 from USERQY where USERQY.USERID='{usercode}' and USERQY.QYDM=GongHuoShang.QYDM)");
            }
            // In the same way, allvendors "0" keeps only suppliers listed for the user in USERGHS.
            // Both limits can apply together.
            if (!ValidateHelper.IsNull(request["allvendors"]) && request["allvendors"] == "0")
            {
                p.AndWhere(cp => $@"Exists(select top 1 1 from USERGHS where USERGHS.USERID='{usercode}' and USERGHS.GHSDM=GongHuoShang.GHSDM)");
            }
            var dataList = new SupplierService().GetDynamicListWithPaging(p);

            return GenRet.Success("供货商列表", dataList);
        }

        /// <summary>
        /// Selects rows for a difference download, which runs over all suppliers and has no
        /// argument check or user scoping.
        /// </summary>
        public Object GetDifference(RequestWrapper request)
        {
            // Rows are sorted by LastChanged ascending, and each carries LastTimeStamp in the same
            // bigint form that the lasttimestamp variable is compared against.
            var settingString = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                GHSDM,GHSMC,ZJF,XZDM,
                                QYDM,QDDM,YGDM,JGSD,ZK,
                                ISNULL(BYZD1,'0') AS BYZD1,ISNULL(TZSY,'0') AS TZSY,
                                ISNULL(DH2,'0') AS AllBreeds,
                                CAST(LastChanged AS BIGINT) AS LastTimeStamp
                            </select>
                            <from>
                                GongHuoShang
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingString);

            var p = request.ToParamQuery();
            var dataList = new SupplierService().GetDynamicListWithPaging(p);

            return GenRet.Success("供货商差异下载", dataList);
        }

        /// <summary>
        /// Works like GetDifference but reads GHSPP supplier–brand pairs, returning GHSDM, PPDM and
        /// their LastTimeStamp.
        /// </summary>
        public Object GetDifferenceOfGHSPP(RequestWrapper request)
        {
            var settingString = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                GHSDM,PPDM,
                                CAST(LastChanged AS BIGINT) AS LastTimeStamp
                            </select>
                            <from>
                                GHSPP
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(settingString);

            var p = request.ToParamQuery();
            var dataList = new SupplierService().GetDynamicListWithPaging(p);

            return GenRet.Success("供货商品牌差异下载", dataList);
        }

        /// <summary>
        /// The dynamic body goes to SupplierService.Edit, and its result is returned without GenRet
        /// wrapping.
        /// </summary>
        [HttpPost]
        public Object Edit(dynamic request)
        {
            var ret = new SupplierService().Edit(request);
            return ret;
        }

        /// <summary>
        /// Reports the first missing parameter in the order allareas, allvendors, usercode. Success
        /// carries an empty message.
        /// </summary>
        public Tuple<bool, string> CheckArgumentForGet(RequestWrapper request)
        {
            var allareas = request["allareas"];
            var allvendors = request["allvendors"];
            var usercode = request["usercode"];

            if (string.IsNullOrEmpty(allareas))
                return Tuple.Create(false, "对不起,缺少参数allareas");
            if (string.IsNullOrEmpty(allvendors))
                return Tuple.Create(false, "对不起,缺少参数allvendors");
            if (string.IsNullOrEmpty(usercode))
                return Tuple.Create(false, "对不起,缺少参数usercode");
            return Tuple.Create(true, "");
        }
    }
}
