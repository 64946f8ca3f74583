/*
 * Exposes parameter settings. Get reads every column of PrineNex_ParamSetting through the
 * RequestWrapper and ParamQuery steps and returns ParamSettingService.GetModel's result in a
 * GenRet success wrapper. Edit and EditFunction pass the posted dynamic body to
 * ParamSettingService and FunctionService respectively and return their results as they are.
 */
using API.Web.Models;
using Grady.Core;
using System.Linq;
using System.Web;
using System.Web.Http;

namespace API.Web.Controllers
{
    public class ParamSettingApiController : ApiController
    {
        public dynamic Get(RequestWrapper request)
        {
            // The where block declares no fields, so no request value adds a condition to the
            // query.
            var setting = @"<settings>
                            <select>
                                 *
                            </select>
                            <from>
                                 PrineNex_ParamSetting
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true' >
                               
                            </where>
                        </settings>";
            //获取参数信息
            request.LoadSettingXmlString(setting);

            var paramQuery = request.ToParamQuery();

            var paramService = new ParamSettingService();
            // GetModel is used here instead of a paged list call, and its result is returned as
            // the parameter data.
            var paramData = paramService.GetModel(paramQuery);

            return GenRet.Success("参数信息", paramData);
        }

        /// <summary>
        /// 编辑参数信息。
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic Edit(dynamic request)
        {
            var paramService = new ParamSettingService();
            var data = paramService.Edit(request);

            return data;
        }

        /// <summary>
        /// 功能权限维护。
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic EditFunction(dynamic request)
        {
            // Function permission edits go to FunctionService, not ParamSettingService.
            var funcService = new FunctionService();
            var data = funcService.Edit(request);

            return data;
        }
    }
}
