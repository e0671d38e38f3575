/*
 * Records monthly Spotify listener counts per artist for the current date. It takes the IDs of
 * artists with at least 1000 followers, drops those already saved for today, then asks the
 * internal Spotify API client for each remaining artist's insights. It saves the listener count
 * and its delta. Because entries are keyed by today's date, running the task again on the same day
 * fetches only the artists still missing. A failure for one artist is logged and counted without
 * stopping the run, and a single warning gives the total at the end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Sony.Norraro.Spotify.Artists;
using Sony.Norraro.SpotifyWebAPI;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.Tasks.Tasks.Spotify
{
    public class ScrapeArtistListenersTask : IScheduledTask
    {
        private readonly SpotifyArtistMonthlyListenerManager _spotifyArtistMonthlyListenerManager;
        private readonly SpotifyArtistManager _spotifyArtistManager;
        private readonly Logger _logger;
        private readonly InternalSpotifyApiClient _internalSpotifyApiClient;

        public ScrapeArtistListenersTask(SpotifyArtistMonthlyListenerManager spotifyArtistMonthlyListenerManager,
            SpotifyArtistManager spotifyArtistManager)
        {
            _spotifyArtistMonthlyListenerManager = spotifyArtistMonthlyListenerManager;
            _spotifyArtistManager = spotifyArtistManager;
            _logger = LogManager.GetLogger("ScrapeArtistListeners");
            _internalSpotifyApiClient = new InternalSpotifyApiClient(_logger);
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // DateTime.Today has no time part, so the lookup of existing entries and every save
            // use the same midnight value.
            var now = DateTime.Today;
            var existingEntries = _spotifyArtistMonthlyListenerManager.GetEntries(now);
            var existingArtistIds = existingEntries.Select(p => p.ArtistId);
            var artistIdsToFetch = await _spotifyArtistManager.GetArtistIdsWithMinimumFollowerCountAsync(1000);

            var errorsWhileFetchingCount = 0;

            // Except keeps the IDs from the follower query that have no entry for today, and it
            // also removes duplicate IDs.
            var missingArtistIds = artistIdsToFetch.Except(existingArtistIds).ToList();
            if (missingArtistIds.Any())
            {
                _logger.Debug($"Will fetch info for {missingArtistIds.Count} artists");

                await missingArtistIds.ForEachAsync(5, async (artistId) =>
                {
                    _logger.Debug("Getting info for " + artistId);

                    try
                    {
                        var artistInfo = await _internalSpotifyApiClient.GetArtistInfoAsync(artistId);

                        // A null response, or one without insights, is logged as an error but is
                        // not added to the error count.
                        if (artistInfo?.artistInsights != null)
                        {
                            _logger.Debug("Saving info for " + artistId);

                            await _spotifyArtistMonthlyListenerManager.SaveMonthlyListenersAsync(artistId, now, artistInfo.artistInsights.monthly_listeners, artistInfo.artistInsights.monthly_listeners_delta);
                        }
                        else
                        {
                            _logger.Error("No data for fetch on " + artistId);
                        }

                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error while scraping data for artist with ID " + artistId);
                        // Interlocked keeps the shared counter correct if several per-artist
                        // callbacks run at the same time.
                        Interlocked.Increment(ref errorsWhileFetchingCount);
                    }

                });

                if (errorsWhileFetchingCount > 0)
                {
                    _logger.Warn($"{errorsWhileFetchingCount} errors occured while fetching individual artists' info.");
                }
            }
            return null;
        }
    }
}
