// Stands in for Dotmim.Sync's web client (Dotmim.Sync.Web.Client.WebClientOrchestrator), written from the
// callers here, not from Dotmim.Sync's code. One JSON POST per sync to the stub server (stubs/server/sync.js):
// the client's changes go up, the server's come back (see SyncRequest / SyncResponse below).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Dotmim.Sync.Web.Client
{
    public class WebClientOrchestrator
    {
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Include,
        };

        private readonly HttpClient client;

        public WebClientOrchestrator(string serviceUri, HttpClient client = null)
        {
            ServiceUri = serviceUri;
            this.client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(45) };
        }

        public string ServiceUri { get; }

        internal async Task<SyncResponse> SendAsync(SyncRequest request, CancellationToken token)
        {
            if (!Uri.TryCreate(ServiceUri, UriKind.Absolute, out var uri))
                throw new SyncException($"The sync address '{ServiceUri}' is not an absolute URL");
            var content = new StringContent(JsonConvert.SerializeObject(request, Json), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            string body;
            try
            {
                response = await client.PostAsync(uri, content, token).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (HttpRequestException e)
            {
                throw new SyncException($"Cannot reach the sync server at {ServiceUri}: {e.InnerException?.Message ?? e.Message}", e);
            }
            catch (TaskCanceledException e) when (!token.IsCancellationRequested)
            {
                throw new SyncException($"The sync server at {ServiceUri} did not answer in time", e);
            }
            using (response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new SyncException($"The sync server answered {(int)response.StatusCode} {response.ReasonPhrase}: {Shorten(body)}");
                try
                {
                    return JsonConvert.DeserializeObject<SyncResponse>(body, Json) ?? throw new JsonException("empty answer");
                }
                catch (JsonException e)
                {
                    throw new SyncException($"The sync server's answer is not a sync response: {Shorten(body)}", e);
                }
            }
        }

        private static string Shorten(string s) => s == null ? "" : s.Length > 200 ? s.Substring(0, 200) + "..." : s;
    }

    /// <summary>One row going either way: its key, its columns as a JSON object text (null: deleted).</summary>
    internal class RowChange
    {
        public string Id { get; set; }
        public string Data { get; set; }
        /// <summary>Up only: the row changed on the client since its last sync.</summary>
        public bool Dirty { get; set; }
    }

    internal class SyncRequest
    {
        public string ClientId { get; set; }
        public string ScopeId { get; set; }
        /// <summary>The client has synced this scope before (so the server must know it).</summary>
        public bool Known { get; set; }
        public long LastVersion { get; set; }
        /// <summary>"normal" or "reinit" (the answer then holds every live row of the ClientID).</summary>
        public string Mode { get; set; }
        public Dictionary<string, List<RowChange>> Changes { get; set; } = new Dictionary<string, List<RowChange>>();
    }

    internal class AppliedCount
    {
        public int Upserts { get; set; }
        public int Deletes { get; set; }
        public int Conflicts { get; set; }
    }

    internal class SyncResponse
    {
        public bool OutOfDate { get; set; }
        public string Message { get; set; }
        public long Version { get; set; }
        public Dictionary<string, List<RowChange>> Changes { get; set; } = new Dictionary<string, List<RowChange>>();
        public Dictionary<string, AppliedCount> Applied { get; set; } = new Dictionary<string, AppliedCount>();
    }
}
