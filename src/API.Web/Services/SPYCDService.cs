/*
 * Handles SPYCD documents and their SPYCDMX lines. It reads lines grouped by product, looks up the
 * newest document with YS = '1' for a given combination, deletes documents, adds to a print
 * counter, and saves through the base Edit. A save passes through three hooks. OnBeforEditMaster
 * records the stored YS and SH values, stamps dates and assigns a key to a new document.
 * OnBeforEditDetail copies that key onto inserted lines. OnAfterEdit calls Pro_UpdateSpKc with DM1
 * when YS is set and with DM2 when SH is set. The storedYS and storedSH fields carry state from
 * the first hook to the last, so both must run on the same instance in that order.
 */
namespace API.Web.Models
{
    using Grady.Core;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using Newtonsoft.Json.Linq;
    using Grady.Data;
    using System.Data.SqlClient;
    using Grady.Utils;

    public class SPYCDService : ServiceBase<SPYCD>
    {
        /// <summary>
        /// These fields hold the database values of YS and SH from before the save. EditOut and
        /// EditIn compare against them so that Pro_UpdateSpKc runs only when a flag changes to 1,
        /// not on every later save.
        /// </summary>
        private int storedYS, storedSH; // 保存前的出库、入库状态
        /// <summary>
        /// Loads the document's lines joined to SHANGPIN, GuiGe1 and GuiGe2. The inner joins drop
        /// any line whose product or spec code has no match. It then builds one entry per product
        /// with summed SL and JE and attaches that product's lines. For example, two lines of one
        /// SPDM with SL 2 and 3 give one entry with SL 5.
        /// </summary>
        public object GetDetails(RequestWrapper request)
        {
            List<OrderFirst> orderFirstList = new List<OrderFirst>();

            string spSQL = @"select SPYCDMX.DJBH, SPYCDMX.MIBH, Isnull(SPYCDMX.HH,0) as HH,SPYCDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        SPYCDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, SPYCDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        SPYCDMX.CKJ, SPYCDMX.ZK, SPYCDMX.DJ, SPYCDMX.DJ_1, SPYCDMX.DJ_2, SPYCDMX.DJ_3,
                        SPYCDMX.SL, isnull(SPYCDMX.SL_1,0) AS SL_1, isnull(SPYCDMX.SL_2,0) AS SL_2, SPYCDMX.JE, SPYCDMX.BZJE,
                        SPYCDMX.BZ from SPYCDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON SPYCDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON SPYCDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON SPYCDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE SPYCDMX.DJBH = @0 
                        Order By SPYCDMX.HH,SPYCDMX.SPDM,SPYCDMX.GG1DM,SPYCDMX.GG2DM";

            List<OrderDetails> detailsList = db.Sql(spSQL, request["djbh"]).QueryMany<OrderDetails>();

            var orderProductsList = detailsList.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF })
                   .Select(grouping => new { grouping.Key.SPDM, grouping.Key.SPMC, grouping.Key.ZJF, SL = grouping.Sum(details => details.SL), JE = grouping.Sum(details => details.JE) });

            foreach (var row in orderProductsList)
            {
                OrderFirst order = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };

                // SPDM cannot be null here, because the inner join on SPDM never matches a null
                // key. Each product's lines are sorted by GG1DM, then GG2DM.
                order.Details = detailsList.Where(details => details.SPDM.Equals(row.SPDM))
                    .OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();

