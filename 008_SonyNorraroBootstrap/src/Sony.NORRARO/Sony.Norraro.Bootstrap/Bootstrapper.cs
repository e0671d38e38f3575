/*
 * Builds one StructureMap container for the process and registers PetaPoco mappers.
 * InitializeAsync guards the build with a static semaphore and flag, so concurrent callers all get
 * the same container. BuildContainer scans the calling assembly and adds fixed interface-to-class
 * mappings. It then loads a merged settings dictionary through BootstrapperSettings and passes it
 * to a chain of Configure* methods. Each of those turns a few keys into constructor arguments or
 * prebuilt client instances. Most keys are read leniently through GetValueOrDefault, but the task
 * bucket keys are read with the indexer and must exist.
 */
using System.Net.Http;
using System.Threading;
using Amazon;
using Amazon.CloudSearchDomain;
using Amazon.Runtime;
using Amazon.S3;
using CacheCow.Common;
using Couchbase;
using Sony.Norraro.AppleMusic;
using Sony.Norraro.ContentManagement.Data;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.DeezerAPI;
using Sony.Norraro.PlaylistGeneration.Autocomplete;
using Sony.Norraro.PlaylistGeneration.MusicInfoStore;
using Sony.Norraro.SpotifyImages;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.YouTube.Api;
using StackExchange.Redis;
using StructureMap;
using StructureMap.Pipeline;
using PetaPoco;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Sony.Norraro.AdminSearch;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.DistributedCaching;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.Search;
using Sony.Norraro.Utility.Extensions;
using Sony.Norraro.Utility.Logging;
using Sony.Norraro.Buzz;
using Sony.Norraro.Core.FastlyCache;
using Sony.Norraro.Core.ResponseCollector;
using Sony.Norraro.Core.SonyMusic;
using Sony.Norraro.Core.SpotifyRegion;
using Sony.Norraro.Tasks.Tasks;
using Sony.Norraro.Tasks.Tasks.AppleMusic;
using Sony.Norraro.Tasks.Tasks.Spotify;
using Sony.Norraro.Utility;

namespace Sony.Norraro.Bootstrap
{
    /// <summary>
    /// All state is static, so every Bootstrapper instance shares one lock, one flag and one
    /// container.
    /// </summary>
    public class Bootstrapper
    {
        /// <summary>
        /// The semaphore has a single slot, so only one caller builds at a time. WaitAsync lets
        /// waiting callers await without blocking a thread.
        /// </summary>
        private static readonly SemaphoreSlim SyncLock = new SemaphoreSlim(1);
        /// <summary>
        /// This flag is set only after both the container and the PetaPoco mappers are configured.
        /// A build that throws leaves it false, so the next call retries the whole build.
        /// </summary>
        private static bool _initialized;
        private static IContainer _container = null;

        public async Task<IContainer> InitializeAsync()
        {
            await SyncLock.WaitAsync();

            try
            {
                // The flag is checked inside the lock. A caller that waited while another caller
                // built the container returns that same instance instead of building a second one.
                if (_initialized)
                {
                    return _container;
                }

                _container = BuildContainer();
                ConfigurePetaPoco();

                _initialized = true;
            }
            finally
            {
                // Releasing in finally means an exception from BuildContainer or ConfigurePetaPoco
                // does not leave the semaphore held, which would block every later caller.
                SyncLock.Release();
            }

            return _container;
        }

        /// <summary>
        /// Registers a separate NorraroMapper instance for each listed entity type in PetaPoco's
        /// global Mappers registry. Only these types get the custom mapping.
        /// </summary>
        private static void ConfigurePetaPoco()
        {
            Mappers.Register(typeof(Application), new NorraroMapper());
            Mappers.Register(typeof(CarouselImage), new NorraroMapper());
            Mappers.Register(typeof(ContentBlock), new NorraroMapper());
            Mappers.Register(typeof(SpotifyLinkedTrack), new NorraroMapper());
            Mappers.Register(typeof(SpotifyTrackPopularityLogValue), new NorraroMapper());
            Mappers.Register(typeof(BuzzUser), new NorraroMapper());
        }

