using System;
using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// Header record keyed only by DJBH, the sole [PrimaryKey] member, so two instances with the
    /// same DJBH stand for the same row and DJBH must be set before the record can be told apart
    /// from others. Every numeric and date member is nullable, so an unset amount or date stays
    /// null rather than becoming 0 or DateTime.MinValue. Code that sums or compares them must
    /// handle null explicitly, for example with GetValueOrDefault(). Amounts use decimal rather
    /// than double, so base-10 totals add exactly: 0.10 + 0.20 gives 0.30 with no rounding drift.
    /// YS/YSR/YSRQ, SH/SHR/SHRQ, JZ/JZR/JZRQ and ZS/ZSR/ZSRQ each pair two strings with one date
    /// and should be set together. ZDR pairs with RQ_4, not with RQ.
    /// </summary>
    public class SDPHD : ModelBase
    {
        /// <summary>
        /// 区域及账户编号
        /// </summary>
        [PrimaryKey]
        public string DJBH { get; set; }
        /// <summary>
        /// 编制日期
        /// </summary>
        public DateTime? RQ { get; set; }
        /// <summary>
        /// 预单据号
        /// </summary>
        public string YDJH { get; set; }
        /// <summary>
        /// 群点代码
        /// </summary>
        public string QDDM { get; set; }
        /// <summary>
        /// 代码1
        /// </summary>
        public string DM1 { get; set; }
        /// <summary>
        /// 代码1_1
        /// </summary>
        public string DM1_1 { get; set; }
        /// <summary>
        /// 代码2
        /// </summary>
        public string DM2 { get; set; }
        /// <summary>
        /// 代码2_1
        /// </summary>
        public string DM2_1 { get; set; }
        /// <summary>
        /// 营业代码
        /// </summary>
        public string YGDM { get; set; }
        /// <summary>
        /// 备用字段3
        /// </summary>
        public string BYZD3 { get; set; }
        /// <summary>
        /// 类型等级
        /// </summary>
        public string LXDJ { get; set; }
        /// <summary>
        /// 代码4
        /// </summary>
        public string DM4 { get; set; }
        /// <summary>
        /// 代码4_1
        /// </summary>
        public string DM4_1 { get; set; }
        /// <summary>
        /// 备用字段1
        /// </summary>
        public string BYZD1 { get; set; }
        /// <summary>
        /// 备用字段12
        /// </summary>
        public decimal? BYZD12 { get; set; }
        /// <summary>
        /// 代码5
        /// </summary>
        public string DM5 { get; set; }
        /// <summary>
        /// 辅助信息
        /// </summary>
        public string FZXX { get; set; }
        /// <summary>
        /// 总套数
        /// </summary>
        public decimal? SL { get; set; }
        /// <summary>
        /// 总金额
        /// </summary>
        public decimal? JE { get; set; }
        /// <summary>
        /// 总保证金金额
        /// </summary>
        public decimal? BZJE { get; set; }
        /// <summary>
        /// 换部党校留存
        /// </summary>
        public decimal? SCQKJE { get; set; }
        /// <summary>
        /// 总转让金额
        /// </summary>
        public decimal? ZRJE { get; set; }
        /// <summary>
        /// 总转让手续费
        /// </summary>
        public decimal? ZRHJE { get; set; }
        /// <summary>
        /// 总发邮金额
        /// </summary>
        public decimal? FYJE { get; set; }
        /// <summary>
        /// 总预付金额
        /// </summary>
        public decimal? YSJE { get; set; }
        /// <summary>
        /// 总实收金额
        /// </summary>
        public decimal? SSJE { get; set; }
        /// <summary>
        /// 实付款方式
        /// </summary>
        public string SFKFS { get; set; }
        /// <summary>
        /// 有效日期
        /// </summary>
        public DateTime? YXRQ { get; set; }
        /// <summary>
        /// 单据性质
        /// </summary>
        public string DJXZ { get; set; }
        /// <summary>
        /// 单据流水
        /// </summary>
        public string LL { get; set; }
        /// <summary>
        /// 发票类型
        /// </summary>
        public string FPLX { get; set; }
        /// <summary>
        /// 本地代码9
        /// </summary>
        public decimal? BYZD9 { get; set; }
        /// <summary>
        /// 录入人
        /// </summary>
        public string LLR { get; set; }
        /// <summary>
        /// 审员
        /// </summary>
        public string YS { get; set; }
        /// <summary>
        /// 审员
        /// </summary>
        public string YSR { get; set; }
        /// <summary>
        /// 审员日期
        /// </summary>
        public DateTime? YSRQ { get; set; }
        /// <summary>
        /// 审核
        /// </summary>
        public string SH { get; set; }
        /// <summary>
        /// 审核
        /// </summary>
        public string SHR { get; set; }
        /// <summary>
        /// 审核日期
        /// </summary>
        public DateTime? SHRQ { get; set; }
        /// <summary>
        /// 记账
        /// </summary>
        public string JZ { get; set; }
        /// <summary>
        /// 记账
        /// </summary>
        public string JZR { get; set; }
        /// <summary>
        /// 记账日期
        /// </summary>
        public DateTime? JZRQ { get; set; }
        /// <summary>
        /// 主
        /// </summary>
        public string ZS { get; set; }
        /// <summary>
        /// 主
        /// </summary>
        public string ZSR { get; set; }
        /// <summary>
        /// 主日期
        /// </summary>
        public DateTime? ZSRQ { get; set; }
        /// <summary>
        /// 制单人
        /// </summary>
        public string ZDR { get; set; }
        /// <summary>
        /// 制单日期
        /// </summary>
        public DateTime? RQ_4 { get; set; }
        /// <summary>
        /// 备用字段5
        /// </summary>
        public string BYZD5 { get; set; }
        /// <summary>
        /// 备用字段3_1
        /// </summary>
        public DateTime? RQ_3 { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string BZ { get; set; }
    }
}
