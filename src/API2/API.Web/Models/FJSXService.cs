   /*
    * Declares a service typed on ModelBase itself that adds no members beyond ServiceBase.
    */
   using Grady.Core;

namespace API.Web.Models
{
    public class FJSXService : ServiceBase<ModelBase>
    {
    }
}
