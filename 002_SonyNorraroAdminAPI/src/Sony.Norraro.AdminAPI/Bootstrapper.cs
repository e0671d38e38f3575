/*
 * Configures the Nancy web host at startup. It builds the dependency container from the shared
 * bootstrapper and registers a camel-case JSON serializer. It then sets up the static AutoMapper
 * mappings, header-based stateless authentication, an error hook that turns NancyStatusException
 * into a status response and logs every other exception, and response caching. The cache keys on a
 * hash of the URL and stores entries in the distributed cache. Nancy calls GetApplicationContainer
 * before ApplicationStartup, so the container and its registrations exist before any of these
 * pipeline hooks are attached.
 */
using AutoMapper;

using Nancy;
using Nancy.Authentication.Stateless;
using Nancy.Bootstrapper;
using Nancy.Bootstrappers.StructureMap;
using Nancy.Json;
using Nancy.LightningCache.CacheKey;
using Nancy.LightningCache.CacheStore;
using Nancy.LightningCache.Extensions;
using Nancy.Routing;
using Nancy.Security;

using Newtonsoft.Json;

using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.AdminAPI.Modules;
using Sony.Norraro.AdminAPI.Modules.AppleMusic;
using static Sony.Norraro.AdminAPI.Modules.Buzz.BuzzUserAccountModule;
using Sony.Norraro.AdminAPI.Modules.SpotifySpecific;
using Sony.Norraro.AdminAPI.Modules.TrackPlaylistAdds.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic;
using Sony.Norraro.AdminAPI.ViewModels.AppleMusic.Chart;
using Sony.Norraro.AdminAPI.ViewModels.Spotify.Browse;
using Sony.Norraro.AppleMusic.Data;
using Sony.Norraro.AppleMusic.Data.Streams;
using Sony.Norraro.Bootstrap;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Core.Genres;
using Sony.Norraro.Core.SpotifyBrowse.Data;
using Sony.Norraro.ErrorLogging;
using Sony.Norraro.Globalization;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.Playlists.Spotify;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyAnalytics.Data;

using StructureMap;

using System.Globalization;
using System.Linq;

namespace Sony.Norraro.AdminAPI
{
    public class Bootstrapper : StructureMapNancyBootstrapper
    {
        protected override IContainer GetApplicationContainer()
        {
            // Blocks on the async initialization, because Nancy's container hook is synchronous
            // and must return a ready container.
            var container = new Norraro.Bootstrap.Bootstrapper().InitializeAsync().Result;

            container.Configure(config =>
            {
                // Any resolution of Newtonsoft's JsonSerializer from this container gets the
                // camel-case, indented serializer instead of the default settings.
                config.For<JsonSerializer>().Use<CustomJsonSerializer>();
            });
            return container;
        }

        protected override void ApplicationStartup(IContainer container, IPipelines pipelines)
        {
            // Lifts the JSON length limit of Nancy's built-in serializer, so large list responses
            // are not rejected for size.
            JsonSettings.MaxJsonLength = int.MaxValue;
            // Mappings must be registered before the first request maps a view model, so this runs
            // first.
            InitializeAutoMapper();
            InitializeAuthentication(pipelines);
            InitializeErrorLogging(container, pipelines);
            // Caching needs a key generator and a store: the key is the URL hash from
            // UrlHashKeyGenerator, and entries live in DistributedCacheStore resolved from the
            // container.
            this.EnableLightningCache(
                container.GetInstance<IRouteResolver>(),
                ApplicationPipelines,
                new UrlHashKeyGenerator(),
                container.GetInstance<DistributedCacheStore>());
        }

        private static void InitializeErrorLogging(IContainer container, IPipelines pipelines)
        {
            // Resolved once at startup and captured by the error hook, so every failing request
            // uses the same manager.
            ErrorLoggingManager errorLoggingManager = container.GetInstance<ErrorLoggingManager>();

            pipelines.OnError.AddItemToEndOfPipeline((context, exception) =>
            {
                // A NancyStatusException is an expected outcome, not a fault: its status code and
                // message become the response and nothing is logged.
                if (exception is NancyStatusException nancyStatusException)
                {
                    return new Response
                    {
                        StatusCode = nancyStatusException.StatusCode,
                        ReasonPhrase = (nancyStatusException).Message
                    };
                }
                // Any other exception is logged, and returning null leaves no response from this
                // hook.
                errorLoggingManager.LogError(exception);
                return null;
            });
        }

        private static void InitializeAuthentication(IPipelines nancyPipelines)
        {
            // Every request runs GetUserIdentity; a null result leaves the request
            // unauthenticated.
            StatelessAuthentication.Enable(nancyPipelines, new StatelessAuthenticationConfiguration(GetUserIdentity));
        }

