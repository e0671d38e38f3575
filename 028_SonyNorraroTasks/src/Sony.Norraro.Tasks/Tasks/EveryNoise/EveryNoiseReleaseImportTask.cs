/*
 * Scrapes a release listing site with AngleSharp and imports, through PetaPocoRepository, each
 * release day not yet stored in the database. ExecuteAsync reads the listing page, keeps the links
 * whose text parses as a date, and drops days already stored as EveryNoiseReleaseDate rows. For
 * each remaining day, GetReleasePageDataAsync turns the day page into release records and genre
 * clusters. These are inserted in order: releases, then the day marker, then the clusters. The day
 * marker row is what makes later runs skip that day.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using NLog;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PetaPoco.Business;
using MoreLinq;

namespace Sony.Norraro.Tasks.Tasks.EveryNoise
{
    public class EveryNoiseReleaseImportTask : IScheduledTask
    {
        private Logger _logger;

        public EveryNoiseReleaseImportTask()
        {
            _logger = LogManager.GetLogger(nameof(EveryNoiseReleaseImportTask));
        }

        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            // WithDefaultLoader lets the browsing context fetch documents over HTTP, so OpenAsync
            // can load both the listing page and each day page.
            IConfiguration config = Configuration.Default.WithDefaultLoader();
            IBrowsingContext context = BrowsingContext.New(config);

            string listingUrl = "http://everynoise.com/sorting_hat_closet/";
            _logger.Info("Doing inital request to listing url: " + listingUrl);

            var document = await context.OpenAsync(listingUrl);

            // Only anchors whose visible text parses as a date are kept. Other links get a null
            // date and are filtered out, which also makes Date.Value safe to use below.
            var releaseDayLinks = document.Links.OfType<IHtmlAnchorElement>()
                .Select(p => new
                {
                    Date = GetDate(p.Text()),
                    LinkUrl = p.Href
                })
                .Where(p => p.Date.HasValue && !string.IsNullOrWhiteSpace(p.LinkUrl))
                .ToList();

            _logger.Info($"Listing page has {releaseDayLinks.Count} entries.");

            List<EveryNoiseReleaseDate> fetchedReleaseDates = PetaPocoRepository.Instance.Fetch<EveryNoiseReleaseDate>();

            // Called through Enumerable explicitly because MoreLinq also defines a ToHashSet
            // extension for the same source type, which would make the extension call ambiguous.
            var fetchedReleaseDatesDic = Enumerable.ToHashSet(fetchedReleaseDates.Select(p => p.Date).Distinct());

            _logger.Info($"We have {fetchedReleaseDatesDic.Count()} days in database already.");

            var releaseDayLinksToFetch = releaseDayLinks.Where(p => !fetchedReleaseDatesDic.Contains(p.Date.Value)).ToList();

            _logger.Info($"There are {releaseDayLinksToFetch.Count()} days to import.");

            await releaseDayLinksToFetch.ForEachAsync(2, async datePage =>
            {
                _logger.Info($"Fetching {datePage.LinkUrl} for date {datePage.Date}.");

                ReleasePageData releasesPageData = await GetReleasePageDataAsync(context, datePage.Date, datePage.LinkUrl);

                // Releases on one page that share an AlbumUri are reduced to their first
                // occurrence before being inserted.
                List<EveryNoiseRelease> releasesFromPage = releasesPageData.Releases.DistinctBy(p => p.AlbumUri).ToList();
                _logger.Info($"{datePage.LinkUrl} for date {datePage.Date} contains {releasesFromPage.Count} releases.");

                await PetaPocoRepository.Instance.BulkInsertAsync(releasesFromPage, 100, true);

                // The day marker is inserted only after the releases. If the bulk insert throws,
                // no marker is written for that page and the next run imports the day again.
                PetaPocoRepository.Instance.Insert(new EveryNoiseReleaseDate
                {
                    Date = datePage.Date.Value,
                    Url = datePage.LinkUrl
                });

                // Cluster failures are only logged; the day marker already exists at this point,
                // so a later run will not redo that day's clusters.
                try
                {
                    await SaveGenreClusterAsync(datePage.Date.Value, releasesPageData.Clusters);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
                _logger.Info($"Done importing {datePage.LinkUrl} for date {datePage.Date}.");
            });

            return null;
        }

        /// <summary>
        /// Each cluster row is inserted first because the genre and release rows read
        /// addedCluster.Id, so Insert must have filled it in by then. Order stores the cluster's
        /// position from ItemIndex.
        /// </summary>
        private async Task SaveGenreClusterAsync(DateTime date, List<GenreCluster> clusters)
        {
            await clusters.ItemIndex().ForEachAsync(2, async genreCluster =>
            {
                var addedCluster = new EveryNoiseCluster
                {
                    Date = date,
                    Order = genreCluster.Index
                };
                PetaPocoRepository.Instance.Insert(addedCluster);

                var clusterGenres = genreCluster.Item.Genres.Select(p => new EveryNoiseClusterGenre
                {
                    ClusterId = addedCluster.Id,
                    Genre = p
                }).ToList();

                await PetaPocoRepository.Instance.BulkInsertAsync(clusterGenres);

                var clusterReleases = genreCluster.Item.ReleaseAlbumId.Select(p => new EveryNoiseClusterRelease
                {
                    ClusterId = addedCluster.Id,
                    AlbumId = p
                }).ToList();

                await PetaPocoRepository.Instance.BulkInsertAsync(clusterReleases);
            });
        }

        /// <summary>
        /// Releases come from the children of the first element with class allreleases, skipping
        /// subtitle children. A page without that element yields no releases, but its clusters are
        /// still read.
        /// </summary>
        private async Task<ReleasePageData> GetReleasePageDataAsync(IBrowsingContext browsingContext, DateTime? date, string url)
        {
            List<EveryNoiseRelease> releases = new List<EveryNoiseRelease>();

            var document = await browsingContext.OpenAsync(url);


            var dayElement = document.GetElementsByClassName("allreleases").FirstOrDefault();
            if (dayElement != null)
            {
                var releaseElements = dayElement.Children.Where(p => p.ClassName != "subtitle").ToList();

                foreach (var releaseElement in releaseElements)
                {
                    var release = new EveryNoiseRelease
                    {
                        Date = date,
                        ArtistName = GetArtistName(releaseElement),
                        Title = GetTitle(releaseElement),
                        ArtistRank = GetArtistRank(releaseElement),
                        ReleaseType = GetReleaseType(releaseElement),
                        AlbumUri = GetAlbumLink(releaseElement)?.Uri,
                        TrackCount = GetTrackCount(releaseElement)
                    };

                    releases.Add(release);
                }
            }

            // The space-separated argument matches only elements that carry both the leftgenre and
            // genre classes.
            var clustersElements = document.GetElementsByClassName("leftgenre genre");

            var clusters = new List<GenreCluster>();
            foreach (var clustersElement in clustersElements)
            {
                var genres = clustersElement
                    .QuerySelectorAll("a.clustergenre")
                    .Select(p => p.Text())
                    .ToList();

                // Album ids come from the albumid attribute of each album wrapper; blank values
                // are skipped before SpotifyLink extracts the id.
                var releaseAlbumIds = clustersElement.QuerySelectorAll("div.albumwrapper")
                    .Select(p => p.GetAttribute("albumid"))
                    .Where(p => !String.IsNullOrWhiteSpace(p))
                    .Select(p => new SpotifyLink(p)
                    .ExtractAlbumID())
                    .ToList();

                clusters.Add(new GenreCluster
                {
                    Genres = genres,
                    ReleaseAlbumId = releaseAlbumIds
                });
            }

            return new ReleasePageData
            {
                Releases = releases,
                Clusters = clusters
            };
        }

        private string GetArtistName(IElement releaseElement)
        {
            // Returns the text of the first span with class creditartist, or null when there is no
            // such span.
            var artistElement = releaseElement.Descendents<IHtmlSpanElement>().FirstOrDefault(p => p.ClassList.Contains("creditartist"));
            if (artistElement == null)
            {
                return null;
            }
            return artistElement.Text();
        }

        private static string GetTitle(IElement releaseElement)
        {
            // Removes one double quote from each end, so a quoted "Title" becomes Title. A string
            // of two characters or fewer is returned unchanged.
            string title = releaseElement.Descendents<IHtmlSpanElement>().FirstOrDefault(p => p.ClassList.Contains("creditrelease"))?.Text();
            if (title != null && title.StartsWith("\"") && title.Length > 2)
            {
                title = title.Remove(0, 1);
            }

            if (title != null && title.EndsWith("\"") && title.Length > 2)
            {
                title = title.Remove(title.Length - 1, 1);
            }

            return title;
        }

        private int? GetTrackCount(IElement releaseElement)
        {
            // A missing span or non-numeric text makes TryParse fail, which gives null rather than
            // zero.
            if (Int32.TryParse(releaseElement.Descendents<IHtmlSpanElement>().FirstOrDefault(p => p.ClassList.Contains("trackcount"))?.Text(), out int trackCount))
            {
                return trackCount;
            }

            return null;
        }

        private SpotifyLink GetAlbumLink(IElement releaseElement)
        {
            // HTML attribute names are case-insensitive, so albumId here matches an albumid
            // attribute in the markup.
            IHtmlSpanElement playButton = releaseElement.Descendents<IHtmlSpanElement>().FirstOrDefault(p => p.ClassList.Contains("play"));
            if (playButton != null)
            {
                string albumId = playButton.GetAttribute("albumId");
                if (!String.IsNullOrWhiteSpace(albumId))
                {
                    return new SpotifyLink(albumId);
                }
            }

            return null;
        }

        private int? GetArtistRank(IElement releaseElement)
        {
            // A title attribute of "artist rank: 123" yields 123; a missing attribute or any other
            // wording gives null.
            if (Int32.TryParse(releaseElement.GetAttribute("title")?.Replace("artist rank: ", string.Empty), out int artistRank))
            {
                return artistRank;
            }

            return null;
        }

        private EveryNoiseReleaseType? GetReleaseType(IElement releaseElement)
        {
            // The classes are checked in the order single, album, other, and the first match wins;
            // an element with none of them gives null.
            if (releaseElement.ClassList.Contains("single"))
            {
                return EveryNoiseReleaseType.Single;
            }

            if (releaseElement.ClassList.Contains("album"))
            {
                return EveryNoiseReleaseType.Album;
            }

            if (releaseElement.ClassList.Contains("other"))
            {
                return EveryNoiseReleaseType.Other;
            }

            return null;
        }

        private DateTime? GetDate(string text)
        {
            DateTime date;
            // TryParse uses the current culture, so which link texts count as dates depends on the
            // machine's culture settings.
            if (DateTime.TryParse(text, out date))
            {
                return date;
            }

            return null;
        }
    }

    /// <summary>
    /// One genre group from a day page: the genre names shown together and the album ids listed
    /// under them.
    /// </summary>
    public class GenreCluster
    {
        public List<string> Genres { get; set; }
        public List<string> ReleaseAlbumId { get; set; }
    }

    /// <summary>
    /// The result of parsing one day page, carrying its releases and clusters back to ExecuteAsync
    /// for insertion.
    /// </summary>
    public class ReleasePageData
    {
        public List<EveryNoiseRelease> Releases { get; set; }
        public List<GenreCluster> Clusters { get; set; }
    }
}
