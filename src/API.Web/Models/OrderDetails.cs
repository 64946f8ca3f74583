using System.Web;

namespace API.Web.Models
{
    /// <summary>
    /// 订单明细
    /// </summary>
    public class OrderDetails
    {
        /// <summary>
        /// 单据编号
        /// </summary>
        public string DJBH { get; set; }

        /// <summary>
        /// 明细编号
        /// </summary>
        public int MIBH { get; set; }

        /// <summary>
        /// 明细行号
        /// </summary>
        public int MXBH { get; set; }

        /// <summary>
        /// 行号(用于明显显示)
        /// </summary>
        public decimal HH { get; set; }

        /// <summary>
        /// 商品代码
        /// </summary>
        public string SPDM { get; set; }

        /// <summary>
        /// 商品名称
        /// </summary>
        public string SPMC { get; set; }

        /// <summary>
        /// 助记符
        /// </summary>
        public string ZJF { get; set; }

        /// <summary>
        /// 尺码代码
        /// </summary>
        public string GG1DM { get; set; }

        /// <summary>
        /// 尺码名称
        /// </summary>
        public string GG1MC { get; set; }

        /// <summary>
        /// 颜色代码
        /// </summary>
        public string GG2DM { get; set; }

        /// <summary>
        /// 颜色名称
        /// </summary>
        public string GG2MC { get; set; }

        /// <summary>
        /// 尺码值
        /// </summary>
        public int GGWZ2 { get; set; }

        /// <summary>
        /// 成本价
        /// </summary>
        public decimal? CKJ { get; set; }

        /// <summary>
        /// 折扣价
        /// </summary>
        public decimal? ZK { get; set; }

        /// <summary>
        /// 折扣百分比
        /// </summary>
        public decimal? ZK_1 { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        public decimal? DJ { get; set; }

        /// <summary>
        /// 现金价
        /// </summary>
        public decimal? DJ_1 { get; set; }

        /// <summary>
        /// 加点价
        /// </summary>
        public decimal? DJ_2 { get; set; }

        /// <summary>
        /// 指导价
        /// </summary>
        public decimal? DJ_3 { get; set; }

        /// <summary>
        /// 折扣数量
        /// </summary>
        public decimal? SL { get; set; }

        /// <summary>
        /// 单位数量
        /// </summary>
        public decimal? SL_1 { get; set; }

        /// <summary>
        /// 名义进销耗存发数量
        /// </summary>
        public decimal? SL_1N { get; set; }

        /// <summary>
        /// 标准数量
        /// </summary>
        public decimal? SL_2 { get; set; }

        /// <summary>
        /// 名义进销耗存发标准数量
        /// </summary>
        public decimal? SL_2N { get; set; }

        /// <summary>
        /// 核实数量
        /// </summary>
        public decimal? SL_3 { get; set; }

        /// <summary>
        /// 名义进销耗存发核实数量
        /// </summary>
        public decimal? SL_3N { get; set; }

        /// <summary>
        /// 金额
        /// </summary>
        public decimal? JE { get; set; }

        /// <summary>
        /// 标准金额
        /// </summary>
        public decimal? BZJE { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string BZ { get; set; }
    }
}
