/*
 * Reads and updates locally stored Spotify albums in tblSpotifyAlbum. Lookups go through the
 * PetaPoco read-only repository and map rows to LocalSpotifyAlbum. Updates use MySqlCommand on a
 * connection awaited from DatabaseHandler. Properties fetched from the Spotify Web API model
 * FullAlbumItem are copied onto the row whose AlbumId matches, and a separate method records the
 * stored image filename.
 */
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Database;
using Sony.Norraro.Playlists.Spotify.Model;
using Sony.Norraro.SpotifyWebAPI.Model;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace Sony.Norraro.Playlists.Spotify
{
    public class SpotifyAlbumManager
    {
        public async Task<List<LocalSpotifyAlbum>> GetAlbumsAsync(List<string> albumIds)
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<LocalSpotifyAlbum>("WHERE albumId IN (@albumIds)", new { albumIds = albumIds.ToArray() });
        }

        public async Task UpdateAlbumPropertiesAsync(FullAlbumItem album)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand("UPDATE tblSpotifyAlbum SET Popularity=@popularity, Copyright=@copyright, Label=@label, ReleaseDate=@releaseDate, ReleaseDatePrecision=@releaseDatePrecision, Upc=@upc WHERE AlbumId=@albumId", conn);
                cmd.Parameters.AddWithValue("@albumId", album.id);
                cmd.Parameters.AddWithValue("@popularity", album.popularity);
                cmd.Parameters.AddWithValue("@copyright", album.copyrights?.FirstOrDefault()?.text);
                cmd.Parameters.AddWithValue("@label", album.label);
                cmd.Parameters.AddWithValue("@releaseDate", album.release_date);
                cmd.Parameters.AddWithValue("@releaseDatePrecision", album.release_date_precision);
                cmd.Parameters.AddWithValue("@upc", album.external_ids?.upc);

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Changes only SmallImageFilename for the given album ID. No other album column is
        /// touched.
        /// </summary>
        public async Task UpdateAlbumImageAsync(string albumId, string imageFilename)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                var cmd = new MySqlCommand("UPDATE tblSpotifyAlbum SET SmallImageFilename=@imageFilename WHERE AlbumId=@albumId", conn);
                cmd.Parameters.AddWithValue("@albumId", albumId);
                cmd.Parameters.AddWithValue("@imageFilename", imageFilename);

                await cmd.ExecuteNonQueryAsync();
            }
        }
    }
}
