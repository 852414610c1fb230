// Stand-in for Microsoft.AspNet.WebApi.Versioning (AddApiVersioning, ApiVersion,
// ApiVersioningOptions): every controller serves the default version; the "api-version" query
// parameter is checked against it and the supported version is reported in a response header.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.Http;
using Microsoft.Web.Http.Versioning;

namespace Microsoft.Web.Http
{
    public sealed class ApiVersion : IEquatable<ApiVersion>
    {
        public ApiVersion(int majorVersion, int minorVersion)
        {
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
        }

        public int MajorVersion { get; }
        public int MinorVersion { get; }

        /// <summary>Reads "major" or "major.minor".</summary>
        public static bool TryParse(string text, out ApiVersion version)
        {
            version = null;
            var parts = (text ?? string.Empty).Split('.');
            // Only plain digits are read, as major or major.minor; the library also parses date
            // versions and status suffixes such as 1.0-Beta, which fail here.
            if (parts.Length > 2 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major)) return false;
            var minor = 0;
            if (parts.Length == 2 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)) return false;
            version = new ApiVersion(major, minor);
            return true;
        }

        public bool Equals(ApiVersion other) => other != null && other.MajorVersion == MajorVersion && other.MinorVersion == MinorVersion;
        public override bool Equals(object obj) => Equals(obj as ApiVersion);
        public override int GetHashCode() => MajorVersion * 397 ^ MinorVersion;
        public override string ToString() => MajorVersion + "." + MinorVersion;
    }
}

namespace Microsoft.Web.Http.Versioning
{
    public class ApiVersioningOptions
    {
        public ApiVersion DefaultApiVersion { get; set; } = new ApiVersion(1, 0);
        public bool AssumeDefaultVersionWhenUnspecified { get; set; }
        public bool ReportApiVersions { get; set; }
    }

    /// <summary>
    /// Every request is checked against the one default version, whatever versions a controller
    /// declares with ApiVersion attributes, which the library honours per controller.
    /// </summary>
    internal sealed class ApiVersionHandler : DelegatingHandler
    {
        private readonly ApiVersioningOptions _options;

        public ApiVersionHandler(ApiVersioningOptions options)
        {
            _options = options;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var requested = request.GetQueryNameValuePairs()
                .FirstOrDefault(p => string.Equals(p.Key, "api-version", StringComparison.OrdinalIgnoreCase)).Value;
            string error = null;
            if (string.IsNullOrEmpty(requested))
            {
                if (!_options.AssumeDefaultVersionWhenUnspecified) error = "ApiVersionUnspecified";
            }
            else if (!ApiVersion.TryParse(requested, out var version) || !version.Equals(_options.DefaultApiVersion))
            {
                error = "UnsupportedApiVersion";
            }

            var response = error == null
                ? await base.SendAsync(request, cancellationToken).ConfigureAwait(false)
                : new HttpResponseMessage(HttpStatusCode.BadRequest)
                {
                    Content = new StringContent("{\"error\":{\"code\":\"" + error + "\"}}", Encoding.UTF8, "application/json")
                };
            if (_options.ReportApiVersions) response.Headers.TryAddWithoutValidation("api-supported-versions", _options.DefaultApiVersion.ToString());
            return response;
        }
    }
}

namespace System.Web.Http
{
    public static class ApiVersioningConfigurationExtensions
    {
        public static void AddApiVersioning(this HttpConfiguration configuration, Action<ApiVersioningOptions> setupAction)
        {
            var options = new ApiVersioningOptions();
            setupAction?.Invoke(options);
            configuration.MessageHandlers.Add(new ApiVersionHandler(options));
        }
    }
}
