/*
 * Plain data access for buzz artists and their Spotify follower log, with every call going
 * straight to the shared PetaPocoRepository instance and no caching.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.DistributedCaching;

namespace Sony.Norraro.Core.Buzz
{
    public class BuzzArtistManager
    {
        public List<BuzzArtist> GetBuzzArtists()
        {
            return PetaPocoRepository.Instance.Fetch<BuzzArtist>();
        }

	/// <summary>
	/// Looks up by the Spotify artist ID column and returns null when no row matches.
	/// </summary>
	public BuzzArtist GetBuzzArtistBySpotifyId(string spotifyArtistId)
        {
		return PetaPocoRepository.Instance.SingleOrDefaultWithSql<BuzzArtist>("WHERE ArtistID=@0",spotifyArtistId);
	}

        public BuzzArtist AddBuzzArtist(BuzzArtist buzzArtist)
        {
            var id = PetaPocoRepository.Instance.Insert(buzzArtist);
            buzzArtist.Id = id;

            return buzzArtist;
        }

        public BuzzArtist GetBuzzArtist(int id)
        {
            // Lookup by primary key, returning null when absent.
            var buzzArtist = PetaPocoRepository.Instance.SingleOrDefault<BuzzArtist>(id);

            return buzzArtist;
        }

        public void DeleteBuzzArtist(BuzzArtist existing)
        {
            // Deletes by primary key, so only the Id of the passed object matters.
            PetaPocoRepository.Instance.Delete<BuzzArtist>(existing.Id);
        }

        public void UpdateBuzzArtist(BuzzArtist buzzArtist)
        {
            PetaPocoRepository.Instance.Update(buzzArtist);
        }

        /// <summary>
        /// Both date bounds are inclusive. The method has no await, so the query runs synchronously
        /// and the returned task is already complete.
        /// </summary>
        public async Task<List<SpotifyArtistFollowerLogItem>> GetSpotifyArtistFollowerLogAsync(string artistId, DateTime startDate, DateTime endDate)
        {
            var sql = Sql.Builder.Append("WHERE ArtistId = @0 AND Date >= @1 AND Date <= @2", artistId, startDate, endDate);
            return PetaPocoRepository.Instance.Fetch<SpotifyArtistFollowerLogItem>(sql);
        }

        public async Task<List<SpotifyArtistFollowerLogItem>> GetSpotifyArtistFollowerLogAsync(DateTime date)
        {
            // Exact equality on Date, so rows only match if the stored value equals the passed
            // DateTime exactly, time part included.
            var sql = Sql.Builder.Append("WHERE Date = @0", date);
            return PetaPocoRepository.Instance.Fetch<SpotifyArtistFollowerLogItem>(sql);
        }
    }
}
