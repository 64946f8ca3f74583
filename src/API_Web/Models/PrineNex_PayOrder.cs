/*
 * Payment order record: PayOrderService inserts OutTradeID, BillName and StartTime, then later
 * sets TransactionID and FinishTime on the row with the same OutTradeID.
 */
using System;
using System.Web;
using Grady.Core;
using Grady.Utils;

namespace API.Web.Models
{
    public class PrineNex_PayOrder : ModelBase
    {
        public Int64 ID { get; set; }
        public String OutTradeID { get; set; }
        public String TransactionID { get; set; }
        public String BillName { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? FinishTime { get; set; }
    }
}
