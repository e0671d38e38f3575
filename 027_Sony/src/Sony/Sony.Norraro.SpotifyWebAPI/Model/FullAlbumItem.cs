/*
 * Extends Album with more detail fields. release_date stays a string next to its precision field
 * and is not parsed here.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class FullAlbumItem : Album
    {
        public List<Copyright> copyrights { get; set; }
        public ExternalIds external_ids { get; set; }
        public string label { get; set; }
        public int popularity { get; set; }
        public string release_date { get; set; }
        public string release_date_precision { get; set; }
    }
}
