/*
 * Checks a login request against the BSUSER table and, on success, builds the session's
 * AppUserContext. Login reads the user code and password from the JSON body and rejects unknown or
 * stopped users and wrong passwords with GenRet errors. It then fills an AppUserContext with
 * identity fields before handing it to SetUserContext. SetUserContext runs a series of queries
 * that attach price rights, reference lists and the user's data restrictions to that same object,
 * which Login returns inside a success result.
 */
using System;
using System.Linq;
using Grady.Core;
using Grady.Utils;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Dynamic;

namespace API.Web.Models
{
    public class UserService : ServiceBase<User>
    {
        public Object Login(JObject data)
        {
            // Missing keys give null, and a null or empty password is handled as an empty string
            // below.
            string strUserCode = data.Value<string>("usercode");
            string strPwd = data.Value<string>("password");
            // Stop is 0 when BYZD3 is null and FZXX becomes an empty string when null, so the
            // checks below see no null in those fields.
            ParamQuery pQuery = ParamQuery.Instance()
                .Select("USERID as UserCode, NAME as UserName, PassWord, XTMR as Admin,QDDM,Isnull(FZXX,'') AS FZXX,Isnull(BYZD3,0) as Stop")
                .From("BSUSER")
                .AndWhere("USERID", strUserCode);
            User model = GetModel(pQuery);
            // A missing row and a stopped account are both rejected before the password is looked
            // at.
            if (model == null)
            { return GenRet.Error("对不起,用户输入错误", ""); }
            else if(model.Stop == 1)
            {
                var msg = string.Format("对不起,用户[{0}]已停用", strUserCode);
                return GenRet.Error(msg, "");
            }
            else
            {
                // Both sides are compared in upper case: the input is uppercased before
                // GEncypt.Encrypt and the stored value after. An empty input gives an empty
                // string, which matches a null or empty stored password.
                string pwd = string.IsNullOrEmpty(strPwd) ? string.Empty : GEncypt.Encrypt(strPwd.ToUpper());
                if (string.IsNullOrEmpty(model.PassWord)) model.PassWord = "";
                if (pwd.Equals(model.PassWord.ToUpper()))
                {
                    // Identity fields are set first because SetUserContext filters several queries
                    // by UserCode and QDDM.
                    AppUserContext ac = new AppUserContext();
                    ac.UserCode = model.UserCode;
                    ac.UserName = model.UserName;
                    ac.IsAdmin = model.Admin;
                    ac.QDDM = model.QDDM;//用户默认分支机构
                    ac.DefaultFZXX = model.FZXX;
                    // This runs before the success result is built, so the returned context
                    // already carries all lookup lists. An exception thrown in it propagates out
                    // of Login.
                    SetUserContext(ac);
                    return GenRet.Success("登录成功", ac);
                }
                else
                    return GenRet.Error("对不起,密码输入错误", ""); 
            }
        }
        /// <summary>
        /// Fills the given context in place, with one query per list and a fresh service instance
        /// for each. The lists filtered by the user's branch use QDDM as set by Login.
        /// </summary>
        private void SetUserContext(AppUserContext appUserContext)
        {
            //用户商品进价售价
            appUserContext.UserPrice = new UserPriceService().GetUserPrice(appUserContext.UserCode);
            //用户员工信息
            ParamQuery pQuery = ParamQuery.Instance()
                .Select("YGDM,YGMC")
                .From("YuanGong")
                .AndWhere("QDDM", appUserContext.QDDM)
                .AndWhere("ISNULL(BYZD1,'0')", "0");
            // Only employees of the user's default branch whose BYZD1 is null or '0' are loaded.
            appUserContext.YuanGong = new YuanGongService().GetModelList(pQuery);
            //用户单据类型
            pQuery = ParamQuery.Instance()
                .Select("LXDM,LXMC,XTMR,LX")
                .From("DDLX");
            appUserContext.DDLX = new DDLXService().GetModelList(pQuery);
            //发货类型
            pQuery = ParamQuery.Instance()
               .Select("LXDM,LXMC,XTMR,ISNULL(BYZD5,'0') as BYZD5")
               .From("FHLX")
               .AndWhere("Isnull(TZSY,'0')", "0");
            // Rows whose TZSY is null or '0' are kept, and the same filter applies to FYKM below.
            appUserContext.FHLX = new FHLXService().GetModelList(pQuery);
            //入库类型
            pQuery = ParamQuery.Instance()
               .Select("LXDM,LXMC,XTMR")
               .From("RKLX");
            appUserContext.RKLX = new RKLXService().GetModelList(pQuery);
            //费用科目
            pQuery = ParamQuery.Instance()
              .Select("KMDM,KMMC")
              .From("FYKM")
              .AndWhere("Isnull(TZSY,'0')", "0")
              .OrderBy("KMDM Asc");
            appUserContext.FYKM = new FYKMService().GetModelList(pQuery);
            //银行账户
            pQuery = ParamQuery.Instance()
             .Select("ZHDM,ZHMC")
             .From("YHZH")
              .AndWhere("QDDM", appUserContext.QDDM)
             .AndWhere("QYBZ", "1")
             .OrderBy("ZHDM");
            // These are accounts of the user's branch with QYBZ 1. YHZH_ZB below reads the same
            // table with fixed QDDM "000" and ZZDM "0" instead of the user's branch.
            appUserContext.YHZH = new YHZHService().GetModelList(pQuery);
            //银行账户（总部使用）
            pQuery = ParamQuery.Instance()
             .Select("ZHDM,ZHMC")
             .From("YHZH")
             .AndWhere("ZZDM", "0")
             .AndWhere("QDDM", "000")
             .AndWhere("QYBZ", "1")
             .OrderBy("ZHDM");
            appUserContext.YHZH_ZB = new YHZHService().GetModelList(pQuery);
            //折扣类别
            pQuery = ParamQuery.Instance()
              .Select("ZKDM,ZKMC,ZK,isnull(BYZD1,0) as XTMR")
              .From("ZKLB")
              .OrderBy("ZKDM");
            appUserContext.ZKLB = new ZKLBService().GetModelList(pQuery);
            //收付款方式
            pQuery = ParamQuery.Instance()
             .Select("FSDM,FSMC,isnull(XTMR,0) AS XTMR")
             .From("SFKFS");
            appUserContext.SFKFS = new SFKFSService().GetModelList(pQuery);
            //客户类别
            pQuery = ParamQuery.Instance()
             .Select("LBDM, LBMC, Isnull(XTMR,0) AS XTMR")
             .From("KHLB");
            appUserContext.KHLB = new KHLBService().GetModelList(pQuery);
            //供货商类别
            pQuery = ParamQuery.Instance()
             .Select("LBDM, LBMC, XTMR")
             .From("GHSLB");
            appUserContext.GHSLB = new GHSLBService().GetModelList(pQuery);
            //用户参数设置
            pQuery = ParamQuery.Instance()
              .Select("QYSD as AllAreas, PPSD as AllBreeds, CKSD as AllStocks, RKSD AS AllRKStocks,Isnull(TJCKSD,0) AS StocksBrowseAnalyse, KHSD as AllCustomers, GHSSD as AllVendors, Isnull(FZXXSD,0) as AllFZXX,0 AS OnlyEditSelfBill")
              .From("BSUSER")
               .AndWhere("USERID", appUserContext.UserCode);
            // The aliases map BSUSER flag columns onto UserParams. OnlyEditSelfBill is always 0
            // from this query, and TJCKSD and FZXXSD default to 0 when null.
            appUserContext.UserParams = new UserParamsService().GetModel(pQuery);
            // Keeps the checks below from dereferencing null when no BSUSER row is found for the
            // code.
            if (appUserContext.UserParams == null) appUserContext.UserParams = new UserParams();
            //区域
            if (appUserContext.UserParams.AllAreas == 0) {
                pQuery = ParamQuery.Instance()
                  .Select("USERID AS UserCode,QYDM")
                  .From("USERQY")
                  .AndWhere("USERID", appUserContext.UserCode);
                appUserContext.UserAreas = new UserParamsService().GetDynamicList(pQuery);
            }
            //品牌
            if (appUserContext.UserParams.AllBreeds == 0) {
                pQuery = ParamQuery.Instance()
                 .Select("UserID AS UserCode,PPDM")
                 .From("USERPP")
                 .AndWhere("UserID", appUserContext.UserCode);
                appUserContext.UserBreeds = new UserParamsService().GetDynamicList(pQuery);
            }
            //出库仓库
            if (appUserContext.UserParams.AllStocks == 0)
            {
                pQuery = ParamQuery.Instance()
                 .Select("USERID AS UserCode,CKDM")
                 .From("USERCK")
                 .AndWhere("USERID", appUserContext.UserCode);
                appUserContext.UserStocks = new UserParamsService().GetDynamicList(pQuery);
            }
            //入库仓库
            if (appUserContext.UserParams.AllRKStocks == 0)
            {
                pQuery = ParamQuery.Instance()
                 .Select("USERID AS UserCode,CKDM")
                 .From("USERRK")
                 .AndWhere("USERID", appUserContext.UserCode);
                appUserContext.UserRKStocks = new UserParamsService().GetDynamicList(pQuery);
            }
            //统计仓库
            if (appUserContext.UserParams.StocksBrowseAnalyse == 0)
            {
                pQuery = ParamQuery.Instance()
                 .Select("USERID AS UserCode,CKDM")
                 .From("USERTJCK")
                 .AndWhere("USERID", appUserContext.UserCode);
                appUserContext.UserTJStocks = new UserParamsService().GetDynamicList(pQuery);
            }
            //客户
            if (appUserContext.UserParams.AllCustomers == 0)
            {
                pQuery = ParamQuery.Instance()
                 .Select("USERID AS UserCode,KHDM")
                 .From("USERKH")
                 .AndWhere("USERID", appUserContext.UserCode);
                appUserContext.UserCustomers = new UserParamsService().GetDynamicList(pQuery);
            }
            //供货商
            if (appUserContext.UserParams.AllVendors == 0)
            {
                pQuery = ParamQuery.Instance()
                 .Select("USERID AS UserCode,GHSDM")
                 .From("USERGHS")
                 .AndWhere("USERID", appUserContext.UserCode);
                appUserContext.UserVendors = new UserParamsService().GetDynamicList(pQuery);
            }
            //分支机构
            pQuery = ParamQuery.Instance()
                 .Select("FZDM, FZMC, Isnull(BYZD1,0) AS IsSelected,Isnull(XTMR,0) AS XTMR")
                 .From("FZXX");
            // When branch access is limited, an EXISTS condition restricts FZXX to branches listed
            // in USERFZ for this user. The user code is embedded in the SQL text with single
            // quotes doubled and null replaced by an empty string.
            if (appUserContext.UserParams.AllFZXX == 0) 
                pQuery.AndWhere("", "", data => string.Format("Exists(select top 1 1 from USERFZ where USERFZ.USERID='{0}' and USERFZ.FZDM=FZXX.FZDM)",(appUserContext.UserCode ?? "").Replace("'", "''")));
            appUserContext.FZXX = new FZXXService().GetModelList(pQuery);
            //参数设置
            pQuery = ParamQuery.Instance()
             .Select("*")
             .From("PrineNex_ParamSetting")
             .AndWhere("ID", 1);
            // Reads only the settings row whose ID is 1.
            appUserContext.ParamSetting = new ParamSettingService().GetModel(pQuery);
            //UI配置
            pQuery = ParamQuery.Instance()
             .Select("TableName,NameKey,CaptionName,IsVisible")
             .From("PrineNex_UIConfigure");
            // Loads all UI configuration rows without a filter, followed by system settings and
            // function rights keyed by the user code.
            appUserContext.UIConfigure = new UIConfigureService().GetModelList(pQuery);
            //系统参数
            appUserContext.SysSetting = new SysSettingService().Set(appUserContext.UserCode);
            //用户功能权限
            appUserContext.Functions = new RoleFuncsService().GetFunctionRight(appUserContext.UserCode);
        }
    }
}
