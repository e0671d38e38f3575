using StackExchange.Redis;
using System;
using System.Text;

namespace Sony.Norraro.PlaylistGeneration
{
    /// <summary>
    /// Manager to persist information about known unknowns, usually misspellings.
    /// </summary>
    public class ArtistCorrectionManager
    {
        private readonly IDatabase _database;

        private readonly TimeSpan defaultKeyExpiry = TimeSpan.FromSeconds(10080d);

        /// <summary>
        /// Constructor used to intialize the manager.
        /// </summary>
        /// <param name="database">Handle to the Redis cache.</param>
        public ArtistCorrectionManager(IDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Creates a mapping from a known misspelling to it's correct spelling.
        /// </summary>
        /// <param name="wrong">Known misspelling.</param>
        /// <param name="right">Actual spelling.</param>
        public void SetMisspelled(string wrong, string right)
        {
            if (IsConnected())
            {
                string wrongKey = "KnownMisspelling:" + wrong;
                _database.StringSet(wrongKey, Encoding.Unicode.GetBytes(right), defaultKeyExpiry);
            }
        }

        /// <summary>
        /// Retrieves the correct spelling that has been cached for a specific misspelling.
        /// </summary>
        /// <param name="artistName">Known misspelling.</param>
        /// <returns></returns>
        public string GetCorrectSpelling(string artistName)
        {
            if (IsConnected())
            {
                string individualKey = "KnownMisspelling:" + artistName;
                RedisValue value = _database.StringGet(individualKey);

                if (!value.HasValue)
                {
                    return null;
                }

                return RedisHelper.GetString((byte[])value);
            }

            return null;
        }

        /// <summary>
        /// Marks a certain term as an unknown, ensuring that we don't query either
        /// Spotify nor Deezer.
        /// </summary>
        /// <param name="artistName">Term to save in the cache.</param>
        public void SetKnownUnknown(string artistName)
        {
            if (IsConnected())
            {
                string key = "KnownUnknown:" + artistName;
                _database.StringSet(key, "true", defaultKeyExpiry);
            }
        }

        /// <summary>
        /// Determines whether a certain term that has already been queried is known
        /// not to match.
        /// </summary>
        /// <param name="artistName">Term to check for cache.</param>
        /// <returns>Whether the term has already been queried and fails to match.</returns>
        public bool IsKnownUnknown(string artistName)
        {
            return IsConnected() && _database.KeyExists("KnownUnknown:" + artistName);
        }

        private bool IsConnected()
        {
            return _database.IsConnected("IsConnected");
        }
    }
}
