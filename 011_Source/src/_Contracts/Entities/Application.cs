/*
 * Maps one row of tblApplicationInstance through PetaPoco attributes, with each property tied to
 * its column by name. Two properties are not plain column types. The language column reads into a
 * CultureInfo and the service list into a List<string>, and NorraroMapper has the converters that
 * turn these stored strings into objects and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    [TableName("tblApplicationInstance")]
    [PrimaryKey("intApplicationInstanceId", autoIncrement = true)]
    public class Application
    {
        public const string Version = "2.0";

        [Column("intApplicationInstanceId")]
        public int ID { get; set; }

        [Column("strName")]
        public string Name { get; set; }

        [Column("strLanguageID")]
        public CultureInfo CultureInfo { get; set; }

        [Column("strSpotifyRegionID")]
        public string SpotifyRegionCode { get; set; }

        [Column("blnActive")]
        public bool Active { get; set; }

        [Column("strGACountryName")]
        public string GACountryName { get; set; }

        [Column("blnFallbackApplication")]
        public bool FallbackApplication { get; set; }

        [Column("blnGlobalPush")]
        public bool GlobalPushApplication { get; set; }

        [Column("blnWorkout")]
        public bool WorkoutMarket { get; set; }

        [Column("blnIncludeOtherPlaylists")]
        public bool IncludeOtherPlaylists { get; set; }

        [Column("strDefaultService")]
        public string DefaultService { get; set; }

        /// <summary>
        /// Stored as one comma-joined string; NorraroMapper splits it on read, so a blank column
        /// comes back as null, not as an empty list.
        /// </summary>
        [Column("strServiceList")]
        public List<string> Services { get; set; }
    }
}