        private Container BuildContainer()
        {
            // The configuration lambda runs while the Container is being constructed. So the
            // settings database query and the Redis connect below run synchronously, inside the
            // caller's lock.
            return new Container(config =>
            {
                config.Scan(scanner =>
                {
                    scanner.TheCallingAssembly();
                    // Default conventions pair an interface IName with a class Name from the
                    // scanned assembly. The explicit For/Use lines below cover implementations
                    // whose names do not follow that pattern.
                    scanner.WithDefaultConventions();
                });
                config.For<ILogger>().Use<WindowsEventLogger>();
                config.For<IApplicationInstanceManager>().Use<ApplicationInstanceManager>();
                config.For<ICacheStore>().Use<DistributedCachingStore>();
                config.For<IServiceAccountManager>().Use<ServiceAccountManager>();
                config.For<IEditorialPlaylistFactory>().Use<EditorialPlaylistFactory>();
                config.For<ISearchManager>().Use<SearchManager>();
                config.For<IBuzzAccountManager>().Use<BuzzAccountManager>();
                config.For<ISpotifyRegionManager>().Use<SpotifyRegionManager>();
                config.For<ISonyMusicManager>().Use<SonyMusicManager>();
                config.For<IAutocompleteFactory>().Use<DbArtistAutocompleteFactory>();
                config.For<ICDNCacheManager>().Use<FastlyCacheManager>();

                // Settings are read once per container build, and every Configure* call below
                // receives the same dictionary.
                var settingsHandler = new BootstrapperSettings();
                var settings = settingsHandler.GetSettings();

                ConfigureCouchbase(config, settings);
                ConfigureLastFm(config, settings);
                ConfigureAmazon(config, settings);
                ConfigureSpotifyWebApi(config, settings);
                ConfigureYoutubeApi(config, settings);
                ConfigureDeezerApi(config, settings);
                ConfigureRedis(config, settings);
                ConfigureAdminElasticSearch(config, settings);
                ConfigureAppleMusic(config, settings);
                ConfigureTasks(config, settings);
            });
        }

        private void ConfigureAppleMusic(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            string appleMusicPrivateKey = settings.GetValueOrDefault("AppleMusicPrivateKey");
            string appleMusicKid = settings.GetValueOrDefault("AppleMusicKid");
            string appleMusicIss = settings.GetValueOrDefault("AppleMusicIss");

            // The values are bound by constructor parameter name, so these strings must match the
            // parameter names on AppleMusicTokenGenerator.
            config.ForConcreteType<AppleMusicTokenGenerator>()
                .Configure
                .Ctor<string>("privateKey").Is(appleMusicPrivateKey)
                .Ctor<string>("kid").Is(appleMusicKid)
                .Ctor<string>("iss").Is(appleMusicIss);
        }

        private void ConfigureCouchbase(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            // CouchbaseClient is built through its parameterless constructor and shared as a
            // single instance for the container's lifetime.
            config.ForConcreteType<CouchbaseClient>().Configure.SelectConstructor(() => new CouchbaseClient()).Singleton();

            string cacheprefix = settings.GetValueOrDefault("Cache-Prefix");
            // This unnamed Ctor<string> binds the cache prefix setting to the string constructor
            // argument of DistributedCacheHandler.
            config.ForConcreteType<DistributedCacheHandler>().Configure.Ctor<string>().Is(cacheprefix);
        }

        private static void ConfigureDeezerApi(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            var deezerApplicationId = settings.GetValueOrDefault("DeezerApplicationId");
            var deezerRedirectUrl = settings.GetValueOrDefault("DeezerRedirectUrl");

            var deezerApplicationCredentials = new DeezerApplicationCredentials
            {
                ApplicationId = int.Parse(deezerApplicationId),
                SecretKey = deezerRedirectUrl
            };

            // The credentials object is created once and shared. The rate limiter is given as a
            // type, so StructureMap builds a DeezerRateLimiter when it constructs a DeezerApi.
            config.ForConcreteType<DeezerApi>().Configure
                .Ctor<DeezerApplicationCredentials>().Is(deezerApplicationCredentials)
                .Ctor<IRateLimiter>().Is<DeezerRateLimiter>();
        }

