/*
 * Serves incremental downloads of units (DanWei). The XML setting selects DWDM, DWMC and
 * LastChanged cast to bigint as LastTimeStamp. It filters on that number against the request's
 * lasttimestamp variable and orders rows by LastChanged ascending.
 */
using API.Web.Models;
using Grady.Core;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace API.Web.Controllers
{
    /// <summary>
    /// DanWei Apis
    /// </summary>
    public class DanWeiApiController : ApiController
    {
        /// <summary>
        /// 单位(DanWei)差异下载
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifferenceForDanWei(RequestWrapper request)
        {
            string xmlSetting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                DWDM,DWMC,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                DanWei
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";

            // This follows the same load-setting, build-query, page and wrap sequence as the color
            // downloads, with DanWeiService as the data source.
            request.LoadSettingXmlString(xmlSetting);
            ParamQuery pq = request.ToParamQuery();
            DanWeiService service = new DanWeiService();
            dynamic result = service.GetDynamicListWithPaging(pq);
            // The paged dynamic result is handed unchanged to GenRet.Success together with the
            // download's label.
            return GenRet.Success("单位(danwei)差异下载", result);
        }


    }
}
