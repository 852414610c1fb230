/*
 * Builds the OWIN pipeline: first an ingress middleware that guards /api paths, then Web API
 * resolving services from the app's container, with a default API version of 1.0 and only a JSON
 * formatter.
 */
using System.Net;
using System.Net.Http.Formatting;
using System.Web.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Owin;
using Microsoft.Web.Http;
using Microsoft.Web.Http.Versioning;
using Owin;
using CyneRex.AI.Abstracts.Extensions;

namespace CyneRex.AI.Chat.Api
{
    public class AIWebApiStartup
    {
        public void Configuration(IAppBuilder app)
        {
            var ingress = app.GetServices().GetRequiredService<ChatApiIngress>();

            // Rejects /api/* before any handler sees a byte it should not.
            app.Use(async (ctx, next) =>
            {
                // StartsWithSegments matches /api and /api/..., but not /apix. A missing header
                // reaches Accepts as null, which fails whenever a secret is configured.
                if (ingress != null && ctx.Request.Path.StartsWithSegments(new PathString("/api"))
                                    && !ingress.Accepts(ctx.Request.Headers.Get(ChatApiIngress.HeaderName)))
                {
                    ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                    // Returning without calling next() ends the request with an empty 401
                    // response, so Web API never runs.
                    return;
                }

                await next();
            });

            HttpConfiguration config = new HttpConfiguration();
            config.DependencyResolver = new AIDependencyResolver(app.GetServices());
            config.AddApiVersioning(
                options =>
                {
                    options.DefaultApiVersion = new ApiVersion(1, 0);
                    options.AssumeDefaultVersionWhenUnspecified = true;
                    options.ReportApiVersions = true;
                });
            WebApiConfig.Register(config);
            // Clearing removes the default formatters, so content negotiation can only produce
            // JSON.
            config.Formatters.Clear();

            JsonMediaTypeFormatter jsonFormatter = new JsonMediaTypeFormatter();

            config.Formatters.Add(jsonFormatter);

            app.UseWebApi(config);
        }
    }
}