                orderFirstList.Add(order);
            }


            return orderFirstList;
        }

        /// <summary>
        /// Orders by DJBH descending, so the highest document number with YS = '1' for the channel,
        /// DM1 (sent as ckdm), DM2 (sent as khdm) and product supplies the price. The result is DJ
        /// from one line of that document.
        /// </summary>
        public object GetLatestPrice(RequestWrapper request)
        {
            string spSQL = @"SELECT TOP 1 B.DJ FROM SPYCD A
                        INNER JOIN dbo.SPYCDMX B ON A.DJBH = B.DJBH
                        WHERE QDDM = @0 AND DM1 = @1 AND DM2 = @2 AND SPDM = @3 AND ISNULL(YS,'0') = '1' ORDER BY A.DJBH DESC";
            var dj = db.Sql(spSQL, request["qddm"], request["ckdm"], request["khdm"], request["spdm"]).QuerySingle<decimal>();
            return dj;
        }

        /// <summary>
        /// Works in two steps. The first query finds the highest matching document number and
        /// returns null if there is none. The second query summarises that document's lines for the
        /// product.
        /// </summary>
        public object GetLatestSale(RequestWrapper request)
        {
            string spSQL = @"SELECT TOP 1 A.DJBH FROM dbo.SPYCD A
                        INNER JOIN dbo.SPYCDMX B ON A.DJBH = B.DJBH 
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND A.DM2 = @2 AND B.SPDM = @3 AND ISNULL(A.YS,'0') = '1' ORDER BY A.DJBH DESC";
            var djbh = db.Sql(spSQL, request["qddm"], request["ckdm"], request["khdm"], request["spdm"]).QuerySingle<string>();

            if (string.IsNullOrEmpty(djbh))
                return null;

            // Lines are grouped by DJ and BZ together with the header fields, so lines at
            // different prices form separate groups, and TOP 1 returns only one of them. The left
            // join keeps the row even when YGDM has no YUANGONG match, leaving YGMC null.
            spSQL = @"SELECT TOP 1 A.DJBH,A.RQ,A.YGDM,YUANGONG.YGMC,B.DJ,SUM(B.SL) AS SL,SUM(B.JE) AS JE,B.BZ FROM SPYCD A
                        INNER JOIN dbo.SPYCDMX B ON A.DJBH = B.DJBH 
                        left join YUANGONG on A.YGDM = YUANGONG.YGDM
                        WHERE A.QDDM = @0 AND A.DM1 = @1 AND A.DM2 = @2 AND B.SPDM = @3 AND ISNULL(A.YS,'0') = '1' AND A.DJBH = @4
                        GROUP BY A.DJBH,A.RQ,A.YGDM,YGMC,B.DJ,B.BZ";

            var ckdj = db.Sql(spSQL, request["qddm"], request["ckdm"], request["khdm"], request["spdm"], djbh).QuerySingle<dynamic>();
            return ckdj;
        }

        /// <summary>
        /// Both statements run in one batch keyed by the same djbh, with the lines deleted before
        /// the header. ret is assigned inside the lambda, so it remains 0 if that assignment is not
        /// reached.
        /// </summary>
        public int EditDelete(JObject data)
        {
            int ret = 0;
            Logger("商品移仓单删除", () =>
            {
                var id = data.Value<string>("djbh");

                string spSQL = @"delete from SPYCDMX where djbh=@0;delete from SPYCD where djbh=@0";

                ret = db.Sql(spSQL, id).Execute();
            });

            return ret;
        }

        public int EditPrint(JObject data)
        {
            int ret = 0;
            Logger("商品移仓单打印", () =>
            {
                var id = data.Value<string>("djbh");
                var count = data.Value<int>("count");

                // Isnull makes an empty counter start from 0. For example, null plus count 2 gives
                // 2, and a later print with count 1 gives 3.
                string spSQL = @"update SPYCD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";

                ret = db.Sql(spSQL, count, id).Execute();
            });

            return ret;
        }

        /// <summary>
        /// The two XML settings describe the header table keyed by DJBH and the line table keyed by
        /// DJBH plus a numeric MXBH. The ignored columns keep joined display fields, such as SPMC
        /// and GG1MC, out of the line writes. The base Edit then runs the hooks below.
        /// </summary>
        public object Edit(JObject data)
        {
            string formSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPYCD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType'></columns>
                         </settings>";

            string listSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SPYCDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                              <columns ignore='ZJF,SPBM,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            var formWrapper = RequestWrapper.Instance().LoadSettingXmlString(formSettingXml);
            var listWrapper = RequestWrapper.Instance().LoadSettingXmlString(listSettingXml);

            var ret = this.Edit(formWrapper, listWrapper, data);
            var djbh = new { DJBH = data["form"].Value<string>("DJBH") };

            return GenRet.Msg(this.Msg, djbh);
        }


        /// <summary>
        /// Joins the prefix with the next code from BillCodingRuleService and checks whether that
        /// number already exists. For example, "KA3" and "0001" give "KA30001". It returns (true,
        /// number) when the number is free, or (false, message) when it is taken. tableName is
        /// placed into the SQL text directly, and the one call here passes the literal "SPYCD".
        /// </summary>
        Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var dj = new BillCodingRuleService().GetNewKey(tableName);
            string djbh = string.Format("{0}{1}", prefix, dj);

            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);

            int ret = db.Sql(sql, djbh).QuerySingle<int>();
            if (ret == 0)
                return Tuple.Create(true, djbh);
            else
                return Tuple.Create(false, string.Format("单号:{0}重复", djbh));
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // isnull turns a null flag into '0' before the value is read as an int. Both reads
            // must come before the save writes the new values.
            storedYS = db.Sql("select isnull(YS, '0') as YS from SPYCD where DJBH= @0", arg.form.Value<string>("DJBH")).QuerySingle<int>();
            storedSH = db.Sql("select isnull(SH, '0') as SH from SPYCD where DJBH= @0", arg.form.Value<string>("DJBH")).QuerySingle<int>();
            // YSRQ and SHRQ are restamped on every save where the form has the flag at 1, even if
            // it was already 1 in the database.
            int YS = arg.form.Value<int>("YS");
            if (YS == 1)
            {
                arg.form["YSRQ"] = GDateTime.GetDate();
            }

            int SH = arg.form.Value<int>("SH");
            if (SH == 1)
            {
                arg.form["SHRQ"] = GDateTime.GetDate();
            }

            // An existing document returns true at this point, so it skips key generation and also
            // the base hook.
            if (!arg.formIsNew)
                return true;

            // A new document always gets a fresh KA3 number. If that number is already taken, a
            // warning is set and returning false stops the save.
            var ret = GetNewKey("KA3", "SPYCD");
            if (!ret.Item1)
            {
                Msg.Set(MsgType.WARNING, ret.Item2);
                return false;
            }

            arg.form["DJBH"] = ret.Item2;

            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Insert)
            {
                // Only inserted lines receive the header's DJBH, which for a new document is the
                // number just assigned in OnBeforEditMaster. Updated lines keep their existing
                // key.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }


            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// The outbound update runs before the inbound update. The tuples that EditOut and EditIn
        /// return are not checked.
        /// </summary>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            int YS = arg.form.Value<int>("YS");
            if (YS == 1)
                EditOut(arg);

            int SH = arg.form.Value<int>("SH");
            if (SH == 1)
                EditIn(arg);
        }

        /// <summary>
        /// 出库
        /// </summary>
        private Tuple<bool, string> EditOut(EditEventArgs arg)
        {
            // If storedYS was already 1, nothing happens, so saving the document again does not
            // repeat the stock update.
            if (storedYS == 1) return Tuple.Create(true, "");

            string sql = "EXEC Pro_UpdateSpKc @0,@1,@2,@3,@4";
            // The second argument is 1 here and 0 in EditIn. The warehouse code passed is DM1 here
            // and DM2 there.
            db.Sql(sql, 0, 1, "SPYCDMX", arg.form.Value<string>("DJBH"), arg.form.Value<string>("DM1")).Execute();
            return Tuple.Create(true, "");
        }

        private Tuple<bool, string> EditIn(EditEventArgs arg)
        {
            if (storedSH == 1) return Tuple.Create(true, "");

            string sql = "EXEC Pro_UpdateSpKc @0,@1,@2,@3,@4";
            db.Sql(sql, 0, 0, "SPYCDMX", arg.form.Value<string>("DJBH"), arg.form.Value<string>("DM2")).Execute();
            return Tuple.Create(true, "");
        }
    }
}
