/*
 * Gives Nancy modules a RequiresOAuth guard that throws a 401 status exception when the context or
 * its user is missing, or the user name is blank.
 */
using Nancy;
using Sony.Norraro.AdminAPI.Config;

namespace Sony.Norraro.AdminAPI.Helpers
{
    public static class ModuleSecurityExtensions
    {
        public static void RequiresOAuth(this INancyModule module)
        {
            var user = module.Context?.CurrentUser;
            if (user == null || string.IsNullOrWhiteSpace(user.UserName))
            {
                throw new NancyStatusException(HttpStatusCode.Unauthorized, "Unauthorized");
            }
        }
    }
}
