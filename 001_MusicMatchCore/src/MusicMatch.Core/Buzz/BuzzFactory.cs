/*
 * Raw MySQL data access for Buzz import users, which are links from a Spotify user name to a
 * company and an application. It also links users to editorial playlists and ranks companies by
 * total playlist subscribers. Each method opens its own connection from DatabaseHandler and closes
 * it through using. Most queries are parameterised. The exception is the ID list lookup, which
 * builds its IN clause from text after keeping only integer parts.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Database;
using Sony.Norraro.Utility;

namespace Sony.Norraro.Core.Buzz
{
	public class BuzzFactory
	{
		
		internal BuzzImportUser AddBuzzImportUser(BuzzImportUser user)
		{
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command =
					new MySqlCommand(
						"INSERT INTO tblBuzzImportUser (strCompanyName, intApplicationID, strSpotifyUserName) VALUES (@strCompanyName, @intApplicationID, @strSpotifyUserName)",
						conn);

				command.Parameters.AddWithValue("@strCompanyName", user.CompanyName);
				command.Parameters.AddWithValue("@intApplicationID", user.ApplicationID);
				command.Parameters.AddWithValue("@strSpotifyUserName", user.SpotifyUserName);

				command.ExecuteNonQuery();
				// LastInsertedId is the auto-increment key of the row just inserted. It is cast to
				// int and written back onto the caller's object, which is also returned.
				user.ID = (int) command.LastInsertedId;
			}
			return user;
		}

		internal void UpdateBuzzImportUser(BuzzImportUser user)
		{
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command =
					new MySqlCommand(
						"UPDATE tblBuzzImportUser SET strCompanyName=@strCompanyName, intApplicationID=@intApplicationID, strSpotifyUserName=@strSpotifyUserName WHERE intID=@intID",
						conn);

				command.Parameters.AddWithValue("@intID", user.ID);
				command.Parameters.AddWithValue("@strCompanyName", user.CompanyName);
				command.Parameters.AddWithValue("@intApplicationID", user.ApplicationID);
				command.Parameters.AddWithValue("@strSpotifyUserName", user.SpotifyUserName);

				// The row is matched by intID, so the user must already have a stored ID. A
				// missing ID updates nothing without an error.
				command.ExecuteNonQuery();
			}
		}
		/// <summary>
		/// Accepts several IDs in one string. The IDs go straight into the SQL text instead of
		/// being parameters, so each part must survive the integer filter below.
		/// </summary>
		internal async Task<List<BuzzImportUser>> GetBuzzImportUsersById(string id)
		{
			var companies = new List<BuzzImportUser>();

			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command = conn.CreateCommand();
				const string sql = "SELECT intID, strCompanyName, intApplicationID, strSpotifyUserName FROM tblBuzzImportUser WHERE intID in ({0})";
				// Each part is trimmed of spaces and quote marks, and only parts that parse as int
				// are kept. If the text becomes "3, '5',x", the parts become "3", "5" and "x", and
				// the list becomes "3,5".
				var safeIds = string.Join(",", id.ToCommaSeparated()
					.Split(',')
					.Select(part => part.Trim().Trim('\'', '"'))
					.Where(part => int.TryParse(part, out _)));
				command.CommandText = string.Format(sql, safeIds);

				using (var dataReader = await command.ExecuteReaderAsync())
				{
					while (await dataReader.ReadAsync())
					{
						var artist = new BuzzImportUser(dataReader);
						companies.Add(artist);
					}
				}
			}

			return companies;
		}
		internal async Task<BuzzImportUser> GetBuzzImportUserByName(string username)
		{
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command = conn.CreateCommand();
				command.CommandText = "SELECT intID, strCompanyName, intApplicationID, strSpotifyUserName FROM tblBuzzImportUser WHERE strSpotifyUserName=@username";
				command.Parameters.Add(new MySqlParameter("@username", username));

				using (var dataReader = await command.ExecuteReaderAsync())
				{
					// Only the first matching row is used, and null means no user has that Spotify
					// user name.
					if (!dataReader.Read())
					{
						return null;
					}

					var user = new BuzzImportUser(dataReader);
					return user;
				}
            }
		}
		internal List<BuzzImportUser> GetBuzzImportUsers()
		{
			List<BuzzImportUser> users = new List<BuzzImportUser>();
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command = conn.CreateCommand();
				command.CommandText = "SELECT intID, strCompanyName, intApplicationID, strSpotifyUserName FROM tblBuzzImportUser";

				// Reads every import user with no filter. BuzzManager caches this list.
				var dataReader = command.ExecuteReader();

				while (dataReader.Read())
				{
					users.Add(new BuzzImportUser(dataReader));
				}

				dataReader.Close();
			}

			return users;
		}

		internal BuzzImportUser GetBuzzImportUser(string companyName, int applicationID, string spotifyUserName)
		{
			BuzzImportUser user;
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command = conn.CreateCommand();
				command.CommandText =
					"SELECT intID, strCompanyName, intApplicationID, strSpotifyUserName FROM tblBuzzImportUser WHERE strCompanyName=@strCompanyName AND intApplicationID=@intApplicationID AND strSpotifyUserName=@strSpotifyUserName";
				command.Parameters.Add(new MySqlParameter("@strCompanyName", companyName));
				command.Parameters.Add(new MySqlParameter("@intApplicationID", applicationID));
				command.Parameters.Add(new MySqlParameter("@strSpotifyUserName", spotifyUserName));

				var dataReader = command.ExecuteReader();

				// All three columns must match exactly. With no match the method returns null
				// straight away, and using still closes the connection.
				if (!dataReader.Read())
				{
					return null;
				}

				user = new BuzzImportUser(dataReader);

				dataReader.Close();
			}

			return user;
		}

		/// <summary>
		/// Deletes by intID only. The other fields of the user are not checked.
		/// </summary>
		internal void DeleteBuzzImportUser(BuzzImportUser user)
		{
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				var command = new MySqlCommand("DELETE FROM tblBuzzImportUser WHERE intID=@intID", conn);

				command.Parameters.AddWithValue("@intID", user.ID);

				command.ExecuteNonQuery();
			}
		}

        

		internal async Task AddEditorialPlaylistToBuzzUserAsync(EditorialPlaylist playlist, BuzzImportUser user)
		{
			using (var conn = DatabaseHandler.GetOpenConnection())
			{
				// Adds one row to the link table, tying this user to this playlist. The user and
				// playlist must already have database IDs.
				var command = new MySqlCommand("INSERT INTO tblBuzzImportUserPlaylists (intBuzzImportUserID, intEditorialPlaylistID) VALUES (@intBuzzImportUserID, @intEditorialPlaylistID)", conn);

				command.Parameters.AddWithValue("@intEditorialPlaylistID", playlist.ID);
				command.Parameters.AddWithValue("@intBuzzImportUserID", user.ID);

				await command.ExecuteNonQueryAsync();
			}
		}
		/// <summary>
		/// Sums intSubscribers over every playlist linked to each company and application pair,
		/// ordered from largest total down. Companies with no linked playlists drop out because of
		/// the inner joins.
		/// </summary>
		internal Dictionary<BuzzCompany, int> GetTopBuzzCompanies()
        {
            var companies = new Dictionary<BuzzCompany, int>();
            
            using (var conn = DatabaseHandler.GetOpenConnection())
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT strCompanyName, intApplicationId, SUM(p.intSubscribers) FROM tblBuzzImportUser AS b " + 
                                    "INNER JOIN tblBuzzImportUserPlaylists AS bp ON b.intID=bp.intBuzzImportUserId " + 
                                    "INNER JOIN tblEditorialPlaylist AS p ON p.intID = bp.intEditorialPlaylistId " + 
                                    "GROUP BY strCompanyName, intApplicationId ORDER BY SUM(p.intSubscribers) DESC";

                using (var dataReader = cmd.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        var companyName = dataReader.GetString(0);
                        var applicationId = dataReader.GetInt32(1);
                        var followerCount = dataReader.GetInt32(2);
                        
                        // BuzzCompany defines no equality members, so each new instance is a
                        // distinct key and Add cannot fail on a repeated company name.
                        var buzzCompany = new BuzzCompany() {ApplicationID = applicationId, Name = companyName};

                        companies.Add(buzzCompany, followerCount);
                    }
                }
            }

            return companies;
        }
	}
}
