// Stand-in for the Owin package (IAppBuilder) and the parts of Microsoft.Owin that callers use
// (IOwinContext, PathString, the Use(Func<IOwinContext, Func<Task>, Task>) extension).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        /// <summary>Adds a middleware; this stand-in takes Func&lt;IOwinContext, Func&lt;Task&gt;, Task&gt; only.</summary>
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use(this IAppBuilder app, Func<IOwinContext, Func<Task>, Task> handler)
        {
            return app.Use((object)handler);
        }
    }
}

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IOwinResponse Response { get; }
    }

    public interface IOwinRequest
    {
        PathString Path { get; }
        NameValueCollection Headers { get; }
    }

    public interface IOwinResponse
    {
        int StatusCode { get; set; }
    }

    public readonly struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        /// <summary>True for the same path or a path below it, ignoring case: "/api" matches "/api" and "/api/x", not "/apix".</summary>
        public bool StartsWithSegments(PathString other)
        {
            string v = Value ?? string.Empty, o = (other.Value ?? string.Empty).TrimEnd('/');
            return v.StartsWith(o, StringComparison.OrdinalIgnoreCase) && (v.Length == o.Length || v[o.Length] == '/');
        }

        public override string ToString() => Value;
    }
}
