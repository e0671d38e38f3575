/*
 * Defines the PetaPoco mapping for the tblFacebookUser table, together with serializable classes
 * that mirror a user's profile JSON. Because of ExplicitColumns, only properties marked with
 * Column are mapped, so NativeFacebookUserInfo is not stored and must be set by the caller.
 * JsonProperty attributes map snake_case names such as first_name, while the other properties rely
 * on Json.NET's default case-insensitive name matching.
 */
namespace Norraro.Core.FacebookUsers.Data
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Newtonsoft.Json;
    using PetaPoco;

    [TableName("tblFacebookUser")]
    [PrimaryKey("strFacebookUserID")]
    [ExplicitColumns]
    public class FacebookUser
    {
        [Column("intFacebookUserID")]
        public long FacebookUserID { get; set; }

        [Column("strEmail")]
        public string EMail { get; set; }

        [Column("strName")]
        public string Name { get; set; }        

        [Column("strJSON")]
        public string Json { get; set; }

        [Column("intApplicationInstanceID")]
        public int ApplicationInstanceID { get; set; }

        public NativeFacebookUserInfo NativeFacebookUserInfo { get; set; }
    }

	#region Help classes for de-serialize users

    [Serializable]
    public class NativeFacebookUserInfo
    {
        /// <summary>
        /// NonSerialized keeps the cached CultureInfo out of binary serialization; after
        /// deserialization it is rebuilt lazily from Locale.
        /// </summary>
        [NonSerialized]
        private CultureInfo _culture;

        public string ID { get; set; }

        public string Name { get; set; }

        [JsonProperty(PropertyName = "first_name")]
        public string FirstName { get; set; }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName { get; set; }

        public string UserName { get; set; }

        public InnerObject HomeTown { get; set; }

        public string Gender { get; set; }

        public string Email { get; set; }

        public double TimeZone { get; set; }

        public string Locale { get; set; }

        public List<InnerObject> Languages { get; set; }

        public List<string> Artists { get; set; }

        public List<Education> Education { get; set; }

        [JsonProperty(PropertyName = "favorite_athletes")]
        public List<InnerObject> FavoriteAthletes { get; set; }

        public List<Work> Work { get; set; }

        /// <summary>
        /// The property has no setter, so JSON deserialization never assigns it, and its value
        /// comes only from Locale.
        /// </summary>
        public CultureInfo Culture
        {
            get
            {
                // The culture is built once and then cached; an empty or whitespace Locale returns
                // null.
                if (_culture == null && !string.IsNullOrWhiteSpace(Locale))
                {
                    // Turns a locale such as en_US into the name en-US, which is the form
                    // GetCultureInfo accepts.
                    string cultureName = Locale.Replace('_', '-');
                    try
                    {
                        // An unknown name throws, and the exception is swallowed; _culture stays
                        // null, so the lookup is tried again on each access.
                        _culture = CultureInfo.GetCultureInfo(cultureName);
                    }
                    catch (Exception)
                    {
                    }
                }
                return _culture;
            }
        }
    }

    [Serializable]
    public class InnerObject
    {
        /// <summary>
        /// Generic id and name pair used for nested objects such as home town, languages, school,
        /// year, employer and location.
        /// </summary>
        public string ID { get; set; }

        public string Name { get; set; }
    }

    [Serializable]
    public class Education
    {
        public InnerObject School { get; set; }

        public InnerObject Year { get; set; }

        public string Type { get; set; }
    }

    [Serializable]
    public class Work
    {
        public InnerObject Employer { get; set; }

        public InnerObject Location { get; set; }
    }

	#endregion
}
