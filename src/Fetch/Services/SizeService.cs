/*
 * Reads and edits GuiGe2 size entries and builds SQL fragments that pivot quantities into one
 * column per GGWZ2 position. GenSql and GenSumSql take a column count such as the one GetMaxCol
 * returns and emit matching Col_n aliases. Edit saves a GuiGe2 form and rejects a new GGDM that
 * already exists.
 */
using System.Web;
using System.Data;
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text;

namespace API.Web.Models
{
    public class SizeService : ServiceBase<Size>
    {
        public object GetGPGG(string gpdm)
        {
            var pq = ParamQuery.Instance().Select("GPDM,GGDM").From("GPGG2").AndWhere("GPDM", gpdm);
            var list = base.GetDynamicList(pq);
            return list;
        }

        public string GenSql(int maxcol, string table, string column = "SL", string alias = "Col_")
        {
            if (maxcol < 1)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= maxcol; i++)
            {
                // Each position i sums table.column only where GUIGE2.GGWZ2 equals i, so the
                // caller's query must join GuiGe2 under that name. maxcol 2 with table T gives
                // SUM(CASE GUIGE2.GGWZ2 WHEN 1 THEN T.SL END) AS Col_1, and the same for 2.
                sb.AppendFormat(",SUM(CASE GUIGE2.GGWZ2 WHEN {0} THEN {1}.{2} END) AS {3}{0}", i, table, column, alias);
            }
            return sb.ToString();
        }

        public string GenSumSql(int maxcol, string alias = "Col_")
        {
            if (maxcol < 1)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 1; i <= maxcol; i++)
            {
                // Uses the same alias and numbering as GenSql, and isnull turns empty totals into
                // 0.
                sb.AppendFormat(",isnull(sum({1}{0}),0) as {1}{0}", i, alias);
            }
            return sb.ToString();
        }

        



        #region 最大列
        
        /// <summary>
        /// 最大列
        /// </summary>
        /// <returns></returns>
        public int GetMaxCol()
        {
            string sql = "SELECT MAX(GGWZ2) FROM dbo.GuiGe2";
            int result = db.Sql(sql).QuerySingle<int>(null);
            return result;
        }
        #endregion


        #region 保存


        public object Edit(JObject data)
        {
            string settings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>GuiGe2</table>
                              <where>
                                     <field name='GGDM' cp='equal'></field>
                              </where>
                         </settings>";

            RequestWrapper request = RequestWrapper.Instance().LoadSettingXmlString(settings);

            // Validation runs inside base.Edit through the OnBeforEditMaster override, and the
            // outcome is then reported from Msg rather than from the returned count.
            int n = base.Edit(request, null, data);
            string ggdm = data["form"].Value<string>("GGDM");
            return GenRet.Msg(Msg,ggdm);
        }


        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // Uniqueness is checked before the base hook, so a duplicate new code stops the save
            // first.
            bool succ = VerifyUniqueForInsert(arg);
            if (!succ)
                return false;
            return base.OnBeforEditMaster(arg);
        }


        private bool VerifyUniqueForInsert(EditEventArgs arg)
        {
            // Existing rows skip the check; the lookup runs through arg.db, the database object
            // passed with the edit.
            if (!arg.formIsNew) return true;
            string pk = arg.form.Value<string>("GGDM");
            string sql = "SELECT TOP 1 1 FROM dbo.GuiGe2 WHERE GGDM = @0";
            int itemExists = arg.db.Sql(sql, pk).QuerySingle<int>(null);
            if (itemExists > 0)
            {
                string msg = string.Format("对不起,代码:{0} 已存在,请重新输入", pk);
                // The warning set here is what Edit returns through GenRet.Msg.
                Msg.Set(MsgType.Warning, msg);
                return false;
            }

            return true;
        }
        #endregion
    }
}
