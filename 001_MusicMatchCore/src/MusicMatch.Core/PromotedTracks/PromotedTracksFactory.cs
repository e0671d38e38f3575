/*
 * Loads and replaces an application's promoted tracks and their tags in MySQL. Reading takes two
 * queries on read-only connections: the track rows, then one IN query for all their tags, which
 * are grouped by track id and attached to the tracks. Writing replaces the whole set in one
 * transaction: it deletes every track row of the application, inserts each track, stores the new
 * id on the track object and then rewrites that track's tag rows on the same connection and
 * transaction. ExtendedTrack fields map onto tblPromotedTrack columns, with list fields stored as
 * comma-joined strings.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Database;

namespace Sony.Norraro.Core.PromotedTracks
{
    public class PromotedTracksFactory
    {

        internal async Task<List<PromotedTrack>> GetPromotedTracksAsync(Application app)
        {
            var promotedTracks = new List<PromotedTrack>();

            // The reader ordinals below follow the column order of this SELECT, so adding or
            // reordering a column means shifting every index after it.
            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                var cmd = new MySqlCommand("SELECT intId, intApplicationID, intOrder, strSpotifyUri, strArtistName, strTrackName, strTerritoryCodes, dblDanceability, dblEnergy, dblHotness, dblLoudness, intMode, dblTempo, dblArtistFamiliarity, dblArtistHotness, intFetchCodeVersion, datFetchDate, strSongTypes, intServiceType, intDeezerId, intDuration " +
                                           " FROM tblPromotedTrack WHERE intApplicationID=@intApplicationId", conn);
                cmd.Parameters.AddWithValue("@intApplicationID", app.ID);

                var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // ServiceType is parsed from the numeric text of column 18, and Enum.Parse
                    // accepts a number even when no enum member has that value. Null numeric
                    // columns map to null, a null duration to 0 and a null territory string to an
                    // empty list, but a null strSongTypes becomes "" and splits into a one-element
                    // list holding an empty string. FetchDate is only marked as UTC; its value is
                    // not converted.
                    var promotedTrack = new PromotedTrack
                    {
                        Id = reader.GetInt32(0),
                        ApplicationId = reader.GetInt32(1),
                        ServiceType = (ServiceType)Enum.Parse(typeof(ServiceType), reader.GetInt32(18).ToString()),
                        ExtendedTrack = new ExtendedTrack
                        {
                            SpotifyLink = !reader.IsDBNull(3) ? new SpotifyLink(reader.GetString(3)) : null,
                            ArtistName = !reader.IsDBNull(4) ? reader.GetString(4) : string.Empty,
                            Title = !reader.IsDBNull(5) ? reader.GetString(5) : string.Empty,
                            Territories = !reader.IsDBNull(6) ? reader.GetString(6).Split(',').ToList() : new List<string>(),
                            Danceability = reader.IsDBNull(7) ? (double?)null : reader.GetDouble(7),
                            Energy = reader.IsDBNull(8) ? (double?)null : reader.GetDouble(8),
                            Hotness = reader.IsDBNull(9) ? (double?)null : reader.GetDouble(9),
                            Loudness = reader.IsDBNull(10) ? (double?)null : reader.GetDouble(10),
                            Mode = reader.IsDBNull(11) ? (int?)null : reader.GetInt32(11),
                            Tempo = reader.IsDBNull(12) ? (double?)null : reader.GetDouble(12),
                            ArtistFamiliarity = reader.IsDBNull(13) ? (double?)null : reader.GetDouble(13),
                            ArtistHotnesss = reader.IsDBNull(14) ? (double?)null : reader.GetDouble(14),
                            FetchCodeVersion = reader.IsDBNull(15) ? (int?)null : reader.GetInt32(15),
                            FetchDate = reader.IsDBNull(16) ? (DateTime?) null : DateTime.SpecifyKind(reader.GetDateTime(16), DateTimeKind.Utc),
                            SongType = (!reader.IsDBNull(17) ? reader.GetString(17) : string.Empty).Split(',').ToList(),
                            DeezerId = reader.IsDBNull(19) ? (long?)null : reader.GetInt64(19),
                            Duration = !reader.IsDBNull(20) ? reader.GetInt32(20) : 0
                        }
                    };

                    promotedTracks.Add(promotedTrack);
                }

                await conn.CloseAsync();
            }

            // The tag query builds an IN list from the track ids, so it runs only when at least
            // one track was read; with none it would produce "IN ()".
            if (promotedTracks.Any())
            {
                promotedTracks = await GetTagsAsync(promotedTracks);
            }

            return promotedTracks;
        }
        
        /// <summary>
        /// Replaces rather than merges: the application's existing rows are deleted before the
        /// given tracks are inserted.
        /// </summary>
        internal async Task SetPromotedTracksAsync(Application application, List<PromotedTrack> tracks)
        {
            using (var conn = await DatabaseHandler.GetOpenConnectionAsync())
            {
                // The delete and every insert below run in this transaction, which is committed
                // only after the last track and its tags have been written.
                var tran = await conn.BeginTransactionAsync();

                var deleteCmd = new MySqlCommand("DELETE FROM tblPromotedTrack WHERE intApplicationId=@intApplicationId", conn, tran);
                deleteCmd.Parameters.AddWithValue("@intApplicationId", application.ID);
                deleteCmd.ExecuteNonQuery();

                foreach (var track in tracks)
                {
                    var cmd = new MySqlCommand("INSERT INTO tblPromotedTrack (intApplicationID, intOrder, strSpotifyUri, strArtistName, strTrackName, strTerritoryCodes, dblDanceability, dblEnergy, dblHotness, dblLoudness, intMode, dblTempo, dblArtistFamiliarity, dblArtistHotness, intFetchCodeVersion, datFetchDate, strSongTypes, intServiceType, intDeezerId, intDuration) VALUES (@intApplicationID, @intOrder, @strSpotifyUri, @strArtistName, @strTrackName, @strTerritoryCodes, @dblDanceability, @dblEnergy, @dblHotness, @dblLoudness, @intMode, @dblTempo, @dblArtistFamiliarity, @dblArtistHotness, @intFetchCodeVersion, @datFetchDate, @strSongTypes, @intServiceType, @intDeezerId, @intDuration)", conn, tran);
                    cmd.Parameters.AddWithValue("@intApplicationID", application.ID);
                    cmd.Parameters.AddWithValue("@intOrder", 1);
                    cmd.Parameters.AddWithValue("@strSpotifyUri", track.ExtendedTrack.SpotifyLink?.Uri);
                    cmd.Parameters.AddWithValue("@strArtistName", track.ExtendedTrack.ArtistName);
                    cmd.Parameters.AddWithValue("@strTrackName", track.ExtendedTrack.Title);
                    // Lists are stored comma-joined, e.g. territories ["GB","SE"] become "GB,SE",
                    // which the reader splits back; a null list is stored as an empty string.
                    cmd.Parameters.AddWithValue("@strTerritoryCodes", track.ExtendedTrack.Territories != null ? string.Join(",", track.ExtendedTrack.Territories) : string.Empty);
                    cmd.Parameters.AddWithValue("@dblDanceability", track.ExtendedTrack.Danceability);
                    cmd.Parameters.AddWithValue("@dblEnergy", track.ExtendedTrack.Energy);
                    cmd.Parameters.AddWithValue("@dblHotness", track.ExtendedTrack.Hotness);
                    cmd.Parameters.AddWithValue("@dblLoudness", track.ExtendedTrack.Loudness);
                    cmd.Parameters.AddWithValue("@intMode", track.ExtendedTrack.Mode);
                    cmd.Parameters.AddWithValue("@dblTempo", track.ExtendedTrack.Tempo);
                    cmd.Parameters.AddWithValue("@dblArtistFamiliarity", track.ExtendedTrack.ArtistFamiliarity);
                    cmd.Parameters.AddWithValue("@dblArtistHotness", track.ExtendedTrack.ArtistHotnesss);
                    cmd.Parameters.AddWithValue("@intFetchCodeVersion", track.ExtendedTrack.FetchCodeVersion);
                    cmd.Parameters.AddWithValue("@datFetchDate", track.ExtendedTrack.FetchDate);
                    cmd.Parameters.AddWithValue("@strSongTypes", track.ExtendedTrack.SongType != null ? string.Join(",", track.ExtendedTrack.SongType) : string.Empty);
                    cmd.Parameters.AddWithValue("@intServiceType", track.ServiceType);
                    cmd.Parameters.AddWithValue("@intDeezerId", track.ExtendedTrack.DeezerId);
                    cmd.Parameters.AddWithValue("@intDuration", track.ExtendedTrack.Duration);

                    await cmd.ExecuteNonQueryAsync();
                    // The generated id is copied onto the caller's track object before its tags
                    // are written, because the tag rows reference it.
                    track.Id = (int)cmd.LastInsertedId;

                    await SetPromotedTrackTagsAsync(track, conn, tran);
                }

                tran.Commit();
            }
        }

        /// <summary>
        /// Uses the caller's connection and transaction so tag changes commit together with the
        /// track rows.
        /// </summary>
        private async Task SetPromotedTrackTagsAsync(PromotedTrack promotedTrack, MySqlConnection conn, MySqlTransaction tran)
        {

            //delete existing tags of the promoted track
            var deleteCmd = new MySqlCommand("DELETE FROM tblPromotedTrackTag WHERE intPromotedTrackId=@intPromotedTrackId", conn, tran);
            deleteCmd.Parameters.AddWithValue("@intPromotedTrackId", promotedTrack.Id);
            await deleteCmd.ExecuteNonQueryAsync();

            // Existing tag rows are removed first even when Tags is null or empty, so such a track
            // ends with no tags.
            if (promotedTrack.Tags != null && promotedTrack.Tags.Any())
            {
                var sql = "INSERT INTO tblPromotedTrackTag VALUES ";

                // Builds one multi-row INSERT with a numbered parameter pair per tag; two tags
                // give "(@intPromotedTrackId, @strTag0, @intScore0),(@intPromotedTrackId,
                // @strTag1, @intScore1)". No column list is given, so the values rely on the
                // table's column order.
                var val = promotedTrack.Tags.Select((t, i) => "(@intPromotedTrackId, @strTag" + i + ", @intScore" + i + ")");
                var cmd = new MySqlCommand(sql + string.Join(",", val), conn, tran);
                cmd.Parameters.AddWithValue("@intPromotedTrackId", promotedTrack.Id);

                // The foreach must visit Tags in the same order as the Select above so each index
                // matches its placeholders.
                var index = 0;
                foreach (var tag in promotedTrack.Tags)
                {
                    cmd.Parameters.AddWithValue("@strTag" + index, tag.Name);
                    cmd.Parameters.AddWithValue("@intScore" + index, tag.Score);
                    index++;
                }

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Attaches tags to the given tracks in place and returns the same list; tracks with no tag
        /// rows keep whatever Tags they already had.
        /// </summary>
        private async Task<List<PromotedTrack>> GetTagsAsync(List<PromotedTrack> promotedTracks)
        {
            var promotedTrackTags = new Dictionary<int, List<Tag>>();

            using (var conn = await DatabaseHandler.GetOpenReadOnlyConnectionAsync())
            {
                // The IN list is made by joining the integer ids, e.g. ids 3 and 5 give "IN
                // (3,5)".
                var cmd = new MySqlCommand("SELECT intPromotedTrackId, strTag, intScore FROM tblPromotedTrackTag WHERE intPromotedTrackId IN (" +  string.Join(",", promotedTracks.Select(p => p.Id)) + ")" , conn);

                var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var promotedTrackId = reader.GetInt32(0);
                    // intScore is read as an integer and widened to double on the Tag.
                    var tag = new Tag
                    {
                        Name = reader.GetString(1),
                        Score = (double) reader.GetInt32(2)
                    };

                    // Groups tag rows by track id, creating the list on the first row seen for a
                    // track.
                    if (promotedTrackTags.ContainsKey(promotedTrackId))
                    {
                        promotedTrackTags[promotedTrackId].Add(tag);
                    }
                    else
                    {
                        promotedTrackTags.Add(promotedTrackId, new List<Tag>{ tag });
                    }
                }
                reader.Close();

                await conn.CloseAsync();

            }

            foreach (var promotedTrack in promotedTracks)
            {
                if (promotedTrackTags.ContainsKey(promotedTrack.Id))
                {
                    promotedTrack.Tags = promotedTrackTags[promotedTrack.Id];
                }
            }

            return promotedTracks;
        }
    }
}
