/*
 * Replaces every UIConfigure row for one table in a single transaction. It deletes all rows whose
 * TableName matches, then inserts each item in data["list"]. Any exception rolls back both steps
 * and sets a warning.
 */
namespace API.Web.Models
{
    using Grady.Core;
    using Grady.Data;
    using Newtonsoft.Json.Linq;
    using System.Web;

    public class UIConfigureService : ServiceBase<UIConfigure>
    {
        public object Edit(JObject data)
        {
            string listSettingXml = @"<settings>
                              <select></select>
                              <table>PrineNex_UIConfigure</table>
                              <where>
                                    <field name='TableName' cp='equal'></field>
                                    <field name='NameKey' cp='equal'></field>
                              </where>
                         </settings>";

            var listWrapper = RequestWrapper.Instance().LoadSettingXmlString(listSettingXml);

            Logger("UIConfigure保存", () =>
            {
                // The transaction is needed so that a failed insert does not leave the table's
                // rows deleted.
                db.UseTransaction(true);
                // The delete matches on TableName alone, so any NameKey missing from the list is
                // removed. An empty list leaves the table with no rows.
                var del = ParamDelete.Instance().From("PrineNex_UIConfigure")
                    .AndWhere("TableName", data.Value<string>("tablename"));

                BuilderParse(del).Execute();
                foreach (var item in data["list"].Children())
                {
                    // Each list item is written as a full row using the list settings, with
                    // TableName and NameKey as its key fields.
                    BuilderParse(listWrapper.SetRequestData(item).ToParamInsert()).Execute();
                }
                db.Commit();
                Msg.Set(MsgType.SUCCESS, APP.MSG_SAVE_SUCCESS);
            }, ex =>
            {
                db.Rollback();
                Msg.Set(MsgType.WARNING, APP.MSG_SAVE_ERROR);
            });

            return GenRet.Msg(this.Msg, "");
        }
    }
}
