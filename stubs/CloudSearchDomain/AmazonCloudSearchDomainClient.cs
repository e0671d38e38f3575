// Stands in for Amazon.CloudSearchDomain.AmazonCloudSearchDomainClient of AWSSDK.CloudSearchDomain: calls the CloudSearch
// 2013-01-01 API at ServiceURL (GET /2013-01-01/search, POST /2013-01-01/documents/batch). Requests are sent unsigned
// (no SigV4): the credentials are taken for the real client's signature only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Amazon.CloudSearchDomain.Model;
using Amazon.Runtime;
using Newtonsoft.Json.Linq;

namespace Amazon.CloudSearchDomain
{
    public class AmazonCloudSearchDomainClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        private readonly string _serviceUrl;

        public AmazonCloudSearchDomainClient(AWSCredentials credentials, AmazonCloudSearchDomainConfig config)
        {
            _serviceUrl = config.ServiceURL.TrimEnd('/');
        }

        public async Task<SearchResponse> SearchAsync(SearchRequest request, CancellationToken cancellationToken = default)
        {
            var parameters = new Dictionary<string, string>
            {
                ["q"] = request.Query,
                ["q.parser"] = request.QueryParser,
                ["q.options"] = request.QueryOptions,
                ["fq"] = request.FilterQuery,
                ["return"] = request.Return,
                ["size"] = request.Size?.ToString(),
                ["start"] = request.Start?.ToString(),
                ["sort"] = request.Sort,
                ["cursor"] = request.Cursor
            };
            var query = string.Join("&", parameters.Where(p => p.Value != null).Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
            using (var response = await _httpClient.GetAsync($"{_serviceUrl}/2013-01-01/search?{query}", cancellationToken))
            {
                var json = await ReadAsync(response);
                var hits = json["hits"] ?? new JObject();
                return new SearchResponse
                {
                    HttpStatusCode = response.StatusCode,
                    Hits = new Hits
                    {
                        Found = (long?)hits["found"] ?? 0,
                        Start = (long?)hits["start"] ?? 0,
                        Cursor = (string)hits["cursor"],
                        Hit = (hits["hit"] ?? new JArray()).Select(h => new Hit
                        {
                            Id = (string)h["id"],
                            Fields = ((JObject)h["fields"] ?? new JObject()).Properties().ToDictionary(
                                f => f.Name,
                                f => f.Value is JArray values ? values.Select(v => (string)v).ToList() : new List<string> { (string)f.Value })
                        }).ToList()
                    }
                };
            }
        }

        public async Task<UploadDocumentsResponse> UploadDocumentsAsync(UploadDocumentsRequest request, CancellationToken cancellationToken = default)
        {
            var content = new StreamContent(request.Documents);
            content.Headers.ContentType = new MediaTypeHeaderValue(request.ContentType.Value);
            using (var response = await _httpClient.PostAsync($"{_serviceUrl}/2013-01-01/documents/batch", content, cancellationToken))
            {
                var json = await ReadAsync(response);
                return new UploadDocumentsResponse
                {
                    HttpStatusCode = response.StatusCode,
                    Status = (string)json["status"],
                    Adds = (long?)json["adds"] ?? 0,
                    Deletes = (long?)json["deletes"] ?? 0
                };
            }
        }

        private static async Task<JObject> ReadAsync(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // After one attempt a failed call throws a plain AmazonServiceException; the real
                // client retries retriable failures and throws the service's own subclasses such
                // as SearchException, so a catch written for those will not fire against this
                // stub.
                throw new AmazonServiceException($"CloudSearch returned {(int)response.StatusCode}: {body}", ErrorType.Unknown, response.StatusCode.ToString(), null, response.StatusCode);
            }

            return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
        }
    }
}
