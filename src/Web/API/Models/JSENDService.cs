/*
 * Reads and writes goods notices kept as a JSEND header with JSENDMX detail rows, and turns a
 * notice into a new SPJHD bill. The read methods query the detail rows for a bill number (djbh)
 * and attach the customer debt fetched through YSYFService. One groups the rows by product in
 * memory; the other sums them in SQL next to quantities from SPKCB. Saving goes through base.Edit
 * and the two OnBefor overrides: the master hook rejects approved notices and numbers new ones,
 * and the detail hook stamps that number onto added rows. GetNewKey supplies checked bill numbers
 * to both the save path and the EditJS conversion.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Grady.Core;
using Grady.Data;
using Grady.Utils;

namespace API.Web.Models
{
     public class JSENDService:ServiceBase<JSEND>
     {
          #region Grid 
          /// <summary>
          /// The request must carry dm1 for the debt lookup and djbh for the goods list; the
          /// receipt and cost sections are always null.
          /// </summary>
          public object GetDetails(RequestWrapper request)
          {
               dynamic d = new ExpandoObject();
               d.MainInfo = GetDebtMoney(request);
               d.DetailsOfGoods = GetDetailsOfGoods(request);
               d.DetailsOfReceipt = null;
               d.DetailsOfCost = null;

               
               return d;
          }

          /// <summary>
          /// Loads every detail row once, then builds one OrderFirst per distinct SPDM, SPMC and
          /// ZJF with summed SL and JE; for example, rows with SL 3 and 2 for the same product give
          /// SL 5. The inner joins drop rows whose GG1DM or GG2DM has no match in GuiGe1 or GuiGe2.
          /// SL_2N is SL minus SL_2, with a null SL_2 counted as 0.
          /// </summary>
          private object GetDetailsOfGoods(RequestWrapper request)
          {
               List<OrderFirst> firstList = new List<OrderFirst>();
               var sqlGetSecond = @"select JSENDMX.DJBH, JSENDMX.MIBH, Isnull(JSENDMX.HH,0) as HH,JSENDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        JSENDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, JSENDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        JSENDMX.CKJ, JSENDMX.ZK, JSENDMX.DJ, JSENDMX.DJ_1, JSENDMX.DJ_2, JSENDMX.DJ_3,
                        JSENDMX.SL, isnull(JSENDMX.SL_1,0) AS SL_1, isnull(JSENDMX.SL_2,0) AS SL_2,(JSENDMX.SL-IsNull(JSENDMX.SL_2, 0)) as SL_2N,
                        JSENDMX.JE, JSENDMX.BZJE,
                        JSENDMX.BZ from JSENDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON JSENDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON JSENDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON JSENDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE JSENDMX.DJBH = @0 
                        Order By JSENDMX.HH,JSENDMX.SPDM,JSENDMX.GG1DM,JSENDMX.GG2DM";
               var tempList = db.Sql(sqlGetSecond, request["djbh"]).QueryMany<OrderDetails>();
               var groupList = from details in tempList
                                   group details by new {details.SPDM, details.SPMC, details.ZJF}
                                       into grouping
                                       select
                                           new {
                                               grouping.Key.SPDM,
                                               grouping.Key.SPMC,
                                               grouping.Key.ZJF,
                                               SL=grouping.Sum(details => details.SL),
                                               JE=grouping.Sum(details => details.JE)
                                           };
               foreach (var row in groupList)
               {
                    OrderFirst first = new OrderFirst()
                    {
                         SPDM = row.SPDM,
                         SPMC = row.SPMC,
                         SL = row.SL,
                         JE = row.JE,
                         ZJF = row.ZJF
                    };
                    // Groups keep the order of their first row in the SQL ORDER BY, while child
                    // rows are matched on SPDM alone and re-sorted by GG1DM then GG2DM. If one
                    // SPDM appeared with two SPMC or ZJF values, each of its groups would receive
                    // all rows of that product.
                    first.Details = tempList.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                    firstList.Add(first);
               }
               return firstList;
          }

          public object GetDetailsByGoods(RequestWrapper request)
          {
               // Sums in SQL instead: one row per product with total SL and JE. SL_1 is the SPKCB
               // sum of SL and SL_2 the sum of SL minus SL1, both for CKDM @0 and KWDM '000'. The
               // subqueries yield NULL, not 0, when SPKCB has no matching row.
               var sqlGetNum = @"SELECT DISTINCT JSENDMX.DJBH,JSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC, SUM(JSENDMX.SL) AS SL,SUM(JSENDMX.JE) AS JE,  
                        (SELECT SUM(SPKCB.SL)FROM SPKCB WHERE SPKCB.SPDM=JSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_1, (SELECT SUM(SPKCB.SL-SPKCB.SL1) FROM SPKCB 
                        WHERE SPKCB.SPDM=JSENDMX.SPDM  AND SPKCB.CKDM=@0 AND SPKCB.KWDM='000' ) AS SL_2  FROM JSENDMX,SHANGPIN  WHERE JSENDMX.SPDM=SHANGPIN.SPDM AND JSENDMX.DJBH=@1  
                        GROUP BY JSENDMX.DJBH,JSENDMX.SPDM,SHANGPIN.SPMC,SHANGPIN.DWMC
                        ";
               // Parameter order matters: ckdm binds to @0 in both subqueries and djbh to @1.
               var list = db.Sql(sqlGetNum, request["ckdm"], request["djbh"]).QueryMany<dynamic>();
               return list;
          }


          #endregion


          #region service


          /// <summary>
          /// Copies notice djbh into a new SPJHD bill. The header keeps qddm, ckdm as DM2, the
          /// customer debt as JE_2 and the source number as BYZD3. Detail rows are then copied
          /// according to gentype, and the header totals are recomputed last. The new bill number
          /// is returned with Msg, which tells the caller whether the SQL succeeded.
          /// </summary>
          public object EditJS(JObject data)
          {
               string djbh = data.Value<string>("djbh");
               string qddm = data.Value<string>("qddm");
               string ckdm = data.Value<string>("ckdm");
               int gentype = data.Value<int>("gentype");
               string username = data.Value<string>("username");
               dynamic spList = data.Value<dynamic>("spArr");
               //得到往来客户代码
               string sql = "SELECT DM1 FROM dbo.JSEND WHERE DJBH = @0";
               // DM1 of the notice is the customer code, passed on under the dm1 key that
               // GetDebtMoney reads.
               string khdm = db.Sql(sql, djbh).QuerySingle<string>();
               //得到往来客户欠款
               var request = RequestWrapper.Instance().SetRequestData("dm1", khdm);
               decimal khqk = GetDebtMoney(request);
               //生成新单号
               var ret = GetNewKey("JA3", "SPJHD");
               if(!ret.Item1)
                    return GenRet.Error(ret.Item2);
               string spjhdBillNo = ret.Item2;
               Logger("进货订单执行", () =>
               {
                    //生成采购订单
                    sql =
@"INSERT INTO SPJHD(DJBH, RQ, DJXZ, FPLX, QDDM, DM1, DM2, DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,BYZD3, SL, SL_1, SL_2, SL_3, BZSL, JE, JE_1, JE_2, JE_3, BZJE, YS, JZ, JS, SP, YXRQ, LL, ZSR, LLR, ZDR, RQ_4, BZ) 
                        SELECT @0 AS DJBH, @1 AS RQ, '0' AS DJXZ, '3' AS FPLX, @2 AS QDDM, DM1, @3 AS DM2, '000' AS DM2_1, DM4,DM5, QYDM, BYZD1, BYZD5, BYZD12, YGDM, LXDJ,DJBH AS BYZD3, 0 AS SL, 0 AS SL_1, 0 AS SL_2, 0 AS SL_3, 0 AS BZSL, 0 AS JE, 
                        0 AS JE_1, @4 AS JE_2, 0 AS JE_3, 0 AS BZJE, 0 AS YS, 0 AS JZ, 0 AS JS, 0 AS SP, YXRQ, LL, ZSR, LLR, @5 AS ZDR, @6 AS RQ_4, BZ FROM dbo.JSEND WHERE DJBH = @7";
                    // Every quantity and amount starts at 0 here; the UPDATE at the end fills them
                    // from the detail rows.
                    db.Sql(sql, spjhdBillNo, GDateTime.GetDate(), qddm, ckdm, khqk, username, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), djbh).Execute();
                    // gentype 0 writes no detail rows, so the bill keeps zero totals; any value
                    // other than 1 or 2 behaves the same.
                    if (gentype == 0)
                    {
                         
                    }
                    else if (gentype == 1)
                    { 
                         // Each spArr item's SPDM selects all JSENDMX rows of that product, so a
                         // product listed twice in spArr is copied twice.
                         foreach (var item in spList)
                         {
                              string spdm = item.SPDM;
                              // Mode 1 keeps prices but sets SL, JE and BZJE to 0 and stores the
                              // notice quantity in SL_1.
                              sql =
@"INSERT INTO SPJHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, 0 AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, 0 AS JE, 0 AS BZJE, BZ FROM JSENDMX WHERE DJBH = @1 AND SPDM = @2";
                              db.Sql(sql, spjhdBillNo, djbh, spdm).Execute();
                         }
                    }
                    else if (gentype == 2)
                    {
                         foreach (var item in spList)
                         {
                              string spdm = item.SPDM;
                              // Mode 2 takes the outstanding quantity: with SL 10, SL_2 4, DJ 5
                              // and CKJ 8 the row gets SL 6, JE 30 and BZJE 48, while SL_1 keeps
                              // 10.
                              sql =
@"INSERT INTO SPJHDMX(DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, SL, SL_1, SL_2, BYZD12, CKJ, ZK, DJ, JE, BZJE, BZ)
                            SELECT @0 AS DJBH, MIBH, HH, BYZD1, SPDM, GG1DM, GG2DM, (IsNull(SL, 0) - IsNull(SL_2, 0)) AS SL, IsNull(SL, 0) AS SL_1, 0 AS SL_2,
                            BYZD12, CKJ, ZK, DJ, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * DJ) AS JE, ((IsNull(SL, 0) - IsNull(SL_2, 0)) * CKJ) AS BZJE, BZ FROM JSENDMX WHERE DJBH = @1 AND SPDM = @2";
                              db.Sql(sql, spjhdBillNo, djbh, spdm).Execute();
                         }
                    }
                    //统计单据
                    sql = @"UPDATE SPJHD SET SL=(SELECT ISNULL(SUM(SL), 0) FROM SPJHDMX WHERE DJBH = @0),
                         SL_1=(SELECT ISNULL(SUM(SL_1), 0) FROM SPJHDMX WHERE DJBH = @0),
                         SL_2=(SELECT ISNULL(SUM(SL_2), 0) FROM SPJHDMX WHERE DJBH = @0),
                         JE=(SELECT ISNULL(SUM(JE), 0) FROM SPJHDMX WHERE DJBH = @0),
                         BZJE=(SELECT ISNULL(SUM(BZJE), 0) FROM SPJHDMX WHERE DJBH = @0) 
                         WHERE DJBH = @0";
                    db.Sql(sql, spjhdBillNo).Execute();
                    Msg.Set(MsgType.Success, "执行成功");
               }, (e) =>
               {
                    // On an exception the database work is rolled back and only the error message
                    // is set.
                    db.Rollback();
                    Msg.Set(MsgType.Error, "执行失败");
               }, null);
               return GenRet.Msg(Msg, spjhdBillNo);
          }

          /// <summary>
          /// Deletes the detail rows before the header in one batch and returns the count from
          /// Execute. result stays 0 if the delegate never reaches Execute.
          /// </summary>
          public int EditDelete(JObject data)
          {
               int result = 0;
               Logger("商品进货通知单删除", () =>
               {
                    var djbh = data.Value<string>("djbh");
                    string sql = "delete from JSENDMX where DJBH=@0;delete from JSEND where DJBH=@0";
                    result = db.Sql(sql, djbh).Execute();
               });
               return result;
          }
          /// <summary>
          /// Adds count to BYZD9, treating a null BYZD9 as 0; for example, BYZD9 2 and count 3 give
          /// 5.
          /// </summary>
          public int EditPrint(JObject data)
          {
               int result = 0;
               Logger("进货通知单打印", () =>
               {
                    var djbh = data.Value<string>("djbh");
                    var printCount = data.Value<int>("count");
                    string sql = "update JSEND set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                    result = db.Sql(sql, printCount, djbh).Execute();
               });
               return result;
          }

         /// <summary>
         /// Master rows are matched by DJBH, and detail rows by DJBH, SPDM, GG1DM and GG2DM
         /// together, so those four values identify a line. The ignored detail columns ZJF, SPMC,
         /// GG1MC and GG2MC are the ones the read query takes from SHANGPIN and the GuiGe tables
         /// rather than from JSENDMX.
         /// </summary>
         public object Edit(JObject data)
          {
              string xmlMaster = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JSEND</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";
              string xmlDetail = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>JSENDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
              RequestWrapper reqMaster = RequestWrapper.Instance().LoadSettingXmlString(xmlMaster);
              RequestWrapper reqDetail = RequestWrapper.Instance().LoadSettingXmlString(xmlDetail);
              var ret = base.Edit(reqMaster, reqDetail, data);
              // The response echoes the DJBH from the posted form.
              var form = new { key = data["form"].Value<string>("DJBH") };
               return GenRet.Msg(Msg, form);
         }

          /// <summary>
          /// Returning false with Msg set is how this hook reports failure; the approval check runs
          /// for new and existing notices alike.
          /// </summary>
          protected override bool OnBeforEditMaster(EditEventArgs arg)
          {
               ///在修改 状态为已审核 的订单时，直接失败
               var pass = this.VerifyStatus(arg);
               if (!pass)
                    return false;
               // An existing notice keeps its number and skips the base hook.
               if (!arg.formIsNew)///非新增状态下不作处理
                    return true;
               var ret = this.GetNewKey("JA2", "JSEND");
               if (!ret.Item1)
               {
                    Msg.Set(MsgType.Error, ret.Item2);
                    return false;
               }
               // A new notice gets the JA2 number and a YXRQ from GDateTime.GetDate(30) before the
               // base hook runs.
               arg.form["DJBH"] = ret.Item2;
               arg.form["YXRQ"] = GDateTime.GetDate(30);
               return base.OnBeforEditMaster(arg);
          }
         protected override bool OnBeforEditDetail(EditEventArgs arg)
          {
               /// 单号 新增时，自动填充
               if (arg.type == OptType.Add)
               {
                    // Only added rows get DJBH copied from the form; other row types go to the
                    // base hook unchanged.
                    arg.row["DJBH"] = arg.form.Value<string>("DJBH");
               }
               return base.OnBeforEditDetail(arg);
          }


          #endregion

          #region utils

          //新健新单号
          private Tuple<bool, string> GetNewKey(string prefix, string tableName)
          {
               // The prefix is joined to the number BillCodingRuleService gives for the table; for
               // example, JA3 plus 000123 gives JA3000123. The code treats a result of 0 from the
               // existence query as a free number.
               var oldNo = new BillCodingRuleService().GetNewKey(tableName);
               string newNo = string.Format("{0}{1}", prefix, oldNo);
               string sql = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
               int exist = db.Sql(sql, newNo).QuerySingle<int>();
               if (exist==0)
                    return Tuple.Create(true, newNo);
               else
                    return Tuple.Create(false, string.Format("单号:{0}重复", newNo));
          }
          
          private bool VerifyStatus(EditEventArgs arg)
          {
               // A notice counts as approved when YS is '1'; a null YS is treated as '0'.
               string sql = "select count(1) from JSEND where DJBH = @0 and Isnull(YS,'0')='1'";
               var exist = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
               if (exist>0)
               {
                    Msg.Set(MsgType.Error, "对不起,该单据已审核不能重复操作");
                    return false;
               }
               else
                    return true;
          }
          private decimal GetDebtMoney(RequestWrapper data)
          {
               decimal debtMoney = default(decimal);
               YSYFService ysyf = new YSYFService();
               // The customer code is re-keyed from dm1 to khdm, the key YSYFService is given.
               RequestWrapper req = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
               // Passes 0 as the second argument and converts the returned DebtMoney to decimal.
               var result = ysyf.GetDebtMoney(req, 0);
               debtMoney = GConvert.ToDecimal(result.DebtMoney);
               return debtMoney;
          }
          #endregion




          
     }
}
