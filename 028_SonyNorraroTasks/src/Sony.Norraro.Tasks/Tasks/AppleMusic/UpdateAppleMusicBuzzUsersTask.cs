/*
 * Loads the Buzz users for music service 6 and the Apple Music curators, finds the Buzz user whose
 * Username equals each curator's Id as a string, and rewrites that user's display name and
 * category from the curator before saving it. Curators with no matching user are skipped, and no
 * users are created or removed. ExecuteAsync runs this update once and logs before and after.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Sony.Norraro.AppleMusic.Curators;
using Sony.Norraro.Buzz;

namespace Sony.Norraro.Tasks.Tasks.AppleMusic
{
    public class UpdateAppleMusicBuzzUsersTask : IScheduledTask
    {
        private readonly AppleMusicCuratorManager _appleMusicCuratorManager;
        private readonly BuzzAccountManager _buzzAccountManager;
        private Logger _logger;

        public UpdateAppleMusicBuzzUsersTask(AppleMusicCuratorManager appleMusicCuratorManager, BuzzAccountManager buzzAccountManager)
        {
            this._appleMusicCuratorManager = appleMusicCuratorManager;
            this._buzzAccountManager = buzzAccountManager;
            this._logger = LogManager.GetLogger("UpdateAppleBuzzUsers");
        }
        /// <summary>
        /// Nothing here catches exceptions, so a failure while loading or saving reaches the caller
        /// and stops the update.
        /// </summary>
        public async Task<ScheduledTaskLog> ExecuteAsync(Guid scheduledTaskLogId)
        {
            _logger.Debug("Begin update");

            await UpdateBuzzAccountsAsync().ConfigureAwait(false);

            _logger.Debug("Done updating buzz accounts");
            return null;
        }

        private async Task UpdateBuzzAccountsAsync()
        {
            // 6 is the Apple platform!
            var allAppleBuzzUsers = await _buzzAccountManager.GetBuzzUsersAsync(musicServiceId: 6).ConfigureAwait(false);
            var curators = _appleMusicCuratorManager.GetCurators();
            
            _logger.Debug($"Loaded {allAppleBuzzUsers.Count()} buzz users and {curators.Count} curators.");

            var count = 0;
            // Check all curators from Apple and update existing buzz users
            foreach (var curator in curators)
            {
                // This is an exact, case-sensitive string match found by a linear scan for each
                // curator, so if several users share a username, only the first one is updated.
                var buzzUser = allAppleBuzzUsers.FirstOrDefault(u => u.Username.Equals(curator.Id.ToString()));
                if (buzzUser != null)
                {
                    _logger.Debug($"Updating username {buzzUser.Username}.");
                    buzzUser.DisplayName = curator.Name;
                    buzzUser.BuzzCategoryId = GetBuzzCategoryId(curator);
                    // Subscribers, Image and Error are reset on every update instead of being
                    // taken from the curator, so any earlier values are discarded.
                    buzzUser.Subscribers = null;
                    buzzUser.Image = null;
                    buzzUser.Error = false;

                    // Users are saved one at a time, and a failed save ends the loop, leaving
                    // later curators unprocessed.
                    await _buzzAccountManager.UpdateBuzzUserAsync(buzzUser).ConfigureAwait(false);
                    count++;
                }
            }

            _logger.Debug($"Updated {count} buzz users.");
        }

        /// <summary>
        /// Get the buzz category id based on the Apple curators type.
        /// Used by Buzz
        /// </summary>
        private Int32? GetBuzzCategoryId(AppleMusicCurator curator)
        {
            // A type that is null, empty or only whitespace gives no category.
            if (string.IsNullOrWhiteSpace(curator.CuratorType))
            {
                return null;
            }

            // The comparison ignores case, so a type that matches AppleCurator in any casing maps
            // to 11.
            if (curator.CuratorType.Equals(AppleMusicCuratorType.AppleCurator, StringComparison.InvariantCultureIgnoreCase))
            {
                return 11; // Apple Curator
            }
            if (curator.CuratorType.Equals(AppleMusicCuratorType.Artists, StringComparison.InvariantCultureIgnoreCase))
            {
                return 9; // Artist
            }

            // Any other type returns null, which is written to BuzzCategoryId and clears whatever
            // category the user had before.
            return null;
        }
    }
}
