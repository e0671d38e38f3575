/*
 * SimilarTagsResponse holds SimilarTags, whose Tag list carries the returned tags.
 */
using System.Collections.Generic;

namespace Sony.Norraro.PlaylistGeneration.MusicInfoStore.LastFm
{
    public class SimilarTags
    {
        public List<Tag> Tag { get; set; }
    }

    public class SimilarTagsResponse
    {
        public SimilarTags SimilarTags { get; set; }
    }
}
