using System;
using Grady.Core;

namespace API.Web.Models
{
    /// <summary>
    /// 单单类型
    /// </summary>
    public class DDLX : ModelBase
    {
        //单单类型
        [PrimaryKey]
        public System.String LXDM { get; set; }
        //类型名称
        public System.String LXMC { get; set; }
        //显示名称
        public System.String XTMR { get; set; }
        //类型
        public System.String LX { get; set; }
    }
}
