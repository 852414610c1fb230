// Stand-in for Microsoft.AspNet.WebApi.Owin's UseWebApi: hands each HttpListener request to Web
// API's HttpServer and writes its response back, copying the body as it is produced (streaming).
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            // next is never called, so nothing added after UseWebApi ever runs; Katana's adapter
            // passes a soft 404, where no route matched, on to next.
            return app.Use((ctx, next) => SendAsync(invoker, ((OwinContext)ctx).ListenerContext));
        }

        private static async Task SendAsync(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            var rq = context.Request;
            using (var request = new HttpRequestMessage(new HttpMethod(rq.HttpMethod), rq.Url))
            {
                if (rq.HasEntityBody) request.Content = new StreamContent(rq.InputStream);
                foreach (string name in rq.Headers)
                {
                    var values = rq.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content?.Headers.TryAddWithoutValidation(name, values);
                }

                using (var response = await invoker.SendAsync(request, CancellationToken.None).ConfigureAwait(false))
                {
                    var lr = context.Response;
                    lr.StatusCode = (int)response.StatusCode;
                    var content = response.Content;
                    var headers = response.Headers.Concat(content?.Headers ?? Enumerable.Empty<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IEnumerable<string>>>());
                    foreach (var h in headers)
                    {
                        if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                            || h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                        if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) lr.ContentType = string.Join(", ", h.Value);
                        else lr.AppendHeader(h.Key, string.Join(", ", h.Value));
                    }

                    if (content == null)
                    {
                        lr.ContentLength64 = 0;
                        return;
                    }

                    // Without a known length (e.g. a stream written as it goes) the body is sent chunked.
                    var length = content.Headers.ContentLength;
                    if (length.HasValue && response.Headers.TransferEncodingChunked != true) lr.ContentLength64 = length.Value;
                    else lr.SendChunked = true;
                    await content.CopyToAsync(lr.OutputStream).ConfigureAwait(false);
                }
            }
        }
    }
}
