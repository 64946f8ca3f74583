/*
 * Declares YHZH with the string fields ZHDM and ZHMC, and an empty service over it.
 */
using System.Web;
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
  public class YHZHService : ServiceBase<YHZH>
  {

  }

  public class YHZH : ModelBase
  {
    public string ZHDM { get; set; }
    public string ZHMC { get; set; }
  }
}
