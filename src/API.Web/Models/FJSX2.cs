/*
 * Saves FJSX2 records from a JSON payload and gives new ones without an SXDM a three-digit code.
 * Edit passes settings for table FJSX2, keyed on SXDM, to the inherited Edit. The
 * OnBeforEditMaster override fills SXDM through GetAutoCode before deferring to the base. The code
 * is the row count plus an offset, raised until no row holds it.
 */
namespace API.Web.Models
{
    public class FJSX2Service : Grady.Core.ServiceBase<FJSX2>
    {
        #region 指令模式

        public object Edit(Newtonsoft.Json.Linq.JObject data)
        {
            // The settings put IsNew in the columns' ignore list and match rows on SXDM equality.
            string sxml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FJSX2</table>
                               <columns ignore='IsNew'></columns>
                              <where>
                                     <field name='SXDM' cp='equal'></field>
                              </where>
                         </settings>";

            Grady.Core.RequestWrapper request = Grady.Core.RequestWrapper.Instance().LoadSettingXmlString(sxml);
            int r = this.Edit(request, null, data);
            var form = data["form"];
            return Grady.Core.GenRet.Msg(this.Msg, form);
        }

        protected override bool OnBeforEditMaster(Grady.Core.EditEventArgs arg)
        {
            #region 自动生成单号
            // Only forms with IsNew equal to 1 and a null or empty SXDM get a generated code; a
            // supplied code is kept.
            if (arg.form.Value<int>("IsNew") == 1 && string.IsNullOrEmpty(arg.form.Value<string>("SXDM")))
            {
                var code = this.GetAutoCode(arg, 1);
                arg.form["SXDM"] = code;
            }
            #endregion
            return base.OnBeforEditMaster(arg);
        }

        private string GetAutoCode(Grady.Core.EditEventArgs arg, int qty)
        {
            string sql = "select count(1) from FJSX2";
            int count = this.db.Sql(sql).QuerySingle<int>();
            // With 12 rows and qty 1 this gives 13, formatted "013"; "000" sets a minimum width,
            // so 1000 rows give "1001".
            int num = count + qty;
            string code = num.ToString("000");
            sql = "SELECT TOP 1 1 FROM FJSX2 WHERE SXDM = @0";

            int exist = arg.db.Sql(sql, code).QuerySingle<int>();

            // A taken code triggers a recount and the next offset: with 12 rows and "013" used,
            // "014" is tried.
            if (exist > 0)
            {
                return this.GetAutoCode(arg, qty + 1);
            }
            else
            {

                return code;
            }
        }

        #endregion
    }

    public class FJSX2 : Grady.Core.ModelBase
    {
        public string SXDM { get; set; }


        public string SXMC { get; set; }
    }
}
