/*
 * Serves ShangPin data to the web API. It reads picture names, colour and size lists and price
 * information, and saves a record together with its colour, size and extension rows in one
 * transaction. The public Edit(JObject) builds four RequestWrapper settings and passes them to the
 * private Edit. That method runs the overridden hooks in a fixed order: OnBeforEditMaster, then
 * the master insert or update, then OnAfterEditMaster, then OnBeforEditDetail for each colour and
 * size row. All queries run on the inherited db, and rule failures are reported through the
 * inherited Msg instead of being thrown.
 */
using Grady.Core;
using Grady.Utils;
using Grady.Data;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace API.Web.Models
{
    /// <summary>
    /// Every query here runs on the db inherited from ServiceBase&lt;ShangPin&gt;, and messages for
    /// the caller are set on the inherited Msg.
    /// </summary>
    public class ShangPinService : ServiceBase<ShangPin>
    {
        /// <summary>
        /// The spdm from the request is echoed back next to the picture name so the caller can
        /// match the answer to its request.
        /// </summary>
        public object GetGoodsPic(RequestWrapper request)
        {
            string picName = GetGoodsPicFromMulImages(request["spdm"]);
            return new { spdm = request["spdm"], pic = picName };
        }

        public string GetGoodsPicFromMulImages(string spdm)
        {
            // Only the row with the highest ID is taken. NAME is stored without an extension, and
            // '.jpg' is appended in SQL.
            string SQL = @"SELECT TOP 1 (NAME + '.jpg') AS PIC FROM dbo.SPTPK WITH(NOLOCK) WHERE SPDM = @0 ORDER BY ID DESC";
            string picName = db.Sql(SQL, spdm).QuerySingle<string>();
            // FindImage is called only for its side effect; its return value is discarded and the
            // name from the database is returned unchanged.
            if (!ValidateHelper.IsNull(picName))
                ImageUtil.FindImage(spdm, picName);
            return picName;
        }

        public object GetGoodsColor(string spdm)
        {
            // Rows are dynamic, with columns aliased SPDM, GG1DM and GG1MC, joined from SPGG1 to
            // GUIGE1 on GGDM, with no ORDER BY.
            string SQL = @"select SPGG1.SPDM as SPDM,SPGG1.GGDM as GG1DM,GUIGE1.GGMC AS GG1MC
                        from SPGG1 WITH(NOLOCK),GUIGE1 WITH(NOLOCK)
                        where SPGG1.GGDM=GUIGE1.GGDM AND SPGG1.SPDM = @0";
            var data = db.Sql(SQL, spdm).QueryMany<dynamic>();
            return data;
        }

        public List<ColorAndSizeMX> GetGoodsColor2(string spdm)
        {
            // Typed variant of GetGoodsColor: it selects only GGDM and GGMC, maps them onto
            // ColorAndSizeMX and sorts by GGDM.
            string SQL = @"select SPGG1.GGDM as GGDM,GUIGE1.GGMC AS GGMC
                        from SPGG1 WITH(NOLOCK),GUIGE1 WITH(NOLOCK)
                        where SPGG1.GGDM=GUIGE1.GGDM AND SPGG1.SPDM = @0 order by SPGG1.GGDM";
            var data = db.Sql(SQL, spdm).QueryMany<ColorAndSizeMX>();
            return data;
        }



        public object GetGoodsSize(string spdm)
        {
            // Uses the same join shape over SPGG2 and GUIGE2, also returns GGWZ2, and orders by
            // that column rather than by code.
            string SQL = @"select SPGG2.SPDM as SPDM,SPGG2.GGDM as GG2DM,GUIGE2.GGMC AS GG2MC,GUIGE2.GGWZ2 
                        from SPGG2 WITH(NOLOCK),GUIGE2 WITH(NOLOCK)
                        where SPGG2.GGDM=GUIGE2.GGDM AND SPGG2.SPDM = @0 order by GUIGE2.GGWZ2";
            var data = db.Sql(SQL, spdm).QueryMany<dynamic>();
            return data;
        }
        public List<ColorAndSizeMX> GetGoodsSize2(string spdm)
        {
            // Typed size list, sorted by GUIGE2.GGWZ2 like GetGoodsSize even though that column is
            // not selected.
            string SQL = @"select SPGG2.GGDM as GGDM,GUIGE2.GGMC
                        from SPGG2 WITH(NOLOCK),GUIGE2 WITH(NOLOCK)
                        where SPGG2.GGDM=GUIGE2.GGDM AND SPGG2.SPDM = @0 order by GUIGE2.GGWZ2";
            var data = db.Sql(SQL, spdm).QueryMany<ColorAndSizeMX>();
            return data;
        }

        public List<dynamic> GetMulImages(string spdm)
        {
            // Rows come in ascending ID order, unlike GetGoodsPicFromMulImages, which takes only
            // the highest ID.
            string SQL = @"SELECT (NAME + '.jpg') AS PIC FROM dbo.SPTPK WITH(NOLOCK) WHERE SPDM = @0 ORDER BY ID";
            var pics = db.Sql(SQL, spdm).QueryMany<dynamic>();
            // A null or empty result is returned as is, and the image lookups are skipped.
            if (pics == null || pics.Count < 1) return pics;

            foreach (var item in pics)
            {
                // Each non-null picture name is passed to FindImage with the spdm; the list itself
                // is returned unmodified.
                if (!ValidateHelper.IsNull(item.PIC))
                    ImageUtil.FindImage(spdm, Convert.ToString(item.PIC));
            }

            return pics;
        }

        public List<dynamic> GetMulImages(RequestWrapper request)
        {
            return GetMulImages(request["spdm"]);
        }

        public object GetPriceInfo(RequestWrapper request)
        {
            // Starts from neutral defaults (CKJ 0, ZK 1, DJ 0), then fills CKJ and DJ from the
            // procedure's output parameters.
            dynamic ret = new System.Dynamic.ExpandoObject();
            ret.CKJ = decimal.Zero;
            ret.ZK = decimal.One;
            ret.DJ = decimal.Zero;
            // All inputs go as Char. bSPValidity is fixed to '1', vIsYp to '0', vipCode and DJMC
            // to empty, and dtDate to the current date from GDateTime.
            var builder = db.StoredProcedure("p_GetShangPinPriceInfo_PrineNex")
                         .Parameter("vSPDM", request["spdm"], DataTypes.Char)
                         .Parameter("vJCode", request["jcode"], DataTypes.Char)
                         .Parameter("iPriceStyle", request["pricestyle"], DataTypes.Char)
                         .Parameter("fRebate", request["rebate"], DataTypes.Char)
                         .Parameter("bSPValidity", "1", DataTypes.Char)
                         .Parameter("vStockCode", request["ckdm"], DataTypes.Char)
                         .Parameter("vIsYp", "0", DataTypes.Char)
                         .Parameter("dtDate", GDateTime.GetDate(), DataTypes.Char)
                         .Parameter("bIsKehu", request["iskehu"], DataTypes.Char)
                         .Parameter("vipCode", "", DataTypes.Char)
                         .ParameterOut("CKJ", DataTypes.Number9)
                         .Parameter("DJMC", "", DataTypes.Char)
                         .ParameterOut("DJ", DataTypes.Number9);
            builder.Execute();

            // CKJ and DJ come back as double. ZK is reset to the requested rebate before any ratio
            // is computed.
            ret.CKJ = builder.ParameterValue<double>("CKJ");
            ret.ZK = GConvert.ToDecimal(request["rebate"]);
            ret.DJ = builder.ParameterValue<double>("DJ");

            // When CKJ is non-zero, the discount is derived as DJ / CKJ; for example, CKJ 200 and
            // DJ 150 give ZK 0.75. With CKJ 0 the requested rebate is kept.
            if (GConvert.ToDecimal(ret.CKJ) != 0)
            {
                ret.ZK = GConvert.ToDecimal(GConvert.To<decimal>(ret.DJ) / GConvert.To<decimal>(ret.CKJ));
            }
            // When CheckTJ returns 1, the discount is forced to 1 and DJ becomes the full CKJ,
            // ignoring both the rebate and GetKHDZK.
            int tj = CheckTJ(request["spdm"]);
            if (tj == 1)//特价商品
            {
                ret.ZK = 1;
                ret.DJ = GConvert.ToDecimal(ret.CKJ) * GConvert.ToDecimal(ret.ZK);
                return ret;
            }
            else//非特价商品
            {
                // GetKHDZK is consulted only when the derived ZK equals the requested rebate. For
                // example, rebate 0.8 with CKJ 100 and DJ 80 gives ZK 0.8, so it continues, while
                // DJ 75 gives 0.75 and returns at once.
                if (GConvert.ToDecimal(ret.ZK) != GConvert.ToDecimal(request["rebate"]))
                    return ret;

                // A positive discount replaces ZK and recomputes DJ; for example, 0.7 on CKJ 100
                // gives DJ 70. Zero leaves the procedure's values in place.
                decimal khzk = GetKHDZK(request["jcode"], request["spdm"], request["zklb"]);
                if (khzk > 0)
                {
                    ret.ZK = khzk;
                    ret.DJ = GConvert.ToDecimal(ret.CKJ) * GConvert.ToDecimal(ret.ZK);
                }
                return ret;
            }
        }
        private int CheckTJ(string spdm)
        {
            // A NULL BYZD1 is read as '0'. UpdateOther writes '0' into this column on each master
            // save, so records saved through Edit return 0 here.
            string sql = @"select Isnull(BYZD1,'0') from SHANGPIN WITH(NOLOCK) where spdm=@0";
            int BYZD1 = db.Sql(sql, spdm).QuerySingle<int>();
            return BYZD1;
        }

        /// <summary>
        /// 获取客户折扣
        /// </summary>
        /// <param name="khdm"></param>
        /// <param name="spdm"></param>
        /// <param name="zklb"></param>
        /// <returns></returns>
        private decimal GetKHDZK(string khdm, string spdm, string zklb)
        {
            // GetPriceInfo keeps the procedure's values for a result of 0, which is returned when
            // zklb is empty or the switch in MAIN2 is off.
            decimal zk = 0;
            if (string.IsNullOrEmpty(zklb)) return zk;

            string SQL = @"SELECT ISNULL(FLAG6,'0') AS QY,BINT1,BINT2 FROM dbo.MAIN2 WITH(NOLOCK) WHERE ID = '1'";
            dynamic set = db.Sql(SQL).QuerySingle<dynamic>();
            // A missing MAIN2 row with ID '1' returns 1, not 0. GetPriceInfo treats that as a
            // positive discount and sets DJ equal to CKJ.
            if (set == null)
                return 1;

            // FLAG6 (read as QY) switches the lookup on; 0 or an unparsable value disables it.
            int qy = GConvert.To<int>(set.QY, 0);
            if (qy == 0)//不开启
                return zk;

            int bint1 = GConvert.To<int>(set.BINT1, 0);
            int bint2 = GConvert.To<int>(set.BINT2, 0);
            // BINT1 indexes this array from 0 and BINT2 from 1. For example, BINT1 3 selects BYZD8
            // and BINT2 1 selects BYZD3. An index outside the 20 entries throws
            // IndexOutOfRangeException.
            string[] fields = new string[] { "BYZD3", "BYZD4", "BYZD5", "BYZD8", "FJSX1", "FJSX2", "FJSX3", "FJSX4", "FJSX5", "FJSX6", "FJSX7", "FJSX8", "FJSX9", "FJSX10", "FJSX11", "FJSX12", "FJSX13", "FJSX14", "FJSX15", "FJSX16" };

            var param = ParamQuery.Instance()
                    .Select(fields[bint1])
                    .From("SHANGPIN")
                    .AndWhere("SPDM", spdm);
            var sxdm = GetField<string>(param);//款号的折扣类别
            string cplb = string.Empty;
            // A second SHANGPIN column is read only when BINT2 is positive. BINT2 0 leaves cplb
            // empty and drops the BYZD1 filter below.
            if (bint2 > 0)
            {
                param = ParamQuery.Instance().Select(fields[bint2 - 1]).From("SHANGPIN").AndWhere("SPDM", spdm);
                cplb = GetField<string>(param);
            }
            // KHZKBMX is matched on khdm, zklb and the sxdm read above, plus cplb through BYZD1
            // when BINT2 is set.
            param = ParamQuery.Instance()
                .Select("ZK")
                .From("KHZKBMX")
                .AndWhere("KHDM", khdm)
                .AndWhere("ZKDM", zklb)
                .AndWhere("SXDM", sxdm);
            if (bint2 > 0) param.AndWhere("BYZD1", cplb);
            zk = GetField<decimal>(param);

            // A zero result falls back to KHZKB, keyed only by khdm and zklb, so the SHANGPIN
            // columns play no part in that fallback.
            if (zk == 0)
            {
                SQL = @"SELECT ZK FROM dbo.KHZKB WITH(NOLOCK) WHERE KHDM = @0 AND ZKDM = @1";
                zk = db.Sql(SQL, khdm, zklb).QuerySingle<decimal>();
            }
            return zk;
        }

        /// <summary>
        /// Registers a picture name for spdm in SPTPK. NAME is stored without '.jpg' so
        /// GetMulImages can append it again; Replace removes every occurrence of '.jpg', not just a
        /// trailing one.
        /// </summary>
        public int EditMulImages(RequestWrapper request, string picName)
        {
            string SQL = @"select top 1 1 from SPTPK WITH(NOLOCK) where SPDM = @0 and NAME = @1";
            int has = db.Sql(SQL, request["spdm"], picName.Replace(".jpg", "")).QuerySingle<int>();
            // An existing spdm/name pair returns 1 without inserting, so a repeated upload of the
            // same name reports success without a duplicate row.
            if (has > 0)
                return 1;

            // The remaining columns get fixed literals. @2 (usercode) fills both CJR and XGR, and
            // @3 (the current timestamp) fills both CJRQ and XGRQ.
            SQL = @"insert into SPTPK(SPDM,NAME,GG1DM,LBDM,BZ1,BZ2,BYZD1,BYZD2,BYZD3,BYZD4,BYZD5,BYZD6,CJR,CJRQ,XGR,XGRQ) 
                        values(@0,@1,'','','','','1','2','ShangPin',4,5,6,@2,@3,@2,@3)";

            int row = db.Sql(SQL, request["spdm"], picName.Replace(".jpg", ""), request["usercode"], GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss")).Execute();
            return row;
        }

        /// <summary>
        /// Deletes every SPTPK row matching spdm and the picture name with '.jpg' stripped,
        /// mirroring how EditMulImages stores NAME. Returns the rows deleted, which is 0 when none
        /// matched.
        /// </summary>
        public int EditDeleteMulImages(JObject data)
        {
            string SQL = @"delete from SPTPK where SPDM = @0 and NAME = @1";
            string pic = data.Value<string>("pic");
            int row = db.Sql(SQL, data.Value<string>("spdm"), pic.Replace(".jpg", "")).Execute();
            return row;
        }


        public object Edit(JObject data)
        {
            // IsNew 0 means an existing record, and VerifyUniqueForSPExist must pass before
            // anything is written. int.Parse throws if IsNew is missing or not an integer.
            if (int.Parse(data["goods"]["IsNew"].ToString()) == 0)
            {
                //验证是否被占用
                bool verified = VerifyUniqueForSPExist(data);
                if (!verified) return GenRet.Msg(Msg);
            }

            // ToParamQuery uses these settings to look for an existing row by SPDM. The ignore
            // list includes BYZD5, which UpdateOther writes from the form after the master save.
            string goodsXml = @"<settings>
                            <select>
                                top 1 1
                            </select>
                            <table>ShangPin</table>
                            <columns ignore='IsNew,BYZD5,AutoCodeFlag,GHSDM'></columns>
                            <where>
                                <field name='SPDM' cp='equal'></field>
                            </where>
                          </settings>";

            // Colour and size rows are keyed by SPDM plus GGDM; OnBeforEditDetail copies SPDM into
            // each row before it is used.
            string colorXml = @"<settings>
                            <table>SPGG1</table>
                            <where>
                                <field name='SPDM' cp='equal'></field>
                                <field name='GGDM' cp='equal'></field>
                            </where>
                          </settings>";

            string sizeXml = @"<settings>
                            <table>SPGG2</table>
                            <where>
                                <field name='SPDM' cp='equal'></field>
                                <field name='GGDM' cp='equal'></field>
                            </where>
                         </settings>";

            //扩展表
            string ktXml = @"<settings>
                            <table>SHANGPIN_A</table>
                            <where>
                                <field name='SPDM' cp='equal'></field>
                            </where>
                         </settings>";

            // New wrappers are built on every call, so settings and request data set by
            // SetRequestData never carry over between saves.
            RequestWrapper goodsWrapper = RequestWrapper.Instance().LoadSettingXmlString(goodsXml);
            RequestWrapper colorWrapper = RequestWrapper.Instance().LoadSettingXmlString(colorXml);
            RequestWrapper sizeWrapper = RequestWrapper.Instance().LoadSettingXmlString(sizeXml);
            RequestWrapper ktWrapper = RequestWrapper.Instance().LoadSettingXmlString(ktXml);
            // The count is not used here; success or failure is reported through Msg, set by the
            // private Edit.
            int rowsAffected = Edit(goodsWrapper, colorWrapper, sizeWrapper, ktWrapper, data);
            // arg.form in the private Edit is this same goods token, so an SPDM generated by
            // OnBeforEditMaster is the one read and returned here.
            string spdm = data["goods"].Value<string>("SPDM");

            return GenRet.Msg(Msg, spdm);
        }

        protected override bool OnBeforEditMaster(EditEventArgs arg)
        {
            int isNew = arg.form.Value<int>("IsNew");
            string spdm = arg.form.Value<string>("SPDM");
            string zjf = arg.form.Value<string>("ZJF");
            int autoFlag = arg.form.Value<int>("AutoCodeFlag");
            // A new record with AutoCodeFlag 1 and no SPDM gets a code from GetAutoCode. This
            // happens before the uniqueness check, so the generated code is the one tested.
            if (isNew == 1 && autoFlag == 1 && string.IsNullOrEmpty(spdm))
            {
                arg.form["SPDM"] = GetAutoCode(arg);
            }

            //验证唯一性
            if (isNew == 1)
            {
                // Any new record must have an SPDM not already in ShangPin. A false return stops
                // the save before the insert.
                bool verified = VerifyUniqueForInsert(arg);
                if (!verified) return false;
            }

            return base.OnBeforEditMaster(arg);
        }

        protected override void OnAfterEditMaster(EditEventArgs arg)
        {
            // This hook runs after the master write and before the colour and size loops. Clearing
            // SPGG1 and SPGG2 here makes the submitted lists replace the stored ones instead of
            // adding to them.
            string spdm = arg.form.Value<string>("SPDM");
            arg.db.Delete("SPGG1").Where("SPDM", spdm).Execute();
            arg.db.Delete("SPGG2").Where("SPDM", spdm).Execute();
            UpdateOther(arg);
        }

        protected override bool OnBeforEditDetail(EditEventArgs arg)
        {
            // Each detail row receives the master SPDM, which may have just been generated, so
            // detail rows never need to carry it themselves.
            arg.row["SPDM"] = arg.form["SPDM"];
            return base.OnBeforEditDetail(arg);
        }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private int Edit(RequestWrapper goodsWrapper, RequestWrapper colorWrapper, RequestWrapper sizeWrapper, RequestWrapper fjxxWrapper, JObject data)
        {
            int rowsAffected = 0;
            // The second delegate handles exceptions from the first: it rolls back and sets the
            // error message.
            Logger("商品保存", () =>
            {
                // The transaction is started first so the master, detail and extension writes roll
                // back together on failure.
                db.UseTransaction(true);
                EditEventArgs arg = new EditEventArgs() { db = db, form = data["goods"] };

                #region 商品信息-单表
                if (data["goods"] != null && goodsWrapper != null)
                {
                    arg.wrapper = goodsWrapper;
                    // formOld is the existing row found by the SPDM query; a null result falls
                    // back to an empty JObject.
                    arg.formOld = GetDynamic(goodsWrapper.SetRequestData(arg.form).ToParamQuery()) ?? new JObject();

                    // A false result from this hook or from OnBeforEditMaster returns from the
                    // lambda, skipping every later section and the commit.
                    bool notOver = OnBeforEdit(arg); if (!notOver) return;
                    // A JObject here, such as the empty fallback, marks the save as an insert;
                    // otherwise formIsNew keeps its previous value.
                    if (arg.formOld.GetType() == typeof(JObject))
                    {
                        arg.formIsNew = true;
                        arg.type = OptType.Insert;
                    }

                    notOver = OnBeforEditMaster(arg); if (!notOver) return;
                    // SetRequestData is called again because OnBeforEditMaster may have changed
                    // arg.form, for example by filling SPDM.
                    goodsWrapper.SetRequestData(arg.form);
                    if (arg.formIsNew)
                        rowsAffected = BuilderParse(goodsWrapper.ToParamInsert()).Execute();
                    else
                        rowsAffected = BuilderParse(goodsWrapper.ToParamUpdate()).Execute();
                    arg.executeValue = rowsAffected;
                    OnAfterEditMaster(arg);
                }
                #endregion

                #region 商品色号-主从表
                if (data["color"] != null && colorWrapper != null)
                {
                    // Colour rows are only inserted, never updated; the delete in
                    // OnAfterEditMaster makes this a full replacement. A row rejected by the hook
                    // is skipped without stopping the loop.
                    foreach (JToken item in data["color"].Children())
                    {
                        arg.row = item;
                        bool notOver = OnBeforEditDetail(arg);
                        if (!notOver) continue;
                        arg.executeValue = BuilderParse(colorWrapper.SetRequestData(item).ToParamInsert()).Execute();
                        rowsAffected += (int)arg.executeValue;
                    }
                }
                #endregion

                #region 商品尺码-主从表
                // Sizes follow the same insert-only replacement into SPGG2.
                if (data["size"] != null && sizeWrapper != null)
                {
                    foreach (JToken item in data["size"].Children())
                    {
                        arg.row = item;
                        bool notOver = OnBeforEditDetail(arg);
                        if (!notOver) continue;
                        arg.executeValue = BuilderParse(sizeWrapper.SetRequestData(item).ToParamInsert()).Execute();
                        rowsAffected += (int)arg.executeValue;
                    }
                }
                #endregion

                #region 附件信息-扩展表
                // The extension row is updated when SHANGPIN_A already holds this SPDM. It is
                // inserted only when absent and GHSDM is present, and otherwise left alone.
                if (data["fjxx"] != null && fjxxWrapper != null)
                {
                    string sqlExist = "SELECT TOP 1 1 FROM SHANGPIN_A WITH(NOLOCK) WHERE SPDM = @0";
                    int has = db.Sql(sqlExist, data["goods"].Value<string>("SPDM")).QuerySingle<int>();
                    // A fresh EditEventArgs is used, and copying SPDM from goods also writes it
                    // into data["fjxx"] before the wrapper reads it.
                    arg = new EditEventArgs() { db = db, form = data["fjxx"] };
                    arg.wrapper = fjxxWrapper;
                    arg.form["SPDM"] = data["goods"]["SPDM"];
                    fjxxWrapper.SetRequestData(arg.form);
                    // These branches assign rowsAffected rather than adding to it, so after an
                    // extension write the count reflects that statement alone.
                    if (has > 0)
                        rowsAffected = BuilderParse(fjxxWrapper.ToParamUpdate()).Execute();
                    else if (has == 0 && data["fjxx"].Value<string>("GHSDM") != null)
                        rowsAffected = BuilderParse(fjxxWrapper.ToParamInsert()).Execute();
                    arg.executeValue = rowsAffected;
                }
                #endregion

                db.Commit();
                // Success is reported only when some write changed rows; with zero rows, Msg keeps
                // whatever it held.
                if (rowsAffected > 0)
                    Msg.Set(MsgType.Success, APP.MSG_SAVE_SUCCESS);
            }, (ex) =>
            {
                db.Rollback(); Msg.Set(MsgType.Error, APP.MSG_SAVE_ERROR);
            });
            return rowsAffected;
        }

        /// <summary>
        /// 验证新增的-唯一性
        /// </summary>
        /// <param name="arg"></param>
        /// <returns></returns>
        private bool VerifyUniqueForInsert(EditEventArgs arg)
        {
            // Only SPDM is tested against ShangPin. On a clash, an error message is set and false
            // is returned, which OnBeforEditMaster passes on to halt the save.
            string SPDM = arg.form.Value<string>("SPDM");
            #region 款号唯一性
            string SQL = @"SELECT TOP 1 1 FROM dbo.ShangPin WITH(NOLOCK) WHERE SPDM = @0";
            int SPDMCounter = arg.db.Sql(SQL, SPDM).QuerySingle<int>();
            if (SPDMCounter > 0)
            {
                string msg = string.Format("对不起,款号:{0} 已存在,请重新输入", SPDM);
                base.Msg.Set(MsgType.Error, msg);
                return false;
            }
            #endregion
            return true;
        }

        /// <summary>
        /// 验证是否被占用 --网批
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool VerifyUniqueForSPExist(JObject data)
        {
            // Called only for existing records, and an empty SPDM skips every check. Colours and
            // sizes are read as currently stored, before this save replaces them.
            string spdm = data["goods"]["SPDM"].ToString();
            if (string.IsNullOrEmpty(spdm)) return true;

            //本次款号的色号和尺码
            string SQL = @"select ggdm from SPGG1 where SPDM = @0";
            var colors = db.Sql(SQL, spdm).QueryMany<string>();

            SQL = @"select ggdm from SPGG2 where SPDM = @0";
            var sizes = db.Sql(SQL, spdm).QueryMany<string>();

            //判断色号和尺码有没有改变
            //查询原吊牌价、售价、备注售价、特价
            SQL = @"select BZSJ,SJ1,SJ2,SJ3,SJ4,BZJJ,JJ1,JJ2 from SHANGPIN where SPDM = @0";
            var sp = db.Sql(SQL, spdm).QuerySingle<dynamic>();
            //然后和提交上来的数据进行比较
            double BZSJ = 0, SJ1 = 0, SJ2 = 0, SJ3 = 0, SJ4 = 0, BZJJ = 0, JJ1 = 0, JJ2 = 0;
            // Values that fail to parse become 0 on both sides, so a blank submitted price
            // compared with a stored 0 counts as unchanged.
            double.TryParse(data["goods"]["BZSJ"].ToString(), out BZSJ);
            double.TryParse(data["goods"]["SJ1"].ToString(), out SJ1);
            double.TryParse(data["goods"]["SJ2"].ToString(), out SJ2);
            double.TryParse(data["goods"]["SJ3"].ToString(), out SJ3);
            double.TryParse(data["goods"]["SJ4"].ToString(), out SJ4);
            double.TryParse(data["goods"]["BZJJ"].ToString(), out BZJJ);
            double.TryParse(data["goods"]["JJ1"].ToString(), out JJ1);
            double.TryParse(data["goods"]["JJ2"].ToString(), out JJ2);

            double oldBZSJ = 0, oldSJ1 = 0, oldSJ2 = 0, oldSJ3 = 0, oldSJ4 = 0, oldBZJJ = 0, oldJJ1 = 0, oldJJ2 = 0;
            double.TryParse(sp.BZSJ.ToString(), out oldBZSJ);
            double.TryParse(sp.SJ1.ToString(), out oldSJ1);
            double.TryParse(sp.SJ2.ToString(), out oldSJ2);
            double.TryParse(sp.SJ3.ToString(), out oldSJ3);
            double.TryParse(sp.SJ4.ToString(), out oldSJ4);
            double.TryParse(sp.BZJJ.ToString(), out oldBZJJ);
            double.TryParse(sp.JJ1.ToString(), out oldJJ1);
            double.TryParse(sp.JJ2.ToString(), out oldJJ2);

            // Any change among the eight price fields puts every stored colour–size pair through
            // getshangpincolorsizeexists; for example, 2 colours and 3 sizes give 6 calls. The
            // first positive result rejects the save.
            if (!(BZSJ == oldBZSJ && SJ1 == oldSJ1 && SJ2 == oldSJ2 && SJ3 == oldSJ3 && SJ4 == oldSJ4 && BZJJ == oldBZJJ && JJ1 == oldJJ1 && JJ2 == oldJJ2))
            {
                //如果价格有变化 需要专门校验色号和尺码
                foreach (string c1 in colors)
                {
                    foreach (string s2 in sizes)
                    {
                        SQL = @"select dbo.getshangpincolorsizeexists(@0,@1,@2)";
                        int counter = db.Sql(SQL, spdm, c1, s2).QuerySingle<int>();
                        if (counter > 0)
                        {
                            string msg = string.Format("对不起,商品:{0} 已占用,无法修改", spdm);
                            Msg.Set(MsgType.Error, msg);
                            return false;
                        }
                    }
                }
            }

            JToken colorToken = data["color"];
            JToken sizeToken = data["size"];

            //颜色集合 和 尺码集合
            List<string> colorIds = new List<string>();
            List<string> sizeIds = new List<string>();
            List<string> cc1 = new List<string>();
            List<string> ss2 = new List<string>();
            // The submitted GGDM values are collected so that stored codes missing from them can
            // be found.
            foreach (dynamic item in colorToken)
            {
                colorIds.Add(item.GGDM.ToString());
            }
            foreach (dynamic item in sizeToken)
            {
                sizeIds.Add(item.GGDM.ToString());
            }
            //如果没有改变 直接跳过
            foreach (string c in colors)
            {
                if (!colorIds.Contains(c))
                {
                    cc1.Add(c); //获取删除的颜色
                }
            }
            foreach (string s in sizes)
            {
                if (!sizeIds.Contains(s))
                {
                    ss2.Add(s);//获取删除的尺码
                }
            }

            //判断改变的颜色和尺码是否有占用
            if (cc1.Count > 0 && ss2.Count > 0)
            {
                foreach (string c in cc1)
                {
                    foreach (string s in ss2)
                    {
                        SQL = @"select dbo.getshangpincolorsizeexists(@0,@1,@2)";
                        int counter = db.Sql(SQL, spdm, c, s).QuerySingle<int>();
                        if (counter > 0)
                        {
                            string msg = string.Format("对不起,商品:{0} 已占用,无法修改", spdm);
                            Msg.Set(MsgType.Error, msg);
                            return false;
                        }
                    }
                }
            }
            else if (cc1.Count > 0 && ss2.Count == 0)
            {
                foreach (string c in cc1)
                {
                    SQL = @"select dbo.getcolorexists(@0,@1)";

                    int counter = db.Sql(SQL, spdm, c).QuerySingle<int>();
                    if (counter > 0)
                    {
                        string msg = string.Format("对不起,商品:{0} 已占用,无法修改", spdm);
                        Msg.Set(MsgType.Error, msg);
                        return false;
                    }
                }
            }
            else if (cc1.Count == 0 && ss2.Count > 0)
            {
                foreach (string s in ss2)
                {
                    SQL = @"select dbo.getsizeexists(@0,@1)";

                    int counter = db.Sql(SQL, spdm, s).QuerySingle<int>();
                    if (counter > 0)
                    {
                        string msg = string.Format("对不起,商品:{0} 已占用,无法修改", spdm);
                        Msg.Set(MsgType.Error, msg);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 保存时候检查商品名称
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int VerifyUniqueForSPMC(Newtonsoft.Json.Linq.JObject data)
        {
            #region 助记符添加系统设置-货品编码名称-品质-07
            string SQL = @"SELECT byzd16 FROM MAIN2 WITH(NOLOCK) WHERE ID='3'";
            int BYZD16 = db.Sql(SQL).QuerySingle<int>();
            string spdm = data.Value<string>("SPDM");
            int ZJFCounter = 0;
            // Without an SPDM, every record with the same SPMC counts. With an SPDM, the record
            // itself is excluded, so saving an unchanged name is not a clash.
            if (string.IsNullOrEmpty(spdm))
            {
                SQL = @"SELECT COUNT(1) FROM SHANGPIN WITH(NOLOCK) WHERE SPMC = @0";
                ZJFCounter = db.Sql(SQL, data.Value<string>("SPMC")).QuerySingle<int>();
            }
            else
            {
                SQL = @"SELECT COUNT(1) FROM SHANGPIN WITH(NOLOCK) WHERE SPMC = @0 AND SPDM != @1";
                ZJFCounter = db.Sql(SQL, data.Value<string>("SPMC"), data.Value<string>("SPDM")).QuerySingle<int>();
            }
            //选中级别的时候在进行唯一性判断
            int jj = BYZD16;
            if ((jj & 32) == 32) //校验款号
            {
                if (ZJFCounter > 0)
                {
                    return 0;
                }
                else
                    return 2;
            }
            if ((jj & 64) == 64) //校验名称
            {
                if (ZJFCounter > 0)
                {
                    return 1;
                }
                else
                    return 2;
            }
            if ((jj & 128) == 128) //校验品质
            {
                return 2;
            }

            return 2;

            #endregion
        }

        private int GetNo(EditEventArgs arg)
        {
            string SQL = @"";
            int no = arg.db.Sql(SQL).QuerySingle<int>();
            return no;
        }

        /// <summary>
        /// 获取商品编号
        /// </summary>
        /// <returns></returns>
        private string GetAutoCode(EditEventArgs arg)
        {
            ShangPinBmSetService bmset = new ShangPinBmSetService();
            JObject form = arg.form as JObject;
            string zjf = bmset.GetNewKey(form);
            //判断新的商品编码是否被占用
            string SQL = @"SELECT TOP 1 1 FROM ShangPin WITH(NOLOCK) WHERE SPDM=@0 or ZJF = @0;";
            int zhjCounter = db.Sql(SQL, zjf).QuerySingle<int>();
            if (zhjCounter > 0)
            {
                zjf = GetAutoCode(arg);
            }
            return zjf;
        }

        /// <summary>
        /// Only BYZD5 comes from the form. BYZD1, BYZD2, BYZD11, BYZD12 and BYZD13 are reset to
        /// fixed values on every master save.
        /// </summary>
        private void UpdateOther(EditEventArgs arg)
        {
            db.Update("ShangPin")
                  .Column("BYZD5", arg.form.Value<string>("BYZD5"))
                  .Column("BYZD1", "0") //折扣类别
                  .Column("BYZD2", "2") //商品折扣类型
                  .Column("BYZD11", "0")
                  .Column("BYZD12", "1")//扫描员
                  .Column("BYZD13", "1")//扫描类别  1款 2色 3店 4品牌
                  .Where("SPDM", arg.form.Value<string>("SPDM"))
                  .Execute();
        }
    }
}
