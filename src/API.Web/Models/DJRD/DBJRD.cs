using System;
using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 调拨单
    /// </summary>
    public class DBJRD : ModelBase
    {
        //调拨单号
        [PrimaryKey]
        public System.String DJBH { get; set; }
        //日期
        public System.DateTime? RQ { get; set; }
        //源单据号
        public System.String YDJH { get; set; }
        //分类代码
        public System.String QDDM { get; set; }
        //门店转出
        public System.String DM1 { get; set; }
        //门店转入
        public System.String DM3 { get; set; }
        //门店转入名称
        public System.String DM3_1 { get; set; }
        //部门转出
        public System.String DM2 { get; set; }
        //部门转出名称
        public System.String DM2_1 { get; set; }
        //调拨人
        public System.String YGDM { get; set; }
        //备用字段（类型3）
        public System.String BYZD3 { get; set; }
        //联系单号
        public System.String LXDJ { get; set; }
        //业务员
        public System.String DM4 { get; set; }
        //业务员名称
        public System.String DM4_1 { get; set; }
        //备用字段（类型1）
        public System.String BYZD1 { get; set; }
        //备用字段（类型12）
        public System.Decimal? BYZD12 { get; set; }
        //有效日期
        public System.DateTime? YXRQ { get; set; }
        //单据性质
        public System.String DJXZ { get; set; }
        //录入方式
        public System.String LL { get; set; }
        //原单类型
        public System.String DM5 { get; set; }
        //附注信息
        public System.String FZXX { get; set; }
        //数量
        public System.Decimal? SL { get; set; }
        //金额
        public System.Decimal? JE { get; set; }
        //本币合计金额
        public System.Decimal? BZJE { get; set; }
        //实存金额
        public System.Decimal? SCQKJE { get; set; }
        //转入金额
        public System.Decimal? ZRJE { get; set; }
        //转入合计金额
        public System.Decimal? ZRHJE { get; set; }
        //费用金额
        public System.Decimal? FYJE { get; set; }
        //应收金额
        public System.Decimal? YSJE { get; set; }
        //实收金额
        public System.Decimal? SSJE { get; set; }
        //成本金额
        public System.Decimal? JE_3 { get; set; }
        //发票类型
        public System.String FPLX { get; set; }
        //发票备注
        public System.String SFKFS { get; set; }
        //审核
        public System.String SH { get; set; }
        //审核人
        public System.String SHR { get; set; }
        //审核日期
        public System.DateTime? SHRQ { get; set; }
        //记账
        public System.String JZ { get; set; }
        //记账人
        public System.String JZR { get; set; }
        //记账日期
        public System.DateTime? JZRQ { get; set; }
        //作废
        public System.String ZS { get; set; }
        //作废人
        public System.String ZSR { get; set; }
        //作废日期
        public System.DateTime? ZSRQ { get; set; }
        //备用字段（类型9）
        public System.Decimal? BYZD9 { get; set; }
        //理赔人
        public System.String LLR { get; set; }
        //制单人
        public System.String ZDR { get; set; }
        //制单日期
        public System.DateTime? RQ_4 { get; set; }
        //备用字段（类型5）
        public System.String BYZD5 { get; set; }
        //备用字段（类型日期3）
        public System.DateTime? RQ_3 { get; set; }
        //备注
        public System.String BZ { get; set; }
    }
}
