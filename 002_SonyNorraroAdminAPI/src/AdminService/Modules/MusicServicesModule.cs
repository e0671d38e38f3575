/*
 * Serves the list of music services over HTTP, registering a named GET route whose name is the key
 * its Swagger metadata uses.
 */
using Nancy.Extensions;
using Nancy.ModelBinding;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Entities;
using Sony.Norraro.MusicServices;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class MusicServicesModule : BaseModule
    {
        private readonly MusicServiceManager _musicServiceManager;

        public MusicServicesModule(IApplicationInstanceManager applicationInstanceManager, MusicServiceManager musicServiceManager)
            :
            base(applicationInstanceManager, null)
        {
            _musicServiceManager = musicServiceManager;

            // The name "GetMusicServices" is what MusicServicesMetadataModule uses as its Describe
            // key, so renaming it here breaks that link.
            Get["GetMusicServices", "/musicServices"] = parameters =>
            {
                var musicServices = _musicServiceManager.GetMusicServices();
                // Returns the manager's result serialized as JSON, with no filtering or paging.
                return Response.AsJson(musicServices);
            };
        }
    }
}
