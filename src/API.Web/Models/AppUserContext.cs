using System.Collections.Generic;

namespace API.Web.Models
{
    /// <summary>
    /// Per-user data holder with public setters and no validation; any code holding an instance can
    /// replace or clear any field.
    /// </summary>
    public class AppUserContext 
    {
        /// <summary>
        /// YGDM
        /// </summary>
        public string UserCode { get; set; }

        /// <summary>
        /// YGMC
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 渠道代码
        /// </summary>
        public string QDDM { get; set; }

        /// <summary>
        /// 默认账套
        /// </summary>
        public string DefaultFZXX { get; set; }

        /// <summary>
        /// QXFW
        /// 管理员标识
        /// </summary>
        public int IsAdmin { get; set; }

        /// <summary>
        /// 价格组合
        /// </summary>
        public List<UserPrice> UserPrice { get; set; }

        /// <summary>
        /// //使用员工
        /// </summary>
        public List<YuanGong> YuanGong { get; set; }

        /// <summary>
        /// //订单类型
        /// </summary>
        public List<DDLX> DDLX { get; set; }

        /// <summary>
        /// //发货类型
        /// </summary>
        public List<FHLX> FHLX { get; set; }

        /// <summary>
        /// //入库类型
        /// </summary>
        public List<RKLX> RKLX { get; set; }

        /// <summary>
        /// //发放科目
        /// </summary>
        public List<FYKM> FYKM { get; set; }

        /// <summary>
        /// //银行账号
        /// </summary>
        public List<YHZH> YHZH { get; set; }

        /// <summary>
        /// //默认账号
        /// </summary>
        public List<YHZH> YHZH_ZB { get; set; }

        /// <summary>
        /// //折扣类型
        /// </summary>
        public List<ZKLB> ZKLB { get; set; }

        /// <summary>
        /// //收方科目
        /// </summary>
        public List<SFKFS> SFKFS { get; set; }

        /// <summary>
        /// //客户类型
        /// </summary>
        public List<KHLB> KHLB { get; set; }

        /// <summary>
        /// //供货商类别
        /// </summary>
        public List<GHSLB> GHSLB { get; set; }

        /// <summary>
        /// //账套
        /// </summary>
        public List<FZXX> FZXX { get; set; }
        
        /// <summary>
        /// Nothing here ties UserParams, ParamSetting or SysSetting to the lists above, so each
        /// must be filled separately.
        /// </summary>
        public UserParams UserParams { get; set; }

        /// <summary>
        /// These List&lt;object&gt; properties take any element type, so consumers must cast each
        /// element themselves; a wrong cast fails only at runtime.
        /// </summary>
        public List<object> UserAreas { get; set; }

        public List<object> UserBreeds { get; set; }

        public List<object> UserStocks { get; set; }

        public List<object> UserRKStocks { get; set; }

        public List<object> UserTJStocks { get; set; }

        public List<object> UserCustomers { get; set; }

        public List<object> UserVendors { get; set; }

        public ParamSetting ParamSetting { get; set; }

        public List<UIConfigure> UIConfigure { get; set; }

        public SysSetting SysSetting { get; set; }

        public List<Function> Functions { get; set; }

        /// <summary>
        /// The constructor initialises nothing, so every list and object property stays null until
        /// a caller assigns it; check for null before iterating or reading members.
        /// </summary>
        public AppUserContext()
        {

        }
    }

    
}
