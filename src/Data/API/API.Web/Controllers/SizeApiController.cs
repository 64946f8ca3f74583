/*
 * Serves client downloads of size records (GuiGe2) and size groups (Group2) that changed after a
 * client-supplied timestamp, and also offers an edit entry point. Each download loads an XML
 * settings string into the RequestWrapper and turns it into a parameter query. SizeService uses
 * that query to return a paged result, which is wrapped in a GenRet success result. Edits skip the
 * settings and go straight to SizeService.
 */
using API.Web.Models;
using Grady.Core;
using Grady.Utils;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace API.Web.Controllers
{
    public class SizeApiController: System.Web.Http.ApiController
    {
        #region 客户端请求
        
        /// <summary>
        /// 客户端请求 尺码(guige2)差异下载
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifferenceForSize(RequestWrapper request)
        {
            #region xml设置
            // The where field keeps only rows whose LastChanged, cast to bigint, is numerically
            // greater than the lasttimestamp variable. Rows come back ordered by LastChanged
            // ascending, and each returns that same number as LastTimeStamp. ISNULL reports a null
            // TYBJ as 0.
            var settingXml = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                GGDM,GGMC,GGWZ1,GGWZ2,ISNULL(TYBJ,0) AS TYBJ,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                GuiGe2
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            #endregion


            // Loading must happen before ToParamQuery so the query is built from these select,
            // from and where settings.
            request.LoadSettingXmlString(settingXml);

            var paramQuery = request.ToParamQuery();

            var service = new SizeService();

            var data = service.GetDynamicListWithPaging(paramQuery);

            return Grady.Core.GenRet.Success("尺码(guige2)差异下载", data);
        }

        /// <summary>
        /// 客户端请求 尺码组(guige2)差异下载
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public object GetDifferenceForGroup(RequestWrapper request)
        {
            #region xml设置
            // Applies the same change filter as the size download to Group2, returning only the
            // group code, name and timestamp.
            var settingXml = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                GPDM,GPMC,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                Group2
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterofnumber' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            #endregion


            request.LoadSettingXmlString(settingXml);

            var paramQuery = request.ToParamQuery();

            var service = new SizeService();

            var data = service.GetDynamicListWithPaging(paramQuery);

            // Each group row on the returned page gets its Details from a separate GetGPGG call
            // with its GPDM, so a page of n groups costs n further lookups.
            foreach (var row in data.rows)
            {
                row.Details = service.GetGPGG(row.GPDM);
            }

            return Grady.Core.GenRet.Success("尺码组(Group2)差异下载", data);
        }


        #endregion

        /// <summary>
        /// The dynamic request goes unchanged to a new SizeService, and whatever its Edit returns
        /// is sent back as is, without a GenRet wrapper.
        /// </summary>
        public dynamic Edit(dynamic request)
        {
            dynamic result = new SizeService().Edit(request);
            return result;
        }

    }
}
