/*
 * Carries one record as a flat set of public auto-properties on a ModelBase subclass, keyed by the
 * string DJBH; it has no methods, so it only holds values for whatever code reads and fills it.
 */
using Grady.Core;
using System;

namespace API.Web.Models
{
    public class FSEND:ModelBase
    {
        /// <summary>
        /// The PrimaryKey attribute from Grady.Core marks DJBH as the record's key; it is a plain
        /// string that nothing here checks for null or duplicates.
        /// </summary>
        [PrimaryKey]
        public string DJBH { get; set; }

        /// <summary>
        /// Dates and amounts are nullable, so null means no value rather than DateTime.MinValue or
        /// zero.
        /// </summary>
        public DateTime? RQ { get; set; }

        public string QDDM { get; set; }

        public string DM1 { get; set; }

        public string DM2 { get; set; }

        public string DM2_1 { get; set; }
        
        public string YGDM { get; set; }

        public string DM4 { get; set; }

        public string DM4_1 { get; set; }

        public string BYZD1 { get; set; }

        /// <summary>
        /// BYZD12 is a nullable decimal while BYZD1 is a string, so similar names here do not imply
        /// the same type.
        /// </summary>
        public decimal? BYZD12 { get; set; }

        public DateTime? YXRQ { get; set; }

        public string DM5 { get; set; }

        public string FZXX { get; set; }

        public decimal? SL { get; set; }

        public decimal? JE { get; set; }

        public decimal? BZJE { get; set; }

        public decimal? SCQKJE { get; set; }

        public string YS { get; set; }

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

        public string LLR { get; set; }

        public string DJXZ { get; set; }

        public string LL { get; set; }

        public string FPLX { get; set; }

        public decimal? BYZD9 { get; set; }

        public string ZDR { get; set; }

        public DateTime? RQ_4 { get; set; }

        public string BYZD5 { get; set; }

        public DateTime? RQ_3 { get; set; }

        /// <summary>
        /// Like every property here, BZ accepts any string, including empty or null, without
        /// checks.
        /// </summary>
        public string BZ { get; set; }
    }
}
