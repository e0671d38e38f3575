/*
 * Declares a public class in the Spotify playlists namespace that has no members, so nothing in it
 * reads or writes playlist content.
 */
using MoreLinq;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System.Data.Common;


namespace Sony.Norraro.Playlists.Spotify
{
    public class SpotifyPlaylistContentManager
    {
    }
}
