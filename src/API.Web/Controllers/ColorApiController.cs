/*
 * Serves incremental downloads of colors (GuiGe1) and color groups (Group1), and forwards color
 * edits. Each download method describes its query as an XML setting, loads it into the request,
 * turns the request into a ParamQuery and passes that to ColorService for a paged dynamic list.
 * GenRet.Success then wraps the list with a label. The where clause casts LastChanged to bigint,
 * compares it with the caller's lasttimestamp variable, and orders rows by LastChanged ascending.
 * The same number is returned as LastTimeStamp. ISNULL turns missing COLOR, RGB and BYZD1 values
 * into empty strings.
 */
using API.Web.Models;
using Grady.Core;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace API.Web.Controllers
{
    /// <summary>
    /// Color Apis
    /// </summary>
    public class ColorApiController : ApiController
    {
        /// <summary>
        /// 颜色(GuiGe)差异下載
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifferenceForColor(RequestWrapper request)
        {
            //设置返回列
            string xmlSetting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                GGDM,GGMC,ISNULL(COLOR,'') AS COLOR,ISNULL(RGB,'') AS RGB,ISNULL(BYZD1,'') AS BYZD1,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                GuiGe1
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";

            // The setting is loaded first, and ToParamQuery is called after it on the same
            // request.
            request.LoadSettingXmlString(xmlSetting);
            ParamQuery pq = request.ToParamQuery();
            ColorService service = new ColorService();
            dynamic result = service.GetDynamicListWithPaging(pq);
            return GenRet.Success("颜色(guige1)差异下载", result);
        }
        /// <summary>
        /// 颜色组(Group1)差异下载
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifferenceForGroup(RequestWrapper request)
        {
            // The group query has the same timestamp filter and ordering as the color query, but
            // selects only the group code, the group name and LastTimeStamp.
            string xmlSetting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                GPDM,GPMC,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                Group1
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";

            request.LoadSettingXmlString(xmlSetting);
            ParamQuery pq = request.ToParamQuery();
            ColorService service = new ColorService();
            dynamic result = service.GetDynamicListWithPaging(pq);

            // result.rows is resolved at run time, so the paged result has to expose a rows
            // collection. Each row gets a Details member from GetGPGG using that row's GPDM, which
            // means one extra service call per group row.
            foreach (var item in result.rows)
            {
                item.Details = service.GetGPGG(item.GPDM);
            }
            return GenRet.Success("颜色组(Group1)差异下载", result);
        }

        public object Edit(dynamic request)
        {
            // The service result is returned as is, without the GenRet.Success wrapping that the
            // download methods use.
            dynamic dyRet = new ColorService().Edit(request);
            return dyRet;
        }
    }
}
