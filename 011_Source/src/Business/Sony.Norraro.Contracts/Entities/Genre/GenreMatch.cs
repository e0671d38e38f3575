using System;

namespace Sony.Norraro.Contracts.Entities.Genre
{
    [Serializable]
    public class GenreMatch
    {
        public const string Version = "1";

        public GenreMatch(string genre, int score)
        {
            Genre = genre;
            Score = score;
        }

        /// <summary>
        /// Genre ID
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        /// Name of Genre
        /// </summary>
        public string Genre { get; set; }

        /// <summary>
        /// Score of artist
        /// </summary>
        public int Score { get; set; }
    }
}
