/*
 * Two Web API actions serve warehouse data downloads by the same pattern: each builds an XML query
 * description (columns, source, filter, default ordering), loads it into the incoming request
 * wrapper, turns the wrapper into a ParamQuery, and runs it through a new CangKuService for a
 * paged dynamic list. The result is wrapped by GenRet.Success with a label. The first returns
 * warehouse rows changed after a client-supplied timestamp; the second returns the joined
 * warehouse-location listing with no filter.
 */
using System.Linq;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;

using Grady.Core;
using Grady.Data;
using Grady.Utils;

using API.Web.Models;

namespace API.Web.Controllers
{
    public class CangKuApiController : ApiController
    {
        /// <summary>
        /// 仓库差异下载
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifference(RequestWrapper request)
        {
            // LastTimeStamp is the same bigint cast of LastChanged that the where field compares
            // against the request's lasttimestamp variable, so a client can send back the largest
            // value it received. A null TZSY is returned as '0'.
            string settingString = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                CKDM,CKMC,ZJF,XZDM,QDDM,
                                YGDM,JGSD,ZK,
                                isnull(TZSY, '0') as TZSY,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                CangKu
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            // The settings are loaded before ToParamQuery, so the built query uses this XML.
            request.LoadSettingXmlString(settingString);
            ParamQuery pm = request.ToParamQuery();
            CangKuService cangkuServ = new CangKuService();
            var ret = cangkuServ.GetDynamicListWithPaging(pm);
            return GenRet.Success("仓库差异下载", ret);
        }

        /// <summary>
        /// 库位差异下载
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetKWDifference(RequestWrapper request)
        {
            // With no where element, every joined row is returned, ordered by CKDM. The inner
            // joins drop CKKW rows whose CKDM or KWDM has no match.
            string settingString = @"<settings defaultOrderBy='CKDM Asc'>
                            <select>
                                A.CKDM,A.KWDM,B.CKMC,C.KWMC
                            </select>
                            <from>
                                CKKW A
                                INNER JOIN CANGKU B ON A.CKDM = B.CKDM
                                INNER JOIN KUWEI C ON A.KWDM = C.KWDM
                            </from>
                        </settings>";
            request.LoadSettingXmlString(settingString);
            ParamQuery pm = request.ToParamQuery();
            CangKuService cangkuServ = new CangKuService();
            var ret = cangkuServ.GetDynamicListWithPaging(pm);
            return GenRet.Success("库位差异下载", ret);
        }
    }
}
