/*
 * Stores and reads SpotifyLinkedTrack rows through the shared PetaPoco repository, writing with
 * the writable instance and reading with the read-only one.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using MoreLinq;
using MySql.Data.MySqlClient;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Core.SpotifyTrackLink
{
    public class SpotifyLinkedTrackFactory
    {
        public async Task SaveSpotifyLinkedTracksAsync(List<SpotifyLinkedTrack> linkedTracks)
        {

            PetaPocoRepository.Instance.Db.BulkInsert(linkedTracks);
        }
        
        public async Task<List<SpotifyLinkedTrack>> GetSpotifyLinkedTracksAsync()
        {
            return PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyLinkedTrack>();
        }

        public async Task<List<SpotifyLinkedTrack>> GetSpotifyLinkedTracksAsync(string region, List<string> trackUris)
        {
            var result = new List<SpotifyLinkedTrack>();
            // URIs are queried 100 at a time, and each batch is expanded into the IN list; 250
            // URIs run three queries (100, 100, 50), and an empty list runs none and returns an
            // empty result.
            foreach (var batch in trackUris.Batch(100))
            {
                result.AddRange(PetaPocoRepository.ReadOnlyInstance.Fetch<SpotifyLinkedTrack>("WHERE strRegion=@0 AND strTrackUri IN (@1)", region, batch));
            }
            return result;
        }
    }
}
