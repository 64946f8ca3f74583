/*
 * Defines the header record of a document whose lines are kept in SPYCDMX. SPYCDService is built
 * on this type and reads its YS and SH flags and its DM1 and DM2 codes when it saves a document.
 */
namespace API.Web.Models
{
    using System;
    using Grady.Core;

    public class SPYCD : ModelBase
    {
        [PrimaryKey]
        public string DJBH { get; set; }
        /// <summary>
        /// RQ and BYZD12 are non-nullable here, so they default to DateTime.MinValue and 0 when no
        /// value is supplied.
        /// </summary>
        public DateTime RQ { get; set; }
        public string QDDM { get; set; }
        public string DM1 { get; set; }
        public string DM2 { get; set; }
        public string BYZD1 { get; set; }
        public decimal BYZD12 { get; set; }
        public string YGDM { get; set; }
        public string FPLX { get; set; }
        public string DM4 { get; set; }
        public string LXDJ { get; set; }
        public string BYZD3 { get; set; }
        public decimal? SL { get; set; }
        public decimal? JE { get; set; }
        public decimal? BZJE { get; set; }
        /// <summary>
        /// YS and SH are strings, but SPYCDService reads them as integers and only acts when the
        /// value is "1".
        /// </summary>
        public string YS { get; set; }
        public DateTime? YSRQ { get; set; }
        public string YSR { get; set; }
        public string SH { get; set; }
        public DateTime? SHRQ { get; set; }
        public string SHR { get; set; }
        public string ZDR { get; set; }
        public DateTime? RQ_4 { get; set; }
        public string BYZD4 { get; set; }
        public DateTime? RQ_3 { get; set; }
        public string BZ { get; set; }
    }
}
