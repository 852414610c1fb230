// Stand-in for Microsoft.Owin.Hosting's WebApp.Start and Microsoft.Owin.Builder.AppBuilder: an
// HttpListener that runs every request through the middlewares added with IAppBuilder.Use.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Listens on url (e.g. http://127.0.0.1:6112/) until the result is disposed.</summary>
        public static IDisposable Start(string url, Action<IAppBuilder> startup)
        {
            var app = new AppBuilder();
            startup(app);
            var listener = new HttpListener();
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => app.InvokeAsync(context));
                }
            });
            return new Stopper(listener);
        }

        private sealed class Stopper : IDisposable
        {
            private readonly HttpListener _listener;
            public Stopper(HttpListener listener) { _listener = listener; }
            public void Dispose() { _listener.Close(); }
        }
    }

    internal sealed class AppBuilder : IAppBuilder
    {
        private readonly List<Func<IOwinContext, Func<Task>, Task>> _middlewares = new List<Func<IOwinContext, Func<Task>, Task>>();

        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            // Only a Func<IOwinContext, Func<Task>, Task> is accepted here and args is ignored;
            // Katana's AppBuilder also takes middleware types, instances and other delegate shapes
            // and passes args on to them.
            _middlewares.Add(middleware as Func<IOwinContext, Func<Task>, Task>
                ?? throw new NotSupportedException("Only Func<IOwinContext, Func<Task>, Task> middlewares are supported."));
            return this;
        }

        public async Task InvokeAsync(HttpListenerContext listenerContext)
        {
            var ctx = new OwinContext(listenerContext);
            try
            {
                await Next(ctx, 0)().ConfigureAwait(false);
            }
            catch (Exception)
            {
                try { listenerContext.Response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { listenerContext.Response.Close(); } catch (Exception) { }
            }
        }

        // The end of the pipeline answers 404, as Katana does when nothing handled the request.
        private Func<Task> Next(IOwinContext ctx, int index) => index < _middlewares.Count
            ? () => _middlewares[index](ctx, Next(ctx, index + 1))
            : (Func<Task>)(() => { ctx.Response.StatusCode = 404; return Task.CompletedTask; });
    }

}

namespace Microsoft.Owin
{
    /// <summary>One request of the HttpListener seen as an OWIN context.</summary>
    public sealed class OwinContext : IOwinContext, IOwinRequest, IOwinResponse
    {
        public OwinContext(HttpListenerContext listenerContext)
        {
            ListenerContext = listenerContext;
        }

        public HttpListenerContext ListenerContext { get; }

        public IOwinRequest Request => this;
        public IOwinResponse Response => this;
        public PathString Path => new PathString(ListenerContext.Request.Url.AbsolutePath);
        public NameValueCollection Headers => ListenerContext.Request.Headers;

        public int StatusCode
        {
            get => ListenerContext.Response.StatusCode;
            set => ListenerContext.Response.StatusCode = value;
        }
    }
}
