/*
 * Serves the home page with host and port values from ZHttp, a plain API test page, and a JSON
 * check of the database connection. Both JSON replies share the shape RetType, Msg, Data, with
 * Data left empty.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Grady.Utils;
using Grady.Core; 

namespace API.Web.Controllers
{
    /// <summary>
    /// 首页
    /// </summary>
    public class HomeController : Controller
    {
        /// <summary>
        /// 首页
        /// </summary>
        /// <returns></returns>
        public ActionResult Index()
        {
            // Host and port reach the Index view only through ViewBag.
            ViewBag.IP = Grady.Utils.ZHttp.Host;
            ViewBag.Port = Grady.Utils.ZHttp.Port;
            return View();
        }

        /// <summary>
        /// 接口测试
        /// </summary>
        /// <returns></returns>
        public ActionResult ApiTest()
        {
            return View();
        }
         
        /// <summary>
        /// 测试链接
        /// </summary>
        /// <returns></returns>
        public ActionResult TestConnect()
        {
            // 验证链接
            bool b = ExecuteSql.TestConnect(); 
            if (!b)
            {
                // AllowGet is needed because MVC's Json refuses GET requests by default.
                return Json(new { RetType = "error", Msg = "ERP数据库配置错误", Data = "" }, JsonRequestBehavior.AllowGet);
            }
             
            return Json(new { RetType = "success", Msg = "连接成功", Data = "" }, JsonRequestBehavior.AllowGet);
        }
    }
}
