/*
 * Serves one static text file from a fixed relative path whenever the GET route
 * /Content/readme.txt is requested.
 */
using Sony.Norraro.Applications;

namespace Sony.Norraro.AdminAPI.Modules
{
    public class ContentModule : BaseModule
    {
        private const string StaticContentPath = @"StaticContent/readme.txt";

        public ContentModule(ApplicationInstanceManager applicationInstanceManager)
            : base(applicationInstanceManager)
        {
            Get["/Content/readme.txt"] = _ => Response.AsFile(StaticContentPath);
        }
    }
}
