using System;
using System.Data;
using System.Text.RegularExpressions;

namespace Sony.Norraro.Contracts.Entities
{
    [Serializable]
    public class Artist
    {
        public const string Version = "1";

        public Artist(string name)
        {
            Name = name;
        }

        public Artist(IDataRecord reader)
        {
            Name = reader.GetString(0);
            if (!reader.IsDBNull(1))
                ImageUrl = reader.GetString(1);
            if (!reader.IsDBNull(2))
                LastFMImageID = reader.GetString(2);
            if (!reader.IsDBNull(3))
                IsSonyArtist = reader.GetBoolean(3);
            if (!reader.IsDBNull(4))
                Listeners = reader.GetInt32(4);
            if (!reader.IsDBNull(5))
                PlayCount = reader.GetInt32(5);
        }

        public string Name { get; set; }

        public string ImageUrl { get; set; }

        // Sometime in the past, we added a pseudo ImageId field which was really just the last chunk
        // of the URL. Unfortunately, rather than storing this in a separate field and backfilling,
        // the data was updated and the original URL lost. Therefore, only provide a getter for
        // backwards compatibility, and always set ImageURL on update.
        private string _lastFMImageID;
        public string LastFMImageID
        {
            get
            {
                if (_lastFMImageID == null && !string.IsNullOrWhiteSpace(ImageUrl))
                {
                    // Fall back to munging url for existing record
                    _lastFMImageID = ExtractArtistImageID(ImageUrl);
                }
                return _lastFMImageID;
            }
            set
            {
                _lastFMImageID = value;
            }
        }

        public bool IsSonyArtist { get; set; }

        public int Listeners { get; set; }

        public int PlayCount { get; set; }

        private string ExtractArtistImageID(string imageUrl)
        {
            Match match = Regex.Match(imageUrl, @"http://userserve-ak.last.fm/serve/64/(.*)\.");
            if (match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }

            return null;
        }
    }
}