        /// <summary>
        /// The identity comes only from the authentication header. A missing header, an empty
        /// header, or a value that fails IsValidNorraroApiKey all return null.
        /// </summary>
        private static IUserIdentity GetUserIdentity(NancyContext nancyContext)
        {
            if (nancyContext.Request.Headers.Keys.Contains("NorraroAuthentication"))
            {
                // Only the first value of the header is checked when several are sent.
                var nancyJwtToken = nancyContext.Request.Headers["NorraroAuthentication"].FirstOrDefault();
                if (IsValidNorraroApiKey(nancyJwtToken))
                {
                    return new NorraroUserIdentity
                    {
                        UserName = "Sony",
                    };
                }
            }
            return null;
        }

        private static bool IsValidNorraroApiKey(string apiKey)
        {
            // The match is exact and case-sensitive, and a null value never matches.
            return apiKey != null && apiKey == "<NORRARO_API_KEY>";
        }

        private static void InitializeAutoMapper()
        {
            // Mapper.Initialize sets one static configuration for the whole process, so every map
            // the modules use must be registered in this single call.
            Mapper.Initialize(c =>
            {
                c.CreateMap<EditorialPlaylist, EditorialPlaylistViewModel>();
                c.CreateMap<EditorialPlaylist, BuzzPlaylistViewModel>();
                c.CreateMap<Application, ApplicationViewModel>();
                // A link maps to a plain string, its URI text formatted with the invariant
                // culture, so output does not vary with the server locale.
                c.CreateMap<SpotifyLink, string>()
                    .ConvertUsing(link => link.Uri.ToString(CultureInfo.InvariantCulture));
                c.CreateMap<BuzzImportUser, BuzzImportUserViewModel>();
                c.CreateMap<SpotifyBrowseItem2, SpotifyBrowseItemViewModel>();

                c.CreateMap<ServiceAccount, ServiceAccountViewModel>();
                c.CreateMap<ServiceAccount, ServiceAccountWithTokenViewModel>();
                c.CreateMap<ServiceAccountPostObject, ServiceAccount>();
                c.CreateMap<PlaylistSynchronization.Data.PlaylistSynchronization, PlaylistSynchronizationViewModel>();
                // A match maps to just the artist's name, or to null when the match has no artist.
                c.CreateMap<SimilarArtistMatch, string>()
                    .ConvertUsing((artist, _) => artist.Artist?.Name);

                c.CreateMap<LocalSpotifyTrack, LocalSpotifyTrackViewModel>();

                c.CreateMap<SpotifyPlaylist, SpotifyPlaylistWithStreams>();

                c.CreateMap<SpotifyPlaylistWithStreams, PlaylistTrackListItemSummary>();

                c.CreateMap<BuzzUser, BuzzUserViewModel>();
                c.CreateMap<AppleMusicPlaylist, AppleMusicPlaylistViewModel>();

                c.CreateMap<AppleMusicPlaylistWithTrack, AppleMusicPlaylistWithTrackViewModel>();
                c.CreateMap<AppleMusicPlaylist, AppleMusicPlaylistWithTracklistViewModel>();
                // Storefront and CountryCode differ in name, so AutoMapper cannot pair them by
                // convention and needs this explicit member map.
                c.CreateMap<AppleMusicTracklistWithTrackInfo, AppleMusicTracklistWithTrackInfoViewModel>()
                    .ForMember(p => p.CountryCode, opt => opt.MapFrom(pi => pi.Storefront));

                c.CreateMap<AppleMusicPlaylist, AppleMusicPlaylistWithStreamsViewModel>();

                c.CreateMap<AppleMusicPreviousPlaylist, AppleMusicTracklistHistoryViewModel>();
                c.CreateMap<AppleMusicPreviousTracklistOccurance, AppleMusicPreviousTracklistOccuranceViewModel>()
                    .ForMember(p => p.CountryCode, opt => opt.MapFrom(pi => pi.Storefront));

                c.CreateMap<AppleMusicTrackChartSummary, AppleMusicTrackChartSummaryViewModel>();
                // Here the storefront fills the view model's Country property rather than
                // CountryCode.
                c.CreateMap<AppleMusicChart, AppleMusicChartViewModel>()
                    .ForMember(p => p.Country, opt => opt.MapFrom(pi => pi.Storefront));

                //Analytics
                c.CreateMap<SpotifyTrackDemographics, SpotifyTrackDemographicItemViewModel>();
                c.CreateMap<AppleMusicTrackDemographic, AppleMusicTrackDemographicsViewModel>();
                c.CreateMap<AppleMusicTrackStream, AppleMusicTrackStreamViewModel>();
                c.CreateMap<AppleMusicTrackContainerStream, AppleMusicTrackContainerStreamViewModel>();
                c.CreateMap<AppleMusicContainerStream, AppleMusicContainerStreamViewModel>();
                c.CreateMap<SpotifyTrackListenerSummary, SpotifyTrackListenerItemViewModel>();
            });
        }
    }
}
