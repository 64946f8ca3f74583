/*
 * Reads the colours of a colour group and saves colour master rows in table GuiGe1 through the
 * shared base Edit. The base Edit calls OnBeforEditMaster, which first refuses a new colour whose
 * GGDM code already exists. It then defers to the base hook. The outcome is reported through the
 * shared Msg together with the saved code.
 */
using Grady.Core;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// 颜色(GuiGe1)服务, the twin of SizeService
    /// </summary>
    public class ColorService : ServiceBase<ModelBase>
    {
        /// <summary>
        /// 颜色组的颜色
        /// </summary>
        public object GetGPGG(string gpdm)
        {
            // Only GPDM and GGDM are selected, filtered by the given group code.
            var pq = ParamQuery.Instance().Select("GPDM,GGDM").From("GPGG1").AndWhere("GPDM", gpdm);
            var list = base.GetDynamicList(pq);
            return list;
        }

        /// <summary>
        /// 保存颜色
        /// </summary>
        public object Edit(JObject data)
        {
            // The setting names the target table and its key GGDM; the base Edit uses the key to
            // find the row to update.
            string settings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>GuiGe1</table>
                              <where>
                                     <field name='GGDM' cp='equal'></field>
                              </where>
                         </settings>";

            RequestWrapper request = RequestWrapper.Instance().LoadSettingXmlString(settings);

            // The detail setting is null, so only the master form is saved; the row count n is not
            // used, and the outcome travels in Msg.
            int n = base.Edit(request, null, data);
            string ggdm = data["form"].Value<string>("GGDM");
            return GenRet.Msg(Msg, ggdm);
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // The uniqueness check runs before the base hook, so a duplicate stops the save
            // without reaching it.
            if (!VerifyUniqueForInsert(arg))
                return false;
            return base.OnBeforEditMaster(arg);
        }

        private bool VerifyUniqueForInsert(EditEventArgs arg)
        {
            // Existing colours skip the check; only inserts can collide with a stored code.
            if (!arg.formIsNew)
                return true;
            string pk = arg.form.Value<string>("GGDM");
            string sql = "SELECT TOP 1 1 FROM dbo.GuiGe1 WHERE GGDM = @0";
            // The query returns 1 for an existing code, so any positive value means the code is
            // taken and the warning is set.
            int itemExists = arg.db.Sql(sql, pk).QuerySingle<int>();
            if (itemExists > 0)
            {
                Msg.Set(MsgType.Warning, string.Format("对不起,代码:{0} 已存在,请重新输入", pk));
                return false;
            }
            return true;
        }
    }
}
