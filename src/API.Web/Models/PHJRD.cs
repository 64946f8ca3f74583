/*
 * Holds one record as a flat set of public auto-properties with no logic of its own. It inherits
 * from ModelBase, and only DJBH carries the PrimaryKey attribute.
 */
using System;
using System.Web;
using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// No member here overrides or adds behaviour, so any shared logic comes from ModelBase.
    /// </summary>
    public class PHJRD : ModelBase
    {
        /// <summary>
        /// DJBH is the only property marked as the key; since it is a string, it stays null until
        /// assigned.
        /// </summary>
        [PrimaryKey]
        public string DJBH { get; set; }
        /// <summary>
        /// Date and decimal properties are Nullable, so an unset value stays null instead of
        /// defaulting to DateTime.MinValue or 0.
        /// </summary>
        public Nullable<System.DateTime> RQ { get; set; }
        public string YDJH { get; set; }
        public string QDDM { get; set; }
        public string DM1 { get; set; }
        public string DM3 { get; set; }
        public string DM3_1 { get; set; }
        public string DM2 { get; set; }
        public string DM2_1 { get; set; }
        public string YGDM { get; set; }
        public string BYZD3 { get; set; }
        public string LXDJ { get; set; }
        public string DM4 { get; set; }
        public string DM4_1 { get; set; }
        public string BYZD1 { get; set; }
        public Nullable<decimal> BYZD12 { get; set; }
        public Nullable<System.DateTime> YXRQ { get; set; }
        public string DJXZ { get; set; }
        public string LL { get; set; }
        public string DM5 { get; set; }
        public string FZXX { get; set; }
        public Nullable<decimal> SL { get; set; }
        public Nullable<decimal> JE { get; set; }
        public Nullable<decimal> BZJE { get; set; }
        public Nullable<decimal> SCQKJE { get; set; }
        public Nullable<decimal> ZRJE { get; set; }
        public Nullable<decimal> ZRHJE { get; set; }
        public Nullable<decimal> FYJE { get; set; }
        public Nullable<decimal> YSJE { get; set; }
        public Nullable<decimal> SSJE { get; set; }
        public Nullable<decimal> JE_3 { get; set; }
        public string FPLX { get; set; }
        public string SFKFS { get; set; }
        public string SH { get; set; }
        public string SHR { get; set; }
        public Nullable<System.DateTime> SHRQ { get; set; }
        public string JZ { get; set; }
        public string JZR { get; set; }
        public Nullable<System.DateTime> JZRQ { get; set; }
        public string ZS { get; set; }
        public string ZSR { get; set; }
        public Nullable<System.DateTime> ZSRQ { get; set; }
        public Nullable<decimal> BYZD9 { get; set; }
        public string LLR { get; set; }
        public string ZDR { get; set; }
        public Nullable<System.DateTime> RQ_4 { get; set; }
        public string BYZD5 { get; set; }
        public Nullable<System.DateTime> RQ_3 { get; set; }
        /// <summary>
        /// No property here checks length, format or range, so any value, including null or empty
        /// strings, is stored exactly as assigned.
        /// </summary>
        public string BZ { get; set; }
    }
}
