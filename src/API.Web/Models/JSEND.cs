using Grady.Core;
using System;

namespace API.Web.Models
{
    /// <summary>
    /// Record class whose members mirror the columns named in their comments. DJBH is the only
    /// member marked with PrimaryKeyAttribute, so it is the record's key and should be set before
    /// the record is used as one. FPLX is a non-nullable int, so an unset value reads as 0; the
    /// decimal? and DateTime? members read as null instead, which keeps "not set" apart from a zero
    /// amount or a real date. The status members YS, JZ, JS and SP are plain strings. Nothing here
    /// limits them to the single-character codes listed in their comments, so any string can be
    /// stored. Several spare-named members (SL, JE, BZJE, BYZD9, BYZD5, RQ_3, RQ_4) hold the
    /// specific meanings given in their comments, not generic spare data, so their use should
    /// follow those notes.
    /// </summary>
    public class JSEND : ModelBase
    {
        /// <summary>
        /// DJBH - 单据编号, PK, nvarchar(10)
        /// </summary>
        [PrimaryKeyAttribute]
        public string DJBH { get; set; }
        /// <summary>
        /// RQ - 日期，yyyyMMdd", datetime
        /// </summary>
        public DateTime? RQ { get; set; }
        /// <summary>
        /// YDJH - 源单据号，nvarchar(8)
        /// </summary>
        public string YDJH { get; set; }
        /// <summary>
        /// QYDM - 区域代码（同KC），nvarchar(3)
        /// </summary>
        public string QYDM { get; set; }
        /// <summary>
        /// QDDM - 渠道代码（同KC），nvarchar(3)
        /// </summary>
        public string QDDM { get; set; }
        /// <summary>
        /// DM1 - 经销商代码 ISTAB：DW，并且NY2对应的性质为0时
        /// </summary>
        public string DM1 { get; set; }
        /// <summary>
        /// DM2 - 供应商代码， ISTAB：DW，并且NY2对应的性质为1或为空时，nvarchar(10)
        /// </summary>
        public string DM2 { get; set; }
        /// <summary>
        /// DM2_1 - 仓库代码， istab：FX且LX_为“出售仓”， nvarchar(10)
        /// </summary>
        public string DM2_1 { get; set; }
        /// <summary>
        /// DM4 - 临时客户代码，ISTAB：KH
        /// </summary>
        public string DM4 { get; set; }
        /// <summary>
        /// YGDM- 业务员代码（同KC），nvarchar(3)
        /// </summary>
        public string YGDM { get; set; }
        /// <summary>
        /// BYZD1 - 备用字段1, nvarchar(4)
        /// </summary>
        public string BYZD1 { get; set; }
        /// <summary>
        /// BYZD12 - 备用字段12, Numeric(35,8）
        /// </summary>
        public decimal? BYZD12 { get; set; }
        /// <summary>
        /// YXRQ - 有效日期，nvarchar(8)
        /// </summary>
        public DateTime? YXRQ { get; set; }
        /// <summary>
        /// DJXZ - 单据性质， 0-购进单; 1-购进退出单,
        /// 2-购进索赔, 3-购进转库单, 4-购进折让单, 5-购进协议单,
        /// 6-套件购进单, 7-套件拆散 单, 8-购进赠送单
        /// </summary>
        public string DJXZ { get; set; }
        /// <summary>
        /// 抵扣发票判据
        /// </summary>
        public int FPLX { get; set; }
        /// <summary>
        /// LL - 备用字段2, nvarchar(4)
        /// </summary>
        public string LL { get; set; }
        /// <summary>
        /// SL - 备用字段3, Numeric(35,8）
        /// 1）抵扣状态
        /// </summary>
        public decimal? SL { get; set; }
        /// <summary>
        /// JE - 备用字段4, Numeric(35,8）
        /// 1）发票已核销金额
        /// </summary>
        public decimal? JE { get; set; }
        /// <summary>
        /// BZJE - 备用字段5, Numeric(35,8）
        /// 1）用于保存发票的核销日期
        /// </summary>
        public decimal? BZJE { get; set; }
        /// <summary>
        /// 1）用于保存发票的同方税额（承继功能）
        /// </summary>
        public decimal? SCQKJE { get; set; }
        /// <summary>
        /// YS - 审核状态(录入人员）,char(1)
        /// '1' = 录入中／修改中／审核未通过, 
        ///  '2' = 审核待检查, 
        ///  '3' = 审核待确认, 
        ///  '4' = 审核通过, 
        ///  'P' = 月末待检查, 
        ///  'Q' = 月末待确认, 
        ///  'R' = 月末通过 
        /// </summary>
        public string YS { get; set; }
        /// <summary>
        /// YSR - 录入人，nvarchar(10）
        /// </summary>
        public string YSR { get; set; }
        /// <summary>
        /// YSRQ - 录入人录入时间，nvarchar(8）
        /// </summary>
        public DateTime? YSRQ { get; set; }
        /// <summary>
        /// JZ - 审核状态(检查人员），char(1)，
        /// '1' = 录入中／修改中／审核未通过, 
        ///  '2' = 审核待检查, 
        ///  '3' = 审核待确认, 
        ///  '4' = 审核通过, 
        ///  'P' = 月末待检查, 
        ///  'Q' = 月末待确认, 
        ///  'R' = 月末通过 
        /// </summary>
        public string JZ { get; set; }
        /// <summary>
        /// JZR - 检查人, nvarchar(10）
        /// </summary>
        public string JZR { get; set; }
        /// <summary>
        /// JZRQ - 检查人检查时间， nvarchar(8）
        /// </summary>
        public DateTime? JZRQ { get; set; }
        /// <summary>
        /// JS - 审核状态(确认人员），char(1），
        /// '1' = 录入中／修改中／审核未通过, 
        ///  '2' = 审核待检查, 
        ///  '3' = 审核待确认, 
        ///  '4' = 审核通过, 
        ///  'P' = 月末待检查, 
        ///  'Q' = 月末待确认, 
        ///  'R' = 月末通过 
        /// </summary>
        public string JS { get; set; }
        /// <summary>
        /// JSR - 确认人，nvarchar(10）
        /// </summary>
        public string JSR { get; set; }
        /// <summary>
        /// JSRQ - 确认时间，nvarchar(8）
        /// </summary>
        public DateTime? JSRQ { get; set; }
        /// <summary>
        /// SP - 审批状态（签收），char(1),
        /// ‘1’ = 录入中／修改中／审核未通过 （tlg "ZP0"）,
        /// '2' = 审核待检查 （tlg "ZP2"）, 
        ///  '3' = 审核待确认 （tlg "ZP2"）, 
        ///  '4' = 审核通过 （tlg "ZP4"）,
        ///  'I' = 已经配货 （tlg "ZPI"）
        /// </summary>
        public string SP { get; set; }
        /// <summary>
        /// SPR - 审批人， nvarchar(10），
        /// 在入此单则代表签收人
        /// </summary>
        public string SPR { get; set; }
        /// <summary>
        /// SPRQ - 审批时间，nvarchar(8），
        /// 在入此单则代表签收人签收时间
        /// </summary>
        public DateTime? SPRQ { get; set; }
        /// <summary>
        /// BYZD9 - 备用字段9, Numeric(35,8）
        /// 1) 单据日期级别（1 – 现行单据日期之前的日期，2 – 现行单据日期）
        /// </summary>
        public decimal? BYZD9 { get; set; }
        /// <summary>
        /// LLR - 录入人, nvarchar(10）
        /// </summary>
        public string LLR { get; set; }
        /// <summary>
        /// ZDR - 制单人, （相当于LLR）, nvarchar(10）
        /// </summary>
        public string ZDR { get; set; }
        /// <summary>
        /// RQ_4 - 备用日期4, char(8）
        /// 1) 制单日期
        /// </summary>
        public DateTime? RQ_4 { get; set; }
        /// <summary>
        /// BYZD5 - 备用字段5, nvarchar(23）
        /// 1) 经销商代码
        /// </summary>
        public string BYZD5 { get; set; }
        /// <summary>
        /// RQ_3 - 备用日期3, char(8）
        /// 1) 实际打印日期
        /// </summary>
        public DateTime? RQ_3 { get; set; }
        /// <summary>
        /// BZ - 备注，nvarchar(20）
        /// </summary>
        public string BZ { get; set; }
    }
}
