/*
 * Serves a delta download of the QuDao table: a fixed XML query description is loaded into the
 * request, turned into a ParamQuery, run as a paged dynamic list by QuDaoService, and wrapped in a
 * success result. Rows are ordered by LastChanged ascending and filtered on that column, cast to
 * bigint, against the request's lasttimestamp value.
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
    public class QuDaoApiController : ApiController
    {
        #region Basic
        /// <summary>
        /// 差异数据接口
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifference(RequestWrapper request)
        {
            // Nulls are replaced in the select, so DH2 and SJQD come back as empty strings, and
            // BYZD1, renamed QDXZ, comes back as '0'. LastTimeStamp returns LastChanged as a
            // number.
            string sSettingXmlString = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                QDDM,QDMC,QYDM,Isnull(DH2,'') AS DH2,
                                Isnull(BYZD1,'0') AS QDXZ,Isnull(SJQD,'') AS SJQD,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                QuDao
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(sSettingXmlString);
            ParamQuery query = request.ToParamQuery();
            var _biz = new QuDaoService();
            var Data = _biz.GetDynamicListWithPaging(query);
            return GenRet.Success("渠道差异下载", Data);
        }
        #endregion Basic
    }
}
