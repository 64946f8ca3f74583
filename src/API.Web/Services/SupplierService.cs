/*
 * Saves GongHuoShang rows keyed by GHSDM through the base Edit, using no detail table. Before the
 * write, OnBeforEditMaster can assign a generated four-digit code and stamps CreateDate or
 * ModifyDate. For inserts it also rejects a GHSDM that already exists. When ZJF is blank it fills
 * it from the pinyin of GHSMC. Supplier is a separate plain property class.
 */
namespace API.Web.Models
{
    using Grady.Core;
    using Grady.Data;
    using Grady.Utils;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Web;

    public class SupplierService : ServiceBase<ModelBase>
    {
        /// <summary>
        /// IsNew and AutoCodeFlag are ignored as columns because they only steer OnBeforEditMaster
        /// and are not stored. The returned id is read from data["form"] after the save.
        /// </summary>
        public object Edit(JObject data)
        {
            string settingsXml = @"<settings>
                            <select>
                                top 1 1
                            </select>
                            <table>GongHuoShang</table>
                            <columns ignore='IsNew,AutoCodeFlag'></columns>
                            <where>
                                <field name='GHSDM' cp='equal'></field>
                            </where>
                        </settings>";

            var formWrapper = RequestWrapper.Instance().LoadSettingXmlString(settingsXml);
            var ret = base.Edit(formWrapper, null, data);

            var id = data["form"].Value<string>("GHSDM");

            return GenRet.Msg(this.Msg, id);
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            int autoCodeFlag = arg.form.Value<int>("AutoCodeFlag");
            // A code is generated only when both AutoCodeFlag and IsNew are 1. Otherwise the GHSDM
            // supplied in the form is kept.
            if (autoCodeFlag == 1 && arg.form.Value<int>("IsNew") == 1)
            {
               var code = GetAutoCode(arg, 1);
               arg.form["GHSDM"] = code;
            }

            if (arg.form.Value<int>("IsNew") == 1)
            {
                arg.form["CreateDate"] = GDateTime.GetDate();
                // The uniqueness check runs after any code is generated, so a generated code is
                // checked too. A false result stops the save, and the warning is already set.
                var ret = this.VerifyUniqueForInsert(arg, autoCodeFlag);
                if (!ret)
                    return false;
            }
            else
            {
                arg.form["ModifyDate"] = GDateTime.GetDate();
            }

            // ZJF is filled only when it is null or empty, so a value the user entered is kept.
            if (string.IsNullOrEmpty(arg.form.Value<string>("ZJF")))
                arg.form["ZJF"] = base.ConvertPinYin(arg.form.Value<string>("GHSMC"));

            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// Any existing row with the same GHSDM sets a warning and returns false. The autoCodeFlag
        /// argument is not read.
        /// </summary>
        private bool VerifyUniqueForInsert(EditEventArgs arg, int autoCodeFlag)
        {
            string spcode = arg.form.Value<string>("GHSDM");
            string sql = "SELECT TOP 1 1 FROM dbo.GongHuoShang WHERE GHSDM = @0";
            int ret = arg.db.Sql(sql, spcode).QuerySingle<int>();
            if (ret > 0)
            {
                string msg = string.Format("对不起,厂商:{0} 已存在,请重新输入", spcode);

                Msg.Set(MsgType.WARNING, msg);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts from the row count plus qty, padded to at least four digits. For example, 12 rows
        /// and qty 1 give "0013". If "0013" is taken, the method recurses with qty 2 and tries
        /// "0014". Once past 9999 the code simply grows longer, such as "10000".
        /// </summary>
        private string GetAutoCode(EditEventArgs arg, int qty)
        {
            string sql = "select count(1) from GongHuoShang";
            int row = db.Sql(sql).QuerySingle<int>();
            int totalcount = row + qty;
            string value = totalcount.ToString("0000");

            //判断是否存在
            sql = "SELECT TOP 1 1 FROM GongHuoShang WHERE GHSDM = @0";

            int ret = arg.db.Sql(sql, value).QuerySingle<int>();
            if (ret > 0)
            {
                return GetAutoCode(arg, qty + 1);
            }
            return value;
        }
    }

    /// <summary>
    /// A plain property class. Its non-nullable int members default to 0.
    /// </summary>
    public class Supplier
    {
        public string GHSDM { get; set; }

        public string GHSMC { get; set; }

        public string ZJF { get; set; }

        public string QDDM { get; set; }

        public int XZDM { get; set; }

        public int BYZD1 { get; set; }

        public string DH2 { get; set; }

        public string LBDM { get; set; }

        public string QYDM { get; set; }

        public string YGDM { get; set; }

        public string JGSD { get; set; }

        public decimal? ZK { get; set; }

        public int BYZD4 { get; set; }

        public string BYZD6 { get; set; }

        public decimal? BYZD12 { get; set; }

        public string DZ { get; set; }

        public string LXR { get; set; }

        public string DH1 { get; set; }

        public string SJ { get; set; }

        public int TZSY { get; set; }

        public string Createer { get; set; }

        public DateTime? CreateDate { get; set; }

        public string Modifyer { get; set; }

        public DateTime? ModifyDate { get; set; }

        public string BZ { get; set; }

        public string KHH { get; set; }

        public string ZH { get; set; }

        public string SH { get; set; }

    }
}
