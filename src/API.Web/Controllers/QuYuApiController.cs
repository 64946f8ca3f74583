/*
 * Serves the same delta download for the QuYu table, ordered by LastChanged ascending. A fixed XML
 * query description is run by QuYuService as a paged dynamic list, and the rows are wrapped in a
 * success result.
 */
using Grady.Core;
using Grady.Data;
using API.Web.Models;
using System.Linq;
using System.Web.Http;
using System.Web;
using System.Data.OleDb;

namespace API.Web.Controllers
{
    public class QuYuApiController : ApiController
    {
        #region Basic
        /// <summary>
        /// 差异数据接口
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifference(RequestWrapper request)
        {
            // LastTimeStamp returns LastChanged as a bigint. This is the same form the where field
            // compares, with the greaterofnumber operator, against the lasttimestamp variable.
            string sSettingXmlString = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                QYDM,QYMC,XTMR,
                                CAST(LastChanged AS BIGINT) AS LastTimeStamp
                            </select>
                            <from>
                                QuYu
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            // The settings are loaded before ToParamQuery is called, so the conversion works from
            // this query description.
            request.LoadSettingXmlString(sSettingXmlString);
            ParamQuery query = request.ToParamQuery();
            var _biz = new QuYuService();
            var Data = _biz.GetDynamicListWithPaging(query);
            return GenRet.Success("区域差异下载", Data);
        }
        #endregion Basic
    }
}
