/*
 * Service for FZXX that adds nothing beyond the generic ServiceBase<FZXX>.
 */
using Grady.Core;

namespace API.Web.Models
{
    
    public class FZXXService : ServiceBase<FZXX>
    {
    }
}
