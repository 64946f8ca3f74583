using System;
using Grady.Core;

namespace API.Web.Models
{
	/// <summary>
	/// Model
	/// DSEND KC数量修改记录
	/// </summary>
	    public class DSEND : ModelBase
    {

        #region Model

        #region 自动映射字段

        /// <summary>
        /// 单据编号
        /// </summary>
        [PrimaryKey]
        public string DJBH { get; set; }

        /// <summary>
        /// 日期
        /// </summary>
        public DateTime? RQ { get; set; }

        /// <summary>
        /// 渠道代码
        /// </summary>
        public string QDDM { get; set; }

        /// <summary>
        /// Every number and date field in this model is nullable, so null marks a column with no
        /// value, distinct from zero or a default date.
        /// </summary>
        public string DM1 { get; set; }

        /// <summary>
        /// 部门
        /// </summary>
        public string DM1_1 { get; set; }

        /// <summary>
        /// 取供货商(产地)
        /// </summary>
        public string DM6 { get; set; }

        /// <summary>
        /// 关联仓库
        /// </summary>
        public string GLCK { get; set; }

        /// <summary>
        /// 关联库位
        /// </summary>
        public string GLKW { get; set; }

        public string QYDM { get; set; }

        /// <summary>
        /// 厂家
        /// </summary>
        public string DM2 { get; set; }

        /// <summary>
        /// 厂家电话
        /// </summary>
        public string DM2_1 { get; set; }

        /// <summary>
        /// 员工代码
        /// </summary>
        public string YGDM { get; set; }

        /// <summary>
        /// 客户代码
        /// </summary>
        public string DM4 { get; set; }

        /// <summary>
        /// 客户电话
        /// </summary>
        public string DM4_1 { get; set; }

        /// <summary>
        /// 单位名称
        /// </summary>
        public string BYZD1 { get; set; }

        /// <summary>
        /// 余额（单位名称）
        /// </summary>
        public decimal? BYZD12 { get; set; }

        /// <summary>
        /// 结算方式
        /// </summary>
        public string DM5 { get; set; }

        /// <summary>
        /// 账套-分支账
        /// </summary>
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
        /// 标准金额
        /// </summary>
        public decimal? BZJE { get; set; }

        /// <summary>
        /// 实出欠款金额
        /// </summary>
        public decimal? SCQKJE { get; set; }

        /// <summary>
        /// 应完日期
        /// </summary>
        public DateTime? YXRQ { get; set; }

        /// <summary>
        /// 单据性质
        /// </summary>
        public string DJXZ { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string LL { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary>
        public string FPLX { get; set; }

        /// <summary>
        /// 备用字段7
        /// </summary>
        public string LLR { get; set; }

        /// <summary>
        /// 归档天数
        /// </summary>
        public decimal? BYZD9 { get; set; }

        /// <summary>
        /// 制单人，审核人.....字段
        /// </summary>
        public string YS { get; set; }

        /// <summary>
        /// YSR and YSRQ pair with YS the same way JZR/JZRQ, JSR/JSRQ and SPR/SPRQ pair with JZ, JS
        /// and SP: each group has a string and a nullable date. Keep the groups in step when adding
        /// one.
        /// </summary>
        public string YSR { get; set; }

        public DateTime? YSRQ { get; set; }

        public string JZ { get; set; }

        public string JZR { get; set; }

        public DateTime? JZRQ { get; set; }

        public string JS { get; set; }

        public string JSR { get; set; }

        public DateTime? JSRQ { get; set; }

        public string SP { get; set; }

        public string SPR { get; set; }

        public DateTime? SPRQ { get; set; }

        /// <summary>
        /// ZDR has no matching date field, unlike the four groups above.
        /// </summary>
        public string ZDR { get; set; }

        /// <summary>
        /// 入库关联单时间(供退货单用到)
        /// </summary>
        public DateTime? RQ_4 { get; set; }

        /// <summary>
        /// 退改制单关联单(供退货单用到)
        /// </summary>
        public string BYZD5 { get; set; }

        /// <summary>
        /// 发货关联单时间(供退货单用到)
        /// </summary>
        public DateTime? RQ_3 { get; set; }

        /// <summary>
        /// BZ is a separate column from LL, which is the field described as 备注.
        /// </summary>
        public string BZ { get; set; }

        

        #endregion

        #region 手动附加自动生成代码处,请将你的正则表达式粘贴到替换内容处

        

        #endregion


        /// <summary>
        /// Sets nothing, so every property starts null until assigned, including the primary key
        /// DJBH.
        /// </summary>
        public DSEND()
        {

            #region 手动自定义逻辑代码

            #endregion
        }

        #endregion


    }
}
