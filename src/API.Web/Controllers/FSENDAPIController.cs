/*
 * Serves a Web API controller over two parallel bill tables, FSEND and FTSND (the sales and return
 * notices named in the summary below). Each public action reads a bill type, where 0 selects FSEND
 * and any other value selects FTSND, and hands the request to a matching private helper. The list
 * helper builds its own paged query and passes it to FSENDService or FTSNDService; the other
 * helpers pass the request straight to those services. GenRet wraps results and failures, except
 * on the Edit and EditJS paths. Get, EditJS and EditDelete validate required arguments first and
 * stop at the first one missing.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

using Grady.Core;
using Grady.Utils;

using API.Web.Models;
using Newtonsoft.Json.Linq;

namespace API.Web.Controllers
{
    /// <summary>
    /// Every action is stateless: the controller keeps no fields, and each call creates a new
    /// service instance.
    /// </summary>
    public class FSENDAPIController : ApiController
    {
        /// <summary>
        /// 批发销货通知单 批发退货通知单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public dynamic Get(RequestWrapper request)
        {
            // Validation runs before billtype is read, so a request missing any of the seven
            // required keys gets that key's message and no query is built.
            var ret = CheckArgumentForGet( request );
            if ( !ret.Item1 )
            {
                // Error responses carry the validation message with an empty payload.
                return GenRet.Error( ret.Item2, "" );
            }

            // The 0 passed to To is the fallback value; a result of 0 selects FSEND, and any other
            // integer, e.g. 1 or 2, selects FTSND.
            var billType = request[ "billtype" ].To<int> ( 0 );
            if ( billType == 0 )
            {
                return GetForFSEND( request );
            }
            else
            {
                return GetForFTSND( request );
            }
        }

        /// <summary>
        /// Builds the FSEND list query from the XML settings, then adds further conditions: bill
        /// status, channel (qddm), per-user customer and warehouse limits, and a text search in the
        /// detail rows' BZ column. Finally it asks FSENDService for one page with totals.
        /// </summary>
        private dynamic GetForFSEND( RequestWrapper request )
        {
            // The inner joins drop any FSEND row whose QDDM, DM1, DM2 or DM4 has no match in
            // QUDAO, KEHU, CANGKU or FHLX. The left joins keep rows and leave the looked-up names
            // null. GLCKMC and GLKWMC come from correlated subqueries on DM3 and DM3_1, so an
            // unmatched code gives NULL instead of removing the row. The constant 0 AS BillType
            // tags each row with the value that EditByzd and EditSave read back under the key
            // BillType.
            var settingXml = @"<settings defaultOrderBy='FSEND.RQ Desc,FSEND.DJBH Desc'>
                            <select>
                                 FSEND.DJBH,FSEND.YDJH,FSEND.DM3,(select CKMC from cangku where cangku.CKDM = FSEND.DM3) AS GLCKMC,0 AS BillType,FSEND.RQ,FSEND.BYZD2,FSEND.QDDM,QUDAO.QDMC,DM3_1,(select KWMC from KUWEI where KUWEI.KWDM = FSEND.DM3_1) AS GLKWMC,
                                 FSEND.DM1,KEHU.KHMC,FSEND.DM2,FSEND.DM2_1,KUWEI.KWMC,CANGKU.CKMC AS CKMC,
                                 FSEND.YGDM,YUANGONG.YGMC,FSEND.DM4,FHLX.LXMC,FSEND.DM4_1,ZKLB.ZKMC,FSEND.BYZD1,FSEND.BYZD12,FSEND.DM5,PINPAI.PPMC,FSEND.FZXX,FZXX.FZMC,
                                 isnull(FSEND.YXRQ,'') AS YXRQ,
                                 FSEND.SL,FSEND.JE,FSEND.BZJE,FSEND.SCQKJE,
                                 FSEND.YS,FSEND.YSR,FSEND.YSRQ,FSEND.JZ,FSEND.JS,FSEND.SP,
                                 FSEND.ZDR,FSEND.RQ_4,FSEND.BYZD5,FSEND.RQ_3,
                                 FSEND.BZ
                            </select>
                            <from>
                                 FSEND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON FSEND.QDDM = QUDAO.QDDM 
                                 INNER JOIN KEHU ON FSEND.DM1 = KEHU.KHDM 
                                 INNER JOIN CANGKU ON FSEND.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON FSEND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON FSEND.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON FSEND.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON FSEND.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON FSEND.FZXX = FZXX.FZDM
                                 LEFT JOIN KUWEI ON FSEND.DM2_1 = KUWEI.KWDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='FSEND.djbh' cp='like'></field>
                                <field name='FSEND.rq' cp='daterange'></field>
                                <field name='FSEND.dm1' cp='equal'></field>
                                <field name='FSEND.dm2' cp='equal'></field>
                                <field name='FSEND.ygdm' cp='equal'></field>
                                <field name='FSEND.ys' cp='equal'></field>
                                <field name='FSEND.bz' cp='like'></field>
                            </where>
                        </settings>";

            // The settings are loaded before ToParamQuery is called, so the query is built from
            // them and the AndWhere calls below extend it.
            request.LoadSettingXmlString ( settingXml );
            var param = request.ToParamQuery ();

            // No fallback is given here. Only 1, 2 and 3 add a condition; 0, negative or larger
            // values leave the status unfiltered.
            var billStatus = request["billstatus"].To<int>();
            if ( billStatus > 0 ) CreateStatusConditionForFSEND( param, billStatus );

            // Get has already rejected an empty qddm, so this channel filter is expected on each
            // list request that arrives through Get.
            if ( !request["qddm"].IsNull() )
            {
                param.AndWhere ( "FSEND.QDDM", request["qddm"] );
            }

            // Only the exact value 0 limits the list to customers linked to usercode in USERKH;
            // any other value, such as 1, returns bills for all customers. The lambda ignores its
            // argument and reads and escapes usercode when it is invoked.
            if( !request["allcustomers"].IsNull() && request["allcustomers"] == "0" )
            {
                param.AndWhere ( "", "", ( data ) => String.Format ( "Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=FSEND.DM1)", EscapeSql ( request["usercode"] ) ) );
            }
            // Same pattern for warehouses: allstocks=0 keeps only bills whose DM2 is listed for
            // the user in USERCK.
            if( !request["allstocks"].IsNull() && request["allstocks"] == "0" )
            {
                param.AndWhere ( "", "", ( data ) => String.Format ( "Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=FSEND.DM2)", EscapeSql ( request["usercode"] ) ) );
            }

            // Matches bills that have at least one FSENDMX detail row whose BZ contains mxzy; e.g.
            // mxzy=abc adds BZ LIKE '%abc%'. Unlike the user filters, this SQL text is formatted
            // once here and the lambda just returns it.
            if ( !request[ "mxzy" ].IsNull () )
            {
                string mxzy_condition = String.Format(@"EXISTS(SELECT TOP 1 1 FROM dbo.FSENDMX WITH (NOLOCK) WHERE FSENDMX.DJBH = FSEND.DJBH AND FSENDMX.BZ LIKE '%{0}%')", EscapeSql ( request[ "mxzy" ] ) );

                param.AndWhere ( "", "", ( data ) => mxzy_condition );
            }

            // ISNULL turns the NULL that SUM gives over zero matching rows into 0, so an empty
            // result reports SL=0 and JE=0 rather than null totals.
            param.Summary( "Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE" );
            var svr = new FSENDService ();
            var obj = svr.GetDynamicListWithPaging ( param );
            return GenRet.Success ( "批发销货通知单列表", obj );
        }

        /// <summary>
        /// Maps billStatus to flag combinations on YS, SP and JS, with NULL flags treated as 0.
        /// Status 1 needs YS=0 and SP=0; 2 needs YS=1, JS=0 and SP=0; 3 needs SP=1 and JS=0. Any
        /// other value adds nothing.
        /// </summary>
        private void CreateStatusConditionForFSEND( ParamQuery param , int billStatus )
        {
            if ( billStatus == 1 )      param.AndWhere ( "", 0,  ( data ) => "(isnull(FSEND.YS,0) = 0 and isnull(FSEND.SP,0) = 0)" );
            else if( billStatus == 2 )  param.AndWhere ( "", 0,  ( data ) => "(isnull(FSEND.YS,0) = 1 and isnull(FSEND.JS,0) = 0 and isnull(FSEND.SP,0) = 0)" );
            else if( billStatus == 3 )  param.AndWhere ( "", 0,  ( data ) => "(isnull(FSEND.SP,0) = 1 and isnull(FSEND.JS,0) = 0)" );
        }

        /// <summary>
        /// Mirrors GetForFSEND for the FTSND and FTSNDMX tables. It differs only in table names,
        /// the constant 1 AS BillType, the service it uses and the success message, so the two must
        /// be kept in step when columns or filters change.
        /// </summary>
        private dynamic GetForFTSND( RequestWrapper request )
        {
            var settingXml = @"<settings defaultOrderBy='FTSND.RQ Desc,FTSND.DJBH Desc'>
                            <select>
                                 FTSND.DJBH,FTSND.YDJH,FTSND.DM3,(select CKMC from cangku where cangku.CKDM = FTSND.DM3) AS GLCKMC,1 AS BillType,FTSND.RQ,FTSND.BYZD2,FTSND.QDDM,QUDAO.QDMC,DM3_1,(select KWMC from KUWEI where KUWEI.KWDM = FTSND.DM3_1) AS GLKWMC,
                                 FTSND.DM1,KEHU.KHMC,FTSND.DM2,FTSND.DM2_1,KUWEI.KWMC,CANGKU.CKMC AS CKMC,
                                 FTSND.YGDM,YUANGONG.YGMC,FTSND.DM4,FHLX.LXMC,FTSND.DM4_1,ZKLB.ZKMC,FTSND.BYZD1,FTSND.BYZD12,FTSND.DM5,PINPAI.PPMC,FTSND.FZXX,FZXX.FZMC,
                                 isnull(FTSND.YXRQ,'') AS YXRQ,
                                 FTSND.SL,FTSND.JE,FTSND.BZJE,FTSND.SCQKJE,
                                 FTSND.YS,FTSND.YSR,FTSND.YSRQ,FTSND.JZ,FTSND.JS,FTSND.SP,
                                 FTSND.ZDR,FTSND.RQ_4,FTSND.BYZD5,FTSND.RQ_3,
                                 FTSND.BZ
                            </select>
                            <from>
                                 FTSND WITH (NOLOCK) 
                                 INNER JOIN QUDAO ON FTSND.QDDM = QUDAO.QDDM 
                                 INNER JOIN KEHU ON FTSND.DM1 = KEHU.KHDM 
                                 INNER JOIN CANGKU ON FTSND.DM2 = CANGKU.CKDM 
                                 LEFT JOIN YUANGONG ON FTSND.YGDM = YUANGONG.YGDM 
                                 INNER JOIN FHLX ON FTSND.DM4 = FHLX.LXDM 
                                 LEFT JOIN ZKLB ON FTSND.DM4_1 = ZKLB.ZKDM 
                                 LEFT JOIN PINPAI ON FTSND.DM5 = PINPAI.PPDM 
                                 LEFT JOIN FZXX ON FTSND.FZXX = FZXX.FZDM
                                 LEFT JOIN KUWEI ON FTSND.DM2_1 = KUWEI.KWDM
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='FTSND.djbh' cp='like'></field>
                                <field name='FTSND.rq' cp='daterange'></field>
                                <field name='FTSND.dm1' cp='equal'></field>
                                <field name='FTSND.dm2' cp='equal'></field>
                                <field name='FTSND.ygdm' cp='equal'></field>
                                <field name='FTSND.ys' cp='equal'></field>
                                <field name='FTSND.bz' cp='like'></field>
                            </where>
                        </settings>";
            request.LoadSettingXmlString ( settingXml );
            var param = request.ToParamQuery ();

            var billStatus = request[ "billstatus" ].To<int> ();
            // Status codes here go through CreateStatusConditionForFTSND, which applies the same
            // 1/2/3 rules to the FTSND columns.
            if ( billStatus > 0 ) CreateStatusConditionForFTSND ( param, billStatus );

            if ( !request[ "qddm" ].IsNull () )
            {
                param.AndWhere ( "FTSND.QDDM", request[ "qddm" ] );
            }

            if ( !request[ "allcustomers" ].IsNull () && request[ "allcustomers" ] == "0" )
            {
                param.AndWhere ( "", "", ( data ) => String.Format ( "Exists(select top 1 1 from USERKH where USERKH.USERID='{0}' and USERKH.KHDM=FTSND.DM1)", EscapeSql ( request[ "usercode" ] ) ) );
            }
            if ( !request[ "allstocks" ].IsNull () && request[ "allstocks" ] == "0" )
            {
                param.AndWhere ( "", "", ( data ) => String.Format ( "Exists(select top 1 1 from USERCK where USERCK.USERID='{0}' and USERCK.CKDM=FTSND.DM2)", EscapeSql ( request[ "usercode" ] ) ) );
            }

            if ( !request[ "mxzy" ].IsNull () )
            {
                string mxzy_condition = String.Format ( @"EXISTS(SELECT TOP 1 1 FROM dbo.FTSNDMX WITH (NOLOCK) WHERE FTSNDMX.DJBH = FTSND.DJBH AND FTSNDMX.BZ LIKE '%{0}%')", EscapeSql ( request[ "mxzy" ] ) );

                param.AndWhere ( "", "", ( data ) => mxzy_condition );
            }

            param.Summary ( "Isnull(sum(SL), 0) as SL,Isnull(sum(JE), 0) as JE" );
            var svr = new FTSNDService ();
            var obj = svr.GetDynamicListWithPaging ( param );
            return GenRet.Success ( "批发退货通知单列表", obj );
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside the quoted SQL literal it is
        /// formatted into; e.g. O'Neil becomes O''Neil. Null passes through unchanged, and
        /// String.Format writes it as an empty string.
        /// </summary>
        private static string EscapeSql( string value )
        {
            return value == null ? null : value.Replace ( "'", "''" );
        }

        /// <summary>
        /// Routes on the JSON key BillType, capitalized, unlike the billtype key that EditJS,
        /// EditPrint and EditDelete read. The request must be a JObject; otherwise jsonData is null
        /// and the Value call throws.
        /// </summary>
        public dynamic EditByzd( dynamic request )
        {
            var jsonData = request as JObject;
            int BillType = jsonData.Value<int>( "BillType" );
            if ( BillType == 0 )
            {
                return QueryByzdForFSEND( request );
            }
            else
            {
                return QueryByzdForFTSND( request );
            }
        } 

        /// <summary>
        /// Passes the whole request to RequestByzd and wraps whatever it returns as a success; no
        /// failure case is produced here.
        /// </summary>
        private dynamic QueryByzdForFSEND( dynamic request )
        {
            var svr = new FSENDService ();
            var ret = svr.RequestByzd ( request );

            return GenRet.Success ( "获取成功", ret );
        }

        private dynamic QueryByzdForFTSND( dynamic request )
        {
            var svr = new FTSNDService ();
            var ret = svr.RequestByzd ( request );

            return GenRet.Success ( "获取成功", ret );
        }

        /// <summary>
        /// Uses the same BillType key as EditByzd, so a row from the list query can be sent back
        /// with its BillType column as it was returned.
        /// </summary>
        public dynamic EditSave( dynamic request )
        {
            var jsonData = request as JObject;
            int BillType = jsonData.Value<int> ( "BillType" );
            if ( BillType == 0 )
            {
                return EditSaveForFSEND ( request );
            }
            else
            {
                return EditSaveForFTSND ( request );
            }
        }

        /// <summary>
        /// SaveByzd's result is treated as a count: any value above 0 is reported as saved, and 0
        /// or below as a failed save.
        /// </summary>
        private dynamic EditSaveForFSEND( dynamic request )
        {
            var svr = new FSENDService ();
            var ret = svr.SaveByzd ( request );
            if ( ret > 0 ) return GenRet.Success ( "保存成功", "" );
            else return GenRet.Error ( "保存失败", "" );
        }

        private dynamic EditSaveForFTSND( dynamic request )
        {
            var svr = new FTSNDService ();
            var ret = svr.SaveByzd ( request );
            if ( ret > 0 ) return GenRet.Success ( "保存成功", "" );
            else return GenRet.Error ( "保存失败", "" );
        }

        /// <summary>
        /// FTSND counterpart of CreateStatusConditionForFSEND with the same status codes; keeping
        /// them aligned makes billstatus mean the same thing for both bill types.
        /// </summary>
        private void CreateStatusConditionForFTSND( ParamQuery param , int billStatus )
        {
            if ( billStatus == 1 ) param.AndWhere ( "", 0, ( data ) => "(isnull(FTSND.YS,0) = 0 and isnull(FTSND.SP,0) = 0)" );
            else if ( billStatus == 2 ) param.AndWhere ( "", 0, ( data ) => "(isnull(FTSND.YS,0) = 1 and isnull(FTSND.JS,0) = 0 and isnull(FTSND.SP,0) = 0)" );
            else if ( billStatus == 3 ) param.AndWhere ( "", 0, ( data ) => "(isnull(FTSND.SP,0) = 1 and isnull(FTSND.JS,0) = 0)" );
        }

        /// <summary>
        /// Unlike Get, no arguments are checked here. Once billtype selects the table, the request
        /// goes unchanged to the service's GetDetails.
        /// </summary>
        public dynamic GetDetails( RequestWrapper request )
        {
            var billType = request["billtype"].To<int>( 0 );
            if ( billType == 0 )
            {
                return GetDetailsForFSEND ( request );
            }
            else
            {
                return GetDetailsForFTSND ( request );
            }
        }

        private dynamic GetDetailsForFSEND( RequestWrapper request )
        {
            var svr = new FSENDService();
            var ret = svr.GetDetails( request );
            return GenRet.Success( "批发销货通知单单据明细", ret );
        }

        private dynamic GetDetailsForFTSND( RequestWrapper request )
        {
            var svr = new FTSNDService();
            var ret = svr.GetDetails( request );
            return GenRet.Success( "批发退货货通知单单据明细", ret );
        }

        /// <summary>
        /// Same routing as GetDetails, also without argument checks. The service's
        /// GetDetailsByGoods result is wrapped as a success.
        /// </summary>
        public dynamic GetDetailsByGoods( RequestWrapper request )
        {
            var billType = request["billtype"].To<int>(0);
            if ( billType == 0 )
            {
                return GetDetailsByGoodsForFSEND(request);
            }
            else
            {
                return GetDetailsByGoodsForFTSND(request);
            }
        }

        private dynamic GetDetailsByGoodsForFSEND( RequestWrapper request )
        {
            var svr = new FSENDService();
            var ret = svr.GetDetailsByGoods( request );

            return GenRet.Success( "调拨通知单商品汇总明细" , ret );
        }

        private dynamic GetDetailsByGoodsForFTSND( RequestWrapper request )
        {
            var svr = new FTSNDService();
            var ret = svr.GetDetailsByGoods( request );

            return GenRet.Success( "调拨退货申请单商品汇总明细" , ret );
        }

        /// <summary>
        /// CheckArgumentForEditJS runs first and requires djbh, ckdm, gentype, username and
        /// billtype. Only after that is billtype read to choose the service.
        /// </summary>
        public dynamic EditJS( dynamic request )
        {
            var checkret = CheckArgumentForEditJS( request );
            if ( !checkret.Item1 )
            {
                return GenRet.Error( checkret.Item2 , "" );
            }

            var jsonData = request as JObject;
            int BillType = jsonData.Value<int>( "billtype" );
            if ( BillType == 0 )
            {
                return EditJSForFSEND( request );
            }
            else
            {
                return EditJSForFTSND( request );
            }
        }

        /// <summary>
        /// The service result is returned as it is, not wrapped in GenRet, so the response shape is
        /// whatever the service's EditJS builds.
        /// </summary>
        private dynamic EditJSForFSEND( dynamic request )
        {
            var svr = new FSENDService ();
            var ret = svr.EditJS ( request ); ;
            return ret;
        }

        private dynamic EditJSForFTSND( dynamic request )
        {
            var svr = new FTSNDService ();
            var ret = svr.EditJS ( request ); ;
            return ret;
        }

        /// <summary>
        /// Reads BillType from the nested form object rather than the top level, so the request
        /// must be a JObject that contains a form object.
        /// </summary>
        public dynamic Edit( dynamic request )
        {
            var jsonData = request as JObject;
            int BillType = jsonData[ "form" ].Value<int> ( "BillType" );
            if ( BillType == 0 )
            {
                return EditForFSEND ( request );
            }
            else
            {
                return EditForFTSND ( request );
            }
        }

        /// <summary>
        /// Like EditJSForFSEND, this returns the service's Edit result without wrapping it.
        /// </summary>
        private dynamic EditForFSEND( dynamic request )
        {
            var svr = new FSENDService ();
            var ret = svr.Edit ( request ); ;
            return ret;
        }

        private dynamic EditForFTSND( dynamic request )
        {
            var svr = new FTSNDService ();
            var ret = svr.Edit ( request ); ;
            return ret;
        }

        /// <summary>
        /// Routes on lowercase billtype and checks no other arguments before printing.
        /// </summary>
        public dynamic EditPrint( dynamic request )
        {
            var jsonData = request as JObject;
            int BillType = jsonData.Value<int> ( "billtype" );
            if ( BillType == 0 )
            {
                return EditPrintForFSEND ( request );
            }
            else
            {
                return EditPrintForFTSND ( request );
            }
        }

        /// <summary>
        /// An EditPrint result above 0 means success; 0 or below is reported as a print failure.
        /// </summary>
        private dynamic EditPrintForFSEND( dynamic request )
        {
            var svr = new FSENDService ();
            var ret = svr.EditPrint ( request );
            if ( ret > 0 ) return GenRet.Success ( "打印成功", "" );
            else return GenRet.Error ( "打印失败", "" );
        }

        private dynamic EditPrintForFTSND( dynamic request )
        {
            var svr = new FTSNDService ();
            var ret = svr.EditPrint ( request );
            if ( ret > 0 ) return GenRet.Success ( "打印成功", "" );
            else return GenRet.Error ( "打印失败", "" );
        }

        /// <summary>
        /// Requires djbh and billtype before deleting. The count the service returns then decides
        /// between success and failure.
        /// </summary>
        public dynamic EditDelete( dynamic request )
        {
            var checkret = CheckArgumentForEditDelete( request );
            if ( !checkret.Item1 )
            {
                return GenRet.Error( checkret.Item2 , "" );
            }

            var jsonData = request as JObject;
            int BillType = jsonData.Value<int>( "billtype" );
            if ( BillType == 0 )
            {
                return EditDeleteForFSEND( request );
            }
            else
            {
                return EditDeleteForFTSND( request );
            }
        }

        private dynamic EditDeleteForFSEND( dynamic request )
        {
            var ret = (new FSENDService()).EditDelete( request );
            if( ret > 0 ) return GenRet.Success( "删除成功", "" );
            else return GenRet.Error( "删除失败", "" );
        }

        private dynamic EditDeleteForFTSND( dynamic request )
        {
            var ret = (new FTSNDService()).EditDelete( request );
            if( ret > 0 ) return GenRet.Success( "删除成功", "" );
            else return GenRet.Error( "删除失败", "" );
        }
        
        /// <summary>
        /// Checks the seven keys in a fixed order and returns the message for the first missing
        /// one; e.g. a request lacking both rq and qddm reports only rq. Item1 is true with an
        /// empty message when all keys are present. Values are only checked for presence here, not
        /// parsed.
        /// </summary>
        private Tuple<bool,string> CheckArgumentForGet( RequestWrapper request )
        {
            string rq = request[ "rq" ];
            string billType = request["billtype"];
            string billStatus = request[ "billstatus" ];
            string qddm = request[ "qddm" ];
            string allStocks = request[ "allstocks" ];
            string allCustomers = request[ "allcustomers" ];
            string userCode = request[ "usercode" ];

            if ( string.IsNullOrEmpty ( rq ) )
            {
                return Tuple.Create<bool, string> ( false, "对不起,缺少参数rq" );
            }

            if( string.IsNullOrEmpty(billType) )
            {
                return Tuple.Create<bool,string>( false , "对不起,缺少参数biltype" );
            }

            if( string.IsNullOrEmpty(billStatus) )
            {
                return Tuple.Create<bool,string>( false , "对不起,缺少参数billstatus" );
            }

            if ( string.IsNullOrEmpty ( qddm ) )
            {
                return Tuple.Create<bool, string> ( false, "对不起,缺少参数qddm" );
            }

            if ( string.IsNullOrEmpty ( allStocks ) )
            {
                return Tuple.Create<bool, string> ( false, "对不起,缺少参数allstocks" );
            }

            if ( string.IsNullOrEmpty ( allCustomers ) )
            {
                return Tuple.Create<bool, string> ( false, "对不起,缺少参数allcustomers" );
            }

            if ( string.IsNullOrEmpty ( userCode ) )
            {
                return Tuple.Create<bool, string> ( false, "对不起,缺少参数usercode" );
            }
            return Tuple.Create<bool,string>( true, "" );
        }

        /// <summary>
        /// The dynamic request from EditJS is bound to this JObject parameter at run time.
        /// Value&lt;string&gt; yields null for an absent key, which IsNullOrEmpty treats as
        /// missing.
        /// </summary>
        private Tuple<bool,string> CheckArgumentForEditJS( JObject data )
        {
            string djbh = data.Value<string>( "djbh" );
            string ckdm = data.Value<string>( "ckdm" );
            string genType = data.Value<string>( "gentype" );
            string userName = data.Value<string>( "username" );
            string billType = data.Value<string>( "billtype" );

            if( string.IsNullOrEmpty( djbh ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数djbh" );
            }

            if( string.IsNullOrEmpty( ckdm ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数ckdm" );
            }

            if( string.IsNullOrEmpty( genType ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数gentype" );
            }

            if( string.IsNullOrEmpty( userName ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数username" );
            }

            if( string.IsNullOrEmpty( billType ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数billType" );
            }

            return Tuple.Create<bool,string>( true, "" );
        }

        /// <summary>
        /// Same first-missing-wins check as the other validators, limited to djbh and billtype.
        /// </summary>
        private Tuple<bool,string> CheckArgumentForEditDelete( dynamic request )
        {
            var jsonData = request as JObject;
            string djbh = jsonData.Value<string>( "djbh" );
            string billtype = jsonData.Value<string>( "billtype" );
            if( string.IsNullOrEmpty( djbh ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数djbh" );
            }

            if( string.IsNullOrEmpty( billtype ) )
            {
                return Tuple.Create<bool,string>( false, "对不起,缺少参数billType" );
            }

            return Tuple.Create<bool,string>( true, "" );
        }
    }
}
