// Stand-in for Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Host.HttpListener, Microsoft.Owin.Cors and
// Microsoft.AspNet.WebApi.Owin (not served): only what WebPipeline.cs and FingerprintsApp.cs call.
// WebApp.Start listens with System.Net.HttpListener and hands each request to Web API's own HttpServer.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin.Cors;

namespace Owin
{
    public interface IAppBuilder
    {
        HttpServer Server { get; set; }

        CorsOptions Cors { get; set; }
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            app.Cors = options;
            return app;
        }

        /// <summary>
        /// Unlike Owin, where each UseWebApi adds a middleware, this stub keeps only the server of
        /// the last call.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.Server = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Cors
{
    /// <summary>
    /// The options carry no policy in this stub: any CorsOptions passed to UseCors, not only
    /// AllowAll, makes Handle echo every origin and accept every preflight, whereas
    /// Microsoft.Owin.Cors follows the policy of the options.
    /// </summary>
    public class CorsOptions
    {
        /// <summary>
        /// Any origin, method and header.
        /// </summary>
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private class AppBuilder : global::Owin.IAppBuilder
        {
            public HttpServer Server { get; set; }

            public CorsOptions Cors { get; set; }
        }

        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            var invoker = new HttpMessageInvoker(app.Server);
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    var unused = Task.Run(() => Handle(context, invoker, app.Cors != null));
                }
            });
            return listener;
        }

        private static async Task Handle(HttpListenerContext context, HttpMessageInvoker invoker, bool cors)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (cors)
                {
                    response.AddHeader("Access-Control-Allow-Origin", request.Headers["Origin"] ?? "*");
                }
                if (cors && request.HttpMethod == "OPTIONS" && request.Headers["Access-Control-Request-Method"] != null)
                {
                    response.AddHeader("Access-Control-Allow-Methods", request.Headers["Access-Control-Request-Method"]);
                    response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] ?? "*");
                    return;
                }
                var message = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url);
                if (request.HasEntityBody)
                {
                    message.Content = new StreamContent(request.InputStream);
                }
                foreach (string name in request.Headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(name, request.Headers.GetValues(name)) && message.Content != null)
                    {
                        message.Content.Headers.TryAddWithoutValidation(name, request.Headers.GetValues(name));
                    }
                }
                var answer = await invoker.SendAsync(message, CancellationToken.None);
                response.StatusCode = (int)answer.StatusCode;
                var headers = answer.Content == null ? answer.Headers : answer.Headers.Concat(answer.Content.Headers);
                foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                {
                    response.AddHeader(header.Key, string.Join(", ", header.Value));
                }
                if (answer.Content != null)
                {
                    byte[] body = await answer.Content.ReadAsByteArrayAsync();
                    response.ContentLength64 = body.Length;
                    await response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }
    }
}
