using Grady.Core;
using Grady.Data;

namespace API.Web.Models
{
    /// <summary>
    /// 库存汇总分析Service
    /// </summary>
    public class SPKCHZTJService : ServiceBase<ModelBase>
    {
    }
}
