/*
 * Declares a Nancy module whose constructor receives an ApplicationInstanceManager and an
 * IServiceAccountManager but registers no routes or handlers with them.
 */
using Nancy;
using Nancy.ModelBinding;
using Sony.Norraro.Applications;
using Sony.Norraro.Contracts;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Core.EditorialPlaylists;
using Sony.Norraro.Globalization;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ServiceAccountAuthModule : NancyModule
    {
        public ServiceAccountAuthModule(ApplicationInstanceManager applicationInstanceManager, IServiceAccountManager serviceAccountManager)
        {
        }
    }
}
