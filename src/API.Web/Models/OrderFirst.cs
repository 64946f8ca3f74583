using Grady.Core;
using System.Collections.Generic;

namespace API.Web.Models
{
    /// <summary>
    /// 模型--订单第一张单
    /// </summary>
    public class OrderFirst
    {
        /// <summary>
        /// SPDM
        /// </summary>
        public string SPDM { get; set; }

        /// <summary>
        /// SPMC
        /// </summary>
        public string SPMC { get; set; }

        /// <summary>
        /// ZJF
        /// </summary>
        public string ZJF { get; set; }

        /// <summary>
        /// SL
        /// </summary>
        public decimal? SL { get; set; }

        /// <summary>
        /// JE
        /// </summary>
        public decimal? JE { get; set; }

        /// <summary>
        /// Rows of this SPDM, filled by PFJRDService.GetDetailsOfGoods and ordered by GG1DM, then
        /// GG2DM.
        /// </summary>
        public IList<OrderDetails> Details { get; set; }
    }
}
