using System.Web;
using System.Web.Http;
using System.Web.Routing;
using Grady.Data;

namespace API.Web
{
    /// <summary>
    /// 应用程序: the program's start
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        /// <summary>
        /// 启动: Web API, then the MVC routes
        /// </summary>
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            System.Web.Mvc.ModelBinders.Binders.Add(typeof(Newtonsoft.Json.Linq.JObject), new JObjectModelBinder());
        }

        /// <summary>
        /// 请求结束: the request's db contexts roll back what they left open and close
        /// </summary>
        protected void Application_EndRequest()
        {
            DbContext.EndRequest();
        }
    }
}
