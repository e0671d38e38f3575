/*
 * Saves editorial playlists from admin view models, and attaches or clears their images.
 * SavePlaylistAsync finds the playlist by ID, or else by application and Spotify link. It copies
 * the submitted fields, fills the category and country from the owner's Buzz account with a
 * per-user country fallback, and persists the playlist through the editorial playlist manager. The
 * image methods name each upload by its detected format, hand the stream to the ImageFactory,
 * record the file name on the playlist and save it again.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Sony.Norraro.AdminAPI.ViewModels;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Core.Factory;
using Sony.Norraro.Core.SpotifyUserCountries;
using Sony.Norraro.Tasks.Tasks;
using Buzz = Sony.Norraro.Buzz;

namespace Sony.Norraro.AdminAPI.BusinessLogic
{
    public class EditorialPlaylistBusinessLogic
    {
        #region Declarations

        public ImageFactory ImageFactory { get; set; }

        #endregion

        #region Fields

        private readonly EditorialPlaylistManager _editorialPlaylistManager;
        private readonly UpdatePlaylistInfoTask _updatePlaylistInfoTask;
        private readonly ISearchManager _searchManager;
        private readonly PlaylistCategoryManager _playlistCategoryManager;
        private readonly SpotifyUserCountryManager _spotifyUserCountryManager;
        private readonly Buzz.BuzzAccountManager _buzzAccountManager;

        #endregion

        #region Constructor

        public EditorialPlaylistBusinessLogic(
            ImageFactory imageFactory,
            EditorialPlaylistManager editorialPlaylistManager,
            UpdatePlaylistInfoTask updatePlaylistInfoTask,
            ISearchManager searchManager,
            PlaylistCategoryManager playlistCategoryManager,
            SpotifyUserCountryManager spotifyUserCountryManager,
            Buzz.BuzzAccountManager buzzAccountManager)
        {
            _editorialPlaylistManager = editorialPlaylistManager;
            _updatePlaylistInfoTask = updatePlaylistInfoTask;
            _searchManager = searchManager;
            _playlistCategoryManager = playlistCategoryManager;
            _spotifyUserCountryManager = spotifyUserCountryManager;
            _buzzAccountManager = buzzAccountManager;
            ImageFactory = imageFactory;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Without an ID the playlist is matched by application and Spotify link, so resubmitting a
        /// known link updates that playlist instead of adding a second one; a new playlist is
        /// created only when no match exists.
        /// </summary>
        public async Task<EditorialPlaylist> SavePlaylistAsync(Application application, int? playListId, EditorialPlaylistViewModel playlistViewModel)
        {
            var spotifyLink = new SpotifyLink(playlistViewModel.SpotifyLink, false);

            EditorialPlaylist playlist;
            if (playListId.HasValue)
            {
                playlist = await _editorialPlaylistManager.GetEditorialPlaylistAsync(playListId.Value);

            }
            else
            {
                playlist = await _editorialPlaylistManager.GetEditorialPlaylistAsync(application, spotifyLink);
                if (playlist == null)
                {
                    playlist = new EditorialPlaylist();
                }
            }
            // Each submitted field overwrites the stored value, nulls included, so a view model
            // that leaves a field empty clears it.
            playlist.ApplicationID = application.ID;
            playlist.Priority = playlistViewModel.Priority;
            playlist.PriorityLevel = playlistViewModel.PriorityLevel;
            playlist.SpotifyLink = spotifyLink;
            playlist.Active = playlistViewModel.Active;
            playlist.Name = playlistViewModel.Name;
            playlist.SpotifyDescription = playlistViewModel.SpotifyDescription;
            playlist.Description = playlistViewModel.Description;
            playlist.BackgroundColor = playlistViewModel.BackgroundColor;
            playlist.HeaderBackgroundColor = playlistViewModel.HeaderBackgroundColor;
            playlist.AccentColor = playlistViewModel.AccentColor;
            playlist.TextColor = playlistViewModel.TextColor;
            playlist.ThemeActive = playlistViewModel.ThemeActive;
            playlist.DisplayName = playlistViewModel.DisplayName;
            playlist.OwnerUsername = playlistViewModel.OwnerUsername;
            playlist.SonyCreated = true;

            // Populate BuzzCategoryId From Buzz User
            // Populate CountryCode From Buzz User

            string username = playlistViewModel.OwnerUsername;

            // The owner's Buzz account for the Spotify service takes precedence: when one is
            // found, its category and country replace the playlist's, even if its country is
            // blank.
            Contracts.Entities.Buzz.BuzzUser buzzUser = await _buzzAccountManager.GetBuzzUserAsync(username, ServiceType.Spotify);
            if (buzzUser != null)
            {
                playlist.BuzzCategoryId = buzzUser.BuzzCategoryId;
                playlist.CountryCode = buzzUser.CountryCode;
            }

            // The per-user country is only a fallback; for example, a Buzz user whose country is
            // "", or no Buzz user and no stored country, leads here, and a blank lookup result
            // leaves the country unset.
            if (string.IsNullOrWhiteSpace(playlist.CountryCode))
            {
                SpotifyUserCountry userCountry = _spotifyUserCountryManager.GetSpotifyUserCountry(
                    username);
                if (userCountry != null && !string.IsNullOrWhiteSpace(userCountry.CountryCode))
                    playlist.CountryCode = userCountry.CountryCode;
            }

            // Callers get the instance returned by the manager's save, not the one built above.
            playlist = await _editorialPlaylistManager.SaveEditorialPlaylistAsync(playlist);

            return playlist;

        }


        /// <summary>
        /// Reads the stream as a bitmap to pick the extension from its actual format, defaulting to
        /// ".png" for formats not listed, then prefixes a new GUID, so a JPEG yields
        /// "&lt;guid&gt;.jpeg"; a stream that isn't a readable image makes the Bitmap constructor
        /// throw before anything is saved.
        /// </summary>
        private string GenerateFileName(Stream imageStream)
        {
            var fileName = ".png";

            using (var bmp = new Bitmap(imageStream))
                if (bmp.RawFormat.Equals(ImageFormat.Jpeg))
                    fileName = ".jpeg";
                else
                if (bmp.RawFormat.Equals(ImageFormat.Png))
                    fileName = ".png";
                else
                if (bmp.RawFormat.Equals(ImageFormat.Gif))
                    fileName = ".gif";
                else
                if (bmp.RawFormat.Equals(ImageFormat.Bmp))
                    fileName = ".bmp";

            return $"{System.Guid.NewGuid()}{fileName}";
        }

        /// <summary>
        /// The name is generated first so the stored file and ImageFileName match, and the playlist
        /// is updated only after the ImageFactory call returns.
        /// </summary>
        public async Task<EditorialPlaylist> SetImageAsync(EditorialPlaylist playlist, Stream requestStream)
        {

            var fileName = GenerateFileName(requestStream);
            ImageFactory.SaveResizedAndOrignalImage(fileName, requestStream);
            playlist.ImageFileName = fileName;
            playlist = await _editorialPlaylistManager.SaveEditorialPlaylistAsync(playlist);

            return playlist;
        }

        public async Task<EditorialPlaylist> SetHeaderImageAsync(EditorialPlaylist playlist, Stream requestStream)
        {
            var fileName = GenerateFileName(requestStream);
            // Blocks until the header image is stored, so HeaderImageUrl is set only after the
            // save task completes; a failed save surfaces here as an AggregateException and the
            // playlist isn't persisted.
            ImageFactory.SaveImageAsync(fileName, requestStream).Wait();
            playlist.HeaderImageUrl = fileName;
            playlist = await _editorialPlaylistManager.SaveEditorialPlaylistAsync(playlist);

            return playlist;
        }

        /// <summary>
        /// Only clears the reference and persists the playlist; nothing here deletes the stored
        /// header file.
        /// </summary>
        internal async Task<EditorialPlaylist> RemoveHeaderImageAsync(EditorialPlaylist playlist)
        {
            playlist.HeaderImageUrl = null;
            playlist = await _editorialPlaylistManager.SaveEditorialPlaylistAsync(playlist);

            return playlist;
        }

        #endregion
    }
}
