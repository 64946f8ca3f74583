/*
 * Declares the QuYu model, which has two string properties, and a service type with an empty body.
 */
using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
    public class QuYuService: ServiceBase<QuYu>
    {

    }

    public class QuYu : ModelBase
    {
        public string QYDM { get; set; }

        public string QYMC { get; set; }
    }
}
