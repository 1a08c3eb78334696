/*
 * OWIN startup: Configuration enables CORS for any origin, then mounts Web API with attribute
 * routing.
 */
using Owin;
using System.Web.Http;
using Microsoft.Owin.Cors;

namespace SolriRio.API
{
    public class WebPipeline
    {
        // This code configures Web API.
        public void Configuration(IAppBuilder application)
        {
            // Registered before Web API so that CORS handling runs ahead of the controllers in the
            // pipeline.
            application.UseCors(CorsOptions.AllowAll);
            UseWebApi(application);
        }

        // Configuring WebApi
        private static void UseWebApi(IAppBuilder application)
        {

            var config = new HttpConfiguration();
            // Only attribute routes are mapped, so controllers are reachable only through their
            // route attributes.
            config.MapHttpAttributeRoutes();

            application.UseWebApi(config);
        }
    }
}
