/*
 * Writes Facebook user rows with a MySQL upsert and reads them back through PetaPoco, turning each
 * row's stored JSON into a NativeFacebookUserInfo. Rows whose JSON cannot be turned into an object
 * are left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Norraro.Core.FacebookUsers.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using PetaPoco.Business;
using Sony.Norraro.Database;
using Sony.Norraro.ErrorLogging;

namespace Sony.Norraro.Core.Facebook
{
    public class FacebookUserFactory
    {
        internal void SaveFacebookUser(FacebookUser facebookUser)
        {
                using (var connection = DatabaseHandler.GetOpenConnection())
                {
                    // ON DUPLICATE KEY UPDATE makes saving an existing user overwrite its email,
                    // name, JSON and application instance id instead of failing on the key.
                    var command = new MySqlCommand("INSERT INTO tblFacebookUser (intFacebookUserID, strEmail, strName, strJSON, intApplicationInstanceID) VALUES (@intFacebokUserID, @strEmail, @strName, @strJSON, @intApplicationID) ON DUPLICATE KEY UPDATE strEmail=@strEmail, strName=@strName, strJSON=@strJSON, intApplicationInstanceID=@intApplicationID", connection);
                    command.Parameters.AddWithValue("@intFacebokUserID", facebookUser.FacebookUserID);
                    command.Parameters.AddWithValue("@strEmail", facebookUser.EMail);
                    command.Parameters.AddWithValue("@strName", facebookUser.Name);
                    command.Parameters.AddWithValue("@strJSON", facebookUser.Json);
                    command.Parameters.AddWithValue("@intApplicationID", facebookUser.ApplicationInstanceID);
                    command.ExecuteNonQuery();
                }
        }
        public List<FacebookUser> GetFacebookUsers()
        {
            var users = PetaPocoRepository.ReadOnlyInstance.Fetch<FacebookUser>();
            foreach (var facebookUser in users)
            {
                var deSerialize = TryGetSerializedInfo(facebookUser);
                facebookUser.NativeFacebookUserInfo = deSerialize;
            }
            // Users whose JSON gave null are removed, so callers can read NativeFacebookUserInfo
            // without a null check.
            users = users.Where(fb => fb.NativeFacebookUserInfo != null).ToList();
            return users;
        }

        private NativeFacebookUserInfo TryGetSerializedInfo(FacebookUser facebookUser)
        {
            // Any exception from Json.NET, including one for a null or malformed Json value, is
            // swallowed and reported as null.
            try
            {
                return JsonConvert.DeserializeObject<NativeFacebookUserInfo>(facebookUser.Json);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
