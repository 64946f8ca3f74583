/*
 * Declares YuanGong with the string fields YGDM and YGMC, and an empty service over it.
 */
using System.Web;
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
  public class YuanGongService : ServiceBase<YuanGong>
  {

  }

  public class YuanGong : ModelBase
  {
    public string YGDM { get; set; }
    public string YGMC { get; set; }
  }
}
