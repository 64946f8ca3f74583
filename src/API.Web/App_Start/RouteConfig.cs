using System.Web.Mvc;
using System.Web.Routing;

namespace API.Web
{
    /// <summary>
    /// MVC 路由
    /// </summary>
    public static class RouteConfig
    {
        /// <summary>
        /// 注册: {controller}/{action}, default Home/Index
        /// </summary>
        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.MapRoute("Default", "{controller}/{action}", new { controller = "Home", action = "Index" });
        }
    }
}
