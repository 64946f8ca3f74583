/*
 * Saves a FJSX14 row from JSON and gives new rows that lack SXDM a three-digit code. Edit passes a
 * settings XML for table FJSX14, matched on SXDM, to the inherited Edit, then returns the message
 * with data["form"]. The OnBeforEditMaster override makes the code through GetAutoCode.
 */
using System.Linq;
using System.Web;
using Grady.Core;
using Newtonsoft.Json.Linq;


/** FJSX14 Service定制代码入口 **/

namespace API.Web.Models
{
    public class FJSX14Service : ServiceBase<FJSX14>
    {

        public object Edit(JObject data)
        {

            //加载Edit配置，Cud时不要编辑columns里的字段内容
            string settingXmlformat = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FJSX14</table>
                               <columns ignore='IsNew'></columns>
                              <where>
                                     <field name='SXDM' cp='equal'></field>
                              </where>
                         </settings>";
            var request = RequestWrapper.Instance().LoadSettingXmlString(settingXmlformat);

            int effect = Edit(request, null, data);

            var form = data["form"];

            return GenRet.Msg(this.Msg, form);
        }
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // Only a form with IsNew equal to 1 and a null or empty SXDM gets a generated code;
            // any other form passes through unchanged.
            if ((arg.form.Value<int>("IsNew") == 1) && string.IsNullOrEmpty(arg.form.Value<string>("SXDM")))
            {
                string sxdm = GetAutoCode(arg, 1);
                arg.form["SXDM"] = sxdm; //改变传来的form
            }

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// 获取自动编码，只取后面的3位为编码,001,002这些
        /// </summary>
        private string GetAutoCode(EditEventArgs arg, int qty)
        {
            // The candidate is the row count plus qty, padded to three digits. With 5 rows and qty
            // 1 it is "006"; if "006" is taken, the recursion tries "007", and so on until a free
            // code turns up. Above 999 the format gives four digits, for example "1000".
            string sql = "select count(1) from FJSX14";
            int count = db.Sql(sql).QuerySingle<int>();
            int incr = count + qty;
            string code = incr.ToString("000");

            sql = "SELECT TOP 1 1 FROM FJSX14 WHERE SXDM = @0";
            int row = arg.db.Sql(sql, code).QuerySingle<int>();
            if (row > 0)
            {
                //循环调用
                return GetAutoCode(arg, qty + 1);
            }
            else return code;
        }

    }

}
