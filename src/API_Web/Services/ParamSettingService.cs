/*
 * Saves a ParamSetting row to PrineNex_ParamSetting through the base Edit, matching the row on ID.
 */
using System.Web;

using Newtonsoft.Json.Linq;
using Grady.Utils;
using Grady.Core;
using Grady.Data;
using API.Web.Models;


namespace API.Web.Models
{
    public class ParamSettingService : Grady.Core.ServiceBase<ParamSetting>
    {
        public dynamic Edit(JObject data)
        {
            // This string is the settings XML, not SQL: it names the table and the ID match.
            string sql = @"<settings>
                            <select>
                                top 1 1
                            </select>
                            <table>PrineNex_ParamSetting</table>
                            <where>
                                <field name='ID' cp='equal'></field>
                            </where>
                          </settings>";

            var rw = RequestWrapper.Instance().LoadSettingXmlString(sql);
            int rc = base.Edit(rw, null, data);


            // Only the Msg state is reported back, with an empty data value.
            return GenRet.Msg(Msg, "");
        }
    }
}
