using PetaPoco;
using Sony.Norraro.Contracts.Definitions;
using System;
using System.Linq;

namespace Sony.Norraro.Contracts.Entities
{
    [TableName("tblServiceAccount")]
    [PrimaryKey("Id", AutoIncrement = true)]
    public class ServiceAccount
    {
        public int Id { get; set; }

        /// <summary>
        /// The service type the service account is for.  This matches to the music service stuff
        /// </summary>
        public ServiceType ServiceType { get; set; }

        /// <summary>
        /// References the music service id from the music service table
        /// </summary>
        public int MusicServiceId { get; set; }

        /// <summary>
        /// A name to display on the client - This is required for claimed channels.
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// An identifier for the user on the given service.
        /// </summary>
        public string UserIdentifier { get; set; }

        /// <summary>
        /// The access token
        /// </summary>
        public string AccessToken { get; set; }

        public int? AccessTokenExpiry { get; set; }

        public string RefreshToken { get; set; }

        /// <summary>
        /// The date the account was last updated
        /// </summary>
        public DateTime UpdatedDate { get; set; }

        public int ApplicationId { get; set; }

        public string ChannelName { get; set; }
    }
}
