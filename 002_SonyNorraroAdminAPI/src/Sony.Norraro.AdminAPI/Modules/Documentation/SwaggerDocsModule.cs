/*
 * Serves this API's Swagger documentation at /api/docs, built from Nancy's route cache, and only
 * to requests with an authenticated user.
 */
using Nancy.Metadata.Swagger.Modules;
using Nancy.Routing;
using Nancy.Security;

namespace Sony.Norraro.AdminAPI.Modules.Documentation
{
	public class SwaggerDocsModule : SwaggerDocsModuleBase
	{
		public SwaggerDocsModule(IRouteCacheProvider routeCacheProvider)
			: base(routeCacheProvider, "/api/docs", "AdminAPI documentation", "1.0", "adminapi.example", "/", new[] { "https" })
		{
			this.RequiresAuthentication();
		}
	}
}
