/*
 * Keeps a CloudSearch domain in step with playlists, tags and releases, and runs searches against
 * it. Each search or upload builds a new domain client from the stored credentials and config.
 * Searches compose structured filter strings from request fields and map the returned hits into
 * item types through CloudSearchMapper. Index and delete methods turn entities into add or delete
 * documents with kind-prefixed ids and pass them to IndexSearchIndexDocuments, which splits them
 * into size-bounded JSON batches and uploads each batch. Only after that upload step completes do
 * they record a last-modified date per application id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Amazon.CloudSearchDomain.Model;
using Amazon.Runtime;
using ByteSizeLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Genre;
using Sony.Norraro.Core.LastModified;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Search.Json;
using Sony.Norraro.Search.SearchItems;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Search
{
    public class SearchManager : ISearchManager
    {
        private readonly AWSCredentials _awsCredentials;
        private readonly Amazon.CloudSearchDomain.AmazonCloudSearchDomainConfig _amazonCloudSearchDomainConfig;
        private readonly ErrorLoggingManager _errorLoggingManager;
        private readonly LastModifiedManager _lastModifiedManager;
        /// <summary>
        /// Turns CloudSearch hits into the typed search item lists that the search methods return.
        /// </summary>
        private readonly CloudSearchMapper _cloudSearchMapper;
        /// <summary>
        /// Shared by upload bodies and by the per-document size measurement in BatchBySize, so
        /// measured sizes match the bytes actually sent.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings;

        public SearchManager(
            AWSCredentials credentials,
            Amazon.CloudSearchDomain.AmazonCloudSearchDomainConfig amazonCloudSearchDomainConfig,
            ErrorLoggingManager errorLoggingManager,
            LastModifiedManager lastModifiedManager)
        {
            _awsCredentials = credentials;
            _amazonCloudSearchDomainConfig = amazonCloudSearchDomainConfig;
            _errorLoggingManager = errorLoggingManager;
            _lastModifiedManager = lastModifiedManager;
            _cloudSearchMapper = new CloudSearchMapper();
            // No indentation and ignored nulls keep payloads small; delete documents never set
            // Fields, so that member is left out of their JSON.
            _jsonSerializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new LowercaseContractResolver()
            };
            _jsonSerializerSettings.Converters.Add(new BoolConverter());
        }

        public async Task<List<PlaylistSearchIndexItem>> SearchPlaylistsAsync(PlaylistSearchRequest playlistSearchRequest)
        {
            var domainClient = new Amazon.CloudSearchDomain.AmazonCloudSearchDomainClient(_awsCredentials, _amazonCloudSearchDomainConfig);
            SearchResponse playlistResult;

            // With no free-text query, the filter itself is sent as the structured query, with the
            // same field weights and return fields as the text branch.
            if (string.IsNullOrWhiteSpace(playlistSearchRequest.SearchQuery))
            {
                playlistResult = await domainClient.SearchAsync(new SearchRequest
                {
                    Query = BuildPlaylistSearchFilter(playlistSearchRequest),
                    QueryParser = "structured",
                    QueryOptions = "{ fields: ['name^5', 'description^2', 'tags^1', 'artists^0.5', 'tracks^0.1'] }",
                    Return = "typename,name,spotifyuri,applicationid,priority,imageurl,countrycode,description,followers,buzzcategoryid",
                    Size = 10000
                });
            }
            else
            {
                // A single word gets fuzzy distance 2 ("rock" becomes "rock~2"); several words
                // become a conjunction of distance-1 terms ("blue moon" becomes "(and 'blue~1'
                // 'moon~1')").
                var query = playlistSearchRequest.SearchQuery;
                if (!query.Contains(" "))
                {
                    query += "~2";
                }
                else
                {
                    query = $"(and {string.Join(" ", query.Split(' ').Select(a => "'" + a + "~1'"))})";
                }

                // Here the filter goes in FilterQuery, which narrows the hits without contributing
                // to relevance; the free text alone is matched against the weighted fields.
                playlistResult = await domainClient.SearchAsync(new SearchRequest
                {
                    Query = query,
                    QueryOptions = "{ fields: ['name^5', 'description^2', 'tags^1', 'artists^0.5', 'tracks^0.1'] }",
                    FilterQuery = BuildPlaylistSearchFilter(playlistSearchRequest),
                    Return = "typename,name,spotifyuri,applicationid,priority,imageurl,countrycode,description,followers,buzzcategoryid",
                    Size = 10000
                });
            }

            // Hits are materialized into a list so the caller gets a finished result, not a
            // deferred mapping.
            return _cloudSearchMapper.Map<PlaylistSearchIndexItem>(playlistResult.Hits).ToList();
        }

        /// <summary>
        /// Builds an "(and ...)" expression from whichever request fields are non-null; e.g.
        /// ServiceType [1,2] and CountryCode "SE" give "(and typename:'PlaylistSearchIndexItem' (or
        /// servicetype:1 servicetype:2 ) countrycode:'SE' )".
        /// </summary>
        private string BuildPlaylistSearchFilter(PlaylistSearchRequest playlistSearchRequest)
        {
            var conditions = new List<string>();
            if (playlistSearchRequest.ServiceType != null)
            {
                // Enum values are cast to int because the index stores service type as a number.
                conditions.Add(BuildOrIntCondition("servicetype", playlistSearchRequest.ServiceType.Select(s=>(int) s)));
            }
            if (playlistSearchRequest.ArtistQuery != null)
            {
                // Free-text values are escaped before being wrapped in single quotes so a quote
                // inside the value cannot end the literal early.
                conditions.Add($"artists:'{EscapeQueryValue(playlistSearchRequest.ArtistQuery)}'");
            }
            if (playlistSearchRequest.TagQuery != null)
            {
                conditions.Add($"tags:'{EscapeQueryValue(playlistSearchRequest.TagQuery)}'");
            }
            if (playlistSearchRequest.MarketIds != null)
            {
                conditions.Add(BuildOrIntCondition("applicationid", playlistSearchRequest.MarketIds.Select(s => s)));
            }
            if (playlistSearchRequest.CountryCode != null)
            {
                conditions.Add($"countrycode:'{EscapeQueryValue(playlistSearchRequest.CountryCode)}'");
            }
            if (playlistSearchRequest.BuzzCategoryIds != null)
            {
                conditions.Add(BuildOrIntCondition("buzzcategoryid", playlistSearchRequest.BuzzCategoryIds));
            }
            if (playlistSearchRequest.Owner != null)
            {
                conditions.Add($"owner:'{EscapeQueryValue(playlistSearchRequest.Owner)}'");
            }

            // The typename term is always present, so the expression keeps playlist documents
            // apart from the other kinds sharing the domain even when no other condition is set.
            var searchFilter = $"(and typename:'{ typeof(PlaylistSearchIndexItem).Name }' {string.Join(" ", conditions)} )";
            return searchFilter;
        }

        private static string EscapeQueryValue(string value)
        {
            // Backslashes are doubled first; escaping quotes first would let the backslashes just
            // added for quotes be doubled too. E.g. O'Neil becomes O\'Neil.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public class Condition
        {
            public string Field { get; set; }
            public string ConditionValue { get; set; }
        }

        /// <summary>
        /// Joins one term per value into an OR group; e.g. ("applicationid", [3, 7]) gives "(or
        /// applicationid:3 applicationid:7 )", and an empty sequence gives "(or )".
        /// </summary>
        private static string BuildOrIntCondition(string field, IEnumerable<int> ints)
        {
            var values = "(or ";
            foreach (var c in ints)
            {
                values = values + $"{field}:{c} ";
            }
            values = values + ")";

            return values;
        }

        /// <summary>
        /// Runs one free-text query against four document kinds at once and returns up to 20 hits
        /// of each.
        /// </summary>
        public async Task<SearchResult> SearchStuffAsync(Application application, ServiceType serviceType, string searchString)
        {
            var domainClient = new Amazon.CloudSearchDomain.AmazonCloudSearchDomainClient(_awsCredentials, _amazonCloudSearchDomainConfig);
            var searchResult = new SearchResult();

            // Same fuzzy rewrite as in SearchPlaylistsAsync: one word gets ~2, several words
            // become an AND of ~1 terms.
            var query = searchString;
            if (!query.Contains(" "))
            {
                query += "~2";
            }
            else
            {
                query = $"(and {string.Join(" ", query.Split(' ').Select(a => "'" + a + "~1'"))})";
            }

            // Playlists are limited to the given application and service type and to documents
            // flagged as editorial ('1').
            var playlistResultFilterQuery =
                $"(and applicationid:'{application.ID}' typename:'{typeof(PlaylistSearchIndexItem).Name}' iseditorialplaylist:'1' servicetype:'{ (int) serviceType}')";
            // The search is started here but not awaited, so all four requests run concurrently on
            // the same client.
            var playlistResult = domainClient.SearchAsync(new SearchRequest { Query = query, QueryOptions = "{ fields: ['name^5', 'description^2', 'tags^1', 'artists^0.5', 'tracks^0.1'] }", FilterQuery = playlistResultFilterQuery, Size = 20 });

            var releaseResultFilterQuery = $"(and applicationid:'{application.ID}' typename:'{typeof(ReleaseSearchIndexItem).Name}' servicetype:'{ (int) serviceType}')";
            var releaseSearchResult = domainClient.SearchAsync(new SearchRequest { Query = query, FilterQuery = releaseResultFilterQuery, Size = 20 });

            // Artists are filtered only by type, not by application or service type, and are
            // ordered by artistboost instead of relevance.
            var artistResultFilterQuery = $"(and typename:'{typeof(ArtistSearchIndexItem).Name}')";
            var artistSearchResult = domainClient.SearchAsync(new SearchRequest { Query = query, FilterQuery = artistResultFilterQuery, Sort = "artistboost desc", Size = 20 });


            var tagSearchRequest = $"(and applicationid:'{application.ID}' typename:'{typeof(TagSearchIndexItem).Name}')";
            var tagSearchResult = domainClient.SearchAsync(new SearchRequest { Query = query, FilterQuery = tagSearchRequest, Size = 20 });

            // All four requests are already in flight; awaiting them in sequence only fixes the
            // order in which results are read.
            searchResult.Playlists = _cloudSearchMapper.Map<PlaylistSearchIndexItem>((await playlistResult).Hits).ToList();
            searchResult.Releases = _cloudSearchMapper.Map<ReleaseSearchIndexItem>((await releaseSearchResult).Hits).ToList();
            searchResult.Artists = _cloudSearchMapper.Map<ArtistSearchIndexItem>((await artistSearchResult).Hits).ToList();
            searchResult.Tags = _cloudSearchMapper.Map<TagSearchIndexItem>((await tagSearchResult).Hits).ToList();

            return searchResult;
        }

        /// <summary>
        /// Adds or replaces each playlist under id "p" plus its ID, attaching its categories when
        /// the dictionary has an entry for it and null otherwise.
        /// </summary>
        public async Task IndexPlaylistsAsync(IEnumerable<ExtendedEditorialPlaylist> playlists, IDictionary<int, List<PlaylistCategory>> playlistCategories)
        {
            // Materialized once because the playlists are enumerated twice, once for documents and
            // once for application ids.
            var extendedEditorialPlaylists = playlists as IList<ExtendedEditorialPlaylist> ?? playlists.ToList();
            // This Select is left deferred, so it is not an ICollection and BatchBySize always
            // measures these documents one by one.
            var indexObjects = extendedEditorialPlaylists.Select(p =>
                new SearchIndexDocument
                {
                    Type = "add",
                    Id = $"p{p.EditorialPlaylist.ID}",
                    Fields = new PlaylistSearchIndexItem(p, playlistCategories.ContainsKey(p.EditorialPlaylist.ID)
                        ? playlistCategories[p.EditorialPlaylist.ID]
                        : null)
                });
            await IndexSearchIndexDocuments(indexObjects);

            // Runs only after the upload succeeds; an exception from IndexSearchIndexDocuments
            // skips the timestamp update.
            await SetLastModifiedDate(extendedEditorialPlaylists.Select(p => p.EditorialPlaylist.ApplicationID));
        }

        /// <summary>
        /// Calls SetLastModifyDateAsync sequentially, once per element, so an application id that
        /// appears three times is updated three times.
        /// </summary>
        private async Task SetLastModifiedDate(IEnumerable<int> applicationIds)
        {
            foreach (var applicationId in applicationIds)
            {
                await _lastModifiedManager.SetLastModifyDateAsync(applicationId, EntityType.Playlist);
            }
        }

        /// <summary>
        /// Uses the same "p" plus ID scheme as IndexPlaylistsAsync, so the delete ids match the
        /// documents that were added.
        /// </summary>
        public async Task DeletePlaylistsFromIndexAsync(IEnumerable<IEditorialPlaylist> playlists)
        {
            var extendedEditorialPlaylists = playlists as IList<IEditorialPlaylist> ?? playlists.ToList();
            var indexObjects = extendedEditorialPlaylists.Select(p =>
                    new SearchIndexDocument
                    {
                        Type = "delete",
                        Id = $"p{p.ID}"
                    }).ToList();
            await IndexSearchIndexDocuments(indexObjects);

            await SetLastModifiedDate(extendedEditorialPlaylists.Select(p => p.ApplicationID));
        }

        public async Task IndexTagsAsync(IEnumerable<Genre> tags)
        {
            // Tag ids are prefixed "t" so they cannot collide with playlist or release ids in the
            // same domain.
            var enumerable = tags as IList<Genre> ?? tags.ToList();
            var indexObjects = enumerable.Select(p =>
                new SearchIndexDocument
                {
                    Type = "add",
                    Id = $"t{p.ID}",
                    Fields = new TagSearchIndexItem(p)
                }).ToList();
            await IndexSearchIndexDocuments(indexObjects);

            await SetLastModifiedDate(enumerable.Select(p => p.ApplicationID));
        }

        public async Task IndexReleasesAsync(IEnumerable<Release> releases)
        {
            var enumerable = releases as IList<Release> ?? releases.ToList();
            // Release ids combine TrackLink and ApplicationID, so one track link is indexed
            // separately per application; DeleteReleasesFromIndexAsync must build the identical
            // string.
            var indexObjects = enumerable.Select(r =>
                new SearchIndexDocument
                {
                    Type = "add",
                    Id = $"sr:{r.TrackLink}:{r.ApplicationID}",
                    Fields = new ReleaseSearchIndexItem(r)
                }).ToList();
            await IndexSearchIndexDocuments(indexObjects);

            await SetLastModifiedDate(enumerable.Select(r => r.ApplicationID));

        }

        public async Task DeleteReleasesFromIndexAsync(IEnumerable<Release> releases)
        {
            var enumerable = releases as IList<Release> ?? releases.ToList();
            var indexObjects = enumerable.Select(r =>
                    new SearchIndexDocument
                    {
                        Type = "delete",
                        Id = $"sr:{r.TrackLink}:{r.ApplicationID}",
                    }).ToList();
            await IndexSearchIndexDocuments(indexObjects);

            await SetLastModifiedDate(enumerable.Select(r => r.ApplicationID));
        }

        public async Task IndexDeezerReleasesAsync(IEnumerable<DeezerRelease> releases)
        {
            var deezerReleases = releases as IList<DeezerRelease> ?? releases.ToList();
            // These releases use the "dr" plus ID form, separate from the "sr:" ids built by
            // IndexReleasesAsync, yet they produce the same ReleaseSearchIndexItem fields.
            var indexObjects = deezerReleases.Select(r =>
                new SearchIndexDocument
                {
                    Type = "add",
                    Id = $"dr{r.ID}",
                    Fields = new ReleaseSearchIndexItem(r)
                }).ToList();
            await IndexSearchIndexDocuments(indexObjects);

            await SetLastModifiedDate(deezerReleases.Select(r => r.ApplicationID));
        }

        public async Task DeleteDeezerReleasesAsync(IEnumerable<DeezerRelease> releases)
        {
            var deezerReleases = releases as IList<DeezerRelease> ?? releases.ToList();
            // Mirrors IndexDeezerReleasesAsync's id scheme so that the delete documents address
            // the same entries.
            var indexObjects = deezerReleases.Select(r =>
                new SearchIndexDocument
                {
                    Type = "delete",
                    Id = $"dr{r.ID}"
                }).ToList();
            await IndexSearchIndexDocuments(indexObjects);

            await SetLastModifiedDate(deezerReleases.Select(r => r.ApplicationID));
        }

        /// <summary>
        /// Uploads add and delete documents in size-bounded batches; a non-OK status is logged and
        /// processing continues, while any exception is logged with context and rethrown to the
        /// caller.
        /// </summary>
        private async Task IndexSearchIndexDocuments(IEnumerable<SearchIndexDocument> searchIndexDocuments)
        {
            var domainClient = new Amazon.CloudSearchDomain.AmazonCloudSearchDomainClient(_awsCredentials, _amazonCloudSearchDomainConfig);
            try
            {
                // BatchBySize is lazy, so each batch is serialized and measured only when
                // ForEachAsync reaches it; the argument 1 is passed through to that extension.
                await  BatchBySize(searchIndexDocuments).ForEachAsync(1, async documentBatch =>
                    {
                        // The batch list serializes as a JSON array, which is the body format
                        // UploadDocuments accepts for JSON content.
                        Stream postDataStream = GetSerializedUploadDocumentsStream(documentBatch);
                        var uploadResult = await domainClient.UploadDocumentsAsync(new UploadDocumentsRequest
                        {
                            ContentType = Amazon.CloudSearchDomain.ContentType.ApplicationJson,
                            Documents = postDataStream
                        });

                        // A non-OK response is recorded but not thrown, so later batches are still
                        // sent and the caller's last-modified update still runs.
                        if (uploadResult.HttpStatusCode != HttpStatusCode.OK)
                        {
                            _errorLoggingManager.LogError(new Exception($"SearchIndexing error, recieved statuscode:{uploadResult.HttpStatusCode}"));
                        }
                    });
            }
            catch (Exception ex)
            {
                _errorLoggingManager.LogError(new Exception("SearchIndexing exception", ex));
                // Rethrowing preserves the original stack trace after the wrapped exception has
                // been logged.
                throw;
            }
        }

        private MemoryStream GetSerializedUploadDocumentsStream(object documentBatch)
        {
            var postDataString = JsonConvert.SerializeObject(documentBatch, Formatting.None, _jsonSerializerSettings);
            // Encoded as UTF-8 bytes, so the stream Length is the exact byte count used in the
            // size checks.
            MemoryStream postDataStream = new MemoryStream(Encoding.UTF8.GetBytes(postDataString));
            return postDataStream;
        }

        /// <summary>
        /// Yields document lists whose serialized JSON array stays within 2 MB as computed by
        /// ByteSize, to avoid request-too-large failures.
        /// </summary>
        private IEnumerable<List<SearchIndexDocument>> BatchBySize(
            IEnumerable<SearchIndexDocument> searchIndexDocuments)
        {
            var maxBatchSizeInByte = (int)ByteSize.FromMegaBytes(2).Bytes;

            // Fast path: a materialized collection whose whole serialization already fits is sent
            // as a single batch without measuring each document.
            if (searchIndexDocuments is ICollection<SearchIndexDocument> collection &&
                GetSerializedUploadDocumentsStream(searchIndexDocuments).Length < maxBatchSizeInByte)
            {
                yield return collection.ToList();
            }
            else
            {
                var documentsToIndex = new List<SearchIndexDocument>();
                // Each document is serialized once on its own to learn its size; the projection is
                // lazy, so this happens as the loop below reaches it.
                var docs = searchIndexDocuments.Select(s => new
                {
                    IndexObject = s,
                    SizeOfSerializedObject = GetSerializedUploadDocumentsStreamSize(s)
                });
                // upload documents in batches of max 2 MB, to prevent errors by "Request too large"
                long currentBatchSize = 2;
                documentsToIndex.Clear();

                foreach (var x in docs)
                {
                    documentsToIndex.Add(x.IndexObject);
                    // Adds one byte per document for the separating comma; e.g. with a
                    // hypothetical limit of 100 and sizes 60 then 50, the total goes 2+61=63, then
                    // 63+51=114.
                    currentBatchSize = currentBatchSize + x.SizeOfSerializedObject + 1;
                    // On overflow the current document is taken back out, the batch so far is
                    // yielded, and that document starts the next batch; in the example, [doc1] is
                    // yielded and the count restarts at 2+50+1=53.
                    if (currentBatchSize > maxBatchSizeInByte)
                    {
                        documentsToIndex.Remove(x.IndexObject);
                        // A copy is yielded because documentsToIndex is cleared and reused right
                        // after.
                        yield return new List<SearchIndexDocument>(documentsToIndex);
                        documentsToIndex.Clear();
                        documentsToIndex.Add(x.IndexObject);
                        // A document larger than the limit on its own still goes out in a batch of
                        // its own, since the next document overflows that batch again.
                        currentBatchSize = 2 + x.SizeOfSerializedObject + 1;
                    }
                }

                // upload remaining documents if any left
                if (documentsToIndex.Any())
                {
                    // The final list is yielded directly because nothing reuses it after this
                    // point.
                    yield return documentsToIndex;
                }
            }
        }

        /// <summary>
        /// Measures a single document by serializing it with the shared settings and returning the
        /// byte length.
        /// </summary>
        private long GetSerializedUploadDocumentsStreamSize(SearchIndexDocument searchIndexDocument)
        {
            return GetSerializedUploadDocumentsStream(searchIndexDocument).Length;
        }

        /// <summary>
        /// Pages through every release document with service type 0 and deletes each page, until a
        /// search returns no hits.
        /// </summary>
        public async Task DeleteAllReleasesFromIndexAsync()
        {
            var client = new Amazon.CloudSearchDomain.AmazonCloudSearchDomainClient(_awsCredentials, _amazonCloudSearchDomainConfig);
            long releaseToRemove = 1;
            // "initial" is the value CloudSearch expects to start cursor-based deep paging; each
            // later request sends back the cursor from the previous response.
            var cursor = "initial";
            int loop = 0;
            // The loop ends only when a page comes back empty; releaseToRemove starts at 1 so the
            // body runs at least once.
            while (releaseToRemove != 0)
            {
                Console.WriteLine("Begin search for loop " + loop++);
                var searchFilterQuery =
    $"(and typename:'{typeof(ReleaseSearchIndexItem).Name}' servicetype:'{0}')";
                var releaseSearchResult = await client.SearchAsync(new SearchRequest
                {
                    Query = "lolzcat|-lolzcat",
                    FilterQuery = searchFilterQuery,
                    Size = 10000,
                    Return = "name",
                    Cursor = cursor
                });
                releaseToRemove = releaseSearchResult.Hits.Hit.Count;
                Console.WriteLine("Search done. ReleaseToRemove:" + releaseToRemove);

                if (releaseToRemove > 0)
                {
                    // The cursor is advanced only when the page had hits; an empty page ends the
                    // loop instead.
                    cursor = releaseSearchResult.Hits.Cursor;
                    Console.WriteLine("Begin delete");
                    // Hit ids are reused as they are, so deletion works whichever id scheme the
                    // release was indexed under.
                    var searchIndexDocuments = releaseSearchResult.Hits.Hit.Select(r =>
                                new SearchIndexDocument
                                {
                                    Type = "delete",
                                    Id = r.Id,
                                })
                        .ToList();
                    // Goes through the same batching, logging and rethrow as the other deletes,
                    // but sets no last-modified date.
                    await IndexSearchIndexDocuments(searchIndexDocuments);
                    Console.WriteLine("Done delete");
                }
            }
        }
    }
}
