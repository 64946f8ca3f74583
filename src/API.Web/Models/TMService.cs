/*
 * Turns a barcode into goods, color and size codes by running SQL through the inherited db helper.
 * BarCodeDiscern hands the whole job to one stored procedure and returns its row. The private
 * helpers offer other lookups: a table of saved barcodes, a join over TMDZB and its related
 * tables, and a rule search. The rule search loads active TM rows and tries each against a second
 * procedure until one reports success. Each helper returns Result -1 with empty codes when nothing
 * matches and Result 0 on a hit.
 */
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using Grady.Core;
using Grady.Data;
using API.Web.Models;
using Grady.Utils;


namespace API.Web.Models
{
    public class TMService : ServiceBase<TM>
    {
        public dynamic BarCodeDiscern(string barCode)
        {
            //说明：P_ReadTmFromBarCode // 将条码翻译成商品编码颜色编码尺码编码3个过程｀

            string sql = "EXEC P_ReadTmFromBarCode @0"; //请勿改动
            // The row is returned exactly as the procedure produces it, with no defaults filled
            // in.
            dynamic Result = db.Sql(sql, barCode).QuerySingle();

            return Result;
        }

        private int SaveBarCodeRecord(string barCode, string goodsCode, string colorCode, string sizeCode)
        {
            //已有记录则不再保存
            dynamic result = GetBarCodeFromRecord(barCode);
            // GetBarCodeFromRecord gives 0 only when the barcode row exists, so an existing
            // barcode returns 1 without inserting again.
            if (GConvert.To<int>(result.Result) == 0)
                return 1;

            //保存条码记录
            string sql = "Insert Into PrineNex_BarCodeRecord(BarCode,GoodsCode,ColorCode,SizeCode) Values(@0,@1,@2,@3)";
            // Whatever Execute reports is passed back, so a new row and an existing row can both
            // give 1.
            int result1 = db.Sql(sql, barCode, goodsCode, colorCode, sizeCode).Execute();

            return result1;
        }

        private dynamic GetBarCodeFromRecord(string barCode)
        {
            // These defaults mean not found. A matching row replaces the whole object and brings
            // Result 0 from the constant column.
            dynamic data = new ExpandoObject();
            data.Result = -1;
            data.GoodsCode = "";
            data.ColorCode = "";
            data.SizeCode = "";

            string sql = "select 0 AS Result,GoodsCode,ColorCode,SizeCode from PrineNex_BarCodeRecord where BarCode = @0";
            dynamic Result = db.Sql(sql, barCode).QuerySingle();
            if (Result != null)
                data = Result;

            return data;
        }

        private dynamic FindTMDZB(string barCode)
        {
            dynamic data = new ExpandoObject();
            data.Result = -1;
            data.GoodsCode = "";
            data.ColorCode = "";
            data.SizeCode = "";

            // Because of the inner joins, a hit also needs the goods code in SHANGPIN and the
            // color and size codes under that goods in SPGG1 and SPGG2. Otherwise no row comes
            // back and the -1 default stays.
            string sql = @"SELECT  0 AS Result, TMDZB.SPDM AS GoodsCode, TMDZB.GG1DM AS ColorCode, TMDZB.GG2DM  AS SizeCode FROM TMDZB,SHANGPIN,SPGG1,SPGG2 
                        WHERE TMDZB.SPTM = @0 
                              AND TMDZB.SPDM = SHANGPIN.SPDM 
                              AND TMDZB.SPDM = SPGG1.SPDM 
                              AND TMDZB.SPDM = SPGG2.SPDM 
                              AND TMDZB.GG1DM = SPGG1.GGDM 
                              AND TMDZB.GG2DM = SPGG2.GGDM";
            dynamic Result = db.Sql(sql, barCode).QuerySingle();
            if (Result != null)
                data = Result;

            return data;
        }

        private dynamic FindTM(string barCode)
        {
            dynamic data = new ExpandoObject();
            data.Result = -1;
            data.GoodsCode = "";
            data.ColorCode = "";
            data.SizeCode = "";

            // The list order sets priority, and the first rule that returns 0 wins. If every rule
            // fails, or there are no rules, the -1 default is returned.
            List<TM> tmList = GetTMList();

            foreach (var tm in tmList)
            {

                dynamic ret = FindTM(barCode, tm);
                if (GConvert.To<int>(ret.iReturnInfo) == 0)
                {
                    data.Result = ret.iReturnInfo;
                    data.GoodsCode = ret.vInvCode;
                    data.ColorCode = ret.vColorCode;
                    data.SizeCode = ret.vSizeCode;
                    break;
                }
            }

            return data;
        }

        private List<TM> GetTMList()
        {
            // A null STATE counts as 0, so those rules are included. Rules are sorted by GRADE,
            // and TMID breaks ties.
            string sql = @"SELECT TMID,GRADE,
                            ISNULL(TM.MODE,0) AS MODE, TM.MINLEN , TM.MAXLEN AS MAXLEN,
                            ISNULL(SEPA,'') AS SEPA, TM.LASTDEF AS LASTDEF,
                            TM.F1, TM.D1, TM.P1, TM.L1,
                            TM.F2, TM.D2, TM.P2, TM.L2,
                            TM.F3, TM.D3, TM.P3, TM.L3,
                            TM.F4, TM.D4, TM.P4, TM.L4,
                            TM.F5, TM.D5, TM.P5, TM.L5
                            FROM TM WHERE ISNULL(STATE,'0') = 0 
                            ORDER BY GRADE,TMID";
            List<TM> tmlist = db.Sql(sql).QueryMany<TM>();

            return tmlist;
        }

        private dynamic FindTM(string barCode, TM tm)
        {
            string sql = @"EXEC Pro_GetInvINfoFromInvBar @0, @1, @2, @3, @4, @5,
                                                      @6, @7, @8, @9,
                                                      @10, @11, @12, @13,
                                                      @14, @15, @16, @17,
                                                      @18, @19, @20, @21,
                                                      @22, @23, @24, @25,
                                                      @26, @27, @28, @29";
            // Arguments are bound by position, so this order must match the procedure's
            // parameters. Each segment is passed as P, L, D, F, which differs from the order the
            // rule query selects them in.
            dynamic ret = db.Sql(sql, barCode, tm.MODE, tm.MINLEN, tm.MAXLEN, tm.SEPA, tm.LASTDEF,
                                                tm.P1, tm.L1, tm.D1, tm.F1,
                                                tm.P2, tm.L2, tm.D2, tm.F2,
                                                tm.P3, tm.L3, tm.D3, tm.F3,
                                                tm.P4, tm.L4, tm.D4, tm.F4,
                                                tm.P5, tm.L5, tm.D5, tm.F5).QuerySingle();
            return ret;
        }
    }
}
