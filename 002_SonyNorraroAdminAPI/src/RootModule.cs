using Nancy;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Super basic module to allow the API to keep the homepage as a 404. Fixes issue with CORS if you
    /// return a 200 as recommended everywhere else.
    /// </summary>
    public class RootModule : NancyModule
    {
        /// <summary>
        /// Sets up a module that will only match the GET on the root endpoint and return a 404 response.
        /// </summary>
        public RootModule()
        {
            this.Get["/"] = parameters => HttpStatusCode.NotFound;
        }
    }
}
