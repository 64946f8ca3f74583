/*
 * Serves bills stored as PTSND master rows with PTSNDMX detail rows, on top of the generic editing
 * in ServiceBase. Reads return the detail lines grouped by SPDM, together with a DebtMoney figure
 * fetched from YSYFService. Writes save, delete or count prints on a bill. EditJS copies a bill
 * into a new SDTHD bill with its SDTHDMX lines. The edit hooks reject bills whose YS is '1', give
 * new bills a number from GetNewKey and write JZ fields when the saved form has YS equal to 1.
 */
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace API.Web.Models
{
    public class PTSNDService : ServiceBase<PTSND>
    {
        /// <summary>
        /// Builds an ExpandoObject whose DetailsOfReceipt and DetailsOfCost are always null, so
        /// callers only get real data in MainInfo and DetailsOfGoods.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic result = new System.Dynamic.ExpandoObject();
            result.MainInfo = GetDebtMoney(request);
            result.DetailsOfGoods = GetDetailsOfGoods(request);
            result.DetailsOfReceipt = null;
            result.DetailsOfCost = null;
            return result;
        }
        /// <summary>
        /// Passes dm1 on to YSYFService as khdm and passes fzxx through unchanged, then converts
        /// the DebtMoney it returns with GConvert.ToDecimal.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal DebtMoney = default(decimal);
            YSYFService ysyf = new YSYFService();
            // A new RequestWrapper is built so that only these two keys reach YSYFService, not the
            // whole incoming request.
            RequestWrapper request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            var yf = ysyf.GetDebtMoney(request, 1);
            DebtMoney = GConvert.ToDecimal(yf.DebtMoney);
            return DebtMoney;
        }

        /// <summary>
        /// Loads every PTSNDMX line of bill djbh and returns one OrderFirst per SPDM/SPMC/ZJF key,
        /// each holding the key's summed SL and JE and its own lines.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> firstList = new List<OrderFirst>();
            // The inner joins drop any line whose SPDM, GG1DM or GG2DM has no match in SHANGPIN,
            // GuiGe1 or GuiGe2. SL_2N is SL minus SL_2, with a null SL_2 counted as 0.
            string sql = @"select PTSNDMX.DJBH, PTSNDMX.MIBH, Isnull(PTSNDMX.HH,0) as HH,PTSNDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PTSNDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PTSNDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PTSNDMX.CKJ, PTSNDMX.ZK, PTSNDMX.DJ, PTSNDMX.DJ_1, PTSNDMX.DJ_2, PTSNDMX.DJ_3,
                        PTSNDMX.SL, isnull(PTSNDMX.SL_1,0) AS SL_1, isnull(PTSNDMX.SL_2,0) AS SL_2,(PTSNDMX.SL-IsNull(PTSNDMX.SL_2, 0)) as SL_2N,
                        PTSNDMX.JE, PTSNDMX.BZJE,
                        PTSNDMX.BZ from PTSNDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PTSNDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PTSNDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PTSNDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PTSNDMX.DJBH = @0 
                        Order By PTSNDMX.HH,PTSNDMX.SPDM,PTSNDMX.GG1DM,PTSNDMX.GG2DM";
            var listDetails = db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();
            // Groups come out in the order their first line appears in the query's ORDER BY. For
            // example, two lines of SPDM A with SL 2 and 3 and JE 10 and 15 give one group with SL
            // 5 and JE 25.
            var groups = listDetails.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF }).
                Select(grouping =>
                new
                {
                    SPDM = grouping.Key.SPDM,
                    SPMC = grouping.Key.SPMC,
                    ZJF = grouping.Key.ZJF,
                    SL = grouping.Sum(details => details.SL),
                    JE = grouping.Sum(details => details.JE)
                });
            foreach (var row in groups)
            {
                OrderFirst first = new OrderFirst();
                first.SPDM = row.SPDM;
                first.SPMC = row.SPMC;
                first.SL = row.SL;
                first.JE = row.JE;
                first.ZJF = row.ZJF;
                // Lines are picked again by SPDM alone and re-sorted by GG1DM, then GG2DM, so each
                // group's Details ignores the HH ordering the SQL used.
                first.Details = listDetails
                    .Where(details => details.SPDM.Equals(row.SPDM))
                    .OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                firstList.Add(first);
            }
            return firstList;
        }

        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            string sql = @"SELECT DISTINCT PTSNDMX.DJBH,PTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(PTSNDMX.SL) AS SL,SUM(PTSNDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=PTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=PTSNDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM PTSNDMX,SHANGPIN  WHERE PTSNDMX.SPDM=SHANGPIN.SPDM AND PTSNDMX.DJBH=@1  
                        GROUP BY PTSNDMX.DJBH,PTSNDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";
            var data = db.Sql(sql, request["ckdm"], request["djbh"]).QueryMany<dynamic>();
            return data;
        }

        /// <summary>
        /// Removes the detail lines first and then the master row, both matched on the same djbh.
        /// It returns whatever Execute reports for the combined statement.
        /// </summary>
        public dynamic EditDelete(JObject data)
        {
            int result = 0;
            Logger("商店退货通知单删除", () =>
            {
                string djbh = data.Value<string>("djbh");
                string sql = "delete from PTSNDMX where DJBH=@0;delete from PTSND where DJBH=@0";
                result = db.Sql(sql, djbh).Execute();
            });
            return result;
        }

        /// <summary>
        /// Adds count to BYZD9, treating a null BYZD9 as 0. For example, null plus 1 gives 1, and a
        /// later call with 2 gives 3.
        /// </summary>
        public int EditPrint(JObject data)
        {
            int result = 0;
            Logger("商店退货通知单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                string sql = "update PTSND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }
        /// <summary>
        /// Lets base.Edit save the master and detail rows from data, using XML settings for each
        /// table. Each where clause lists the fields that identify an existing row: DJBH for PTSND,
        /// and DJBH, SPDM, GG1DM and GG2DM for PTSNDMX. Each ignore list names fields that are left
        /// out of the write. For PTSNDMX, ZJF, SPMC, GG1MC and GG2MC are values that
        /// GetDetailsOfGoods reads through joins.
        /// </summary>
        public dynamic Edit(JObject data)
        {
            string settingMaster = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PTSND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
            string settingDetails = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PTSNDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            RequestWrapper master = RequestWrapper.Instance().LoadSettingXmlString(settingMaster);
            RequestWrapper details = RequestWrapper.Instance().LoadSettingXmlString(settingDetails);
            int count = base.Edit(master, details, data);

            // Reports the DJBH taken from data's form together with the message state in Msg.
            var ret = new
            {
                djbh = data["form"].Value<string>("DJBH")
            };
            return GenRet.Msg(Msg, ret);
        }

        /// <summary>
        /// Creates a new SDTHD bill from PTSND bill djbh, with its DM1 used to look up a debt
        /// figure that is stored in JE_2. The new number is taken before any write, and if that
        /// fails nothing is inserted.
        /// </summary>
        public dynamic EditJS(JObject data)
        {
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");

            string sql = @"SELECT DM1 FROM dbo.PTSND WHERE DJBH = @0";
            string fzxx = db.Sql(sql, djbh).QuerySingle<string>();
            RequestWrapper request = RequestWrapper.Instance().SetRequestData("dm1", fzxx);
            decimal scqk = GetDebtMoney(request);
            var newKey = GetNewKey("PA6", "SDTHD");
            if (!newKey.Item1)
                return GenRet.Error(newKey.Item2, "");
            string SDTHDBillNo = newKey.Item2;
            Logger("进货订单执行", () =>
            {
                // The header copies the source row and keeps the source DJBH in BYZD3. Its totals
                // start at zero and are recomputed after the lines are inserted.
                sql = @"INSERT INTO SDTHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.PTSND WHERE DJBH = @7";
                db.Sql(sql, SDTHDBillNo, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                // gentype 1 and 2 copy the PTSNDMX lines of each SPDM in spArr. An SPDM listed
                // twice is copied twice, and any other gentype inserts no lines.
                if (gentype == 0)
                {
                }
                else if (gentype == 1)
                {
                    foreach (dynamic obj in spList)
                    {
                        string spdm = obj.SPDM;
                        // Each line is copied with SL set to 0, and its SL_1 keeps the source SL.
                        sql = @"INSERT INTO SDTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM PTSNDMX WHERE DJBH = @1 AND SPDM = @2";
                        db.Sql(sql, SDTHDBillNo, djbh, spdm).Execute();
                    }
                }
                else if (gentype == 2)
                {
                    foreach (dynamic obj in spList)
                    {
                        string spdm = obj.SPDM;
                        // SL becomes the source SL minus SL_2, with nulls counted as 0, and JE and
                        // BZJE are that amount times DJ and CKJ. For example, SL 10, SL_2 4, DJ 5
                        // and CKJ 6 give SL 6, JE 30 and BZJE 36.
                        sql = @"INSERT INTO SDTHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM PTSNDMX WHERE DJBH = @1 AND SPDM = @2";
                        db.Sql(sql, SDTHDBillNo, djbh, spdm).Execute();
                    }
                }
                // Sets the header totals to the sums over its SDTHDMX lines. ISNULL makes every
                // total 0 when no lines were inserted.
                sql = @"UPDATE SDTHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM SDTHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM SDTHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM SDTHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM SDTHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM SDTHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                db.Sql(sql, SDTHDBillNo).Execute();
                Msg.Set(MsgType.Success, "执行成功");
            }, (e) =>
            {
                // On the failure path given to Logger, db.Rollback is called and Msg gets a
                // failure text. The new bill number is still returned below.
                db.Rollback();
                Msg.Set(MsgType.DEFAULT, "执行失败");
            });
            return GenRet.Msg(Msg, SDTHDBillNo);
        }

        /// <summary>
        /// Blocks any edit of a bill whose YS is '1'. Existing bills go through unchanged. A new
        /// bill gets a number starting with PA5 written into its form before the base hook runs.
        /// </summary>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            var ret = VerifyStatus(arg);
            if (!ret) return false;
            if (!arg.formIsNew) return true;
            var key = GetNewKey("PA5", "PTSND");
            if (!key.Item1)
            {
                Msg.Set(MsgType.DEFAULT, key.Item2);
                return false;
            }
            arg.form["DJBH"] = key.Item2;
            return base.OnBeforEditMaster(arg);
        }
        /// <summary>
        /// Inserted lines take the DJBH from the form, so they share the master's bill number.
        /// </summary>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.INSERT)
            {
                //编号
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// A saved form with YS equal to 1 also has JZ set to '1' on its PTSND row.
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            //是否是审核操作
            int YS = arg.form.Value<int>("YS");
            if (YS == 1)
            {
                EditSettlement(arg);
            }
        }

        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            // JZRQ and JZR are filled from the form's YSRQ and YSR values.
            string sql = @" UPDATE PTSND SET JZ='1',JZRQ=@1,JZR=@2 WHERE DJBH=@0";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSRQ"), arg.form.Value<string>("YSR")).Execute();
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// 验证单据审核状态
        /// </summary>
        /// <param name="arg"></param>
        /// <returns>True:参与操作,False:编辑失败，已经审核</returns>
        private bool VerifyStatus(EditEventArgs arg)
        {
            // A null YS is treated as '0', so only rows holding exactly '1' block the edit.
            string sql = @"select count(1) from PTSND where DJBH = @0 and Isnull(YS,'0')='1'";
            int verifyStatus = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (verifyStatus > 0)
            {
                Msg.Set(MsgType.DEFAULT, "对不起,该单据已审核不能重复操作");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Joins prefix and the next key from BillCodingRuleService, for example "PA6" plus "0001"
        /// giving "PA60001". It then checks tableName's DJBH for that number. A free number returns
        /// true with the number, and a taken one returns false with a duplicate message.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            BillCodingRuleService ruleService = new BillCodingRuleService();
            var key = ruleService.GetNewKey(tableName);
            string billNo = string.Format("{0}{1}", prefix, key);

            var sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            int count = db.Sql(sql, billNo).QuerySingle<int>();
            if (count == 0)
                return Tuple.Create(true, billNo);
            return Tuple.Create(false, string.Format("单号:{0}重复", billNo));
        }

    }
}
