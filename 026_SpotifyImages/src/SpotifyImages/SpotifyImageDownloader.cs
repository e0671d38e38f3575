/*
 * Downloads Spotify images over HTTP, re-encodes each as JPEG and hands the bytes to the image
 * factory under a name built from the entity id. Playlist images take a conditional path: the
 * stored record from SpotifyImageManager supplies the validators for If-Modified-Since and
 * If-None-Match. A fresh download there is saved and recorded only when the MD5 of its re-encoded
 * JPEG differs from the stored hash. User and album images take a plain path through
 * SaveImageAsync with no validators or stored record. Each public method returns the filename, or
 * null when there was nothing to fetch.
 */
using NLog;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.SpotifyWebAPI.Model;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Sony.Norraro.SpotifyImages
{
    public class SpotifyImageDownloader
    {
        private readonly HttpClient _httpClient;
        private readonly IImageFactory _imageFactory;
        private readonly SpotifyImageManager _spotifyImageManager;
        private readonly Logger _logger;

        public SpotifyImageDownloader(HttpClient httpClient, IImageFactory imageFactory, SpotifyImageManager spotifyImageManager)
        {
            _httpClient = httpClient;
            _imageFactory = imageFactory;
            _spotifyImageManager = spotifyImageManager;
            _logger = LogManager.GetLogger("SpotifyImageDownloader");
        }

        /// <summary>
        /// Returns the filename on 200 whether or not the image changed, the same filename on 304
        /// so callers keep using the stored file, and null for blank input or any other status.
        /// </summary>
        public async Task<string> StoreLargestPlaylistImageAsync(string playlistId, string url)
        {
            if (string.IsNullOrWhiteSpace(playlistId) || string.IsNullOrWhiteSpace(url))
            {
                return null;
            }

            // May be null when the playlist has no stored record; the null-conditional reads below
            // then send no validators and treat every hash as new.
            var playlistData = await _spotifyImageManager.GetCachedImageDataAsync(playlistId);

            var filename = "playlist-" + playlistId + ".jpeg";
            var imageResponse = await DownloadImageAsync(url, playlistData?.LastModified, playlistData?.ETag);

            if (imageResponse.StatusCode == HttpStatusCode.OK)
            {
                using (var imageResponseStream = await imageResponse.Content.ReadAsStreamAsync())
                {
                    using (var image = System.Drawing.Image.FromStream(imageResponseStream))
                    {
                        using (var output = new MemoryStream())
                        {
                            image.Save(output, ImageFormat.Jpeg);

                            // Hashing the re-encoded JPEG rather than the response headers lets an
                            // identical picture skip the save and the record write even though the
                            // server answered 200.
                            var hash = CalculateMd5Hash(output);
                            if (hash != playlistData?.ImageDataHash)
                            {
                                await _imageFactory.SaveImageAsync(filename, output);
                                var imageData = new PlaylistImageData
                                {
                                    PlaylistId = playlistId,
                                    ETag = imageResponse.Headers.ETag?.Tag,
                                    LastModified = imageResponse.Content.Headers.LastModified?.DateTime,
                                    ImageDataHash = hash,
                                    SpotifyImageUrl = url
                                };

                                // An existing record selects an update of that row; otherwise a
                                // new row is inserted. Both calls also drop the cached copy so the
                                // next lookup sees the new validators and hash.
                                if (playlistData != null)
                                {
                                    _spotifyImageManager.UpdateLocalImageData(imageData);
                                }
                                else
                                {
                                    _spotifyImageManager.AddLocalImageData(imageData);
                                }

                                _logger.Debug($"Done with {playlistId}, filename is {filename}");
                            }
                            return filename;
                        }
                    }
                }
            }

            if (imageResponse.StatusCode == HttpStatusCode.NotModified)
            {
                return filename;
            }

            return null;
        }

        public async Task<string> SaveUserImageAsync(UserResponse user)
        {
            // Takes the first entry with a non-blank url, in the order the API returned them; a
            // null or empty list yields null.
            var smallestImage = user.images?.FirstOrDefault(i => !string.IsNullOrWhiteSpace(i.url));

            if (smallestImage == null)
            {
                return null;
            }

            var filename = "user-" + user.id + ".jpeg";
            return await SaveImageAsync(smallestImage, filename);
        }

        public async Task<string> SaveLargestAlbumImageAsync(FullAlbumItem album)
        {
            // Widest first; OrderByDescending is stable, so equal widths keep their original
            // order. A null or empty list yields null.
            var largestImage = album.images?.OrderByDescending(i => i.width).FirstOrDefault();

            if (largestImage == null)
            {
                return null;
            }

            var filename = "album-" + album.id + "-large.jpeg";
            return await SaveImageAsync(largestImage, filename);
        }

        public async Task<string> SaveSmallestAlbumImageAsync(FullAlbumItem album)
        {
            var smallestImage = album.images?.OrderBy(i => i.width).FirstOrDefault();

            if (smallestImage == null)
            {
                return null;
            }

            var filename = "album-" + album.id + "-small.jpeg";
            return await SaveImageAsync(smallestImage, filename);
        }

        private async Task<string> SaveImageAsync(Sony.Norraro.SpotifyWebAPI.Model.Image image, string filename)
        {
            var imageUrl = image.url;

            try
            {
                // A plain GET with no validators, so the full image is downloaded and re-encoded
                // on every call.
                var imageResponseStream = await (await _httpClient.GetAsync(imageUrl)).Content.ReadAsStreamAsync();
                using (var imageData = System.Drawing.Image.FromStream(imageResponseStream))
                {
                    using (var output = new MemoryStream())
                    {
                        imageData.Save(output, ImageFormat.Jpeg);
                        await _imageFactory.SaveImageAsync(filename, output);

                        return filename;
                    }
                }
            }
            catch (Exception)
            {

            }

            return filename;
        }

        private async Task<HttpResponseMessage> DownloadImageAsync(string imageUrl, DateTimeOffset? lastModified, string etag)
        {
            _logger.Debug("Requesting " + imageUrl);
            var request = new HttpRequestMessage(HttpMethod.Get, imageUrl);
            // Each validator is sent only when present, so a playlist without a stored record gets
            // an ordinary GET.
            if (lastModified.HasValue)
            {
                request.Headers.IfModifiedSince = lastModified.Value;
            }
            if (!string.IsNullOrWhiteSpace(etag))
            {
                request.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag));
            }
            return await _httpClient.SendAsync(request);
        }

        private string CalculateMd5Hash(MemoryStream output)
        {
            using (var hasher = MD5.Create())
            {
                // ToArray copies the whole buffer regardless of the stream position, which sits at
                // the end after Save. Each byte becomes two uppercase hex digits, so the 16-byte
                // MD5 gives a 32-character string, e.g. 0x0A becomes "0A"; the comparison with the
                // stored hash is case-sensitive.
                var bytes = hasher.ComputeHash(output.ToArray());
                var sb = new StringBuilder();
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
