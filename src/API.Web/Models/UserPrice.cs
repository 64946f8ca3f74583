/*
 * Builds the list of eight purchase and sale price columns a user may see. Each entry is flagged
 * enabled or not from the user's group privilege string and labelled with names configured in the
 * Main table. GetUserPrice first fetches the privilege string and creates the fixed entries. It
 * then overwrites their default names with those from GetPriceName, matching by Code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grady.Core;
using Grady.Utils;

namespace API.Web.Models
{
    public class UserPriceService : ServiceBase<ModelBase>
    {
        /// <summary>
        /// 用户商品进价售价
        /// </summary>
        /// <param name="userCode"></param>
        /// <returns></returns>
        public List<UserPrice> GetUserPrice(string userCode)
        {
            // The privilege string is fetched once and reused for every entry, and a null or empty
            // result leaves all eight entries disabled.
            var userPrivilege = GetPricePrivilege(userCode);
            // Value doubles as the character position checked in the privilege string, so Value 3
            // (BZSJ) is enabled only when the fourth character converts to 1.
            List<UserPrice> lst = new List<UserPrice>()
            {
                new UserPrice(){PriceType=0,Code="BZJJ", Name="标准进价",Value=0,Enable=CheckEnable(userPrivilege,0)},
                new UserPrice(){PriceType=0, Code="JJ1",Name="进价1",Value=1,Enable=CheckEnable(userPrivilege,1)},
                new UserPrice(){PriceType=0, Code="JJ2",Name="进价2",Value=2, Enable=CheckEnable(userPrivilege,2)},
                new UserPrice(){PriceType=1,Code="BZSJ", Name="标准售价",Value=3, Enable=CheckEnable(userPrivilege,3)},
                new UserPrice(){PriceType=1, Code="SJ1",Name="售价1",Value=4, Enable=CheckEnable(userPrivilege,4)},
                new UserPrice(){PriceType=1, Code="SJ2",Name="售价2",Value=5, Enable=CheckEnable(userPrivilege,5)},
                new UserPrice(){PriceType=1, Code="SJ3",Name="售价3",Value=6, Enable=CheckEnable(userPrivilege,6)},
                new UserPrice(){PriceType=1, Code="SJ4",Name="售价4",Value=7, Enable=CheckEnable(userPrivilege,7)}
            };
            var lstName = GetPriceName();
            foreach (var price in lst)
            {
                // Matching is by Code, so the order of the two lists does not matter here.
                var name = lstName.Where(r => r.Code.Equals(price.Code)).FirstOrDefault();
                if(name != null)
                    price.Name = name.Name;
            }
            return lst;
        }

        /// <summary>
        /// 获取商品价格名称
        /// </summary>
        /// <returns></returns>
        public List<PriceName> GetPriceName()
        {
            // Codes are listed in the same order as the SPJMC1 to SPJMC8 columns read below. The
            // assignments are positional, so reordering this list would attach names to the wrong
            // codes.
            List<PriceName> lstPriceName = new List<PriceName>(){new PriceName(){Code="BZJJ"},new PriceName(){Code="JJ1"},new PriceName(){Code="JJ2"},new PriceName(){Code="BZSJ"},
            new PriceName(){Code="SJ1"},new PriceName(){Code="SJ2"},new PriceName(){Code="SJ3"},new PriceName(){Code="SJ4"}};
            ParamQuery pQuery = ParamQuery.Instance()
                 .Select("SPJMC1,SPJMC2,SPJMC3,SPJMC4,SPJMC5,SPJMC6,SPJMC7,SPJMC8")
                 .From("Main")
                 .AndWhere("ID", "0");
            // Reads the Main row with ID 0 as a dynamic object whose properties are the selected
            // column names.
            dynamic dyObj = GetDynamic(pQuery);
            lstPriceName[0].Name = dyObj.SPJMC1;
            lstPriceName[1].Name = dyObj.SPJMC2;
            lstPriceName[2].Name = dyObj.SPJMC3;
            lstPriceName[3].Name = dyObj.SPJMC4;
            lstPriceName[4].Name = dyObj.SPJMC5;
            lstPriceName[5].Name = dyObj.SPJMC6;
            lstPriceName[6].Name = dyObj.SPJMC7;
            lstPriceName[7].Name = dyObj.SPJMC8;
            return lstPriceName;
        }

        /// <summary>
        /// 获取用户商品价格权限
        /// </summary>
        /// <param name="userCode"></param>
        /// <returns></returns>
        private string GetPricePrivilege(string userCode)
        {
            // Takes the QX value for the user's group, where the group comes from the first
            // BSUSER_GROUP row for that user id.
            string sql = @"SELECT QX FROM BSGROUP_QX2 WHERE DLDM='1' AND ZXDM='29' AND GROUPID=(SELECT TOP 1 GROUPID FROM dbo.BSUSER_GROUP WHERE USERID=@0)";
            var param = db.Sql(sql, userCode);
            var privilege = param.QuerySingle<string>();
            return privilege;
        }

        /// <summary>
        /// 检测用户商品价格权限设置
        /// </summary>
        /// <param name="privilege"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private int CheckEnable(string privilege, int index)
        {
            // For example, privilege "10110" gives 1 for index 0 and 0 for index 1. Index 5 or
            // beyond gives 0 because it is past the end of the string.
            if (string.IsNullOrEmpty(privilege)) return 0;
            if (index < 0 || index >= privilege.Length) return 0;
            string s = privilege.Substring(index, 1);
            if (string.IsNullOrEmpty(s)) return 0;
            var i = GConvert.To<int>(s);
            if (i == 1) return 1;
            return 0;
        } 
    }
    public class UserPrice : ModelBase
    {
        //价格类型：0 进价  1 售价
        public int PriceType { get; set; }
        //进价售价代码
        public string Code { get; set; }
        //进价售价名称
        public string Name { get; set; }
        //进价售价值
        public Int32 Value { get; set; }
        /// <summary>
        /// 1 when the user's privilege string enables this price, otherwise 0.
        /// </summary>
        public int Enable { get; set; }
    }
    public class PriceName
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
