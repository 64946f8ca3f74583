using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 单位(DanWei)服务
    /// </summary>
    public class DanWeiService : ServiceBase<ModelBase>
    {
    }
}
