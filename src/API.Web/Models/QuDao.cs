/*
 * Declares the QuDao model, whose key is QDDM, and its service type.
 */
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
    /// <summary>
    /// Has an empty body, so all of its behaviour comes from ServiceBase&lt;QuDao&gt;.
    /// </summary>
    public class QuDaoService :ServiceBase<QuDao>
    {
    }

    public class QuDao:ModelBase
    {
        [PrimaryKey]
        public string QDDM { get; set; }

        public string QDMC { get; set; }

        public string QYDM { get; set; }

        public string DH2 { get; set; }
         
    }
}
