/*
 * Declares ZKLB with the string fields ZKDM, ZKMC and XTMR plus a decimal ZK, and an empty service
 * over it.
 */
using System.Web;
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
  public class ZKLBService : ServiceBase<ZKLB>
  {

  }

  public class ZKLB : ModelBase
  {
    public string ZKDM { get; set; }
    public string ZKMC { get; set; }
    public decimal ZK { get; set; }
    public string XTMR { get; set; }
  }
}
