/*
 * Serves incremental downloads of code tables (PINPAI, DALEI, JIJIE and FJSX1 through FJSX16) and
 * passes uploaded edits for the FJSX tables to per-table services. Each download action builds an
 * XML settings string naming columns, a table and a filter on LastChanged. It loads that string
 * onto the incoming RequestWrapper, turns the request into a parameter query and hands it to a new
 * FJSXService for a paged dynamic list, which GenRet.Success wraps with a label. Rows come back
 * ordered by LastChanged ascending and carry LastChanged as the bigint LastTimeStamp, so a caller
 * can send back the largest value it has seen as lasttimestamp. Each upload action gives its
 * dynamic payload to a new FJSXnService and returns that service's Edit result unchanged.
 */
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Grady.Core;
using System.Web.Script.Serialization;
using API.Web.Models;

namespace API.Web.Controllers
{
    /// <summary>
    /// Declares no fields, so actions share no state here, and no action depends on another having
    /// run first; every call builds its own service object.
    /// </summary>
    public class FJSXApiController : ApiController
    {
        #region 品牌

        //品牌差异下载
        public dynamic GetDifferenceForPINPAI(RequestWrapper request)
        {
            // Only the PINPAI query selects FZXX, and Isnull swaps a NULL for an empty string in
            // that column. The single where field compares cast(LastChanged as bigint) with the
            // request variable lasttimestamp using greaterequal instead of the default equal.
            // Example: with stored values 100, 205 and 310, lasttimestamp=205 yields 205 then 310.
            // The boundary row is included because of the equality. WITH(NOLOCK) is the SQL Server
            // hint that reads without shared locks, so rows from uncommitted transactions can be
            // returned.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 PPDM,PPMC,XTMR,
                                 Isnull(FZXX,'') AS FZXX,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                PINPAI WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            // The settings go onto the request before ToParamQuery runs, so the query built next
            // carries this table, column list, ordering and filter together with the caller's
            // values.
            request.LoadSettingXmlString(setting);

            // The parameter query combines the loaded settings with whatever the caller sent,
            // including lasttimestamp.
            var pq = request.ToParamQuery();
            // A new service is created per call and is not kept after the action returns.
            var pinpaiService = new FJSXService();
            // Paging and execution happen inside the service. The defaultOrderBy of LastChanged
            // Asc means the last row of a page holds the highest LastTimeStamp in that page.
            var list = pinpaiService.GetDynamicListWithPaging(pq);

            // The first argument is the label stored with the result. The list is passed as the
            // service returned it, and an empty result still goes through Success.
            return GenRet.Success("品牌差异下载", list);
        }

        #endregion

        #region 大类

        //大类差异下载
        public dynamic GetDifferenceForDALEI(RequestWrapper request)
        {
            // Same shape as the PINPAI query but reads DALEI and selects DLDM, DLMC and XTMR. No
            // column is wrapped in Isnull, so NULLs are not replaced in this query.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 DLDM,DLMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                DALEI WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            // Loading must come before ToParamQuery, as in every download action, because the
            // settings string carries everything table-specific.
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            // The same FJSXService class serves every download, and only the settings string tells
            // the tables apart.
            var fjsxService = new FJSXService();
            // Example: if the last page received ended at LastTimeStamp 7000, sending
            // lasttimestamp=7000 asks for DALEI rows at 7000 or above, starting with that row
            // again.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            // Wraps the DALEI rows with a label and returns them.
            return GenRet.Success("品牌差异下载", list);
        }

        #endregion

        #region 季节

        //季节差异下载
        public dynamic GetDifferenceForJIJIE(RequestWrapper request)
        {
            // Reads JIJIE with JJDM, JJMC and XTMR plus LastTimeStamp, using the same greaterequal
            // filter on cast(LastChanged as bigint) and the same ascending order.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 JJDM,JJMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                JIJIE WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            // Attaches the JIJIE settings to this request before it is converted.
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Returns JIJIE rows in the same paged form as the other download actions.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            // Wraps the JIJIE rows with a label and returns them.
            return GenRet.Success("品牌差异下载", list);
        }

