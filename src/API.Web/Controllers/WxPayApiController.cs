/*
 * Provides a Web API lookup that returns the TransactionID stored for an out-trade number. The
 * request is validated, given an XML query definition that selects TransactionID from
 * PrineNex_PayOrder where outtradeid is equal to the given value, and turned into a parameter
 * query that PayOrderService runs.
 */
using Grady.Core;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using API.Web.Models;

namespace API.Web.Controllers
{
    public class WxPayApiController : ApiController
    {
        public object GetByOutTradeID(RequestWrapper request)
        {
            var checkResult = CheckArgumentForGetByOutTradeID(request);
            if (!checkResult.Item1)
                return GenRet.Error(checkResult.Item2);

            // The where block names outtradeid as its only filter field, compared with equal, so
            // the value comes from the request key checked above.
            var settings = @"<settings>
                            <select>
                                TransactionID
                            </select>
                            <from>
                                PrineNex_PayOrder
                            </from>
                            <where defaultForAll='false' defaultCp='equal' defaultIgnoreEmpty='true'>
                                <field name='outtradeid' cp='equal'></field>
                            </where>
                        </settings>";

            // The settings must be loaded before ToParamQuery, which builds the query from them
            // and the request values.
            request.LoadSettingXmlString(settings);
            var paramQuery = request.ToParamQuery();
            var service = new PayOrderService();
            var transactionID = service.GetField<string>(paramQuery);
            return GenRet.Success("查询交易号", transactionID);
        }


        private Tuple<bool, string> CheckArgumentForGetByOutTradeID(RequestWrapper request)
        {
            string outtradeid = request["outtradeid"];
            if (string.IsNullOrEmpty(outtradeid))
                return Tuple.Create(false, "对不起,缺少参数outtradeid");
           
            return Tuple.Create(true, "");
        }
    }
}
