using MoreLinq;
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses;
using Newtonsoft.Json;
using Sony.Norraro.Contracts.Contracts.Entities.Enums;
using Sony.Norraro.Contracts.Contracts.Entities.Interfaces;
using Sony.Norraro.Contracts.Contracts.Enums;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.Contracts.Helpers;
using Sony.Norraro.ContentManagement;
using Sony.Norraro.Globalization;
using Sony.Norraro.Globalization.Services;
using Sony.Norraro.MusicServices.Spotify;
using Sony.Norraro.MusicServices.Spotify.Entities.Enums;
using Sony.Norraro.Playlists.Utility;
using Sony.Norraro.SpotifyWebAPI;
using Sony.IIQ.Core;
using Sony.IIQ.Core.RadioRepository;
using Sony.Norraro.Contracts.Messaging.Mail;
using Sony.Norraro.PlaylistSynchronization;
using Sony.Norraro.DistributedCaching.Messages;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts.Contracts.Entities;
using Sony.Norraro.Utility.misc;
using Sony.Norraro.SpotifyWebAPI.API_Endpoint_Models.Spotify_Web_API.Playlist;
using Sony.Norraro.Tasks;
using Sony.Norraro.Tasks.TaskHandling.Events;
using Sony.Norraro.Utility;
using Sony.Norraro.Utility.Extensions;
using Nancy.Helpers;

namespace Sony.Norraro.AdminAPI.Modules.SpotifySpecific
{
    public partial class SpotifyPlaylistTracklistModule : BaseModule
    {
    }
}
