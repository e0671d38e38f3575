/*
 * Stores and looks up the match between a track's ISRC and its track id on a given service type.
 * Reads go through the read-only repository and writes through the writable one. Saving replaces
 * any existing match for the same ISRC and service type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.PlaylistSynchronization.Data;
using Sony.Norraro.Utility;

namespace Sony.Norraro.PlaylistSynchronization
{
    public class SynchronizationTrackManager
    {
        public List<SynchronizationTrack> GetSynchronizedTracks(List<string> ISRCs, ServiceType serviceType)
        {
            // An empty ISRC list returns an empty result without running a query.
            if (!ISRCs.Any())
            {
                return new List<SynchronizationTrack>();
            }
            return
                PetaPoco.Business.PetaPocoRepository.ReadOnlyInstance.Fetch<SynchronizationTrack>(
                    "WHERE ServiceType = @serviceType AND isrc IN (@isrcs)",
                    new { serviceType = serviceType, isrcs = ISRCs });
        }

        public SynchronizationTrack GetSynchronizationTrack(string isrc, ServiceType serviceType)
        {
            // Looks up the single match for one ISRC and service type, or the default when there
            // is none.
            return
                PetaPoco.Business.PetaPocoRepository.ReadOnlyInstance.SingleOrDefaultWithSql<SynchronizationTrack>(
                    "WHERE ServiceType = @0 AND isrc = @1",
                    serviceType, isrc);
        }

        private SynchronizationTrack SaveSynchronizationTrack(SynchronizationTrack track)
        {
            // Deleting every row for this service type and ISRC before the insert leaves only the
            // new row for that pair.
            PetaPoco.Business.PetaPocoRepository.Instance.Delete<SynchronizationTrack>("WHERE ServiceType=@0 AND isrc=@1", track.ServiceType, track.ISRC);
            int id = PetaPoco.Business.PetaPocoRepository.Instance.Insert(track);
            // The id returned by Insert is copied onto the track, so the caller gets the saved
            // row's id.
            track.Id = id;
            return track;
        }

        public SynchronizationTrack SaveSynchronizationTrack(string isrc, ServiceType serviceType, string trackId)
        {
            // MatchDate is stamped with the current UTC time whenever a match is saved.
            return SaveSynchronizationTrack(new SynchronizationTrack {ISRC = isrc, ServiceType = serviceType, TrackId = trackId, MatchDate = DateTime.UtcNow});
        }
    }
}
