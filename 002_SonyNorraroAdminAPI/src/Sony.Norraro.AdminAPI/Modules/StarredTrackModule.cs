/*
 * Defines two plain data shapes for starred tracks. The post object carries only a track Uri, and
 * the view model pairs that Uri with a nullable IsSony flag.
 */
using System;
using System.Dynamic;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.AdminSearch;
using Sony.Norraro.AppleMusic.BestOfTheWeek;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.Buzz;
using Sony.Norraro.NewMusicFriday;
using Sony.Norraro.Search;
using Sony.Norraro.Utility;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class StarredTrackPostObject
    {
        public string Uri { get; set; }
    }

    public class StarredTrackViewModel
    {
        public string Uri { get; set; }

        /// <summary>
        /// Nullable, so a client can receive no value for this flag.
        /// </summary>
        public bool? IsSony { get; set; }
    }
}
