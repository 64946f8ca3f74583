/*
 * Model deriving ModelBase with a single string property, FuncCode.
 */
using Grady.Core;

namespace API.Web.Models
{
    public class Function : ModelBase
    {
        public Function()
        {
        }

        public string FuncCode { get; set; }

    }
}
