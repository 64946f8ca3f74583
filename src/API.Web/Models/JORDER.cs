/*
 * Declares a data model class that derives from ModelBase and holds one record as string, nullable
 * date, nullable decimal and integer properties, with DJBH marked as the key through an attribute
 * imported from Grady.Core.
 */
using Grady.Core;
using System;

namespace API.Web.Models
{
	public class JORDER: ModelBase
	{
        /// <summary>
        /// The PrimaryKey attribute marks DJBH as the record's key; as a string it starts null on a
        /// new instance until assigned.
        /// </summary>
        [PrimaryKey]
        public String DJBH { get; set; }
		/// <summary>
		/// Nullable dates stay null when unset, so a missing date is not confused with
		/// DateTime.MinValue.
		/// </summary>
		public DateTime? RQ { get; set; }
        public String YDJH { get; set; }
        public String QYDM { get; set; }
        public String QDDM { get; set; }
        public String DM1 { get; set; }
        public String DM2 { get; set; }
        public String DM2_1 { get; set; }
        public String DM4 { get; set; }
        public String YGDM { get; set; }
        public String BYZD1 { get; set; }
        public decimal? BYZD12 { get; set; }
        public DateTime? YXRQ { get; set; }
        public String DJXZ { get; set; }
        /// <summary>
        /// FPLX is the only non-nullable value property, so it defaults to 0 and an unset value
        /// cannot be told from an explicit zero.
        /// </summary>
        public int FPLX { get; set; }
        public String LL { get; set; }
        /// <summary>
        /// Nullable decimals keep an absent amount (null) distinct from a recorded zero.
        /// </summary>
        public decimal? SL { get; set; }
        public decimal? JE { get; set; }
        public decimal? BZJE { get; set; }
        public decimal? SCQKJE { get; set; }
        public String JZ { get; set; }
        public String JZR { get; set; }
        public DateTime? JZRQ { get; set; }
        public String YS { get; set; }
        public String YSR { get; set; }
        public DateTime? YSRQ { get; set; }
        public String ZS { get; set; }
        public String ZSR { get; set; }
        public DateTime? ZSRQ { get; set; }
        public String JS { get; set; }
        public String JSR { get; set; }
        public DateTime? JSRQ { get; set; }
        public String SP { get; set; }
        public String SPR { get; set; }
        public DateTime? SPRQ { get; set; }
        public decimal? BYZD9 { get; set; }
        public String LLR { get; set; }
        public String BYZD18 { get; set; }
        public String ZDR { get; set; }
        public DateTime? RQ_4 { get; set; }
        public String BYZD5 { get; set; }
        public DateTime? RQ_3 { get; set; }
        public String BZ { get; set; }

	}
}
