/*
 * Carries the outcome of one sync run, its counts, error text and trigger flag, and is also the
 * shape of rows read back from the sync log.
 */
using System;

namespace Sony.Norraro.PlaylistSynchronization
{
	public class PlaylistSynchronizationResult
	{
		public DateTime? Time { get; set; }
		public int SyncedTrackCount { get; set; }
		public int SourceTrackCount { get; set; }
		public int AddedTracks { get; set; }
		public int DeletedTracks { get; set; }
		public int DeletedDuplicates { get; set; }
		public bool MadeChange { get; set; }
		public string ErrorText { get; set; }
		public bool TriggeredManually { get; set; }
	}
}
