/*
 * Handles payment order rows. GetOutTradeID produces the next OutTradeID, and StartPay inserts the
 * order with its start time. FinishPay later records TransactionID and the finish time on the row
 * with the same OutTradeID, so StartPay must come first. Both writes run inside Logger under a
 * label.
 */
using System;
using System.Web;
using Grady.Utils;
using Grady.Core;
using Grady.Data;
using Newtonsoft.Json.Linq;


namespace API.Web.Models
{
    public class PayOrderService : Grady.Core.ServiceBase<PrineNex_PayOrder>
    {
        public String GetOutTradeID()
        {
            //日期加4位自增
            string newId = base.GetNewKey("OutTradeID", "dateplus", 1);
            return newId;
        }

        public int StartPay(PrineNex_PayOrder payOrder)
        {
            int rt = 0;

            Logger("生成预支付订单", () =>
            {
                String sql = "insert into PrineNex_PayOrder(OutTradeID,BillName,StartTime) values(@0,@1,@2)";
                // StartTime is written as a yyyy-MM-dd HH:mm:ss string from GDateTime; rt holds
                // what Execute returns.
                rt = base.db.Sql(sql, payOrder.OutTradeID, payOrder.BillName, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss")).Execute();

            });

            return rt;
        }

        public int FinishPay(PrineNex_PayOrder payOrder)
        {
            int rt = 0;
            Logger("支付完成", () =>
            {
                String sql = "update PrineNex_PayOrder set TransactionID = @0,FinishTime = @1 where OutTradeID = @2";
                // Matches on OutTradeID alone; if no order was started with that ID, no row is
                // updated.
                rt = base.db.Sql(sql, payOrder.TransactionID, GDateTime.GetDateTime("yyyy-MM-dd HH:mm:ss"), payOrder.OutTradeID).Execute();

            });

            return rt;
        }

    }
}
