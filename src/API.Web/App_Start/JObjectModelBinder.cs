using System.IO;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;

namespace API.Web
{
    /// <summary>
    /// MVC: binds a JObject action parameter (WxPayController.DoPay) to the request's JSON body
    /// </summary>
    public class JObjectModelBinder : IModelBinder
    {
        public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
        {
            var body = controllerContext.HttpContext.Request.InputStream;
            body.Position = 0;
            return JObject.Parse(new StreamReader(body).ReadToEnd());
        }
    }
}
