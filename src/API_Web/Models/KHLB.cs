/*
 * Row shape for KHLB: two string columns and an int XTMR, with no primary key attribute.
 */
using System;
using System.Web;




namespace API.Web.Models
{
    public class KHLB : Grady.Core.ModelBase
    {
        public String LBDM { get; set; }

        public String LBMC { get; set; }

        public int XTMR { get; set; }
    }
}