        #endregion

        #region 商品属性

        //商品属性差异下载1
        public dynamic GetDifferenceForFJSX1(RequestWrapper request)
        {
            // The FJSX1 through FJSX16 queries share one column list: SXDM, SXMC, XTMR and
            // LastTimeStamp. Only the table in the from block changes.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX1 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            // Binds the FJSX1 settings before the parameter query is built.
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Example: lasttimestamp=0 matches every FJSX1 row whose cast LastChanged is zero or
            // more, so the whole table comes back page by page in LastChanged order.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            // Wraps the FJSX1 rows with a label and returns them.
            return GenRet.Success("商品属性1差异下载", list);
        }

        //商品属性差异下载2
        public dynamic GetDifferenceForFJSX2(RequestWrapper request)
        {
            // Reads FJSX2. The filter compares only against FJSX2's own LastChanged values.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX2 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX2 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性2差异下载", list);
        }

        //商品属性差异下载3
        public dynamic GetDifferenceForFJSX3(RequestWrapper request)
        {
            // Reads FJSX3 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX3 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX3 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性3差异下载", list);
        }

        //商品属性差异下载4
        public dynamic GetDifferenceForFJSX4(RequestWrapper request)
        {
            // Reads FJSX4 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX4 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX4 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性4差异下载", list);
        }

        //商品属性差异下载5
        public dynamic GetDifferenceForFJSX5(RequestWrapper request)
        {
            // Reads FJSX5 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX5 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX5 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性5差异下载", list);
        }

        //商品属性差异下载6
        public dynamic GetDifferenceForFJSX6(RequestWrapper request)
        {
            // Reads FJSX6. The indentation inside the select block differs from the earlier
            // tables, but the columns are the same.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                SXDM,SXMC,XTMR,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX6 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX6 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性6差异下载", list);
        }

        //商品属性差异下载7
        public dynamic GetDifferenceForFJSX7(RequestWrapper request)
        {
            // Reads FJSX7 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                SXDM,SXMC,XTMR,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX7 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX7 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性7差异下载", list);
        }

        //商品属性差异下载8
        public dynamic GetDifferenceForFJSX8(RequestWrapper request)
        {
            // Reads FJSX8 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                SXDM,SXMC,XTMR,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX8 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX8 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性8差异下载", list);
        }

        //商品属性差异下载9
        public dynamic GetDifferenceForFJSX9(RequestWrapper request)
        {
            // Reads FJSX9 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                SXDM,SXMC,XTMR,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX9 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX9 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性7差异下载", list);
        }

        //商品属性差异下载10
        public dynamic GetDifferenceForFJSX10(RequestWrapper request)
        {
            // Reads FJSX10 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                SXDM,SXMC,XTMR,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX10 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX10 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性8差异下载", list);
        }

        //商品属性差异下载11
        public dynamic GetDifferenceForFJSX11(RequestWrapper request)
        {
            // Reads FJSX11 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX11 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX11 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性1差异下载", list);
        }

        //商品属性差异下载12
        public dynamic GetDifferenceForFJSX12(RequestWrapper request)
        {
            // Reads FJSX12 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX12 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX12 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性2差异下载", list);
        }

        //商品属性差异下载13
        public dynamic GetDifferenceForFJSX13(RequestWrapper request)
        {
            // Reads FJSX13 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX13 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX13 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性3差异下载", list);
        }

        //商品属性差异下载14
        public dynamic GetDifferenceForFJSX14(RequestWrapper request)
        {
            // Reads FJSX14 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX14 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX14 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性4差异下载", list);
        }

