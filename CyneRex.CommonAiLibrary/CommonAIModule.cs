/*
 * Base for provider modules: it holds the configuration, hands out a token-and-endpoint
 * AgentConfig, and lists model ids from an OpenAI-compatible models endpoint. Every instance sends
 * its requests through one shared HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyneRex.AI.Abstracts.Dtos;
using CyneRex.AI.Abstracts.Interfaces;

namespace CyneRex.CommonAiLibrary
{
    /// <summary>
    /// A module over an OpenAI-compatible provider, configured by a <see cref="CommonAIConfigurator"/>.
    /// </summary>
    public abstract class CommonAIModule : IAIService
    {
        /// <summary>
        /// One static client serves all instances and all calls, so its 30-second timeout applies
        /// to every model listing.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly CommonAIConfigurator _configuration;

        protected CommonAIModule(CommonAIConfigurator configuration)
        {
            // A null configuration is replaced by a default one, so _configuration is never null
            // after construction.
            _configuration = configuration ?? new CommonAIConfigurator();
        }

        public CommonAIConfigurator GetConfiguration()
        {
            return _configuration;
        }

        public AgentConfig GetAgentConfig()
        {
            // Builds a new AgentConfig on each call, carrying only token and endpoint.
            return new AgentConfig { Token = _configuration.Token, ServerEndpoint = _configuration.ServerEndpoint };
        }

        /// <summary>The ids from the provider's GET {ServerEndpoint}/models; empty when no endpoint is set.</summary>
        public async Task<IEnumerable<string>> GetModelsAsync(CancellationToken cancellationToken)
        {
            var ids = new List<string>();
            if (string.IsNullOrWhiteSpace(_configuration.ServerEndpoint)) return ids;

            // The trailing slash is trimmed and exactly one added so that the relative "models" is
            // appended instead of replacing the last segment: a base ending in /v1 or /v1/ both
            // become .../v1/models.
            var url = new Uri(new Uri(_configuration.ServerEndpoint.TrimEnd('/') + "/"), "models");
            using (var request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // The bearer header is sent only when a token is set.
                if (!string.IsNullOrEmpty(_configuration.Token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _configuration.Token);
                using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    // A non-success status throws here, so a failed call never returns a partial
                    // list.
                    response.EnsureSuccessStatusCode();
                    using (var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false)))
                    {
                        // A body without a data array gives an empty list, and entries without a
                        // string id are skipped.
                        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                            foreach (var model in data.EnumerateArray())
                                if (model.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                                    ids.Add(id.GetString());
                    }
                }
            }
            return ids;
        }
    }
}
