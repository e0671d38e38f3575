// Stands in for Nancy 1.x Nancy.Security and Nancy.Authentication.Stateless: IUserIdentity, RequiresAuthentication and stateless authentication.
using System;
using System.Collections.Generic;
using Nancy.Bootstrapper;
using Nancy.Security;

namespace Nancy.Security
{
    public interface IUserIdentity
    {
        string UserName { get; }
        IEnumerable<string> Claims { get; }
    }

    public static class ModuleSecurity
    {
        public static void RequiresAuthentication(this INancyModule module) =>
            module.Before.AddItemToEndOfPipeline(context =>
                context.CurrentUser == null || string.IsNullOrWhiteSpace(context.CurrentUser.UserName)
                    ? new Response { StatusCode = HttpStatusCode.Unauthorized }
                    : null);
    }
}

namespace Nancy.Authentication.Stateless
{
    public class StatelessAuthenticationConfiguration
    {
        public StatelessAuthenticationConfiguration(Func<NancyContext, IUserIdentity> getUserIdentity)
        {
            GetUserIdentity = getUserIdentity ?? throw new ArgumentNullException(nameof(getUserIdentity));
        }

        public Func<NancyContext, IUserIdentity> GetUserIdentity { get; }
    }

    public static class StatelessAuthentication
    {
        /// <summary>
        /// A null configuration is not checked here and fails only when a request runs the hook,
        /// whereas Nancy's Enable throws ArgumentNullException at once.
        /// </summary>
        public static void Enable(IPipelines pipelines, StatelessAuthenticationConfiguration configuration) =>
            pipelines.BeforeRequest.AddItemToStartOfPipeline(context =>
            {
                context.CurrentUser = configuration.GetUserIdentity(context);
                return null;
            });
    }
}
