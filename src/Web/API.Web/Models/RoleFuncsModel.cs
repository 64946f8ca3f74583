/*
 * Defines a model class that adds only a parameterless constructor to ModelBase.
 */
using Grady.Core;

namespace API.Web.Models
{
    public class RoleFuncs : ModelBase
    {
        public RoleFuncs() { }
    }
}
