using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Metadata;
using Grady.Core;

namespace API.Web
{
    /// <summary>
    /// Web API 配置
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// 注册: route api/{controller}/{action}, RequestWrapper from the query string, JSON in and out
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            config.ParameterBindingRules.Insert(0, typeof(RequestWrapper), d => new RequestWrapperBinding(d));
            config.Formatters.Remove(config.Formatters.XmlFormatter);
        }

        /// <summary>
        /// Binds a RequestWrapper action parameter to the query string
        /// </summary>
        private class RequestWrapperBinding : HttpParameterBinding
        {
            public RequestWrapperBinding(HttpParameterDescriptor descriptor) : base(descriptor)
            {
            }

            public override Task ExecuteBindingAsync(ModelMetadataProvider metadataProvider, HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                var wrapper = RequestWrapper.Instance();
                foreach (var pair in actionContext.Request.GetQueryNameValuePairs())
                    wrapper.SetRequestData(pair.Key, pair.Value);
                SetValue(actionContext, wrapper);
                return Task.FromResult(0);
            }
        }
    }
}
