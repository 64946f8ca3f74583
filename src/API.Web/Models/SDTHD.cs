/*
 * Reads and saves one SDTHD record with its item lines (SDTHDMX), receipt lines (SDTHD_SK) and
 * cost lines (SDTHD_FY), and posts a settlement when the saved form has YS set. On the read side,
 * GetDetails and GetBillInfo put together a debt amount, grouped item lines and the receipt and
 * cost lists. On the write side, the public Edit builds four RequestWrappers from XML settings and
 * hands them, with the JSON payload, to the private Edit, which runs every write inside one db
 * transaction. The base-class hooks overridden here block records already settled, assign a new
 * DJBH, stamp it onto inserted item rows and call EditSettlement. That settlement writes to many
 * linked tables through the shared db and reports errors through Msg.
 */
using Grady.Core;
using Grady.Data;
using Grady.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace API.Web.Models
{
    /// <summary>
    /// Members used below but not declared in this class (db, Msg, Logger, GetDynamic,
    /// GetDynamicList, BuilderParse, OnBeforEdit and the other hooks) are inherited from
    /// ServiceBase&lt;SDTHD&gt; or its bases.
    /// </summary>
    public class SDTHDService : ServiceBase<SDTHD>
    {
        #region 配货单详情
        /// <summary>
        /// 配货单详情
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetDetails(RequestWrapper request)
        {
            // Each part is read from the same request. MainInfo takes "dm1" and "fzxx", and holds
            // only the decimal debt amount, not the master row. The three lists are filtered by
            // "djbh".
            dynamic result = new ExpandoObject();
            //主单
            result.MainInfo = GetDebtMoney(request);
            //商品明细
            result.DetailsOfGoods = GetDetailsOfGoods(request);
            //收款明细
            result.DetailsOfReceipt = GetDetailsOfReceipt(request);
            //支出明细
            result.DetailsOfCost = GetDetailsOfCost(request);
            return result;
        }
        /// <summary>
        /// 欠款金额
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            decimal result = default(decimal);
            //欠款金额
            var ysyfService = new YSYFService();
            // The request key "dm1" is copied into a fresh wrapper as "khdm", because
            // YSYFService.GetDebtMoney reads that name; the literal 1 is passed unchanged. The
            // JObject overload further down does the same work but reads DM1 and FZXX from
            // data["form"].
            var requestRf1 = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            requestRf1.SetRequestData("fzxx", data["fzxx"]);
            var debtMoneyRf1 = ysyfService.GetDebtMoney(requestRf1, 1);
            result = GConvert.ToDecimal(debtMoneyRf1.DebtMoney);
            return result;
        }

        /// <summary>
        /// 配货单主档查询
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic GetBillInfo(RequestWrapper request)
        {
            // CANGKU and KEHU are inner joins, so a record whose DM2 or DM1 has no matching row
            // returns nothing at all. YUANGONG is a left join, so a missing or unmatched YGDM
            // still returns the record, with YGMC null.
            string master_xml = @"<settings>
                                <select>
                                    A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, A.SL, A.JE, A.BZ
                                </select>
                                <from>
                                    dbo.SDTHD A 
                                    inner join CANGKU on A.DM2 = CANGKU.CKDM 
                                    inner join KEHU on A.DM1 = KEHU.KHDM 
                                    left join YUANGONG  on A.YGDM = YUANGONG.YGDM 
                                </from>
                                <where defaultIgnoreEmpty='false'>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                            </settings>";
            // The three inner joins drop any line whose SPDM, GG1DM or GG2DM has no matching row
            // in SHANGPIN, GuiGe1 or GuiGe2. Rows are ordered by HH first and then by the three
            // codes.
            string detail_xml =
                        @"<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>
                               <select>
                                    A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,
                                    A.CKJ, A.ZK, A.DJ, A.SL, A.JE, A.BZ
                               </select>
                                <from>
                                    SDTHDMX A
                                    INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM 
                                    INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM 
                                    INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM 
                                </from>
                                <where>
                                    <field name='A.djbh' cp='equal'></field>
                                </where>
                        </settings>";
            // Both settings are loaded onto the same request, so the master and detail queries
            // filter on the same djbh value. Each ToParamQuery must be called right after its own
            // LoadSettingXmlString, before the next settings are loaded.
            request.LoadSettingXmlString(master_xml);
            ParamQuery query = request.ToParamQuery();
            var masterInfo = GetDynamic(query);
            request.LoadSettingXmlString(detail_xml);
            query = request.ToParamQuery();
            var detailInfo = GetDynamicList(query);

            var data = new
            {
                masterInfo,
                detailInfo
            };

            // masterInfo is the single row from GetDynamic and detailInfo is the list from
            // GetDynamicList, wrapped together under one success label.
            return GenRet.Success("配货单信息", data);
        }
        /// <summary>
        /// 商品明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private dynamic GetDetailsOfGoods(RequestWrapper request)
        {
            var result = new List<OrderFirst>();
            // The single positional parameter @0 is bound to request["djbh"]. Isnull turns null
            // HH, SL_1 and SL_2 into 0 before they reach OrderDetails. NOLOCK is applied to
            // SDTHDMX only.
            var query = @"select SDTHDMX.DJBH, SDTHDMX.MIBH, Isnull(SDTHDMX.HH,0) as HH,SDTHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        SDTHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, SDTHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        SDTHDMX.CKJ, SDTHDMX.ZK, SDTHDMX.DJ, SDTHDMX.DJ_1, SDTHDMX.DJ_2, SDTHDMX.DJ_3,
                        SDTHDMX.SL, isnull(SDTHDMX.SL_1,0) AS SL_1, isnull(SDTHDMX.SL_2,0) AS SL_2, SDTHDMX.JE, SDTHDMX.BZJE,
                        SDTHDMX.BZ from SDTHDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON SDTHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON SDTHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON SDTHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE SDTHDMX.DJBH = @0 
                        Order By SDTHDMX.HH,SDTHDMX.SPDM,SDTHDMX.GG1DM,SDTHDMX.GG2DM";

            // QueryMany maps each result column onto the OrderDetails property of the same name,
            // and the list is used twice: once for grouping, once for filling each group's
            // Details.
            List<OrderDetails> orderDetails = db.Sql(query, request["djbh"]).QueryMany<OrderDetails>();
            //梳理出
            var groupDetails = from details1 in orderDetails
                               group details1 by new { details1.SPDM, details1.SPMC, details1.ZJF } into grouping
                               select new
                               {
                                   // Lines are grouped by SPDM, SPMC and ZJF, with SL and JE
                                   // summed. For example, item A in two sizes with (SL 2, JE 20)
                                   // and (SL 3, JE 30) becomes one row: A, SL 5, JE 50.
                                   row = new
                                   {
                                       grouping.Key.SPDM,
                                       grouping.Key.SPMC,
                                       grouping.Key.ZJF,
                                       SL = grouping.Sum(details => details.SL),
                                       JE = grouping.Sum(details => details.JE)
                                   }
                               };
            // LINQ grouping keeps the order in which each key first appears, so the goods are
            // listed in the HH order returned by the SQL.
            foreach (var g in groupDetails)
            {
                var row = g.row;
                // Details are then taken from all lines with the same SPDM and re-sorted by GG1DM
                // and GG2DM alone, so within a good the HH order from the query is not kept.
                var first = new OrderFirst
                {
                    SPDM = row.SPDM,
                    SPMC = row.SPMC,
                    SL = row.SL,
                    JE = row.JE,
                    ZJF = row.ZJF
                };
                //将相同的商品明细加载到器子目录中
                first.Details = orderDetails.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                result.Add(first);
            }

            // When the record has no lines, this is an empty List<OrderFirst>, not null.
            return result;
        }
        /// <summary>
        /// 收款明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private dynamic GetDetailsOfReceipt(RequestWrapper request)
        {
            //收款明细
            ParamQuery query = ParamQuery.Instance().Select("DJBH,MXBH,SKZH,SKJE")
                                                    .From("SDTHD_SK")
                                                    .AndWhere("DJBH", request["djbh"])
                                                    .OrderBy("MXBH Asc");
            // Receipt lines come back in MXBH order for this djbh.
            var details = GetDynamicList(query);
            // A null from GetDynamicList is replaced with an empty list, so the caller always gets
            // a list to serialize.
            if (details == null) details = new List<dynamic>();
            return details;
        }

        /// <summary>
        /// Works the same way as GetDetailsOfReceipt, but reads KMDM and JE from SDTHD_FY.
        /// </summary>
        private dynamic GetDetailsOfCost(RequestWrapper request)
        {
            //支出明细
            ParamQuery query = ParamQuery.Instance().Select("DJBH,MXBH,KMDM,JE")
                                                    .From("SDTHD_FY")
                                                    .AndWhere("DJBH", request["djbh"])
                                                    .OrderBy("MXBH Asc");
            var details = GetDynamicList(query);
            if (details == null) details = new List<dynamic>();
            return details;
        }

        #endregion

        #region 配货单主体编辑
        /// <summary>
        /// 编辑删除
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditDelete(JObject data)
        {
            int result = 0;
            // The four deletes are sent as one batch, child tables first and SDTHD last. result
            // stays 0 unless the action reaches the Execute call, and otherwise holds whatever
            // Execute reports for the batch.
            Logger("商店配货单删除", () =>
            {
                string djbh = data.Value<String>("djbh");
                var sql = "delete from SDTHDMX where djbh=@0;" +
                          "delete from SDTHD_FY where djbh=@0;" +
                          "delete from SDTHD_SK where djbh=@0;" +
                          "delete from SDTHD where djbh=@0";
                result = db.Sql(sql, djbh).Execute();
            });
            return result;
        }
        /// <summary>
        /// 编辑打印
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int EditPrint(JObject data)
        {
            int result = 0;
            Logger("商店配货单打印", () =>
            {
                string djbh = data.Value<string>("djbh");//打印单号
                // Value<int> on a missing "count" key gives 0, so such a call adds nothing.
                int count = data.Value<int>("count"); //本次打印张数
                // Isnull treats a never-printed record as 0. For example, BYZD9 null with count 2
                // gives 2, and a later count of 3 gives 5.
                var sql = "update SDTHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";
                result = db.Sql(sql, count, djbh).Execute();
            });
            return result;
        }
        /// <summary>
        /// 编辑配货单
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dynamic Edit(JObject data)
        {
            // The select of "top 1 1" keyed on DJBH lets the private Edit test whether the record
            // already exists. The same wrapper is then used to insert or update SDTHD, with
            // BillType and PPMC listed in the columns ignore setting.
            string formSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDTHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,PPMC'></columns>
                         </settings>";

            // Updates and deletes of item lines match on all four of DJBH, SPDM, GG1DM and GG2DM.
            // The ignored columns are the display fields that GetDetailsOfGoods adds through
            // joins.
            string listSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDTHDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";

            // Receipt rows are keyed by DJBH plus MXBH compared as a number. In practice these
            // wrappers are only used for inserts, after the private Edit clears the old rows.
            string receiptSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDTHD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            // Cost rows use the same DJBH and MXBH key layout as receipt rows, on SDTHD_FY.
            string costSettingXml = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>SDTHD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            // Each wrapper carries its own settings and is filled with row data inside the private
            // Edit, one row at a time.
            RequestWrapper formWrapper = RequestWrapper.Instance().LoadSettingXmlString(formSettingXml);
            RequestWrapper listWrapper = RequestWrapper.Instance().LoadSettingXmlString(listSettingXml);
            RequestWrapper receiptWrapper = RequestWrapper.Instance().LoadSettingXmlString(receiptSettingXml);
            RequestWrapper costWrapper = RequestWrapper.Instance().LoadSettingXmlString(costSettingXml);

            var rt = Edit(formWrapper, listWrapper, receiptWrapper, costWrapper, data);
            // data["form"] is the same JToken that OnBeforEditMaster writes the generated key
            // into, so for a new record the response returns the new DJBH. The debt amount is read
            // again after the save.
            var result = new
            {
                DJBH = data["form"].Value<string>("DJBH"),
                DebtMoney = GetDebtMoney(data)
            };
            // Msg has been set by the private Edit or by a hook, to success, the save error, or a
            // specific rejection such as a settled record or a duplicate key.
            return GenRet.Msg(Msg, result);
        }

        /// <summary>
        ///  编辑之前
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            //检查状态是否正常
            bool flag_verify_status = VerifyStatus(arg);
            // Both new and existing forms pass this settled check first. Only new forms go on to
            // get a generated key.
            if (!flag_verify_status) return false;
            //生成新的编码
            if (!arg.formIsNew) return true;
            // New keys are the prefix "PA6" followed by the coding service's next value for SDTHD.
            var tuple = GetNewKey("PA6", "SDTHD");
            if (!tuple.Item1)
            {
                Msg.Set(MsgType.Error, tuple.Item2);
                return false;
            }

            // The key is written into arg.form before the private Edit calls SetRequestData and
            // inserts. Because arg.form is data["form"], the later item, receipt and cost rows
            // also read this key.
            arg.form["DJBH"] = tuple.Item2;
            return base.OnBeforEditMaster(arg);
        }
        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            // Only inserted rows need the master key stamped on them. Updated and deleted rows
            // must already carry the DJBH that the list wrapper matches on.
            if (arg.type == OptType.Insert)
            {
                //明细添加主键
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }
        /// <summary>
        /// 结算
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            //是否结算
            var ys = arg.form.Value<int>("YS");
            // A missing YS gives 0 through Value<int>, so the save finishes without settlement.
            // This runs after the master and lines have been written, so EditSettlement reads them
            // from the database.
            if (ys == 0) return;
            var tuple = EditSettlement(arg);
            if (!tuple.Item1)
            {
                // Throwing here stops the private Edit before its commit. The error delegate given
                // to Logger there rolls back and sets the save-error message.
                throw new Exception(tuple.Item2);
            }
        }
        /// <summary>
        /// 获取欠款金额
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private decimal GetDebtMoney(JObject data)
        {
            decimal result = default(decimal);
            //欠款金额
            var ysyfService = new YSYFService();
            var requestRf1 = RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("DM1"));
            requestRf1.SetRequestData("fzxx", data["form"].Value<string>("FZXX"));
            var debtMoneyRf1 = ysyfService.GetDebtMoney(requestRf1, 1);
            result = GConvert.ToDecimal(debtMoneyRf1.DebtMoney);
            return result;
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool VerifyStatus(EditEventArgs arg)
        {
            //检查单据是否结算
            var sql = "select count(1) from SDTHD where DJBH = @0 and Isnull(YS,'0')='1'";
            // Isnull maps a null YS to '0', so only a stored YS of '1' counts as settled. A new
            // form, whose DJBH has no row yet, gives 0 and passes.
            var exist = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<int>();
            if (exist > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已结算不能重复操作");
                return false;
            }
            return true;
        }
        /// <summary>
        /// 产生新编码
        /// </summary>
        /// <param name="prefix">单据前缀</param>
        /// <param name="tableName">表名称</param>
        /// <returns></returns>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            var service = new BillCodingRuleService();
            string newDJBH = service.GetNewKey(tableName);
            // For example, prefix "CA1" and a coding value of "000125" give "CA1000125".
            string key = string.Format("{0}{1}", prefix, newDJBH);
            string checkRepeat = string.Format("select top 1 1 from {0} where DJBH = @0", tableName);
            // A result of 0 is taken to mean no row holds that key. Any other result makes the
            // method return false with a message naming the duplicate, which callers turn into Msg
            // or an early return.
            var repeat = db.Sql(checkRepeat, key).QuerySingle<int>();
            if (repeat == 0) return Tuple.Create(true, key);
            return Tuple.Create(false, string.Format("单号:{0}重复", key));
        }
        /// <summary>
        /// 修改配货单
        /// </summary>
        /// <param name="formWrapper">主单表单包装</param>
        /// <param name="listWrapper">商品表单包装</param>
        /// <param name="receiptWrapper">收款表单包装</param>
        /// <param name="costWrapper">费用表单包装</param>
        /// <param name="data"></param>
        /// <returns>受影响行数</returns>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper, RequestWrapper costWrapper, JObject data)
        {//0: insert,1: update,2: delete
            // The payload's list object groups rows under property names. These two maps turn each
            // name into the OptType handed to the hooks and into the builder call that runs for a
            // row.
            Dictionary<string, OptType> types = new Dictionary<string, OptType>
            {
                {"deleted", OptType.Delete},
                {"updated", OptType.Update},
                {"inserted", OptType.Insert}
            };

            Dictionary<string, Func<RequestWrapper, int>> handles = new Dictionary<string, Func<RequestWrapper, int>>
            {
                {"deleted", x => BuilderParse(x.ToParamDelete()).Execute()},
                {"updated", x => BuilderParse(x.ToParamUpdate()).Execute()},
                {"inserted", x => BuilderParse(x.ToParamInsert()).Execute()},
            };

            int rowsAffected = 0;
            // The second delegate is the error path: it rolls back the transaction and sets the
            // save-error message.
            Logger("编辑记录", () =>
            {
                // The transaction is opened before the first read, so the master, item lines,
                // receipts, costs and every settlement statement commit or roll back together.
                db.UseTransaction(true);
                EditEventArgs editArgs = new EditEventArgs()
                {
                    db = db,
                    form = data["form"],
                    list = data["list"]
                };

                if (data["form"] != null && formWrapper != null)
                {
                    editArgs.wrapper = formWrapper;
                    // GetDynamic looks up the existing record by the form's DJBH. When it finds
                    // none, a plain JObject placeholder is used instead, and that placeholder is
                    // what the type test below treats as "new".
                    editArgs.formOld = GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery()) ?? new JObject();

                    bool verify = OnBeforEdit(editArgs);
                    // Returning here exits the action with rowsAffected 0, so there is no commit
                    // and no success message.
                    if (!verify) return;
                    if (editArgs.formOld.GetType() == typeof(JObject))
                    {
                        editArgs.formIsNew = true;
                    }

                    verify = OnBeforEditMaster(editArgs);
                    if (!verify) return;
                    // The form is loaded again after OnBeforEditMaster, so the generated DJBH and
                    // any other hook changes reach the insert or update.
                    formWrapper.SetRequestData(editArgs.form);
                    if (editArgs.formIsNew) rowsAffected = BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else rowsAffected = BuilderParse(formWrapper.ToParamUpdate()).Execute();
                    editArgs.executeValue = rowsAffected;
                    OnAfterEditMaster(editArgs);
                    // For an existing record, every stored column that the client left out of the
                    // form is copied in, with null becoming an empty string. This lets the hooks
                    // and EditSettlement read values such as DM1 or JE that were not resent.
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof(JObject))
                        EachHelper.EachObjectProperty(editArgs.formOld, (i, name, value) =>
                        {
                            if (editArgs.form[name] == null) editArgs.form[name] = JToken.FromObject(value ?? String.Empty);
                        });
                }


                if (data["list"] != null && listWrapper != null)
                {
                    editArgs.wrapper = listWrapper;
                    // Properties other than deleted, updated and inserted are skipped. The groups
                    // are processed in the order they appear in the payload.
                    foreach (JProperty ele in data["list"].Children())
                    {
                        if (!handles.ContainsKey(ele.Name)) continue;
                        foreach (JToken row in ele.Value.Children())
                        {
                            editArgs.row = row;
                            editArgs.type = types[ele.Name];
                            bool verify = OnBeforEditDetail(editArgs);
                            // A row refused by the hook is skipped alone, and the remaining rows
                            // are still written.
                            if (!verify) continue;
                            editArgs.executeValue = handles[ele.Name](listWrapper.SetRequestData(row));
                            rowsAffected += (int)editArgs.executeValue;
                            OnAfterEditDetail(editArgs);
                        }
                    }
                }

                if (data["receipt"] != null && receiptWrapper != null)
                {
                    // Receipts are replaced, not merged: all stored rows for the DJBH are deleted
                    // and the payload's rows are inserted with DJBH stamped on them. An empty
                    // array leaves none. These inserts do not add to rowsAffected.
                    ParamDelete delSql = ParamDelete.Instance().From("SDTHD_SK").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(delSql).Execute();
                    foreach (JToken row in data["receipt"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }

                if (data["cost"] != null && costWrapper != null)
                {
                    // Cost lines follow the same delete-then-insert replacement as receipts, on
                    // SDTHD_FY.
                    ParamDelete delSql = ParamDelete.Instance().From("SDTHD_FY").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(delSql).Execute();
                    foreach (JToken row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }


                editArgs.executeValue = rowsAffected;
                editArgs.wrapper = formWrapper;
                // OnAfterEdit runs inside the still-open transaction, so a settlement failure
                // rolls back the whole save as well.
                OnAfterEdit(editArgs);


                // Only master and item-line writes are counted, so a save that changes only
                // receipts or costs does not reach this commit.
                if (rowsAffected > 0)
                {
                    db.Commit();
                    Msg.Set(MsgType.Success, APP.MSG_SAVE_SUCCESS);
                }
            }, (e) =>
            {
                db.Rollback();
                Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });
            return rowsAffected;
        }

        /// <summary>
        /// 结算
        /// </summary>
        /// <param name="arg">编辑参数</param>
        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {
            // This text is reused as the BZ value of every XHJSD, XHFYD and XHSKD record created
            // below.
            string cs = String.Format("由配货出库单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));
            string sql = "EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4";
            // Every statement from here on reads SDTHD and SDTHDMX as already written by the
            // private Edit in the same transaction.
            db.Sql(sql, arg.form.Value<string>("DM2"), "000", "SDTHDMX", arg.form.Value<string>("DJBH"), 1).Execute();
            // For the PTSND record named by SDTHD.BYZD3, each line's SL_2 is raised by the
            // matching SDTHDMX SL, matched on SPDM, GG1DM and GG2DM, and the header SL_2 by
            // SDTHD.SL. For example, SL_2 4 plus SL 3 gives 7.
            sql = @"update PTSNDMX set SL_2 = SD.SL+DD.SL_2 from SDTHD as SM, SDTHDMX as SD, PTSND as DM, PTSNDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update PTSND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SDTHD as SM, PTSND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();
            // JS must be set before SP. Both statements skip rows where SP is already '1', so
            // running the SP update first would stop JS from being set.
            sql = "update PTSND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from SDTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            sql = "update PTSND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from SDTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            // The same SL_2 roll-up is done for the PTSQD record named by SDTHD.LXDJ.
            sql = @"update PTSQDMX set SL_2 = SD.SL+DD.SL_2 from SDTHD as SM, SDTHDMX as SD, PTSQD as DM, PTSQDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update PTSQD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from SDTHD as SM, PTSQD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();
            // PTSQD is closed only when no line still has SL - SL_3 > SL_2. For example, SL 10,
            // SL_3 2 and SL_2 8 closes it, while SL_2 7 keeps it open. As with PTSND, JS must come
            // before SP.
            sql = @"update PTSQD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from SDTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from PTSQDMX where DJBH=PTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            sql = @"update PTSQD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from SDTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from PTSQDMX where DJBH=PTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            // With SSJE 0 only the SH and YS fields are set. Otherwise the JZ fields are set as
            // well, and SHRQ and SHR are used for both sets.
            if (arg.form.Value<decimal>("SSJE") == 0)
            {
                sql = "update SDTHD set SH='1',YS='1',SHRQ=@1,SHR=@2 where DJBH=@0";
            }
            else
            {
                sql = "update SDTHD set SH='1',YS='1',SHRQ=@1,SHR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            }
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
            //把商品资料的最后一次交易日期刷新为当前交易日期
            sql = "EXEC P_UPDATEEXCHANGE_1 @0,'2','1'";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();
            //消化门店业务进货单
            string DJBH_RF2 = "";
            // A missing or zero JE skips the XHJSD record, and DJBH_RF2 stays "". Later steps test
            // that empty string to decide whether to link to it.
            if (arg.form.Value<decimal>("JE") != 0)
            {
                //获取订单号
                var keyRf2 = GetNewKey("CA8", "XHJSD");
                // The failed tuple goes back to OnAfterEdit, which throws it.
                if (!keyRf2.Item1) return keyRf2;
                DJBH_RF2 = keyRf2.Item2;
                // Parameters: @0 the new key, @1 SHRQ, @2 the source DJBH, @3 SHR, @4 the current
                // date, @5 the remark. DM4 is looked up through FHLX and FPLX and falls back to
                // '000'.
                sql = @"INSERT INTO XHJSD(DJBH,RQ,YDJH,QDDM,YGDM,DM1,DM4,SL,JE,JE_2,JE_3,JZ,JS,ZDR,RQ_1,RQ_2,RQ_4,DM3_1,BZJE,FZXX,BZ) 
	                    SELECT @0 AS DJBH,@1 AS RQ,@2 AS YDJH,SDTHD.QDDM,SDTHD.YGDM,SDTHD.DM1,ISNULL((SELECT ISNULL(FHLX.FPLX,'000') FROM FHLX,FPLX WHERE FHLX.FPLX=FPLX.LXDM AND FHLX.LXDM=SDTHD.DM4),'000') AS DM4,
                        SDTHD.SL,SDTHD.JE,SDTHD.JE as JE_2,SDTHD.JE as JE_3,'0' AS JZ,'0' AS JS,@3 AS ZDR,SDTHD.RQ AS RQ_1,SDTHD.RQ AS RQ_2,@4 AS RQ_4,
                        SDTHD.BYZD7 AS DM3_1,SDTHD.JE_3 AS BZJE,FZXX,@5 AS BZ 
                        FROM SDTHD WHERE DJBH=@2";
                db.Sql(sql, DJBH_RF2, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), cs).Execute();
                // One row is written per SPDM. ZK is sum(SL*DJ)/sum(SL*CKJ), with null prices read
                // as 1, or 1 when the denominator is 0. For example, (SL 2, DJ 80, CKJ 100) and
                // (SL 1, DJ 90, CKJ 100) give 250/300, about 0.833.
                sql = @"INSERT INTO XHJSDMP(DJBH,DJXZ,LXDJ,RQ,SPDM,SL,JE,JE_2,JE_3,BYZD3,ZK) 
	                    SELECT @0 AS DJBH,'0' AS DJXZ,SDTHD.DJBH AS LXDJ,SDTHD.RQ,SDTHDMX.SPDM,SUM(SDTHDMX.SL) AS SL,SUM(SDTHDMX.JE) AS JE,SUM(SDTHDMX.JE) AS JE_2,SUM(SDTHDMX.JE) AS JE_3,SDTHD.DM4 AS BYZD3,
	                    CASE WHEN SUM(ISNULL(SDTHDMX.SL,0)*ISNULL(SDTHDMX.CKJ,1)) <> '0' THEN  SUM(ISNULL(SDTHDMX.SL,0)*ISNULL(SDTHDMX.DJ,1))/SUM(ISNULL(SDTHDMX.SL,0)*ISNULL(SDTHDMX.CKJ,1)) ELSE 1 END AS ZK 
                        FROM SDTHD,SDTHDMX WHERE SDTHD.DJBH=SDTHDMX.DJBH AND SDTHD.DJBH=@1 
	                    GROUP BY SDTHD.DJBH,SDTHD.RQ,SDTHDMX.SPDM,SDTHD.DM4";
                db.Sql(sql, DJBH_RF2, arg.form.Value<string>("DJBH")).Execute();
                // MIBH is copied from MXBH for this key's rows only.
                sql = "UPDATE XHJSDMP SET MIBH=MXBH WHERE DJBH=@0";
                db.Sql(sql, DJBH_RF2).Execute();
                //与流水账关联
                sql = "EXEC P_UPDATEDJLSZ_1 @0,@1,@2";
                db.Sql(sql, "SDTHD", arg.form.Value<string>("DJBH"), DJBH_RF2).Execute();
                //进货单的记账
                sql = "update XHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                db.Sql(sql, DJBH_RF2, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
                //更新往来单位
                sql = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // JE is passed negated here. The SSJE paths further down pass SSJE positive or
                // negated depending on check.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("JE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                //进货单单据流水账关联应付应收
                sql = "EXEC P_UPDATEDJLSZ_2 @0,@1";
                db.Sql(sql, DJBH_RF2, arg.form.Value<string>("DJBH")).Execute();
                //进货单结算单更新应付往来类型
                sql = "EXEC P_UPDATEEXCHANGE_FI @0";
                db.Sql(sql, DJBH_RF2).Execute();
            }
            string DJBH_TZD = "";
            if (arg.form.Value<decimal>("ZRJE") != 0)
            {
                sql = "EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                // ZRJE is passed negated. The YSTZD key created by the procedure is then found by
                // YDJH equal to the source DJBH.
                db.Sql(sql, arg.form.Value<string>("DJBH"), "SDTHD", arg.form.Value<string>("DM1"), arg.form.Value<decimal>("ZRJE") * (-1), arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();
                sql = "select DJBH from YSTZD where YDJH=@0";
                DJBH_TZD = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<string>();
            }
            //消化往来费用
            string DJBH_RK1 = "";
            // FYJE nonzero creates an XHFYD record with FFXZ '1' and LXDJ set to DJBH_RF2, which
            // is "" when JE was 0. Its lines are copied from SDTHD_FY.
            if (arg.form.Value<decimal>("FYJE") != 0)
            {
                //获取订单号
                var keyRk = GetNewKey("CA7", "XHFYD");
                if (!keyRk.Item1) return keyRk;
                DJBH_RK1 = keyRk.Item2;
                sql = @"insert into XHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,FZXX,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QDDM,DM1 AS DM2,'000' AS DM4,0 AS BYZD13,'1' AS FFXZ,YGDM,0 AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,FZXX,@5 AS BZ from SDTHD where DJBH=@6";
                db.Sql(sql, DJBH_RK1, arg.form.Value<string>("SHRQ"), DJBH_RF2, arg.form.Value<string>("SHR"), GDateTime.GetDate(), cs, arg.form.Value<string>("DJBH")).Execute();
                sql = @"insert into XHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE,'000' AS BYZD3,'' AS BZ from SDTHD_FY where DJBH=@1";
                db.Sql(sql, DJBH_RK1, arg.form.Value<string>("DJBH")).Execute();
                sql = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // FYJE is passed without negation.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("FYJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }

            // Without a received amount, no XHSKD record is made, and the settlement ends here.
            if (arg.form.Value<decimal>("SSJE") == 0) return Tuple.Create(true, "");
            string DJBH_RK2 = "";

            //收款单的主表
            var keyRk2 = GetNewKey("CA1", "XHSKD");
            if (!keyRk2.Item1) return keyRk2;
            DJBH_RK2 = keyRk2.Item2;
            var check = "0";
            //判断门店业务收款:0 自动门店收款,1 挂帐
            decimal SL = arg.form.Value<decimal>("SL");
            // A missing SL reads as 0 through Value<decimal>.
            if (SL == 0 && String.IsNullOrEmpty(DJBH_TZD) && String.IsNullOrEmpty(DJBH_RK1))
                check = "1";//收提货单时,如果收没有现金，进发票、应付我们就记门店业务现金挂账
            // @7 carries check into FKLX and @5 carries SFKFS into DM2. SJJE and SKJE both come
            // from the stored SSJE.
            sql = @"insert into XHSKD(DJBH,RQ,YDJH,QDDM,DM1,FKLX,DM2,YGDM,SL,SJJE,DQQK,JYJE,JE,JE_1,JE_2,SKJE,ZCJE,LXDM,JZ,JS,ZS,ZDR,RQ_4,JE_3,FZXX,BZ) 
                    select @0 AS DJBH,@1 RQ,DJBH AS YDJH,QDDM,DM1,@7 AS FKLX,@5 AS DM2,YGDM,0 AS SL,SSJE AS SJJE,SCQKJE AS DQQK,0 AS JYJE,0 AS JE,
                    0 AS JE_1,0 AS JE_2,SSJE AS SKJE,0 AS ZCJE,'000' AS LXDM,0 AS JZ,0 AS JS,0 AS ZS,@2 AS ZDR,@3 AS RQ_4,0 AS JE_3,FZXX,@6 AS BZ from SDTHD where DJBH=@4";
            db.Sql(sql, DJBH_RK2, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), arg.form.Value<string>("DJBH"), arg.form.Value<string>("SFKFS"), cs, check).Execute();
            //插入收款单明细（消化进货单）
            if (!String.IsNullOrEmpty(DJBH_RF2))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,1 AS MIBH,'0' AS DJXZ,DJBH AS LXDJ,RQ,@2 AS JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,'' AS BZ from XHJSD where DJBH=@1";
                // The linked amount is SSJE - FYJE + ZRJE. For example, SSJE 100, FYJE 10 and ZRJE
                // 5 give 95. MIBH 1, 2 and 3 and DJXZ '0', '1' and '2' mark the three possible
                // source records.
                db.Sql(sql, DJBH_RK2, DJBH_RF2, arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")).Execute();
            }

            if (!String.IsNullOrEmpty(DJBH_TZD))
            {
                //插入收款单明细(消化往来费用)
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,2 AS MIBH,'1' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from YSTZD where DJBH=@1";
                db.Sql(sql, DJBH_RK2, DJBH_TZD).Execute();
            }
            if (!String.IsNullOrEmpty(DJBH_RK1))
            {
                //插入收款单明细(消化费用)
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ)
                        select @0 AS DJBH,3 AS MIBH,'2' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from XHFYD where DJBH=@1";
                db.Sql(sql, DJBH_RK2, DJBH_RK1).Execute();
            }
            //插入收款单明细表(结算单收款明细)
            sql = @"insert into XHSKDSKMX(DJBH,MIBH,SKZH,SKJE,BZ) 
                    select @0 AS DJBH,MXBH AS MIBH,SKZH,SKJE,'' AS BZ from SDTHD_SK where DJBH=@1";
            // Receipt lines are copied from the SDTHD_SK rows the private Edit just wrote.
            db.Sql(sql, DJBH_RK2, arg.form.Value<string>("DJBH")).Execute();
            //更新结算单的欠款金额
            sql = @"UPDATE XHSKD SET JE=(SELECT Isnull(SUM(JE),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_1=(SELECT Isnull(SUM(JE_1),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_2=(SELECT Isnull(SUM(JE_2),0) FROM XHSKDMX WHERE DJBH=@0)
                    WHERE DJBH=@0";
            db.Sql(sql, DJBH_RK2).Execute();
            //更新有结算的欠款金额
            sql = @"UPDATE XHSKD SET DQQK=(SELECT SUM(JE - JE1) AS DQQK  FROM YSYF WHERE DM=@0 AND FZXX=@1 AND SFLX='1') WHERE DJBH=@2";
            // DQQK is recomputed from YSYF for this DM1 and FZXX, with SFLX '1'.
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("FZXX"), DJBH_RK2).Execute();
            //判断是否自动生成编辑门店收款并记帐
            sql = "SELECT AutoJZForSKD FROM dbo.PrineNex_ParamSetting WHERE ID = 1";
            // When the parameter row with ID 1 has AutoJZForSKD 0, the receipt is left unposted
            // and the settlement succeeds here.
            var AutoJZForSKD = db.Sql(sql).QuerySingle<int>();
            if (AutoJZForSKD == 0) return Tuple.Create(true, "");
            //1) 处理收款单的结算明细 
            sql = "EXEC P_SFKMXTOYHZHD @0, @1, @2, @3";
            db.Sql(sql, DJBH_RK2, "XHSKD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
            //2) 更新收款单的记账字段
            sql = "UPDATE XHSKD SET JZ='1',JZRQ=@0,JZR=@1 WHERE DJBH=@2";
            db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), DJBH_RK2).Execute();
            // check "0" applies the receipt to each created record. Each record is closed when
            // abs(JE - JE_1) < 0.005, so a 0.004 difference counts as settled and 0.01 does not.
            if (check == "0")
            {
                sql = "EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                if (!String.IsNullOrEmpty(DJBH_RF2))
                {
                    //更新进货单的已结金额
                    sql = "UPDATE XHJSD SET JE_1=JE_1+ @0 WHERE DJBH= @1";
                    // JE_1 moves by the negated linked amount computed for XHSKDMX above.
                    db.Sql(sql, (arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")) * (-1), DJBH_RF2).Execute();
                    //更新进货单的结算
                    sql = "UPDATE XHJSD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), DJBH_RF2).Execute();
                    //更新单据流水账
                    sql = "EXEC P_UPDATEDJLSZ_3 @0, @1";
                    db.Sql(sql, DJBH_RK2, DJBH_RF2).Execute();
                }
                if (!String.IsNullOrEmpty(DJBH_TZD))
                {
                    //更新应收预付对账并自动结算
                    sql = "UPDATE YSTZD SET JE_1=JE_1+@0 WHERE DJBH=@1";
                    db.Sql(sql, arg.form.Value<decimal>("ZRJE"), DJBH_TZD).Execute();
                    sql = "UPDATE YSTZD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), DJBH_TZD).Execute();
                }
                if (!String.IsNullOrEmpty(DJBH_RK1))
                {
                    //更新往来费用对账单并自动结算
                    sql = "UPDATE XHFYD SET JE_1 = CASE WHEN FFXZ = '1' THEN JE_1 + @0 ELSE JE_1 - @0 END WHERE DJBH = @1";
                    // The XHFYD created above always has FFXZ '1', so FYJE is added to JE_1.
                    db.Sql(sql, arg.form.Value<decimal>("FYJE"), DJBH_RK1).Execute();
                    sql = "UPDATE XHFYD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), DJBH_RK1).Execute();
                }
            }
            else
            {
                //更新往来单位
                sql = "EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                // The check "1" path passes SSJE negated to both procedures, then runs
                // P_UPDATEYFDJLSZ_DJCD for the receipt key.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                sql = "EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE") * (-1), 1, arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                //自动更新付款单流水账
                sql = "EXEC P_UPDATEYFDJLSZ_DJCD @0, @1, @2, @3, @4, @5";
                db.Sql(sql, DJBH_RK2, arg.form.Value<string>("DM1"), arg.form.Value<string>("SHR"), "1", "", 0).Execute();
            }
            return Tuple.Create(true, "");
        }

        #endregion
    }
}
