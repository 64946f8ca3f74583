/*
 * Plain row models. ShangPin carries one product row keyed by SPDM, and ShangPinBmDJH receives the
 * counter row that the code generator reads from SPBHWH.
 */
using System;
using System.Web;
using Grady.Core;

namespace API.Web.Models
{
    public class ShangPin : ModelBase
    {
        [PrimaryKey]
        public string SPDM { get; set; }
        public string SPMC { get; set; }
        public string ZJF { get; set; }
        public string DWMC { get; set; }
        /// <summary>
        /// BYZD3, BYZD4 and BYZD8 share names with the JSON keys that GetAttributeValue uses for
        /// attribute numbers 10, 8 and 7.
        /// </summary>
        public string BYZD3 { get; set; }
        public string BYZD4 { get; set; }
        public string BYZD8 { get; set; }

        /// <summary>
        /// These follow the same FJSX-plus-number pattern that GetAttributeValue builds for every
        /// other attribute number.
        /// </summary>
        public string FJSX1 { get; set; }
        public string FJSX2 { get; set; }
        public string FJSX3 { get; set; }
        public string FJSX4 { get; set; }
        public string FJSX5 { get; set; }
        public string FJSX6 { get; set; }
        public string FJSX7 { get; set; }
        public string FJSX8 { get; set; }
        public string FJSX9 { get; set; }
        public string FJSX10 { get; set; }
        public string FJSX11 { get; set; }
        public string FJSX12 { get; set; }
        public string FJSX13 { get; set; }
        public string FJSX14 { get; set; }
        public string FJSX15 { get; set; }
        public string FJSX16 { get; set; }

        /// <summary>
        /// These amounts are nullable, so a database NULL stays distinct from zero.
        /// </summary>
        public decimal? BZJJ { get; set; }
        public decimal? JJ1 { get; set; }
        public decimal? JJ2 { get; set; }

        public decimal? BZSJ { get; set; }
        public decimal? SJ1 { get; set; }
        public decimal? SJ2 { get; set; }
        public decimal? SJ3 { get; set; }
        public decimal? SJ4 { get; set; }
        
        public decimal? CBJE { get; set; }

        public string PIC { get; set; }

        public string BYZD1 { get; set; }
        public string BYZD2 { get; set; }

        public DateTime? BYZD14 { get; set; }
        public DateTime? BYZD15 { get; set; }

        public string BYZD18 { get; set; }

        public string TZSY { get; set; }
        public string BZHU { get; set; }
        
    }

    

    /// <summary>
    /// No primary key is marked. GetNewKey reads only DJH from this model, and SX1 to SX6 match the
    /// SPBHWH columns its queries filter on.
    /// </summary>
    public class ShangPinBmDJH : ModelBase
    {
        public string SX1 { get; set; }
        public string SX2 { get; set; }
        public string SX3 { get; set; }
        public string SX4 { get; set; }
        public string SX5 { get; set; }
        public string SX6 { get; set; }

        public int DJH { get; set; }
        public double BMFS { get; set; }
    }
}