        //商品属性差异下载15
        public dynamic GetDifferenceForFJSX15(RequestWrapper request)
        {
            // Reads FJSX15 with the shared attribute column list.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                 SXDM,SXMC,XTMR,
                                 CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX15 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX15 query through a fresh service.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            return GenRet.Success("商品属性5差异下载", list);
        }

        //商品属性差异下载16
        public dynamic GetDifferenceForFJSX16(RequestWrapper request)
        {
            // Reads FJSX16, the last attribute table, with the same columns, filter and ordering
            // as FJSX1.
            var setting = @"<settings defaultOrderBy='LastChanged Asc'>
                            <select>
                                SXDM,SXMC,XTMR,
                                CAST(LastChanged AS bigint) AS LastTimeStamp
                            </select>
                            <from>
                                FJSX16 WITH(NOLOCK)
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='cast(LastChanged as bigint)' cp='greaterequal' variable='lasttimestamp'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString(setting);

            var pq = request.ToParamQuery();
            var fjsxService = new FJSXService();
            // Runs the paged FJSX16 query through a fresh service. A caller that reaches an empty
            // page has no FJSX16 rows at or above its lasttimestamp.
            var list = fjsxService.GetDynamicListWithPaging(pq);

            // Wraps the FJSX16 rows with a label and returns them, like every download action.
            return GenRet.Success("商品属性6差异下载", list);
        }

        #endregion

        #region 上行接口

        /// <summary>
        /// Upload actions take the payload as dynamic rather than RequestWrapper, and each one
        /// targets its own service class instead of the shared FJSXService used for downloads.
        /// </summary>
        public dynamic EditForFJSX1(dynamic request)
        {
            // One service class per table, FJSX1Service here, created fresh for this call.
            var service = new FJSX1Service();
            // Because request is dynamic, the call to Edit is bound at run time against the
            // service's overloads, and ret is dynamic as well.
            var ret = service.Edit(request);
            // The result is returned as Edit produced it, with no GenRet wrapping, so the response
            // shape is set by the service.
            return ret;
        }

        public dynamic EditForFJSX2(dynamic request)
        {
            // Uses FJSX2Service for writes to the second attribute table.
            var service = new FJSX2Service();
            // Dynamically bound, as in EditForFJSX1.
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX3(dynamic request)
        {
            // Uses FJSX3Service.
            var service = new FJSX3Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX4(dynamic request)
        {
            // Uses FJSX4Service.
            var service = new FJSX4Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX5(dynamic request)
        {
            // Uses FJSX5Service.
            var service = new FJSX5Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX6(dynamic request)
        {
            // Uses FJSX6Service.
            var service = new FJSX6Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX7(dynamic request)
        {
            // Uses FJSX7Service.
            var service = new FJSX7Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX8(dynamic request)
        {
            // Uses FJSX8Service.
            var service = new FJSX8Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX9(dynamic request)
        {
            // Uses FJSX9Service.
            var service = new FJSX9Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX10(dynamic request)
        {
            // Uses FJSX10Service.
            var service = new FJSX10Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX11(dynamic request)
        {
            // Uses FJSX11Service.
            var service = new FJSX11Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX12(dynamic request)
        {
            // Uses FJSX12Service.
            var service = new FJSX12Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX13(dynamic request)
        {
            // Uses FJSX13Service.
            var service = new FJSX13Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX14(dynamic request)
        {
            // Uses FJSX14Service.
            var service = new FJSX14Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX15(dynamic request)
        {
            // Uses FJSX15Service.
            var service = new FJSX15Service();
            var ret = service.Edit(request);
            return ret;
        }

        public dynamic EditForFJSX16(dynamic request)
        {
            // Uses FJSX16Service, the last of the per-table upload services.
            var service = new FJSX16Service();
            // Any exception from Edit is not caught here and propagates out of the action.
            var ret = service.Edit(request);
            // Hands back the service's result unchanged, matching the other upload actions.
            return ret;
        }

        #endregion
    }
}
