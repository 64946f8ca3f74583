/*
 * Holds one BSUSER row as read by the login query, whose aliases map its columns onto these
 * properties.
 */
using System;
using Grady.Core;

namespace API.Web.Models
{
    public class User : ModelBase
    {
        //用户代码
        public string UserCode { get; set; }
        //用户姓名
        public string UserName { get; set; }
        //口令
        public string PassWord { get; set; }
        //用户权限：1：管理员
        public Int32 Admin { get; set; }
        //默认分支机构
        public string QDDM { get; set; }
        public string FZXX { get; set; }
        /// <summary>
        /// Login refuses the account when this is 1.
        /// </summary>
        public int Stop { get; set; }
    }
}