        private static void ConfigureYoutubeApi(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            // No settings are read for YouTube; only the constructor arguments are fixed here,
            // with YouTubeRateLimiter as the limiter.
            config.ForConcreteType<YouTubeApi>().Configure
                .Ctor<string>().Is("")
                .Ctor<IRateLimiter>().Is<YouTubeRateLimiter>();
        }

        private void ConfigureRedis(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            var redisHostName = settings.GetValueOrDefault("Redis-HostName");

            // When the host name is blank or absent, neither ConnectionMultiplexer nor IDatabase
            // is registered by this method.
            if (!string.IsNullOrWhiteSpace(redisHostName))
            {
                // Connect runs synchronously during the container build. The single multiplexer is
                // shared, and each IDatabase request calls GetDatabase on it through the lambda.
                var redis = ConnectionMultiplexer.Connect(redisHostName);
                config.For<ConnectionMultiplexer>().Use(redis);
                config.For<IDatabase>().Use(() => redis.GetDatabase());
            }
        }

        private static void ConfigureSpotifyWebApi(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            var clientId = settings.GetValueOrDefault("SpotifyWebApiClientId");
            var clientSecret = settings.GetValueOrDefault("SpotifyWebApiClientSecret");

            config.ForConcreteType<SpotifyWebApi>().Configure
                .Ctor<string>("clientId").Is(clientId)
                .Ctor<string>("clientSecret").Is(clientSecret);

            // Setup and configure HttpClient used by SpotifyImageDownloader
            var handler = new HttpClientHandler() { UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
            // One handler and one HttpClient are created here and handed to every
            // SpotifyImageDownloader the container builds, so they share connections and cookies
            // are not stored.
            var httpClient = new HttpClient(handler);
            config.ForConcreteType<SpotifyImageDownloader>().Configure
                .Ctor<HttpClient>().Is(httpClient);
        }

        private static void ConfigureAmazon(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            // A missing prefix becomes an empty string rather than null.
            var awsBucketPrefix = settings.GetValueOrDefault("AwsBucketPrefix") ?? string.Empty;
            // The prefix is bound on both the IImageFactory registration and the concrete
            // ImageFactory registration, because each registration carries its own constructor
            // arguments.
            config.For<IImageFactory>().Use<ImageFactory>().Ctor<string>("bucketPrefix").Is(awsBucketPrefix);
            config.ForConcreteType<ImageFactory>().Configure.Ctor<string>("bucketPrefix").Is(awsBucketPrefix);

            var key = settings.GetValueOrDefault("AWSAccessKey");
            var secret = settings.GetValueOrDefault("AWSSecretKey");
            var region = settings.GetValueOrDefault("AWSRegion");
            var cloudSearchSearchEndpoint = settings.GetValueOrDefault("CloudSearchSearchEndpoint");
            // The S3 client is constructed immediately from the key pair and a region system name
            // such as "us-east-1", then kept as a singleton.
            config.For<AmazonS3Client>().LifecycleIs(new SingletonLifecycle()).Use(new AmazonS3Client(key, secret, RegionEndpoint.GetBySystemName(region)));

            // The same key pair is also registered as AWSCredentials. The CloudSearch config
            // carries only the search endpoint URL.
            var credentials = new BasicAWSCredentials(key, secret);
            config.For<AWSCredentials>().Use(credentials);
            var cloudSearchClientConfig = new AmazonCloudSearchDomainConfig() { ServiceURL = cloudSearchSearchEndpoint };
            config.For<AmazonCloudSearchDomainConfig>().Use(cloudSearchClientConfig);
        }

        private static void ConfigureLastFm(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            var lastFmApiKey = settings.GetValueOrDefault("LastFM-API-Key");
            var lastFmSecretKey = settings.GetValueOrDefault("LastFM-API-SecretKey");

            // If either LastFm key is null, the method returns before binding keys for both
            // LastFmManager and FetchPopularArtists.
            if (lastFmApiKey == null || lastFmSecretKey == null)
            {
                return;
            }

            config.ForConcreteType<LastFmManager>().Configure
                .Ctor<string>("lastFmApiKey").Is(lastFmApiKey)
                .Ctor<string>("lastFmSecretKey").Is(lastFmSecretKey);

            config.ForConcreteType<FetchPopularArtists>().Configure
            .Ctor<string>("lastFmApiKey").Is(lastFmApiKey)
            .Ctor<string>("lastFmSecretKey").Is(lastFmSecretKey);
        }

        private void ConfigureAdminElasticSearch(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            var elasticSearchAdminEndpointUrl = settings.GetValueOrDefault("ElasticSearchAdminEndpointUrl");
            var elasticSearchAdminIndexName = settings.GetValueOrDefault("ElasticSearchAdminIndexName");
            // The endpoint URL and index name are passed by parameter name to AdminSearchManager.
            config.ForConcreteType<AdminSearchManager>().Configure
                .Ctor<string>("elasticEndpointUrl").Is(elasticSearchAdminEndpointUrl)
                .Ctor<string>("elasticIndexName").Is(elasticSearchAdminIndexName);
        }

        private void ConfigureTasks(ConfigurationExpression config, Dictionary<string, string> settings)
        {
            // Unlike the other Configure* methods, these reads use the dictionary indexer. A
            // missing key throws KeyNotFoundException and stops the container from being built.
            var spotifyDestinationBucket = settings["TracklistHistoryExport-Bucket"];
            var spotifyDestinationBucketPath = settings["TracklistHistoryExport-BucketPath"];
            var spotifyDestinationBucketAccessKey = settings["TracklistHistoryExport-AccessKey"];
            var spotifyDestinationBucketSecretKey = settings["TracklistHistoryExport-SecretKey"];
            var exportSpotifyTracklistS3Bucket = new S3BucketReference
            {
                Bucket = spotifyDestinationBucket,
                BucketPath = spotifyDestinationBucketPath,
                AccessKey = spotifyDestinationBucketAccessKey,
                SecretKey = spotifyDestinationBucketSecretKey
            };
            // The same S3BucketReference object, built from the TracklistHistoryExport keys, is
            // given to both the Spotify and the Apple Music export tasks.
            config.ForConcreteType<ExportSpotifyPlaylistTracklistHistoryTask>().Configure
                .Ctor<S3BucketReference>("destinationBucket").Is(exportSpotifyTracklistS3Bucket);
            config.ForConcreteType<ExportAppleMusicPlaylistTracklistHistoryTask>().Configure
                .Ctor<S3BucketReference>("destinationBucket").Is(exportSpotifyTracklistS3Bucket);


            var uploadBucketName = settings["UploadPlaylistsAndUsers-Bucket"];
            var uploadBucketPath = settings["UploadPlaylistsAndUsers-BucketPath"];
            var uploadBucketAccessKey = settings["UploadPlaylistsAndUsers-AccessKey"];
            var uploadBUcketSecretKey = settings["UploadPlaylistsAndUsers-SecretKey"];
            var uploadPlaylistsAndUsersS3Bucket = new S3BucketReference
            {
                Bucket = uploadBucketName,
                BucketPath = uploadBucketPath,
                AccessKey = uploadBucketAccessKey,
                SecretKey = uploadBUcketSecretKey
            };
            // The upload task gets its own bucket reference, built from the separate
            // UploadPlaylistsAndUsers key set.
            config.ForConcreteType<UploadPlaylistsAndUsers>().Configure.Ctor<S3BucketReference>().Is(uploadPlaylistsAndUsersS3Bucket);
            
            var uploadApiResponseBucketName = settings["UploadApiResponse-Bucket"];
            var uploadApiResponseBucketRegion = settings["UploadApiResponse-Region"];
            var s3ReferenceForUploadApiResponse = new S3BucketReferenceWithRegion
            {
                Bucket = uploadApiResponseBucketName,
                Region = uploadApiResponseBucketRegion
            };
            // ResponseCollector receives only a bucket name and a region, with no key pair.
            config.ForConcreteType<ResponseCollector>().Configure.Ctor<S3BucketReferenceWithRegion>().Is(s3ReferenceForUploadApiResponse);
        }
    }
}
