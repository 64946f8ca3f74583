/*
 * Defines an empty model class whose only behavior comes from Grady.Core.ModelBase.
 */
using Grady.Core;
using System.Web;

namespace API.Web.Models
{
    public class FTSND : Grady.Core.ModelBase
    {
        public FTSND()
        {
        
        }
    }
}
