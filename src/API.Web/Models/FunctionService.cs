/*
 * Replaces the whole PrineNex_Function table with the rows posted under list.inserted. Edit opens
 * a transaction and calls OnBeforeSave to delete every row. It then inserts each posted item
 * through a settings XML for that table and commits. On failure it rolls back and records an error
 * message.
 */
using System.Linq;
using System.Web;
using Grady.Core;
using Newtonsoft.Json.Linq;


/** Service定制代码入口 **/

namespace API.Web.Models
{
    public class FunctionService : ServiceBase<Function>
    {

        public object Edit(JObject data)
        {

            //加载Edit配置，Cud时不要编辑columns里的字段内容
            string settingXmlformat = @"<settings>
                            <select>
                                top 1 1
                            </select>
                            <table>PrineNex_Function</table>
                            <where>
                                <field name='FuncCode' cp='equal'></field>
                            </where>
                          </settings>";
            var request = RequestWrapper.Instance().LoadSettingXmlString(settingXmlformat);

            // The delete and the inserts share one transaction, so a failed insert also undoes the
            // delete. An empty inserted list commits an empty table.
            Logger("Function保存", () =>
            {
                db.UseTransaction(true);
                OnBeforeSave();
                foreach (var item in data["list"]["inserted"].Children())
                    BuilderParse(request.SetRequestData(item).ToParamInsert()).Execute();
                db.Commit();
                Msg.Set(MsgType.SUCCESS, APP.MSG_SAVE_SUCCESS);
            }, ex =>
            {
                db.Rollback();
                Msg.Set(MsgType.ERROR, APP.MSG_SAVE_ERROR);
            });

            return GenRet.Msg(this.Msg, "");
        }

        /// <summary>
        /// Runs inside Edit's transaction and before the inserts, so a rollback brings the deleted
        /// rows back.
        /// </summary>
        private void OnBeforeSave()
        {
            string sql = @"delete from PrineNex_Function";
            db.Sql(sql).Execute();
        }

    }

}
