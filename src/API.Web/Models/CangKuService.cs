using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 仓库(CangKu, CKKW, KUWEI)服务
    /// </summary>
    public class CangKuService : ServiceBase<ModelBase>
    {
    }
}
