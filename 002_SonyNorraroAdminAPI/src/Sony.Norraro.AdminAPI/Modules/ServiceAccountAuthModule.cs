using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.AdminAPI.Authentication;
using Sony.Norraro.AdminAPI.Mapping;
using Sony.Norraro.AdminAPI.Services.Exceptions;
using Sony.Norraro.AdminAPI.ViewModels.Country;
using Sony.Norraro.AdminAPI.ViewModels.ServiceConnection.AppleMusic;
using Sony.Norraro.AdminAPI.ViewModels.ServiceConnection.MusicMatch;
using Sony.Norraro.AdminAPI.ViewModels.ServiceConnection.Spotify;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities.Model;
using Sony.Norraro.Contracts.Entities.Persistence;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Globalization;
using Sony.Norraro.Utility.Json;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ServiceAccountAuthModule : NancyModule
    {
        public ServiceAccountAuthModule(ApplicationInstanceManager applicationInstanceManager, IServiceAccountManager serviceAccountManager)
        {
        }
    }
}
