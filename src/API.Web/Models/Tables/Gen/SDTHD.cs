using System;
using Grady.Core;

namespace API.Web.Models
{
	/// <summary>
	/// Every value-typed field here is nullable, so a missing amount or date reads as null rather
	/// than zero or DateTime.MinValue, and any sum or comparison over these fields has to handle
	/// null.
	/// </summary>
	public class SDTHD : ModelBase
	{
		/// <summary>
		/// The only member marked [PrimaryKey], so this string alone identifies a row.
		/// </summary>
		[PrimaryKey]
		public string DJBH { get; set; }

		/// <summary>
		/// 日期
		/// </summary>
		public DateTime? RQ { get; set; }

		/// <summary>
		/// 原单据号
		/// </summary>
		public string YDJH { get; set; }

		/// <summary>
		/// 销售门店
		/// </summary>
		public string QDDM { get; set; }

		/// <summary>
		/// 客户代码
		/// </summary>
		public string DM1 { get; set; }

		/// <summary>
		/// 客户名称
		/// </summary>
		public string DM1_1 { get; set; }

		/// <summary>
		/// 经销商代码
		/// </summary>
		public string DM2 { get; set; }

		/// <summary>
		/// (经销商)名称
		/// </summary>
		public string DM2_1 { get; set; }

		/// <summary>
		/// 操作人
		/// </summary>
		public string YGDM { get; set; }

		public string BYZD3 { get; set; }

		/// <summary>
		/// 0销换1退回2其他 
		/// </summary>
		public string LXDJ { get; set; }

		/// <summary>
		/// 销售部门
		/// </summary>
		public string DM4 { get; set; }

		/// <summary>
		/// (部门)名称
		/// </summary>
		public string DM4_1 { get; set; }

		/// <summary>
		/// BYZD12 below holds its status codes as a nullable decimal, while LXDJ above holds its
		/// codes as a string, so compare them against 0 and "0" respectively.
		/// </summary>
		public string BYZD1 { get; set; }

		/// <summary>
		/// 0未提交1已提交2已退回3审核通过
		/// </summary>
		public decimal? BYZD12 { get; set; }

		/// <summary>
		/// 销售员
		/// </summary>
		public string DM5 { get; set; }

		public string FZXX { get; set; }

		/// <summary>
		/// 数量
		/// </summary>
		public decimal? SL { get; set; }

		/// <summary>
		/// 金额
		/// </summary>
		public decimal? JE { get; set; }

		/// <summary>
		/// 本账金额
		/// </summary>
		public decimal? BZJE { get; set; }

		/// <summary>
		/// 手持数量金额
		/// </summary>
		public decimal? SCQKJE { get; set; }

		/// <summary>
		/// 税额
		/// </summary>
		public decimal? ZRJE { get; set; }

		/// <summary>
		/// 金额合计
		/// </summary>
		public decimal? ZRHJE { get; set; }

		public decimal? FYJE { get; set; }

		/// <summary>
		/// 应结金额(开票用)
		/// </summary>
		public decimal? YSJE { get; set; }

		/// <summary>
		/// 实结金额(实际付款)
		/// </summary>
		public decimal? SSJE { get; set; }

		/// <summary>
		/// 先货、后款； 
		/// </summary>
		public string SFKFS { get; set; }

		public DateTime? YXRQ { get; set; }

		public string DJXZ { get; set; }

		/// <summary>
		/// 是否启用联络人
		/// </summary>
		public string LL { get; set; }

		/// <summary>
		/// 发票类型
		/// </summary>
		public string FPLX { get; set; }

		/// <summary>
		/// 原扣点
		/// </summary>
		public decimal? BYZD9 { get; set; }

		/// <summary>
		/// 联络人姓名
		/// </summary>
		public string LLR { get; set; }

		/// <summary>
		/// The next twelve fields form four runs of the same shape: a string, a string ending in R,
		/// and a nullable date ending in RQ.
		/// </summary>
		public string YS { get; set; }

		public string YSR { get; set; }

		public DateTime? YSRQ { get; set; }

		public string SH { get; set; }

		public string SHR { get; set; }

		public DateTime? SHRQ { get; set; }

		public string JZ { get; set; }

		public string JZR { get; set; }

		public DateTime? JZRQ { get; set; }

		public string ZS { get; set; }

		public string ZSR { get; set; }

		public DateTime? ZSRQ { get; set; }

		public string ZDR { get; set; }

		public DateTime? RQ_4 { get; set; }

		public string BYZD5 { get; set; }

		public DateTime? RQ_3 { get; set; }

		public string BZ { get; set; }

	}
}
