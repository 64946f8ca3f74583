/*
 * Saves KeHu records through the base Edit and adds rules before and after it. Before the save, a
 * new record may get a generated zero-padded KHDM and is checked for a duplicate code, or a
 * duplicate KHMC within its QYDM when codes are generated; default fields are also filled. After
 * the save, a new record with XZDM 2 gets matching CangKu and CKKW rows.
 */
using System;
using System.Linq;
using System.Web;

using Newtonsoft.Json.Linq;
using Grady.Utils;
using Grady.Core;
using Grady.Data;
using API.Web.Models;

namespace API.Web.Models
{
    public class KeHuService : Grady.Core.ServiceBase<KeHu>
    {
        public object Edit(JObject data)
        {
            // IsNew and AutoCodeFlag are form flags read by OnBeforEditMaster, so they are ignored
            // as KeHu columns; rows are matched on KHDM.
            String sSetting = @"<settings>
                            <select>
                                top 1 1
                            </select>
                            <table>KeHu</table>
                            <columns ignore='IsNew,AutoCodeFlag'></columns>
                            <where>
                                <field name='KHDM' cp='equal'></field>
                            </where>
                          </settings>";

            var rw = RequestWrapper.Instance().LoadSettingXmlString(sSetting);
            int rc = base.Edit(rw, null, data);

            // Reads KHDM and ZJF from data's form so the caller receives the key and ZJF with the
            // message.
            var retdata = new { Key = data["form"].Value<string>("KHDM"), ZJF = data["form"].Value<string>("ZJF") };

            return GenRet.Msg(Msg, retdata);
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            int autoCodeFlag = arg.form.Value<int>("AutoCodeFlag");

            String key = arg.form.Value<string>("KHDM");

            // Auto-coding needs both AutoCodeFlag and IsNew to be 1. It runs first so that the
            // uniqueness check and the CKDM copy below see the generated KHDM.
            if (autoCodeFlag == 1 && arg.form.Value<int>("IsNew") == 1)
            {//自动编号
                string newKHDM = GetAutoCode(arg, 1);
                arg.form["KHDM"] = newKHDM;
            }

            if (arg.form.Value<int>("IsNew") == 1)
            {//新增的时候验证是否已有相同的代码或名称
                // On a duplicate this returns false, with the reason already set in Msg by
                // VerifyUniqueForInsert.
                bool result = VerifyUniqueForInsert(arg, autoCodeFlag);
                if (!result)
                    return false;
            }

            // This reads the formIsNew property, while the checks above read the IsNew form field.
            if (arg.formIsNew)
            {
                arg.form["BYZD25"] = GDateTime.GetDate();
                arg.form["BYZD32"] = GDateTime.GetDate();

                //客户直接转仓库的时候仓库代码与客户代码一样
                if (arg.form.Value<int>("XZDM") == 2)
                    arg.form["CKDM"] = arg.form.Value<string>("KHDM");

            }

            // An empty ZJF is filled from KHMC through ConvertPinYin, for new and existing rows
            // alike.
            if (String.IsNullOrEmpty(arg.form.Value<string>("ZJF")))
                arg.form["ZJF"] = ConvertPinYin(arg.form.Value<string>("KHMC"));

            return base.OnBeforEditMaster(arg);
        }

        protected override void OnAfterEditMaster(EditEventArgs arg)
        {
            AutoCreateCangKu(arg);
        }

        private bool VerifyUniqueForInsert(EditEventArgs arg, int autoCodeFlag)
        {
            // With AutoCodeFlag 0 the typed KHDM is checked. Otherwise KHDM was generated, so KHMC
            // is checked instead, and only within the same QYDM.
            String value = autoCodeFlag == 0 ? arg.form.Value<string>("KHDM") : arg.form.Value<string>("KHMC");
            int exist = 0;

            String sql = "";
            if (autoCodeFlag == 0)
            {//编号模式，无需判断名称是否重
                sql = "SELECT TOP 1 1 FROM dbo.KeHu WHERE KHDM = @0";
                exist = arg.db.Sql(sql, value).QuerySingle<int>();
            }
            else
            {//代码模式，判断名称是否重复
                sql = "SELECT TOP 1 1 FROM dbo.KeHu WHERE KHMC = @0 and QYDM = @1";
                exist = arg.db.Sql(sql, value, arg.form.Value<string>("QYDM")).QuerySingle<int>();
            }

            if (exist > 0)
            {
                string str = autoCodeFlag == 0 ? "代码" : "名称";
                string msg = string.Format("对不起,{0}:{1} 已存在,请重新输入", str, value);
                Msg.Set(MsgType.Error, msg);

                return false;
            }
            else
                return true;
        }

        private void AutoCreateCangKu(EditEventArgs arg)
        {
            // Only new records with XZDM 2 get a CangKu row; edits and other XZDM values return at
            // once.
            if (!arg.formIsNew)
                return;

            int xzdm = arg.form.Value<int>("XZDM");

            if (xzdm != 2) return;

            // Copies the saved KeHu row into CangKu, with KHDM as CKDM, '000' as LBDM and 1 as
            // XZDM. It reads KeHu, so the KeHu row must already exist.
            String sql = @"insert into dbo.CangKu(CKDM,CKMC,ZJF,QDDM,LBDM,QYDM,YGDM,XZDM,JGSD,TJSD,ZK,TZSY,DH2,BYZD7,BYZD14,XGR,XGRQ,BZ)
                        SELECT KHDM AS CKDM,KHMC AS CKMC,ZJF,QDDM,'000' AS LBDM,QYDM,YGDM,1 AS XZDM,JGSD,TJSD,ZK,TZSY,DH2,BYZD22 AS BYZD7,BYZD25 AS BYZD14,BYZD31 AS XGR,BYZD32 AS XGRQ,'' AS BZ FROM dbo.KeHu WHERE KHDM = @0";

            //自动生成仓库
            base.db.Sql(sql, arg.form.Value<string>("KHDM")).Execute();

            // Must run after the CangKu insert because it selects that row. It adds one CKKW row
            // with KWDM '000', INJG from JGSD, OUTJG from TJSD, and ZK for both discounts.
            sql = @"INSERT INTO dbo.CKKW (CKDM,KWDM,INUSE,INJG,INZK,OUTUSE,OUTJG,OUTZK,BYZD2,BYZD3) 
                    SELECT CKDM,'000' AS KWDM,1 AS INUSE,JGSD AS INJG,ZK AS INZK,1 AS OUTUSE,TJSD AS OUTJG,ZK AS OUTZK,1 AS BYZD2,1 AS BYZD3 FROM dbo.CANGKU WHERE CKDM = @0";

            base.db.Sql(sql, arg.form.Value<string>("KHDM")).Execute();
        }

        private String GetAutoCode(EditEventArgs arg, int qty)
        {
            String sql = "select count(1) from KeHu";
            int count = base.db.Sql(sql).QuerySingle<int>();
            int newNo = count + qty;
            // The new code is the row count plus qty, padded to six digits: with 41 rows and qty 1
            // it is "000042". A count past 999999 simply gives more digits.
            string newKHDM = newNo.ToString("000000");

            sql = "SELECT TOP 1 1 FROM KeHu WHERE KHDM = @0";
            int isRepetition = arg.db.Sql(sql, newKHDM).QuerySingle<int>();

            if (isRepetition > 0)
            {
                // If the code is taken, the next number is tried by recursing with qty + 1, so 41
                // rows with "000042" already used yield "000043".
                return GetAutoCode(arg, qty + 1);
            }
            else
                return newKHDM;
        }
    }
}
