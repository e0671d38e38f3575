/*
 * Holds a generic page of items with a total count, exposed as an IEnumerable.
 */
using System.Collections.Generic;

namespace Sony.Norraro.SpotifyWebAPI.Model
{
    public class SpotifyPagingObject<T>
    {
        public IEnumerable<T> items { get; set; }
        public int total { get; set; }
    }
}
