using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 用户参数设置服务: the BSUSER permission flags and the user's USERQY / USERPP / USERCK / USERRK / USERTJCK / USERKH / USERGHS rows
    /// </summary>
    public class UserParamsService : ServiceBase<UserParams>
    {
    }

    /// <summary>
    /// 用户参数设置: 0 = only the user's own list, otherwise all
    /// </summary>
    public class UserParams : ModelBase
    {
        //全部区域 (QYSD)
        public int AllAreas { get; set; }
        //全部品牌 (PPSD)
        public int AllBreeds { get; set; }
        //全部出库仓库 (CKSD)
        public int AllStocks { get; set; }
        //全部入库仓库 (RKSD)
        public int AllRKStocks { get; set; }
        //全部统计仓库 (TJCKSD)
        public int StocksBrowseAnalyse { get; set; }
        //全部客户 (KHSD)
        public int AllCustomers { get; set; }
        //全部供货商 (GHSSD)
        public int AllVendors { get; set; }
        //全部分支机构 (FZXXSD)
        public int AllFZXX { get; set; }
        //只能修改自己的单据
        public int OnlyEditSelfBill { get; set; }
    }
}
