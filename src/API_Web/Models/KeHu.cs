/*
 * Record that KeHuService saves and KHWLZService joins against, keyed by KHDM. On insert,
 * KeHuService fills several fields itself: KHDM may be generated, ZJF is derived from KHMC, BYZD25
 * and BYZD32 get the current date, and CKDM is copied from KHDM when XZDM is 2.
 */
using System;
using System.Web;




namespace API.Web.Models
{
    public class KeHu : Grady.Core.ModelBase
    {
        /// <summary>
        /// KHWLZService joins on KHDM, and KHDM also becomes the CKDM of any CangKu row that
        /// KeHuService creates from this record.
        /// </summary>
        [Grady.Core.PrimaryKey]
        public string KHDM { get; set; }

        public string KHMC { get; set; }

        public string ZJF { get; set; }

        public string XZDM { get; set; }

        public string QDDM { get; set; }

        public string LBDM { get; set; }

        public string QYDM { get; set; }

        public string YGDM { get; set; }

        public string BYZD4 { get; set; }

        public string CKDM { get; set; }

        public string JGSD { get; set; }

        public string TJSD { get; set; }

        public decimal? ZK { get; set; }

        public string BYZD1 { get; set; }

        public string BYZD2 { get; set; }

        public string BYZD3 { get; set; }

        public string BYZD6 { get; set; }

        public string BYZD16 { get; set; }

        public string DH2 { get; set; }

        public string LXR { get; set; }

        public string SJ { get; set; }

        public string DH1 { get; set; }

        public string DZ { get; set; }

        public string BYZD22 { get; set; }

        public DateTime? BYZD25 { get; set; }

        public string BYZD31 { get; set; }

        public DateTime? BYZD32 { get; set; }

        public string TZSY { get; set; }

        public string BZ { get; set; }
    }
}
