/*
 * Serves wholesale delivery notices, stored as a header table FSEND with detail rows in FSENDMX.
 * It reads a notice's goods, grouped by product, together with the customer's debt, stock levels
 * and print fields. Saving runs through ServiceBase.Edit, whose hooks here assign new bill
 * numbers, block bills already marked YS = '1', and post stock and debt once a bill is marked
 * reviewed. Before saving, VerifyInventory can reject rows whose quantity is more than the
 * warehouse stock. EditJS turns a notice into a PFXHD sales bill, copying detail rows in one of
 * two ways chosen by gentype.
 */
namespace API.Web.Models
{

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Grady.Core;
    using Grady.Data;

    using Grady.Utils;
    using Newtonsoft.Json.Linq;
    using System.Dynamic;

    public class FSENDService : ServiceBase<FSEND>
    {

        /// <summary>
        /// Builds the payload for one notice. MainInfo carries only the debt figure, which
        /// GetDebtMoney finds from request["dm1"] and request["fzxx"], and the receipt and cost
        /// sections are returned as null.
        /// </summary>
        public dynamic GetDetails(RequestWrapper request)
        {
            dynamic result = new ExpandoObject();
            result.MainInfo = new { debtmoney = GetDebtMoney(request) };
            result.DetailsOfGoods = this.GetDetailsOfGoods(request);
            result.DetailsOfReceipt = null;
            result.DetailsOfCost = null;
            return result;
        }

        /// <summary>
        /// Returns one OrderFirst per product. Each holds the summed SL and JE for that product
        /// and, in Details, every detail row of the notice with that SPDM.
        /// </summary>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            List<OrderFirst> result = new List<OrderFirst>();
            // Inner joins drop any detail row whose SPDM, GG1DM or GG2DM has no match in SHANGPIN,
            // GuiGe1 or GuiGe2. SL_2N is SL minus SL_2, with a null SL_2 counted as 0.
            string sql = @"select FSENDMX.DJBH, FSENDMX.MIBH, Isnull(FSENDMX.HH,0) as HH,FSENDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        FSENDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, FSENDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        FSENDMX.CKJ, FSENDMX.ZK, FSENDMX.DJ, FSENDMX.DJ_1, FSENDMX.DJ_2, FSENDMX.DJ_3,
                        FSENDMX.SL, isnull(FSENDMX.SL_1,0) AS SL_1, isnull(FSENDMX.SL_2,0) AS SL_2,(FSENDMX.SL-IsNull(FSENDMX.SL_2, 0)) as SL_2N,
                        FSENDMX.JE, FSENDMX.BZJE,
                        FSENDMX.BZ from FSENDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON FSENDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON FSENDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON FSENDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE FSENDMX.DJBH = @0 
                        Order By FSENDMX.HH,FSENDMX.SPDM,FSENDMX.GG1DM,FSENDMX.GG2DM";

            var list = this.db.Sql(sql, request["djbh"]).QueryMany<OrderDetails>();

