/*
 * Pairs a page of most-playlisted tracks with the filter that produced it, copying items and
 * pagination from an existing page.
 */
using MoreLinq;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.TopLists;

namespace Sony.Norraro.AdminAPI.Modules.MostPlaylistedTracks.ViewModels
{
    public class MostPlaylistedTracksViewModel : PaginatedContent<MostPlaylistedTrackViewModel>
    {
        /// <summary>
        /// Filter is not set by this constructor and stays null until it is assigned.
        /// </summary>
        public MostPlaylistedTracksViewModel(PaginatedContent<MostPlaylistedTrackViewModel> paginatedContent)
        {
            Items = paginatedContent.Items;

            Pagination = paginatedContent.Pagination;
        }

        public MostPlaylistedTracksFilter Filter { get; set; }
    }
}
