using System;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    /*
     * The type of the album. One or more of "album", "single", "appears_on", or "compilation", "album,single",
     * "appears_on,compilation", "appears_on,single", "compilation,single",
     * "album,compilation", "album,single,compilation", "appears_on,compilation,single", or
     * "album,appears_on,compilation,single" to include multiple.
     */

    [Flags]
    public enum AlbumType
    {
        album = 0,
        single = 1,
        appears_on = 2,
        compilation = 4
    }
}
