namespace API.Web.Models
{
    /// <summary>
    /// 采购计划分析
    /// </summary>
    public class PurchasePlanAnalyze
    {
        /// <summary>
        /// 属性或季节代码
        /// </summary>
        public string SXDM { get; set; }

        /// <summary>
        /// 属性或季节名称
        /// </summary>
        public string SXMC { get; set; }

        /// <summary>
        /// 计划SKU数
        /// </summary>
        public decimal SKU_Plan { get; set; }

        /// <summary>
        /// 实际SKU数
        /// </summary>
        public decimal SKU_Reality { get; set; }

        /// <summary>
        /// 计划SKC数
        /// </summary>
        public decimal SKC_Plan { get; set; }

        /// <summary>
        /// 实际SKC数
        /// </summary>
        public decimal SKC_Reality { get; set; }

        /// <summary>
        /// 计划商品款数
        /// </summary>
        public decimal GoodsCount_Plan { get; set; }

        /// <summary>
        /// 实际商品款数
        /// </summary>
        public decimal GoodsCount_Reality { get; set; }

        /// <summary>
        /// 计划数量
        /// </summary>
        public decimal SL_Plan { get; set; }

        /// <summary>
        /// 实际数量
        /// </summary>
        public decimal SL_Reality { get; set; }

        /// <summary>
        /// 计划金额
        /// </summary>
        public decimal JE_Plan { get; set; }

        /// <summary>
        /// 实际金额
        /// </summary>
        public decimal JE_Reality { get; set; }
    }
}