            // Example: rows (A, size S, SL 2, JE 20) and (A, size M, SL 3, JE 30) give a single
            // group for A with SL 5 and JE 50.
            var grouped = list.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF })
                                .Select(grouping => new
                                {
                                    grouping.Key.SPDM,
                                    grouping.Key.SPMC,
                                    grouping.Key.ZJF,
                                    SL = grouping.Sum(details => details.SL),
                                    JE = grouping.Sum(details => details.JE)
                                });

            foreach (var row in grouped)
            {
                OrderFirst first = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };
                // Details are matched on SPDM alone, so each group gets every row with that code,
                // ordered by GG1DM and then GG2DM.
                first.Details = list.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                result.Add(first);
            }

            return result;
        }

        //获取销货单通知单按商品
        public dynamic GetDetailsByGoods(RequestWrapper request)
        {
            // SL_1 is the summed SPKCB.SL and SL_2 the summed SL - SL1 for the product in
            // warehouse @0 at location '000'. Both come back null when that warehouse holds no
            // stock row for the product. The first parameter is ckdm and the second is djbh.
            string sql = @"SELECT DISTINCT FSENDMX.DJBH,FSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(FSENDMX.SL) AS SL,SUM(FSENDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=FSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=FSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM FSENDMX,SHANGPIN  WHERE FSENDMX.SPDM=SHANGPIN.SPDM AND FSENDMX.DJBH=@1  
                        GROUP BY FSENDMX.DJBH,FSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";
            var list = db.Sql(sql, request["ckdm"], request["djbh"]).QueryMany<dynamic>();

            return list;
        }

        //获取批发票打印重写的的数据
        public dynamic RequestByzd(JObject data)
        {
            ParamQuery query = ParamQuery.Instance()
                  .Select("BYZD2")
                  .From("FSEND")
                  .AndWhere("DJBH", data.Value<string>("DJBH"));
            // A null list from GetDynamicList is treated as empty, so a bill number with no FSEND
            // row returns null instead of throwing.
            var list = this.GetDynamicList(query) ?? new List<dynamic>();
            return list.Count > 0 ? list[0] : null;
        }

        //保存批发票打印的数据
        public int SaveByzd(JObject data)
        {
            int result = 0;
            Logger("批发销货单打印", () =>
            {
                string djbh = data.Value<string>("DJBH");
                string byzd2 = data.Value<string>("byzd2");
                string sql = "update FSEND set BYZD2 = @0 where DJBH = @1";
                // result holds the row count from the update, so it stays 0 when no FSEND row has
                // this DJBH.
                result = this.db.Sql(sql, byzd2, djbh).Execute();
            });
            return result;
        }

        //编辑送货通知单打印
        public int EditPrint(JObject data)
        {
            int result = 0;

            Logger("批发销货通知单打印", () =>
            {
                string djbh = data.Value<string>("djbh");
                int count = data.Value<int>("count");
                // Adds to the stored count, with null treated as 0. Example: BYZD9 null and count
                // 2 gives 2, and a later count of 1 gives 3.
                string sql = "update FSEND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = this.db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }

        //编辑批发销货通知单删除（物理删除）主表跟明细
        public dynamic EditDelete(JObject data)
        {
            int result = 0;
            Logger("批发销货通知单删除", () =>
            {
                string djbh = data.Value<string>("djbh");
                // The detail rows are deleted before the header, in one batch with a single
                // parameter used by both statements.
                string sql = "delete from FSENDMX where DJBH=@0;delete from FSEND where DJBH=@0";
                result = this.db.Sql(sql, djbh).Execute();
            });
            return result;
        }

        //编辑批发销货通知单
        public dynamic Edit(JObject data)
        {
            // The stock check runs before any write. On failure the error carries errorcode 1002
            // and the product codes that failed, each listed once.
            Tuple<bool, List<dynamic>> verifyResult = VerifyInventory(data);
            if (!verifyResult.Item1)
            {
                dynamic errorres = new ExpandoObject();
                errorres.errorcode = "1002";
                errorres.result = verifyResult.Item2;
                return GenRet.Error("存在负库存,不能保存", errorres);
            }
            // The header is matched on DJBH only. The detail settings below match a row on DJBH,
            // SPDM, GG1DM and GG2DM together, and the ignore lists name display fields such as
            // SPMC and GG1MC.
            string masterSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FSEND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,GLKWMC,GLCKMC,KWMC,PPMC'></columns>
                         </settings>";

            string detailSettings = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>FSENDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            RequestWrapper masterRequest = RequestWrapper.Instance().LoadSettingXmlString(masterSettings);
            RequestWrapper detailRequest = RequestWrapper.Instance().LoadSettingXmlString(detailSettings);

            int result = base.Edit(masterRequest, detailRequest, data);

            var ret = new { billno = data["form"].Value<string>("DJBH") };
            return GenRet.Msg(base.Msg, ret);
        }

        //批发销货单结算
        public dynamic EditJS(JObject data)
        {
            // The request gives the notice number, the values written to QDDM and DM2 of the new
            // bill, the copy mode, the maker's name and the list of chosen products.
            string djbh = data.Value<string>("djbh");
            string qddm = data.Value<string>("qddm");
            string ckdm = data.Value<string>("ckdm");
            int gentype = data.Value<int>("gentype");
            string username = data.Value<string>("username");
            dynamic spList = data.Value<dynamic>("spArr");

            string sql = "SELECT DM1 FROM dbo.FSEND WHERE DJBH = @0";
            string dm1 = this.db.Sql(sql, djbh).QuerySingle<string>();

            RequestWrapper requestObject = RequestWrapper.Instance().SetRequestData("dm1", dm1);
            // The customer's current debt, found from the notice's DM1, is stored as JE_2 of the
            // new bill.
            decimal scqk = this.GetDebtMoney(requestObject);

            // The number is reserved before any insert, and a clash ends the call with the error
            // text and nothing written.
            Tuple<bool, string> res = GetNewKey("PA3", "PFXHD");

            if (!res.Item1) return GenRet.Error(res.Item2, "");

            string PFXHDBillNo = res.Item2;

            Logger("进货订单执行", () =>
            {
                // Copies the notice header into PFXHD. BYZD3 keeps the source notice number, DM2_1
                // is fixed to '000', and every quantity and amount starts at 0 until the totals
                // update below.
                sql = @"INSERT INTO PFXHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM,  LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.FSEND WHERE DJBH = @7";
                string pfdjbh = PFXHDBillNo;
                this.db.Sql(sql, pfdjbh, GDateTime.GetDate(), qddm, ckdm, scqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();

                // gentype 0 writes the header with no detail rows, so the totals update leaves it
                // at zero.
                if (gentype == 0)
                {
                }
                else if (gentype == 1)
                {
                    //按选择插入
                    foreach (var sp in spList)
                    {
                        string spdm = sp.SPDM;
                        // Every FSENDMX row of the chosen product is copied with SL 0 and JE 0,
                        // and the notice quantity is kept in SL_1.
                        sql = @"INSERT INTO PFXHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM FSENDMX WHERE DJBH = @1 AND SPDM = @2";
                        this.db.Sql(sql, pfdjbh, djbh, spdm).Execute();
                    }
                }
                else if (gentype == 2)
                {
                    //按商品剩余数量插入
                    foreach (var sp in spList)
                    {
                        string spdm = sp.SPDM;
                        // Copies only what is left to send. Example: SL 10, SL_2 4, DJ 5 and CKJ 8
                        // give SL 6, JE 30 and BZJE 48.
                        sql = @"INSERT INTO PFXHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM FSENDMX WHERE DJBH = @1 AND SPDM = @2";
                        this.db.Sql(sql, pfdjbh, djbh, spdm).Execute();
                    }
                }

                // Header totals are summed again from the detail rows just written, with ISNULL
                // turning an empty set into 0.
                sql = @"UPDATE PFXHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM PFXHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM PFXHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM PFXHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM PFXHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM PFXHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                this.db.Sql(sql, pfdjbh).Execute();
                Msg.Set(MsgType.Success, "执行成功");
            }, (e) =>
            {
                // On an exception the database work is rolled back and the message is switched to
                // an error.
                db.Rollback();
                Msg.Set(MsgType.Error, "执行失败");
            });

            // The generated bill number is returned whether the block succeeded or failed, and Msg
            // tells the two cases apart.
            return GenRet.Msg(Msg, PFXHDBillNo);
        }

        /// <summary>
        /// 编辑前主表检查
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // A bill already marked YS = '1' is refused here, before any edit of its header.
            bool result = VerifyStatus(arg);
            if (!result)
            {
                return false;
            }
            // Existing bills keep their number and return true without calling the base hook.
            if (!arg.formIsNew)//修改
            {
                return true;
            }
            Tuple<bool, string> res = GetNewKey("FA2", "FSEND");
            if (!res.Item1)
            {
                Msg.Set(MsgType.Error, res.Item2);
                return false;
            }
            // New bills get a number built from the FSEND coding rule, and YXRQ is set from
            // GDateTime.GetDate(30).
            arg.form["DJBH"] = res.Item2;//新单号
            arg.form["YXRQ"] = GDateTime.GetDate(30);
            return base.OnBeforEditMaster(arg);
        }

        /// <summary>
        /// 编辑前明细表检查
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            if (arg.type == OptType.Add)//添加
            {
                // New rows take DJBH from arg.form, so for a new bill they get the number
                // OnBeforEditMaster wrote there.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// 处理库存与数据统计
        /// </summary>
        /// <param name="arg"></param>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            int ys = arg.form.Value<int>("YS");//已审核
            int jz = arg.form.Value<int>("JZ");//明细已入账
            // Stock and debt are posted only for a bill marked reviewed (YS 1) whose details are
            // not yet booked (JZ 0).
            if (ys == 1 && jz == 0)
            {
                this.EditSettlement(arg);
            }
        }

        /// <summary>
        /// Calls the stock procedure on the FSENDMX rows of this bill and then the customer debt
        /// procedure. Both take DM2, DM2_1 and DJBH along with the constant 1, and the returned
        /// tuple is always (true, "").
        /// </summary>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            //出库
            string sql = "EXEC P_UPDATESPKC_2 @0, @1, @2, @3, @4";
            this.db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), "FSENDMX", arg.form.Value<string>("DJBH"), 1).Execute();

            //客户欠款
            sql = "EXEC P_UPDATEPMKC_2 @0, @1, @2, @3";
            this.db.Sql(sql, arg.form.Value<string>("DM2"), arg.form.Value<string>("DM2_1"), arg.form.Value<string>("DJBH"), 1).Execute();
            return Tuple.Create<bool, string>(true, "");
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // YS is compared as the string '1', with null counted as '0'.
            string sql = "select count(1) from FSEND where DJBH = @0 and Isnull(YS,'0')='1'";
            int count = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (count > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已审核不能重复操作");
                return false;
            }
            return true;
        }

        private Tuple<bool, List<dynamic>> VerifyInventory(JObject data)
        {
            List<dynamic> res = new List<dynamic>();
            Dictionary<string, dynamic> dic = new Dictionary<string, dynamic>();

            //修改单据时 没有list 也返回true
            if(data["list"]==null)
            {
                return Tuple.Create<bool, List<dynamic>>(true, res);
            }

            string sql = "SELECT BYZD5 FROM ZXMAIN WHERE ID='5'";
            int modifybyinvoicesp = db.Sql(sql).QuerySingle<int>();
            // The check runs only when BYZD5 of ZXMAIN row '5' has bit 2 or bit 4 set. Any other
            // value passes the save unchecked.
            if (!((modifybyinvoicesp & 2) > 0 || (modifybyinvoicesp & 4) > 0))
            {
                return Tuple.Create<bool, List<dynamic>>(true, res);
            }

            sql = "SELECT isnull(FLAG17,'0') as KCVerifyFlagForFHD FROM dbo.MAIN2 WHERE ID = '0'";
            // A FLAG17 of 0 or null also skips the check, so GetInventoryOfSKU is reached only
            // with a nonzero flag.
            int kcverifyflagforfhd = db.Sql(sql).QuerySingle<int>();
            if (kcverifyflagforfhd == 0)
            {
                return Tuple.Create<bool, List<dynamic>>(true, res);
            }

            // The warehouse used for stock is the form's DM2 field. dicSPKCB caches each product's
            // stock list so that product is fetched once per save.
            string dm1 = data["form"].Value<string>("DM2");
            Dictionary<string, dynamic> dicSPKCB = new Dictionary<string, dynamic>();

            // Each property under list except "deleted" holds an array of rows. Every row is
            // checked on its own, so quantities of the same SKU in different rows are not added
            // together.
            foreach (JProperty jProperty in data["list"].Children())
            {
                if (jProperty.Name.Equals("deleted"))
                {
                    continue;
                }
                foreach (JToken row in jProperty.Value.Children())
                {
                    Tuple<bool, string> result = GetInventoryOfSKU(dicSPKCB, row, dm1, kcverifyflagforfhd);
                    if (!result.Item1)
                    {
                        string spdm = row.Value<string>("SPDM");
                        // dic keeps each failing product code to a single entry. Example: sizes S
                        // and M of product A both failing give one {spdm: A}.
                        if (!dic.Keys.Contains(spdm))
                        {
                            res.Add(new { spdm = spdm });
                            dic.Add(spdm, row);
                        }
                    }
                }
            }

            if (res.Count > 0)
            {
                return Tuple.Create<bool, List<dynamic>>(false, res);
            }
            return Tuple.Create<bool, List<dynamic>>(true, res);
        }

        /// <summary>
        /// Checks one row against stock for its product and size pair. It returns false with a
        /// message when the stock list is null or when the row's SL is more than the stock on hand.
        /// </summary>
        private Tuple<bool, string> GetInventoryOfSKU(Dictionary<string, dynamic> dicSPKCB, JToken row, string ckdm, int kcverifyflagforfhd)
        {
            var spdm = row.Value<string>("SPDM");
            var gg1dm = row.Value<string>("GG1DM");
            var gg2dm = row.Value<string>("GG2DM");
            decimal sl = row.Value<decimal>("SL");

            List<SPKCB> list = null;

            if (dicSPKCB.Keys.Contains(spdm))
            {
                list = dicSPKCB[spdm];
            }
            if (list == null)
            {
                list = (List<SPKCB>)new SPKCBService().GetInventory(ckdm, spdm);
                dicSPKCB.Add(spdm, list);
            }
            if (list == null)
            {
                string msg = string.Format("商品:{0}存在负库存", spdm);
                return Tuple.Create<bool, string>(false, msg);
            }
            decimal count;
            if (kcverifyflagforfhd == 0)
            {
                // FirstOrDefault gives 0 when no stock row matches both sizes, so any positive
                // quantity for that pair fails.
                count = list.Where(q => q.GG1DM.Equals(gg1dm) && q.GG2DM.Equals(gg2dm)).Select(q => q.SL).FirstOrDefault();
            }
            else
            {
                // A nonzero flag compares against SL_1 instead of SL. Example: SL_1 2 and a row SL
                // of 5 fails, while a row SL of 2 passes.
                count = list.Where(q => q.GG1DM.Equals(gg1dm) && q.GG2DM.Equals(gg2dm)).Select(q => q.SL_1).FirstOrDefault();
            }
            if (count < sl)
            {
                string msg = string.Format("商品:{0}存在负库存", spdm);
                return Tuple.Create<bool, string>(false, msg);
            }
            return Tuple.Create<bool, string>(true, "");
        }

        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal result = 0M;
            YSYFService service = new YSYFService();
            // dm1 is passed on as the customer code khdm, together with fzxx, and mode 1 is used.
            // GConvert turns the returned DebtMoney into a decimal.
            RequestWrapper request = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            request.SetRequestData("fzxx", data["fzxx"]);
            dynamic money = service.GetDebtMoney(request, 1);
            result = GConvert.ToDecimal(money.DebtMoney);
            return result;
        }

        /// <summary>
        /// Builds a bill number as prefix plus the next key from the table's coding rule. A result
        /// of 0 from the lookup in that table means the number is free, and any other result
        /// returns false with a duplicate-number message.
        /// </summary>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            BillCodingRuleService billCodingRuleService = new BillCodingRuleService();
            string newKey = billCodingRuleService.GetNewKey(tableName); //获取/构建 新主键
            string billno = string.Format("{0}{1}", prefix, newKey);
            // The table name is put into the SQL text directly, while the bill number goes in as a
            // parameter.
            string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            int count = this.db.Sql(sql, billno).QuerySingle<int>();
            if (count == 0)
            {
                return Tuple.Create<bool, string>(true, billno);
            }
            return Tuple.Create<bool, string>(false, string.Format("单号:{0}重复", billno));
        }
    }
}
