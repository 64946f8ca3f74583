/*
 * Reads, edits, deletes and posts the bills kept in PFTHD, with goods lines in PFTHDMX, receipt
 * lines in PFTHD_SK and cost lines in PFTHD_FY. The read methods (GetDetails, GetBillInfo,
 * RequestByzd) build queries keyed by the bill's DJBH and return lists or dynamic rows. The public
 * Edit checks for re-inserted goods lines, builds one RequestWrapper per table from XML settings
 * and hands them to the private Edit. That method saves everything in one transaction and calls
 * the overridden hooks in a fixed order: OnBeforEditMaster assigns a new DJBH, OnBeforEditDetail
 * copies it onto new lines, and OnAfterEdit posts the saved bill. Posting may create a DLSHD copy
 * and a chain of XHJSD, YSTZD, XHFYD and XHSKD documents. All these steps share one EditEventArgs
 * whose form token is the caller's data["form"], so changes made in one hook are visible to every
 * later step.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Grady.Core;
using Grady.Utils;
using Newtonsoft.Json.Linq;

namespace API.Web.Models
{


    /// <summary>
    /// The private Edit below calls the ServiceBase hooks this class overrides in this order:
    /// OnBeforEdit, OnBeforEditMaster, OnAfterEditMaster, then OnBeforEditDetail and
    /// OnAfterEditDetail for each line, then OnAfterEdit once at the end.
    /// </summary>
    public class PFTHDService : ServiceBase<PFTHD>
    {
        /// <summary>
        /// 获取单据信息,包括主单据信息,单据商品明细信息,收款明细信息,费用明细信息
        /// </summary>
        /// <param name="request">请求报文对象</param>
        /// <returns>返回响应报文信息</returns>
        public object GetDetails(RequestWrapper request)
        {
            // Each property is filled by its own query. MainInfo.DebtMoney is keyed by
            // request["dm1"] and request["fzxx"]. The three detail lists are keyed by
            // request["djbh"]. Receipt and cost lists fall back to empty lists, so an unknown bill
            // gives empty lists rather than null.
            dynamic data = new ExpandoObject();

            // 当前单位欠款
            data.MainInfo = new { DebtMoney = GetDebtMoney(request) };

            // 获取明细数据
            data.DetailsOfGoods = GetDetailsOfGoods(request);

            // 获取收款明细信息
            data.DetailsOfReceipt = GetDetailsOfReceipt(request);

            // 获取费用信息
            data.DetailsOfCost = GetDetailsOfCost(request);
            return data;
        }

        /// <summary>
        /// 获取单据商品明细信息
        /// </summary>
        /// 字段说明参见命名规则说明文件
        /// SPDM 商品代码,SPMC 商品名称, ZJF 助记符,GG1DM 规格1代码 GG1MC 规格名称1 GG2DM 规格2代码 GG2MC 规格名称2 GGWZ2 计量单位
        /// SL 数量 SL_1 报损单上为残损数量 SL_2 报损单上为完好数量 
        ///CKJ 成本价 ZK 折扣 DJ 单价 DJ_1 实价 DJ_2 报损单上为成本价 DJ_3 报损单上为结存成本价 JE 金额 
        ///BZJE 不折算金额 ZK_1 报损单上为盈亏数 BZ 备注
        private object GetDetailsOfGoods(RequestWrapper request)
        {
            // One OrderFirst per product. Each one carries that product's summed quantity and
            // amount, plus its own size-level lines.
            var DetailsOfGoods = new List<OrderFirst>();
            // Inner joins drop any line whose SPDM, GG1DM or GG2DM has no match in SHANGPIN,
            // GuiGe1 or GuiGe2. Null HH, SL_1 and SL_2 become 0. NOLOCK lets the read see
            // uncommitted rows.
            const string selectString = @"select PFTHDMX.DJBH, PFTHDMX.MIBH, Isnull(PFTHDMX.HH,0) as HH,PFTHDMX.SPDM, SHANGPIN.SPMC as SPMC, SHANGPIN.ZJF as ZJF,
                        PFTHDMX.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, PFTHDMX.GG2DM, dbo.GuiGe2.GGMC AS GG2MC,GuiGe2.GGWZ2,
                        PFTHDMX.CKJ, PFTHDMX.ZK, PFTHDMX.ZK_1, PFTHDMX.DJ, PFTHDMX.DJ_1, PFTHDMX.DJ_2, PFTHDMX.DJ_3, PFTHDMX.SL, isnull(PFTHDMX.SL_1,0) AS SL_1, isnull(PFTHDMX.SL_2,0) AS SL_2, PFTHDMX.JE, PFTHDMX.BZJE,
                        PFTHDMX.BZ from PFTHDMX WITH (NOLOCK)
                        INNER JOIN SHANGPIN ON PFTHDMX.SPDM = SHANGPIN.SPDM 
                        INNER JOIN dbo.GuiGe1 ON PFTHDMX.GG1DM = dbo.GuiGe1.GGDM 
                        INNER JOIN dbo.GuiGe2 ON PFTHDMX.GG2DM = dbo.GuiGe2.GGDM 
                        WHERE PFTHDMX.DJBH = @0 
                        Order By PFTHDMX.HH,PFTHDMX.SPDM,PFTHDMX.GG1DM,PFTHDMX.GG2DM";
            // The lines are then grouped by SPDM, SPMC and ZJF, with SL and JE summed per group.
            // For example, rows of product A with SL 2 and 3 and JE 20 and 30 become one group
            // with SL 5 and JE 50. GroupBy keeps groups in the order their first row appears, so
            // products come out in HH order.
            var allDetails = db.Sql(selectString, request["djbh"]).QueryMany<OrderDetails>();

            //将分组的数据表字段高效的取出来,不带上明细
            var groupData = allDetails.GroupBy(details => new { details.SPDM, details.SPMC, details.ZJF }).
                Select(grouping => new { 
                                                SPDM = grouping.Key.SPDM,
                                                SPMC = grouping.Key.SPMC,
                                                ZJF = grouping.Key.ZJF,
                                                SL = grouping.Sum(details => details.SL),
                                                JE = grouping.Sum(details => details.JE)
                                               
                });

           //对数据进行重新构建,把明细装进单据表头
            foreach (var row in groupData)
            {
                // The header row takes the group key and the two sums. The size-level lines are
                // attached on the next line.
                var firstOrder = new OrderFirst { SPDM = row.SPDM, SPMC = row.SPMC, SL = row.SL, JE = row.JE, ZJF = row.ZJF };
                // Lines are picked by SPDM alone and re-sorted by GG1DM, then GG2DM. OrderBy is
                // stable, so lines with equal sizes keep their SQL order by HH.
                firstOrder.Details = allDetails.Where(details => details.SPDM.Equals(row.SPDM)).OrderBy(details => details.GG1DM).ThenBy(details => details.GG2DM).ToList();
                DetailsOfGoods.Add(firstOrder);
            }
           
            // If the bill has no joinable lines, an empty list is returned.
            return DetailsOfGoods;
        }

        /// <summary>
        /// 根据名称请求备用字段
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public object RequestByzd(JObject data)
        {

            // Reads BYZD2 of the PFTHD row whose DJBH matches the upper-case "DJBH" key of the
            // posted object.
            var query = ParamQuery.Instance().
                Select("BYZD2").
                From("PFTHD").
                AndWhere("DJBH", data.Value<string>("DJBH"));
            var initlist = GetDynamicList(query);
            // GetDynamicList may return null, which is replaced by an empty list so the Count
            // check below cannot fail.
            if (initlist == null) initlist = new System.Collections.Generic.List<object>();

            // Only the first row is returned. Null means no PFTHD row has that DJBH.
            return initlist.Count > 0 ? initlist[0] : null;

        }

         /// <summary>
         /// 保存备用字段
         /// </summary>
         /// <param name="data"></param>
         /// <returns></returns>
        public int SaveByzd(JObject data)
        {
            // Stays 0 unless the update inside the Logger callback runs.
            int result = 0;

            // This method reads the upper-case "DJBH" key but the lower-case "byzd2" key. Both
            // spellings must match what the client posts.
            Logger("批发销货单打印", () =>
            {
                string djbh = data.Value<string>("DJBH");
                string byzd2 = data.Value<string>("byzd2");

                string updateSql = "update PFTHD set BYZD2 = @0 where DJBH = @1";

                // The argument order byzd2, djbh binds to @0, @1 of the update above.
                result = db.Sql(updateSql, byzd2, djbh).Execute();
        
            });
            return result;

        }

        /// <summary>
        /// 获取单据收款明细信息 
        /// </summary>
        /// 字段说明参见命名规则说明文件
        /// DJBH 单据编号, MXBH 明细编号, SKZH 收款帐号,SKJE 收款金额
        /// <param name="request">请求报文对象</param>
        private object GetDetailsOfReceipt(RequestWrapper request)
        {
            // Receipt lines of one bill, in ascending MXBH order.
            var query = ParamQuery.Instance().
                Select("DJBH,MXBH,SKZH,SKJE").
                From("PFTHD_SK").
                AndWhere("DJBH", request["djbh"]).
                OrderBy("MXBH Asc");
            var initlist = GetDynamicList(query);
            // A null result becomes an empty list, so callers get [] for a bill without receipt
            // lines.
            if (initlist == null) initlist = new System.Collections.Generic.List<object>();

            return initlist;
        }

        /// <summary>
        /// 获取费用信息
        /// </summary>
        /// 字段说明参见命名规则说明文件
        /// DJBH 单据编号, MXBH 明细编号, KMDM 科目代码,JE 金额
        /// <param name="request">请求报文对象</param>
        private object GetDetailsOfCost(RequestWrapper request)
        {
            // Cost lines of one bill, in ascending MXBH order, selected the same way as the
            // receipt lines.
            var query = ParamQuery.Instance().
                Select("DJBH,MXBH,KMDM,JE").
                From("PFTHD_FY").
                AndWhere("DJBH", request["djbh"]).
                OrderBy("MXBH Asc");
            var initlist = GetDynamicList(query);
            if (initlist == null) initlist = new System.Collections.Generic.List<object>();

            return initlist;
        }


        /// <summary>
        /// 获取单据号信息
        /// </summary>
        /// <param name="request">请求报文对象</param>
        public object GetBillInfo(RequestWrapper request)
        {
            // Header query settings. SL and JE are negated, so callers receive these bill totals
            // with their sign flipped. CANGKU and KEHU are inner joins, so a header whose DM2 or
            // DM1 has no match returns nothing. YUANGONG is a left join, so a missing YGDM still
            // returns the header, with YGMC null.
            var masterXmlstr = "<settings>" +
                                                "<select>" +
                                                     "A.DJBH, A.RQ, A.DM2 AS CKDM, CANGKU.CKMC as CKMC, A.DM1 AS KHDM, KEHU.KHMC as KHMC, A.YGDM, YUANGONG.YGMC as YGMC, -A.SL AS SL, -A.JE AS JE, A.BZ" +
                                                "</select>" +
                                                "<from>" +
                                                    "dbo.PFTHD A " +
                                                    "inner join CANGKU on A.DM2 = CANGKU.CKDM " +
                                                    "inner join KEHU on A.DM1 = KEHU.KHDM " +
                                                    "left join YUANGONG  on A.YGDM = YUANGONG.YGDM " +
                                                "</from>" +
                                                "<where defaultIgnoreEmpty='false'>" +
                                                    "<field name='A.djbh' cp='equal'></field>" +
                                                "</where>" +
                                            "</settings>";
            // Line query settings, ordered by HH and the three codes. SL and JE are negated here
            // too, so header and lines carry the same sign.
            var listXmlstr = "<settings defaultOrderBy='A.HH,A.SPDM,A.GG1DM,A.GG2DM'>" +
                                               "<select>" +
                                                    "A.DJBH, A.SPDM, SHANGPIN.SPMC as SPMC,A.GG1DM, dbo.GuiGe1.GGMC AS GG1MC, A.GG2DM, dbo.GuiGe2.GGMC AS GG2MC," +
                                                    "A.CKJ, A.ZK, A.DJ, -A.SL AS SL, -A.JE AS JE, A.BZ" +
                                               "</select>" +
                                                "<from>" +
                                                    "PFTHDMX A " +
                                                    "INNER JOIN SHANGPIN ON A.SPDM = SHANGPIN.SPDM " +
                                                    "INNER JOIN dbo.GuiGe1 ON A.GG1DM = dbo.GuiGe1.GGDM " +
                                                    "INNER JOIN dbo.GuiGe2 ON A.GG2DM = dbo.GuiGe2.GGDM " +
                                                "</from>" +
                                                "<where>" +
                                                    "<field name='A.djbh' cp='equal'></field>" +
                                                "</where>" +
                                        "</settings>";
            
            // Both queries are loaded onto the same request object. Each ToParamQuery is therefore
            // called right after its own settings are loaded, before the next load.
            request.LoadSettingXmlString(masterXmlstr);
            var query1 = request.ToParamQuery();
            // GetDynamic yields the single header row. The line query that follows yields the
            // list.
            var master = GetDynamic(query1);

            request.LoadSettingXmlString(listXmlstr);

            var query2 = request.ToParamQuery();
            var list = GetDynamicList(query2);

            var ret = new
            {
                MainInfo = master,
                DetailsOfGoods = list
            };

            // Unlike GetDetails, this result is wrapped by GenRet.Success with a label string.
            return GenRet.Success("批发退货单信息",ret);


        }

         /// <summary>
        /// 编辑操作
        /// </summary>
        /// <param name="data">待编辑数据对象</param>
        /// <returns>数值,1 执行成功 0 不成功</returns>
        public int EditDelete(JObject data)
        {
            var result = 0;
            // Both statements run as one batch with the same @0. PFTHDMX lines are deleted before
            // the PFTHD header. The client key is lower-case "djbh".
            Logger("批发退货单删除", () =>
            {
                var djbh = data.Value<string>("djbh");

                var deleteSql = "delete from PFTHDMX where djbh=@0;delete from PFTHD where djbh=@0";
                result = db.Sql(deleteSql, djbh).Execute();
            });


            return result;
        }

         /// <summary>
         /// 标记打印操作
         /// </summary>
         /// <param name="data">待操作的数据对象</param>
         /// <returns>数值,1 执行成功 0 不成功</returns>
        public int EditPrint(JObject data)
        {
            // Holds what Execute returns for the update. It stays 0 if the callback does not run.
            var result = 0;

            Logger("批发退货单打印", () =>
            {
                var djbh = data.Value<string>("djbh");
                var count = data.Value<int>("count");

                // The posted count is added to BYZD9, with null taken as 0. For example, null plus
                // 2 gives 2, and a later call with 1 gives 3.
                var updateSql = "update PFTHD set BYZD9 = Isnull(BYZD9,0) + @0 where DJBH = @1";

                result = db.Sql(updateSql, count, djbh).Execute();

            });


            return result;
        }

        public object Edit(JObject data)
        {
            // The duplicate-line check runs before anything is written. Item2 lists the SPDM of
            // every inserted line that is already on the stored bill.
            var modify = VerifyRepetitiveInsert(data);

            if (!modify.Item1)
            {
                // On a duplicate, the client gets error code "1002" and the list of clashing
                // SPDMs, and nothing is saved.
                dynamic returnValue = new ExpandoObject();
                returnValue.errorcode = "1002";
                returnValue.result = modify.Item2;
                return GenRet.Error("数据已被修改,请先取消单据后重新编辑",returnValue);
            }

            // Header settings for PFTHD, keyed by DJBH. The ignore list names form fields that are
            // left out of the PFTHD columns.
            const string formSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFTHD</table>
                              <where>
                                     <field name='DJBH' cp='equal'></field>
                              </where>
                              <columns ignore='BillType,DCQKJE,LJQKJE,GLKWMC,GLCKMC,KWMC,PPMC'></columns>
                         </settings>";
            // A PFTHDMX line is addressed by DJBH, SPDM, GG1DM and GG2DM together, so update and
            // delete match on all four. SPMC, ZJF, GG1MC and GG2MC come from joined tables in the
            // read query, which is why they are ignored here.
            const string listSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFTHDMX</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='SPDM' cp='equal'></field>
                                    <field name='GG1DM' cp='equal'></field>
                                    <field name='GG2DM' cp='equal'></field>
                              </where>
                              <columns ignore='ZJF,SPMC,GG1MC,GG2MC'></columns>
                         </settings>";
            // Receipt lines are keyed by DJBH plus MXBH, compared with numberequal.
            const string receiptSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFTHD_SK</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";
            // Cost lines use the same DJBH plus MXBH key as receipt lines.
            const string costSetting = @"<settings>
                              <select>
                                    top 1 1
                              </select>
                              <table>PFTHD_FY</table>
                              <where>
                                    <field name='DJBH' cp='equal'></field>
                                    <field name='MXBH' cp='numberequal'></field>
                              </where>
                         </settings>";

            // Each table gets its own new wrapper, so request data set for one table does not
            // carry over to another.
            var formWrapper = RequestWrapper.Instance().LoadSettingXmlString(formSetting);
            var listWrapper = RequestWrapper.Instance().LoadSettingXmlString(listSetting);
            var receiptWrapper = RequestWrapper.Instance().LoadSettingXmlString(receiptSetting);
            var costWrapper = RequestWrapper.Instance().LoadSettingXmlString(costSetting);

            // The private Edit reports success or failure through Msg, which GenRet.Msg returns
            // below.
            var result = Edit(formWrapper, listWrapper, receiptWrapper, costWrapper, data);

            // For a new bill, OnBeforEditMaster has already written the generated number into this
            // same form token, so DJBH here is the new number. The debt is read after the save,
            // from the form's DM1 and FZXX.
            var msg = new
            {
              DJBH = data["form"].Value<string>("DJBH"),
              oldDebtMoney = GetDebtMoney(data)
            };

            return GenRet.Msg(Msg, msg);

        }

        /// <summary>
        /// 保存前逻辑：获取新单号
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            // Editing stops, with an error in Msg, when the stored bill already has SH = '1'.
            bool can = VerifyStatus(arg);
            if (!can) return false;
            // Existing bills keep their DJBH and YXRQ. Only new bills get a key and a date.
            if (!arg.formIsNew) return true;

            // The new number is the "FA6" prefix plus the next PFTHD number. It fails if that
            // number is already taken.
            var result = GetNewKey("FA6", "PFTHD");

            if (!result.Item1)
            {
                // The duplicate-number message is passed on. Returning false makes the private
                // Edit stop before any write.
                Msg.Set(MsgType.Error, result.Item2);
                return false;
            }else
            {
                // The number is written into arg.form. It reaches the insert because the private
                // Edit reloads the form into the wrapper after this hook.
                arg.form["DJBH"] = result.Item2;
            }

           
            // YXRQ is set to the current date from GDateTime.
            arg.form["YXRQ"] = GDateTime.GetDate();

            return base.OnBeforEditMaster(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            // Only inserted lines are stamped. Updated and deleted lines already carry DJBH in
            // their key fields.
            if (arg.type == OptType.Insert)
            {
                // This works only because the master hook runs before the line loop, so a new
                // bill's DJBH already exists here.
                arg.row["DJBH"] = arg.form.Value<string>("DJBH");
            }
            return base.OnBeforEditDetail(arg);
        }


        /// <summary>
        /// 保存后逻辑：检查自动结算
        /// </summary>
        /// <param name="arg"></param>
        protected override void OnAfterEdit(EditEventArgs arg)
        {
            // Posting happens only when the saved form has a nonzero SH. Any other save just
            // returns.
            var SH = arg.form.Value<int>("SH");
            if (SH == 0) return;

            // Reads CreateDLSHD from PrineNex_ParamSetting with no ID filter, unlike the later
            // reads of that table, which filter on ID = 1.
            var sql = "select CreateDLSHD from PrineNex_ParamSetting";
            var dlshdValue = db.Sql(sql).QuerySingle<int>();

            // The DLSHD copy is made only when the setting is 1. Settlement below runs either way.
            if (dlshdValue == 1)
            {
                //生成代理商退货单
                EditForDLTHD(arg);
            }

            var settlement = EditSettlement(arg);
            if (!settlement.Item1)
            {
                // The exception escapes from inside the private Edit's Logger callback. This skips
                // the Commit that follows OnAfterEdit there.
                throw new Exception(settlement.Item2);
            }


        }

        /// <summary>
        /// 直接销售时销售单有两张,客户一张供应商一张,
        /// 退货记账时按客户设置自动生成一张代理商退货单
        /// </summary>
        /// <param name="arg"></param>
        private void EditForDLTHD(EditEventArgs arg)
        {
            // Reads the bill's customer via PFTHD.DM1 = KEHU.KHDM. The PFTHD row was written
            // earlier in the same transaction, so it is visible here.
            var selectsql = @"SELECT KEHU.BYZD4,KEHU.CH,KEHU.BYZD2,A.DM3,A.DM3_1,KEHU.TH FROM PFTHD A,KEHU WHERE A.DJBH=@0 AND A.DM1=KEHU.KHDM";
            dynamic baseInfo = db.Sql(selectsql, arg.form.Value<string>("DJBH")).QuerySingle();
           
            // A customer without BYZD4 gets no DLSHD.
            if (String.IsNullOrEmpty(baseInfo.BYZD4))
            {
                return;
            }

            // A DLSHD is built only for customers whose BYZD2 is "1", "2" or "4".
            if (!(baseInfo.BYZD2 == "1" || baseInfo.BYZD2 == "2" || baseInfo.BYZD2 == "4"))
            {
                return;
            }

            // The DLSHD number is "DL_" plus this bill's number; for example, bill ABC1 gives
            // DL_ABC1.
            var dlshdBillNo = "DL_" + arg.form.Value<string>("DJBH");
            const string sqlstr = @"select top 1 1 from DLSHD where DJBH = @0";

            var result = db.Sql(sqlstr, dlshdBillNo).QuerySingle<int>();

            // If that DLSHD already exists, nothing is inserted, so posting the same bill again
            // does not duplicate it.
            if (result != 0)
            {
                return;
            }


            // The customer's BYZD4 becomes the QDDM of the new DLSHD.
            var jgsjk = (string)baseInfo.BYZD4;

            // Field mapping: LXDJ = this DJBH, QYDM = PFTHD.QDDM, DM2 = DM3, DM2_1 = DM3_1, DM4 =
            // DM2, DM4_1 = DM2_1, DM5_1 = DM4. The status flags start at '0'. RQ_4 is today and
            // ZDR is the form's ZDR.
            var sql = @"INSERT INTO DLSHD (DJBH,RQ,YDJH,BYZD3,LXDJ,QDDM,QYDM,DM1,DM2,DM2_1,DM4,DM4_1,DM5,DM5_1,YGDM,BYZD1,BYZD12,SL,JE,YS,SH,JZ,TJ,XC,RQ_4,ZDR,BZ,LLR,BYZD11) 
                    SELECT @0, RQ, YDJH, BYZD3, @1, @2, QDDM, DM1, DM3, DM3_1, DM2, DM2_1, DM5, DM4, YGDM, BYZD1, BYZD12, SL, JE, '0', '0', '0', '0', '0', @3, @4, BZ, '0', BYZD11 FROM PFTHD WHERE DJBH = @1";

            db.Sql(sql, dlshdBillNo, arg.form.Value<string>("DJBH"), jgsjk,
                    GDateTime.GetDate(), arg.form.Value<string>("ZDR")).Execute();

            // The lines are copied one to one with the same MIBH, codes and amounts, under the DL_
            // number.
            sql = @"INSERT INTO DLSHDMX (DJBH,MIBH,SPDM,GG1DM,GG2DM,SL,CKJ,ZK,DJ,DJ_1,JE) 
                    SELECT @0, MIBH, SPDM, GG1DM, GG2DM, SL, CKJ, ZK, DJ, DJ_1, JE FROM PFTHDMX WHERE DJBH = @1";

            db.Sql(sql, dlshdBillNo, arg.form.Value<string>("DJBH")).Execute();
        }

        private Tuple<bool, string> EditSettlement(EditEventArgs arg)
        {

            // This remark text, which contains the bill number, is reused as BZ on the XHJSD,
            // XHFYD and XHSKD created below.
            var BZ = string.Format("由批发退货单{0}记账生成(iPad)", arg.form.Value<string>("DJBH"));

            var sql = @"EXEC P_UPDATESPKC_1 @0,@1,@2,@3,@4";
            // The procedure receives the form's DM2, "000", the line table name, this DJBH and 1.
            db.Sql(sql, arg.form.Value<string>("DM2"), "000", "PFTHDMX", arg.form.Value<string>("DJBH"), 1).Execute();

            // Adds this bill's line SL to FTSNDMX.SL_2 for the FTSND named in PFTHD.BYZD3,
            // matching on SPDM and both sizes. For example, 4 already recorded plus 3 returned
            // gives 7. The header total SL is added to FTSND.SL_2, with nulls taken as 0.
            sql = @"update FTSNDMX set SL_2 = SD.SL+DD.SL_2 from PFTHD as SM, PFTHDMX as SD, FTSND as DM, FTSNDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.BYZD3=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update FTSND set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from PFTHD as SM, FTSND as DM where SM.DJBH=@0 and SM.BYZD3=DM.DJBH";

            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            //指定完成标志
            sql = @"update FTSND set JS='1', JSR=@1, JSRQ=@2 where DJBH=(select BYZD3 from PFTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            // JS must be set before SP. Both updates require SP <> '1', so reversing them would
            // make the JS update match nothing.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            sql = @"update FTSND set SP='1', SPR=@1, SPRQ=@2 where DJBH=(select BYZD3 from PFTHD where DJBH= @0) and isnull(SP,'0')<>'1'";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            // The same accumulation runs against the FTSQD named in PFTHD.LXDJ.
            sql = @"update FTSQDMX set SL_2 = SD.SL+DD.SL_2 from PFTHD as SM, PFTHDMX as SD, FTSQD as DM, FTSQDMX as DD  where SM.DJBH=@0 and SM.DJBH = SD.DJBH and SM.LXDJ=DM.DJBH and DM.DJBH=DD.DJBH and SD.SPDM=DD.SPDM and SD.GG1DM=DD.GG1DM and SD.GG2DM=DD.GG2DM;
                    update FTSQD set SL_2 = isnull(SM.SL, 0)+isnull(DM.SL_2, 0) from PFTHD as SM, FTSQD as DM where SM.DJBH=@0 and SM.LXDJ=DM.DJBH";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();
            //指定完成标志
            sql = @"update FTSQD set JS='1', JSR=@1, JSRQ=@2 where DJBH= (select LXDJ from PFTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from FTSQDMX where DJBH=FTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            // Completion flags are set only when no FTSQDMX line has SL - SL_3 > SL_2. For
            // example, SL 10, SL_3 2 and SL_2 8 counts as done, but SL_2 7 keeps the bill open. As
            // above, JS is set before SP.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();
            sql = @"update FTSQD set SP='1', SPR=@1, SPRQ=@2 where DJBH= (select LXDJ from PFTHD where DJBH= @0) and isnull(SP, '0')<>'1' and not exists(select 1 from FTSQDMX where DJBH=FTSQD.DJBH and isnull(SL, 0)-isnull(SL_3, 0) > isnull(SL_2, 0))";
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("YSR"), GDateTime.GetDate()).Execute();

            //审核并记账退货单
            sql = @"update PFTHD set SH='1',YS='1',SHRQ=@1,SHR=@2,JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
            // The bill is marked SH, YS and JZ '1'. The form's SHRQ and SHR are used for both the
            // check fields and the posting fields.
            db.Sql(sql, arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();
            sql = @"EXEC P_UPDATEEXCHANGE_1 @0,'2','2'";
            db.Sql(sql, arg.form.Value<string>("DJBH")).Execute();

            //自动结算并记账
            var DJBH = "";
            // An XHJSD is created only for a nonzero JE. Otherwise the local DJBH stays "" and
            // every later XHJSD step is skipped.
            if (arg.form.Value<decimal>("JE") != 0)
            {
                var key = GetNewKey("CA8", "XHJSD");

                // A number clash returns the failure tuple, and OnAfterEdit turns its message into
                // an exception.
                if (!key.Item1) return key;
                DJBH = key.Item2;

                // Copies the header with SL, JE, JE_2 and JE_3 negated; for example, JE 500
                // becomes -500. BZJE is -JE_3, and DM4 comes from FHLX/FPLX or falls back to
                // '000'. @0 is the new number, @1 the SHRQ, @2 the source DJBH, @3 the SHR, @4
                // today and @5 the remark.
                sql = @"INSERT INTO XHJSD(DJBH,RQ,YDJH,QDDM,YGDM,DM1,DM4,SL,JE,JE_2,JE_3,JZ,JS,ZDR,RQ_1,RQ_2,RQ_4,DM3_1,BZJE,FZXX,BZ) 
	                    SELECT @0 AS DJBH,@1 AS RQ,@2 AS YDJH,PFTHD.QDDM,PFTHD.YGDM,PFTHD.DM1,ISNULL((SELECT ISNULL(FHLX.FPLX,'000') FROM FHLX,FPLX WHERE FHLX.FPLX=FPLX.LXDM AND FHLX.LXDM=PFTHD.DM4),'000') AS DM4,
                        PFTHD.SL*(-1) AS SL,PFTHD.JE*(-1) AS JE,PFTHD.JE*(-1) as JE_2,PFTHD.JE*(-1) as JE_3,'0' AS JZ,'0' AS JS,@3 AS ZDR,PFTHD.RQ AS RQ_1,PFTHD.RQ AS RQ_2,@4 AS RQ_4,
                        PFTHD.BYZD7 AS DM3_1,PFTHD.JE_3*(-1) AS BZJE,FZXX,@5 AS BZ 
                        FROM PFTHD WHERE DJBH=@2";
                db.Sql(sql, DJBH, arg.form.Value<string>("SHRQ"),
                       arg.form.Value<string>("DJBH"), arg.form.Value<string>("SHR"), GDateTime.GetDate(), BZ).Execute();

                // Writes one row per SPDM with negated sums. ZK is sum(SL*DJ)/sum(SL*CKJ), with
                // null prices taken as 1, or 1 when the divisor is 0. For example, lines (SL 2, DJ
                // 80, CKJ 100) and (SL 1, DJ 90, CKJ 100) give 250/300, about 0.833.
                sql = @"INSERT INTO XHJSDMP(DJBH,DJXZ,LXDJ,RQ,SPDM,SL,JE,JE_2,JE_3,BYZD3,ZK) 
	                    SELECT @0 AS DJBH,'1' AS DJXZ,PFTHD.DJBH AS LXDJ,PFTHD.RQ,PFTHDMX.SPDM,SUM(PFTHDMX.SL)*(-1) AS SL,SUM(PFTHDMX.JE)*(-1) AS JE,SUM(PFTHDMX.JE)*(-1) AS JE_2,SUM(PFTHDMX.JE)*(-1) AS JE_3,PFTHD.DM4 AS BYZD3,
	                    CASE WHEN SUM(ISNULL(PFTHDMX.SL,0)*ISNULL(PFTHDMX.CKJ,1)) <> '0' THEN  SUM(ISNULL(PFTHDMX.SL,0)*ISNULL(PFTHDMX.DJ,1))/SUM(ISNULL(PFTHDMX.SL,0)*ISNULL(PFTHDMX.CKJ,1)) ELSE 1 END AS ZK 
                        FROM PFTHD,PFTHDMX WHERE PFTHD.DJBH=PFTHDMX.DJBH AND PFTHD.DJBH=@1 
	                    GROUP BY PFTHD.DJBH,PFTHD.RQ,PFTHDMX.SPDM,PFTHD.DM4";
                db.Sql(sql, DJBH, arg.form.Value<string>("DJBH")).Execute();

                // Each new row's MIBH is set to its MXBH.
                sql = @"UPDATE XHJSDMP SET MIBH=MXBH WHERE DJBH=@0";
                db.Sql(sql, DJBH).Execute();

                sql = @"EXEC P_UPDATEDJLSZ_1 @0,@1,@2";
                // Called with the source table name, the source DJBH and the new XHJSD number.
                db.Sql(sql, "PFTHD", arg.form.Value<string>("DJBH"), DJBH).Execute();

                //利用结算单过账
                sql = @"update XHJSD set JZ='1',JZRQ=@1,JZR=@2 where DJBH=@0";
                // Marks the XHJSD posted, using the form's SHRQ and SHR.
                db.Sql(sql, DJBH, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

                //强制回冲应收应付---此回冲只是回冲了应收应付的应收额
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // Called with the customer DM1, "1", the negated JE (500 becomes -500), 1, FZXX,
                // "" and QDDM.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("JE") * (-1), 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                sql = @"EXEC P_UPDATEDJLSZ_2 @0,@1";
                // Both procedures are called with the new XHJSD number, the first one also with
                // this DJBH.
                db.Sql(sql, DJBH, arg.form.Value<string>("DJBH")).Execute();
                sql = @"EXEC P_UPDATEEXCHANGE_FI @0";
                db.Sql(sql, DJBH).Execute();

            }

            // 添加调账单
            string bm1 = "";
            if (arg.form.Value<decimal>("ZRJE") != 0)
            {
                // The procedure is called with this DJBH, "PFTHD", DM1, ZRJE, SHR and SHRQ. The
                // YSTZD it produces is then found by its YDJH.
                sql = @"EXEC P_FTHTOYSTZD @0,@1,@2,@3,@4,@5";
                db.Sql(sql, arg.form.Value<string>("DJBH"), "PFTHD",
                    arg.form.Value<string>("DM1"), arg.form.Value<decimal>("ZRJE"),
                    arg.form.Value<string>("SHR"), arg.form.Value<string>("SHRQ")).Execute();
                sql = @"select DJBH from YSTZD where YDJH=@0";
                bm1 = db.Sql(sql, arg.form.Value<string>("DJBH")).QuerySingle<string>();
            }

            //添加其它应收单
            var bm2 = "";
            // An XHFYD is created only for a nonzero FYJE.
            if (arg.form.Value<decimal>("FYJE") != 0)
            {
                var key = GetNewKey("CA7", "XHFYD");

                // A number clash ends posting with the failure tuple.
                if (!key.Item1) return key;
                bm2 = key.Item2;
                // JE is -FYJE and FFXZ is '1'. The document is inserted already posted (JZ '1').
                // LXDJ is bound to the local DJBH, which is "" when no XHJSD was made.
                sql = @"insert into XHFYD(DJBH,RQ,YDJH,DJXZ,QDDM,DM2,DM4,BYZD13,FFXZ,YGDM,JE_1,DAYS,LXDJ,SL,JE,JZ,JZR,JZRQ,JS,ZS,ZDR,RQ_4,FZXX,BZ) 
                        select @0 AS DJBH,@1 AS RQ,DJBH AS YDJH,'0' AS DJXZ,QDDM,DM1 AS DM2,'000' AS DM4,0 AS BYZD13,'1' AS FFXZ,YGDM,0 AS JE_1,
                        0 AS DAYS,@2 AS LXDJ,0 AS SL,FYJE*(-1) AS JE,'1' AS JZ,@3 AS JZR,@1 AS JZRQ,'0' AS JS,'0' AS ZS,@3 AS ZDR,@4 AS RQ_4,FZXX,@5 AS BZ from PFTHD where DJBH=@6";
                db.Sql(sql,bm2, arg.form.Value<string>("SHRQ"), DJBH,
                    arg.form.Value<string>("SHR"), GDateTime.GetDate(), BZ,
                    arg.form.Value<string>("DJBH")).Execute();
                // Lines are copied from PFTHD_FY with JE negated, and MIBH is taken from MXBH.
                sql = @"insert into XHFYDMX(DJBH,MIBH,KMDM,JE,BYZD3,BZ) 
                        select @0 AS DJBH,MXBH AS MIBH,KMDM,JE*(-1) AS JE,'000' AS BYZD3,'' AS BZ from PFTHD_FY where DJBH=@1";
                db.Sql(sql, bm2, arg.form.Value<string>("DJBH")).Execute();

                //回冲应收应付---  此回冲只对应收应付的应收额回冲
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                // Called with the same arguments as the XHJSD call above, except the amount, which
                // is -FYJE.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("FYJE") * -1, 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
            }

            //添加收款单
            if (arg.form.Value<decimal>("SSJE") == 0)
            {
                // With no SSJE no XHSKD is created, and posting ends successfully here.
                return Tuple.Create(true, "");
            }

            var skKey = GetNewKey("CA1", "XHSKD");
            // A number clash here returns the failure tuple, after the earlier documents have been
            // written. OnAfterEdit then throws, so the Commit is skipped.
            if (!skKey.Item1) return skKey;
            var skDjbh = skKey.Item2;

            var fklx = "0";
            var sl = arg.form.Value<decimal>("SL");
            // fklx becomes "1" only when SL is 0 and neither a YSTZD nor an XHFYD was created.
            // This choice selects the branch at the end of the method.
            if (sl == 0 && string.IsNullOrEmpty(bm1) && string.IsNullOrEmpty(bm2)) fklx = "1";

            // SJJE and SKJE are -SSJE, DM2 is the form's SFKFS, FKLX is fklx, and ZDR is the SHR.
            // JE, JE_1 and JE_2 start at 0 and are summed from the lines further down.
            sql = @"insert into XHSKD(DJBH,RQ,YDJH,QDDM,DM1,FKLX,DM2,YGDM,SL,SJJE,DQQK,JYJE,JE,JE_1,JE_2,SKJE,ZCJE,LXDM,JZ,JS,ZS,ZDR,RQ_4,JE_3,FZXX,BZ) 
                    select @0 AS DJBH,@1 RQ,DJBH AS YDJH,QDDM,DM1,@7 AS FKLX,@5 AS DM2,YGDM,0 AS SL,SSJE*(-1) AS SJJE,0 AS DQQK,0 AS JYJE,0 AS JE,
                    0 AS JE_1,0 AS JE_2,SSJE*(-1) AS SKJE,0 AS ZCJE,'000' AS LXDM,0 AS JZ,0 AS JS,0 AS ZS,@2 AS ZDR,@3 AS RQ_4,0 AS JE_3,FZXX,@6 AS BZ from PFTHD where DJBH=@4";
            db.Sql(sql, skDjbh, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), GDateTime.GetDate(),
                arg.form.Value<string>("DJBH"), arg.form.Value<string>("SFKFS"), BZ, fklx).Execute();

            //计算明细行
            if (!string.IsNullOrEmpty(DJBH))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,1 AS MIBH,'0' AS DJXZ,DJBH AS LXDJ,RQ,@2 AS JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,'' AS BZ from XHJSD where DJBH=@1";
                db.Sql(sql, skDjbh, DJBH,
                    (arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")) * -1).Execute();
            }
            if (!string.IsNullOrEmpty(bm1))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ) 
                        select @0 AS DJBH,2 AS MIBH,'1' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from YSTZD where DJBH=@1";
                db.Sql(sql, skDjbh, bm1).Execute();
            }
            if (!string.IsNullOrEmpty(bm2))
            {
                sql = @"insert into XHSKDMX(DJBH,MIBH,DJXZ,LXDJ,RQ,JE,JE_1,JE_2,BYZD4,BZ)
                        select @0 AS DJBH,3 AS MIBH,'2' AS DJXZ,DJBH AS LXDJ,RQ,JE,JE AS JE_1,0 AS JE_2,YDJH AS BYZD4,BZ from XHFYD where DJBH=@1";
                db.Sql(sql, skDjbh, bm2).Execute();
            }

            // The bill's receipt lines are copied with SKJE negated.
            sql = @"insert into XHSKDSKMX(DJBH,MIBH,SKZH,SKJE,BZ) 
                    select @0 AS DJBH,MXBH AS MIBH,SKZH,-SKJE AS SKJE,'' AS BZ from PFTHD_SK where DJBH=@1";
            db.Sql(sql, skDjbh, arg.form.Value<string>("DJBH")).Execute();

            // Must run after all line inserts. Header JE, JE_1 and JE_2 become the line sums, or 0
            // when there are no lines.
            sql = @"UPDATE XHSKD SET JE=(SELECT Isnull(SUM(JE),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_1=(SELECT Isnull(SUM(JE_1),0) FROM XHSKDMX WHERE DJBH=@0),
                    JE_2=(SELECT Isnull(SUM(JE_2),0) FROM XHSKDMX WHERE DJBH=@0)
                    WHERE DJBH=@0";
            db.Sql(sql, skDjbh).Execute();

            sql = @"UPDATE XHSKD SET DQQK=(SELECT SUM(JE - JE1) AS DQQK  FROM YSYF WHERE DM=@0 AND FZXX=@1 AND SFLX='1') WHERE DJBH=@2";
            // DQQK is the sum of JE - JE1 over YSYF rows for this DM1 and FZXX with SFLX '1'.
            db.Sql(sql, arg.form.Value<string>("DM1"), arg.form.Value<string>("FZXX"), skDjbh).Execute();

            sql = @"SELECT AutoJZForSKD FROM dbo.PrineNex_ParamSetting WHERE ID = 1";
            var autoJz = db.Sql(sql).QuerySingle<int>();
            // When AutoJZForSKD is 0, the XHSKD is left unposted and posting ends successfully.
            if (autoJz == 0)
            {
                return Tuple.Create(true, "");
            }

            //结算收款单
            sql = @"EXEC P_SFKMXTOYHZHD @0, @1, @2, @3";
            // Called with the XHSKD number, "XHSKD", SHRQ and SHR.
            db.Sql(sql, skDjbh, "XHSKD", arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR")).Execute();

            //利用收款单过账
            sql = @"UPDATE XHSKD SET JZ='1',JZRQ=@0,JZR=@1 WHERE DJBH=@2";
            // The parameters bind in the order SHRQ, SHR, number, matching @0 to @2.
            db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), skDjbh).Execute();

            // Branch "0" updates YSYF by +SSJE, the opposite sign of the -JE and -FYJE calls
            // above. It then settles the linked documents.
            if (fklx == "0")
            {
                //赊欠回冲应收应付
                sql = @"EXEC P_UPDATEYSYF_1 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE"), 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();

                if (!string.IsNullOrEmpty(DJBH))
                {
                    sql = @"UPDATE XHJSD SET JE_1=JE_1+ @0 WHERE DJBH= @1";
                    db.Sql(sql, (arg.form.Value<decimal>("SSJE") - arg.form.Value<decimal>("FYJE") + arg.form.Value<decimal>("ZRJE")) * -1, DJBH).Execute();
                    sql = @"UPDATE XHJSD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    // The 0.005 tolerance absorbs rounding, so -500 against -500.001 still counts
                    // as settled.
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), DJBH).Execute();
                    sql = @"EXEC P_UPDATEDJLSZ_3 @0, @1";
                    db.Sql(sql, skDjbh, DJBH).Execute();
                }

                if (!string.IsNullOrEmpty(bm1))
                {
                    sql = @"UPDATE YSTZD SET JE_1=JE_1+@0 WHERE DJBH=@1";
                    // The YSTZD's JE_1 grows by ZRJE, and it is settled when JE and JE_1 agree
                    // within 0.005.
                    db.Sql(sql, arg.form.Value<decimal>("ZRJE"), bm1).Execute();
                    sql = @"UPDATE YSTZD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), bm1).Execute();
                }

                if (!string.IsNullOrEmpty(bm2))
                {
                    sql = @"UPDATE XHFYD SET JE_1 = CASE WHEN FFXZ = '1' THEN JE_1 + @0 ELSE JE_1 - @0 END WHERE DJBH = @1";
                    // The XHFYD above has FFXZ '1', so -FYJE is added. For example, FYJE 20 gives
                    // JE -20 and JE_1 -20, which settles it.
                    db.Sql(sql, arg.form.Value<decimal>("FYJE") * -1, bm2).Execute();
                    sql = @"UPDATE XHFYD SET JS='1',JSRQ=@0,JSR=@1 WHERE ABS(JE-JE_1)<0.005 AND DJBH=@2";
                    db.Sql(sql, arg.form.Value<string>("SHRQ"), arg.form.Value<string>("SHR"), bm2).Execute();
                }
            }
            else
            {
                //回冲其它科目---不回冲应收应付的原值
                sql = @"EXEC P_UPDATEYSYF_2 @0, @1, @2, @3, @4, @5, @6";
                // Branch "1" updates YSYF through P_UPDATEYSYF_2 and then P_UPDATEYSYF_3, both
                // with -SSJE.
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE") * -1, 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                //借方投入
                sql = @"EXEC P_UPDATEYSYF_3 @0, @1, @2, @3, @4, @5, @6";
                db.Sql(sql, arg.form.Value<string>("DM1"), "1", arg.form.Value<decimal>("SSJE") * -1, 1,
                    arg.form.Value<string>("FZXX"), "", arg.form.Value<string>("QDDM")).Execute();
                sql = @"EXEC P_UPDATEYFDJLSZ_DJCD @0, @1, @2, @3, @4, @5";
                // Called with the XHSKD number, DM1, SHR, "1", "" and 0.
                db.Sql(sql, skDjbh, arg.form.Value<string>("DM1"), arg.form.Value<string>("SHR"), "1", "", 0).Execute();
            }

            // Success. The caller commits only after this tuple is returned.
            return Tuple.Create(true, "");
        }

        /// <summary>
        /// 编辑操作
        /// </summary>
        /// <param name="formWrapper"> 表头报文对象</param>
        /// <param name="listWrapper"> 明细报文对象</param>
        /// <param name="receiptWrapper">收款信息对象</param>
        /// <param name="costWrapper">费用信息对象</param>
        /// <param name="data">待编辑数据对象</param>
        /// <returns>数值,1 执行成功 0 不成功</returns>
        private int Edit(RequestWrapper formWrapper, RequestWrapper listWrapper, RequestWrapper receiptWrapper,
            RequestWrapper costWrapper, JObject data)
        {
            // Maps the change-set keys of data["list"] to the operation type passed to the hooks.
            var types = new Dictionary<string, OptType>
            {
                {"deleted", OptType.Delete},
                {"updated", OptType.Update},
                {"inserted", OptType.Insert}
            };

            // Each handler builds its statement from the wrapper's current request data and
            // returns Execute's result.
            var handles = new Dictionary<string, Func<RequestWrapper, int>>
            {
                {"deleted", x => BuilderParse(x.ToParamDelete()).Execute()},
                {"updated", x => BuilderParse(x.ToParamUpdate()).Execute()},
                {"inserted", x => BuilderParse(x.ToParamInsert()).Execute()}
            };

            var rowsAffected = 0;
            Logger("编辑记录", () =>
            {
                // Turned on before any write. The header, lines, receipt and cost rows and every
                // posting statement from OnAfterEdit then share the Commit or Rollback below.
                db.UseTransaction(true);

                // form and list are the caller's own tokens. Changes that hooks make to form, such
                // as a new DJBH, therefore reach the caller's data.
                var editArgs = new EditEventArgs
                {
                    db = db,
                    form = data["form"],
                    list = data["list"],
                };

                if (data["form"] != null && formWrapper != null)
                {
                    editArgs.wrapper = formWrapper;

                    // Looks up the stored header. If none is found, a new JObject stands in for
                    // it.
                    editArgs.formOld = GetDynamic(formWrapper.SetRequestData(editArgs.form).ToParamQuery()) ??
                                       new JObject();
                    // OnBeforEdit runs before formIsNew is set, so it cannot tell a new bill from
                    // an existing one.
                    var can = OnBeforEdit(editArgs);

                    // Returning here leaves rowsAffected at 0 and skips the Commit.
                    if (!can) return;

                    if (editArgs.formOld.GetType() == typeof (JObject))
                    {
                        editArgs.formIsNew = true;
                    }
                    
                    can = OnBeforEditMaster(editArgs);
                    if (!can) return;

                    // The form is reloaded because OnBeforEditMaster may have added DJBH or YXRQ.
                    formWrapper.SetRequestData(editArgs.form);
                    if (editArgs.formIsNew) rowsAffected = BuilderParse(formWrapper.ToParamInsert()).Execute();
                    else rowsAffected = BuilderParse(formWrapper.ToParamUpdate()).Execute();

                    editArgs.executeValue = rowsAffected;
                    OnAfterEditMaster(editArgs);

                    // For an existing bill, every field the client left out is filled from the
                    // stored row, with nulls as "". OnAfterEdit can then read SH, JE, DM1 and the
                    // rest even if the client sent only the changed fields.
                    if (editArgs.formOld != null && editArgs.formOld.GetType() != typeof (JObject))
                    {
                        EachHelper.EachObjectProperty(editArgs.formOld,
                            (i, name, value) =>
                            {
                                if (editArgs.form[name] == null)
                                    editArgs.form[name] = JToken.FromObject(value ?? string.Empty);
                            });
                    }
                }

                if (data["list"] != null && listWrapper != null)
                {
                    editArgs.wrapper = listWrapper;

                    // Changes are applied in the order of the properties in data["list"]. Keys
                    // other than deleted, updated and inserted are skipped.
                    foreach (var changes in data["list"].Children().Cast<JProperty>())
                    {
                        if (!handles.ContainsKey(changes.Name)) continue;

                        foreach (var row in changes.Value.Children())
                        {
                            editArgs.row = row;
                            editArgs.type = types[changes.Name];

                            // A line the hook rejects is skipped, and the other lines are still
                            // saved.
                            var can = OnBeforEditDetail(editArgs);
                            if (!can) continue;

                            editArgs.executeValue = handles[changes.Name](listWrapper.SetRequestData(row));

                            // The line counts add up. For example, a header update and two inserts
                            // give 3.
                            rowsAffected += (int) editArgs.executeValue;

                            OnAfterEditDetail(editArgs);

                        }
                    }
                }
                
                if (data["receipt"] != null && receiptWrapper != null)
                {
                    // Receipt lines are replaced, not merged: all stored rows for the bill are
                    // deleted, then each posted row is inserted with DJBH set. These inserts do
                    // not add to rowsAffected.
                    var del = ParamDelete.Instance().From("PFTHD_SK").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(del).Execute();

                    foreach (var row in data["receipt"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](receiptWrapper.SetRequestData(row));
                    }
                }
                if (data["cost"] != null && costWrapper != null)
                {
                    // Cost lines are replaced the same way as receipt lines.
                    var del = ParamDelete.Instance().From("PFTHD_FY").AndWhere("DJBH", data["form"].Value<string>("DJBH"));
                    BuilderParse(del).Execute();

                    foreach (var row in data["cost"].Children())
                    {
                        row["DJBH"] = data["form"].Value<string>("DJBH");
                        handles["inserted"](costWrapper.SetRequestData(row));
                    }
                }

                editArgs.executeValue = rowsAffected;
                editArgs.wrapper = formWrapper;
                // OnAfterEdit runs after all four tables are written, so posting reads the saved
                // lines, receipt rows and cost rows.
                OnAfterEdit(editArgs);
                
                // The Commit happens only when the header or lines changed at least one row.
                if (rowsAffected > 0)
                {
                    db.Commit();
                    Msg.Set(MsgType.Success, APP.MSG_SAVE_SUCCESS);
                }
            }, (e) =>
            {
                // The error callback rolls back everything written since UseTransaction, including
                // posting documents.
                db.Rollback();
                Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });

            return rowsAffected;
        }

        /// <summary>
        /// 获取 单据表老单号前缀 表 获取  单据类型 新单号 先到单据对应的表查询一下可用单号
        /// </summary>
        /// <param name="prefix">单据表老单号前缀</param>
        /// <param name="tableName">单据表名称</param>
        /// <returns>单号是否可以使用</returns>
        private Tuple<bool, string> GetNewKey(string prefix, string tableName)
        {
            // Gets the next number for tableName from BillCodingRuleService and puts prefix in
            // front of it. For example, "CA1" with "0005" gives "CA10005".
            var rule = new BillCodingRuleService();
            string valueNum = rule.GetNewKey(tableName);

            var newKey = string.Format("{0}{1}", prefix, valueNum);

            var sqlstr = @"select top 1 1 from {0} where DJBH = @0";
            var str = string.Format(sqlstr, tableName);

            // Checks that number in the same table. A taken number returns false with a message,
            // and no other number is tried.
            var result = db.Sql(str, newKey).QuerySingle<int>();

            if (result == 0)
            {
                return Tuple.Create(true, newKey);  
            }
            else
            {
                return Tuple.Create(false, string.Format("单号:{0}重复", newKey));
            }
        }

        private bool VerifyStatus(EditEventArgs arg)
        {
            // Counts stored rows with SH = '1', with null taken as '0'. A bill not yet stored
            // counts 0 and passes.
            const string sqlstr = @"select count(1) from PFTHD where DJBH = @0 and Isnull(SH,'0')='1'";

            var result = db.Sql(sqlstr, arg.form.Value<string>("DJBH")).QuerySingle<int>();

            if (result > 0)
            {
                Msg.Set(MsgType.Error, "对不起,该单据已结算不能重复操作");
                return false;
            }
            else
            {
                return true;
            }
        }

        private Tuple<bool, List<object>> VerifyRepetitiveInsert(JObject data)
        {
            var failureDuplication = new List<object>();
            var DJBH = data["form"].Value<string>("DJBH");

            // A form without DJBH is a new bill with nothing stored to clash with, so it passes.
            if (String.IsNullOrEmpty(DJBH))
            {
                return Tuple.Create(true, failureDuplication);
            }

            var sql = "SELECT UseRepetitiveVerify FROM PrineNex_ParamSetting WHERE ID = 1";
            var useRepVerify = db.Sql(sql).QuerySingle<int>();

            // When UseRepetitiveVerify is 0, the check is switched off.
            if (useRepVerify == 0)
            {
                return Tuple.Create(true, failureDuplication);
            }

            // Loads the stored SPDM, GG1DM and GG2DM of the bill, read with NOLOCK.
            var existingDetails = GetDetails(DJBH);

            if (existingDetails == null || existingDetails.Count == 0 || data["list"] == null)
            {
                return Tuple.Create(true, failureDuplication);
            }

            foreach (var changes in data["list"].Children().Cast<JProperty>())
            {

                // Only inserted lines are checked. Updated and deleted lines are expected to match
                // stored ones.
                if (!changes.Name.Equals("inserted")) continue;
                foreach (JToken row in changes.Value.Children())
                {
                    // A clash means the same SPDM, GG1DM and GG2DM as a stored line. Only the SPDM
                    // is reported.
                    var detailContent = existingDetails.Any(details => details.SPDM.Equals(row.Value<string>("SPDM"))
                      && details.GG1DM.Equals(row.Value<string>("GG1DM"))
                      && details.GG2DM.Equals(row.Value<string>("GG2DM")));
                    if(detailContent)
                    {
                      var msgvalue = row.Value<string>("SPDM");
                      failureDuplication.Add(new { SPDM = msgvalue }); 
                    }
                    
                }
            }
            // Any clash fails the whole save.
            if(failureDuplication.Count > 0)
            {
                return Tuple.Create(false, failureDuplication);
            }
            else
            {
              return Tuple.Create(true, failureDuplication); 
            }

        }

        private List<OrderDetails> GetDetails(string djbh)
        {
            const string selectString = @"select SPDM,GG1DM,GG2DM from PFTHDMX WITH (NOLOCK) where DJBH = @0";

            var details = db.Sql(selectString, djbh).QueryMany<OrderDetails>();

            return details;
        }

        /// <summary>
        /// Reads DM1 and FZXX from data["form"] and asks YSYFService for the debt with argument 1.
        /// </summary>
        private decimal GetDebtMoney(JObject data)
        {
            var debtmoney = default(decimal);

            var ysyf = new YSYFService();

            var wrapper = RequestWrapper.Instance().SetRequestData("khdm", data["form"].Value<string>("DM1"));
            wrapper.SetRequestData("fzxx", data["form"].Value<string>("FZXX"));

            var initdata = ysyf.GetDebtMoney(wrapper, 1);

            debtmoney = GConvert.ToDecimal(initdata.DebtMoney);
            return debtmoney;
        }
        
        /// <summary>
        /// Same as above, but DM1 and FZXX come from the request's lower-case "dm1" and "fzxx"
        /// keys.
        /// </summary>
        private decimal GetDebtMoney(RequestWrapper data)
        {
            var debtmoney = default(decimal);

            var ysyf = new YSYFService();

            var wrapper = RequestWrapper.Instance().SetRequestData("khdm", data["dm1"]);
            wrapper.SetRequestData("fzxx", data["fzxx"]);

            var initdata = ysyf.GetDebtMoney(wrapper, 1);

            debtmoney = GConvert.ToDecimal(initdata.DebtMoney);
            return debtmoney;
        }


    }

}
