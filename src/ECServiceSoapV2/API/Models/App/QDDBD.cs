using System;
using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 领样单表
    /// </summary>
    public class QDDBD : ModelBase
    {
        /// <summary>
        /// 单据编号 【主键，唯一】
        /// </summary>
        [PrimaryKey]
        public String DJBH { get; set; }
        /// <summary>
        /// 日期
        /// </summary>
        public Nullable<DateTime> RQ { get; set; }
        /// <summary>
        /// 渠道代码【自动从表头继承】
        /// </summary>
        public String QDDM { get; set; }
        /// <summary>
        /// 地点1
        /// </summary>
        public String DM1 { get; set; }
        /// <summary>
        /// 地点1_1
        /// </summary>
        public String DM1_1 { get; set; }
        /// <summary>
        /// 地点6
        /// </summary>
        public String DM6 { get; set; }
        /// <summary>
        /// 过路仓库
        /// </summary>
        public String GLCK { get; set; }
        /// <summary>
        /// 过路库位
        /// </summary>
        public String GLKW { get; set; }
        /// <summary>
        /// 企业代码【自动从表头继承】
        /// </summary>
        public String QYDM { get; set; }
        /// <summary>
        /// 地点2
        /// </summary>
        public String DM2 { get; set; }
        /// <summary>
        /// 地点2_1
        /// </summary>
        public String DM2_1 { get; set; }
        /// <summary>
        /// 员工代码【自动从表头继承】
        /// </summary>
        public String YGDM { get; set; }
        /// <summary>
        /// 地点4
        /// </summary>
        public String DM4 { get; set; }
        /// <summary>
        /// 地点4_1
        /// </summary>
        public String DM4_1 { get; set; }
        /// <summary>
        /// 备用字段1
        /// </summary>
        public String BYZD1 { get; set; }
        /// <summary>
        /// 备用字段12
        /// </summary>
        public Nullable<decimal> BYZD12 { get; set; }
        /// <summary>
        /// 地点5
        /// </summary>
        public String DM5 { get; set; }
        /// <summary>
        /// 辅助信息
        /// </summary>
        public String FZXX { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public Nullable<decimal> SL { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public Nullable<decimal> JE { get; set; }
        /// <summary>
        /// 保证金额
        /// </summary>
        public Nullable<decimal> BZJE { get; set; }
        /// <summary>
        /// 首次欠款金额
        /// </summary>
        public Nullable<decimal> SCQKJE { get; set; }
        /// <summary>
        /// 赠送金额
        /// </summary>
        public Nullable<decimal> ZRJE { get; set; }
        /// <summary>
        /// 赠送后金额
        /// </summary>
        public Nullable<decimal> ZRHJE { get; set; }
        /// <summary>
        /// 返佣金额
        /// </summary>
        public Nullable<decimal> FYJE { get; set; }
        /// <summary>
        /// 应收金额
        /// </summary>
        public Nullable<decimal> YSJE { get; set; }
        /// <summary>
        /// 实收金额
        /// </summary>
        public Nullable<decimal> SSJE { get; set; }
        /// <summary>
        /// 是否分客户 用于对账方式。非地点（如：N）：按量不分客户；地点（如：Y）：分客户不按量（欠款自动对客户的欠款都对上）
        /// </summary>
        public String SFKFS { get; set; }
        /// <summary>
        /// 有效日期
        /// </summary>
        public Nullable<DateTime> YXRQ { get; set; }
        /// <summary>
        /// 单据性质
        /// </summary>
        public String DJXZ { get; set; }
        /// <summary>
        /// 礼品
        /// </summary>
        public String LL { get; set; }
        /// <summary>
        /// 发票类型
        /// </summary>
        public String FPLX { get; set; }
        /// <summary>
        /// 礼品人
        /// </summary>
        public String LLR { get; set; }
        /// <summary>
        /// 备用字段9
        /// </summary>
        public Nullable<decimal> BYZD9 { get; set; }
        /// <summary>
        /// 原始单据号
        /// </summary>
        public String YS { get; set; }
        /// <summary>
        /// 原始单据日期
        /// </summary>
        public String YSR { get; set; }
        /// <summary>
        /// 原始单据有效日期
        /// </summary>
        public Nullable<DateTime> YSRQ { get; set; }
        /// <summary>
        /// 审核
        /// </summary>
        public String SH { get; set; }
        /// <summary>
        /// 审核人
        /// </summary>
        public String SHR { get; set; }
        /// <summary>
        /// 审核日期
        /// </summary>
        public Nullable<DateTime> SHRQ { get; set; }
        /// <summary>
        /// 记账
        /// </summary>
        public String JZ { get; set; }
        /// <summary>
        /// 记账人
        /// </summary>
        public String JZR { get; set; }
        /// <summary>
        /// 记账日期
        /// </summary>
        public Nullable<DateTime> JZRQ { get; set; }
        /// <summary>
        /// 作废
        /// </summary>
        public String ZS { get; set; }
        /// <summary>
        /// 作废人
        /// </summary>
        public String ZSR { get; set; }
        /// <summary>
        /// 作废日期
        /// </summary>
        public Nullable<DateTime> ZSRQ { get; set; }
        /// <summary>
        /// 制单人
        /// </summary>
        public String ZDR { get; set; }
        /// <summary>
        /// 审核看日期
        /// </summary>
        public Nullable<DateTime> RQ_4 { get; set; }
        /// <summary>
        /// 体检
        /// </summary>
        public String BYZD5 { get; set; }
        /// <summary>
        /// 审核日期
        /// </summary>
        public Nullable<DateTime> RQ_3 { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public String BZ { get; set; }

        /// <summary>
        /// Leaves every field null, so a new instance has no 单据编号 (DJBH, the primary key) and no
        /// amounts or dates until they are assigned. The amount fields are nullable, so an unset
        /// amount stays null rather than becoming zero. Keep this public parameterless constructor
        /// even if others are added, so code that creates the model without arguments can still
        /// build it.
        /// </summary>
        public QDDBD() { }
    }
}
