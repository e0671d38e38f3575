using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using Sony.Norraro.Applications;
using Sony.Norraro.AdminAPI.Config;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using AutoMapper;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Sony.Norraro.AdminAPI.Modules
{
    /// <summary>
    /// Model for the available parameters required to create or update a
    /// service account on the admin API.
    /// </summary>
    public class ServiceAccountPostObject
    {
        /// <summary>
        /// Unique id of the service account.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Type of service that the account belongs to (Apple, Spotify, etc).
        /// </summary>
        public ServiceType? ServiceType { get; set; }
        /// <summary>
        /// Unique id of the specific service that the account belongs to.
        /// </summary>
        public int? MusicServiceId { get; set; }
        /// <summary>
        /// Display name of the service account if available.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Unique id of the service account on the service that it belongs to.
        /// </summary>
        public string UserIdentifier { get; set; }
        /// <summary>
        /// Access token to be used when making requests on behalf of the user.
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// Expiration date of the access token in seconds.
        /// </summary>
        public int? AccessTokenExpiry { get; set; }
        /// <summary>
        /// Refresh token used to generate new access tokens after expiring.
        /// </summary>
        public string RefreshToken { get; set; }
        /// <summary>
        /// Date/time that the service account was last updated at.
        /// </summary>
        public DateTime UpdatedDate { get; set; }
        /// <summary>
        /// Unique id of the application that the account is linked to.
        /// </summary>
        public int ApplicationId { get; set; }
        /// <summary>
        /// Name of the channel associated with the service account.
        /// </summary>
        public string ChannelName { get; set; }
    }

    /// <summary>
    /// Model for passing a service account that will be returned to the user for admin purposes.
    /// </summary>
    public class ServiceAccountViewModel
    {
        /// <summary>
        /// Unique id of the service account.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Type of service that the account belongs to (Apple, Spotify, etc).
        /// </summary>
        public ServiceType ServiceType { get; set; }
        /// <summary>
        /// Unique id of the specific service that the account belongs to.
        /// </summary>
        public int MusicServiceId { get; set; }
        /// <summary>
        /// Display name of the service account if available.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Unique id of the service account on the service that it belongs to.
        /// </summary>
        public string UserIdentifier { get; set; }
        /// <summary>
        /// Date/time that the service account was last updated at.
        /// </summary>
        public DateTime UpdatedDate { get; set; }
        /// <summary>
        /// Unique id of the application that the account is linked to.
        /// </summary>
        public int ApplicationId { get; set; }
    }

    /// <summary>
    /// Model for returning a service account with the account tokens included. Should only be used when accessed by specific roles with elevated permission.
    /// </summary>
    public class ServiceAccountWithTokenViewModel
    {
        /// <summary>
        /// Unique id of the service account.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Type of service that the account belongs to (Apple, Spotify, etc).
        /// </summary>
        public ServiceType ServiceType { get; set; }
        /// <summary>
        /// Unique id of the specific service that the account belongs to.
        /// </summary>
        public int MusicServiceId { get; set; }
        /// <summary>
        /// Display name of the service account if available.
        /// </summary>
        public string DisplayName { get; set; }
        /// <summary>
        /// Unique id of the service account on the service that it belongs to.
        /// </summary>
        public string UserIdentifier { get; set; }
        /// <summary>
        /// Date/time that the service account was last updated at.
        /// </summary>
        public DateTime UpdatedDate { get; set; }
        /// <summary>
        /// Unique id of the application that the account is linked to.
        /// </summary>
        public int ApplicationId { get; set; }
        /// <summary>
        /// Access token to be used when making requests on behalf of the user.
        /// </summary>
        public string AccessToken { get; set; }
        /// <summary>
        /// Refresh token used to generate new access tokens after expiring.
        /// </summary>
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// API endpoint for creating/managing/deleting service accounts through the admin API.
    /// </summary>
    public class ServiceAccountModule : BaseModule
    {
        public ServiceAccountModule(ApplicationInstanceManager applicationInstanceManager, IServiceAccountManager serviceAccountManager) : base(applicationInstanceManager, null)
        {
            // Gets all service accounts.
            Get["GetServiceAccounts", "/serviceAccounts", runAsync: true] = async (parameters, cancellationToken) =>
            {
                var serviceAccounts = serviceAccountManager.GetServiceAccounts();
                var viewModels = Mapper.Map<List<ServiceAccountViewModel>>(serviceAccounts);
                return Response.AsJson(viewModels);
            };

            // Gets all service accounts in a market.
            Get["GetServiceAccountsInMarket", "/serviceAccounts/{countryCode}/", runAsync: true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, $"No application/market supplied.");
                }

                var serviceAccounts = serviceAccountManager.GetServiceAccounts(CurrentApplication.ID);
                var includeTokensParam = this.Request.Query.includeTokens;
                bool includeTokens = includeTokensParam != null && (bool)includeTokensParam;

                if (includeTokens)
                {
                    var viewModelsWithTokens = Mapper.Map<List<ServiceAccountWithTokenViewModel>>(serviceAccounts);
                    return Response.AsJson(viewModelsWithTokens);
                }
                
                var viewModels = Mapper.Map<List<ServiceAccountViewModel>>(serviceAccounts);
                return Response.AsJson(viewModels);
            };

            Delete["DeleteServiceAccount", "/serviceAccounts/{serviceAccountId}", runAsync: true] = async (parameters, cancellationToken) =>
            {
                int serviceAccountId = parameters.serviceAccountId;
                var serviceAccount = serviceAccountManager.GetServiceAccount(serviceAccountId);

                if (serviceAccount == null)
                {
                    throw new NancyStatusException(HttpStatusCode.NotFound, $"Could not find serviceAccount with id {serviceAccountId}");
                }
                
                serviceAccountManager.DeleteServiceAccount(serviceAccount);
                return HttpStatusCode.NoContent;
            };

            Post["AddServiceAccount", "/serviceAccounts/{countryCode}", runAsync: true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, $"No application set for service account.");
                }

                var postObject = this.Bind<ServiceAccountPostObject>("Id");
                ServiceType? serviceType = postObject.ServiceType;
                int? musicServiceId = postObject.MusicServiceId;

                // Figure out which value is missing and get it based on the other.
                if (musicServiceId != null)
                {
                    serviceType = GetServiceType(musicServiceId);
                }
                else
                {
                    musicServiceId = GetMusicServiceId(serviceType);
                }

                // If either value is missing, there is no valid combination available.
                if (serviceType == null || musicServiceId == null)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, $"Missing serviceType or musicServiceId.");
                }
                
                // Check if the account already exists.
                var existingServiceAccount = serviceAccountManager.GetServiceAccount(musicServiceId.Value, postObject.UserIdentifier);
                if (existingServiceAccount != null)
                {
                    throw new NancyStatusException(HttpStatusCode.Conflict, $"Service account with userIdentifier {existingServiceAccount.UserIdentifier} already exists for music service {existingServiceAccount.MusicServiceId}.");
                }

                var serviceAccount = BuildServiceAccount(postObject);
                serviceAccount.Id = 0; // We're creating a new service account, no reason to pass through a matching id if it was passed somehow.
                serviceAccount.MusicServiceId = musicServiceId.Value;
                serviceAccount.ServiceType = serviceType.Value;
                serviceAccount.ApplicationId = CurrentApplication.ID;
                serviceAccount.UpdatedDate = System.DateTime.UtcNow;

                var account = serviceAccountManager.AddServiceAccount(serviceAccount);
                
                return Response.AsJson(account, HttpStatusCode.OK);
            };

            Put["UpdateServiceAccount", "/serviceAccounts/{countryCode}/{serviceAccountId}", runAsync: true] = async (parameters, cancellationToken) =>
            {
                if (CurrentApplication == null)
                {
                    throw new NancyStatusException(HttpStatusCode.BadRequest, $"No application provided.");
                }
                
                int serviceAccountId = parameters.serviceAccountId;
                var existingServiceAccount = serviceAccountManager.GetServiceAccount(serviceAccountId);

                if (existingServiceAccount == null)
                {
                    throw new NancyStatusException(HttpStatusCode.NotFound, $"No service account with id {serviceAccountId}");
                }

                var postObject = this.Bind<ServiceAccountPostObject>("Id", "ApplicationId");
                
                // Create object from post object, copy the required fields to the service account from the existing object,
                // set the updated date to the current date/time.
                var serviceAccount = BuildServiceAccount(postObject);
                serviceAccount.Id = existingServiceAccount.Id;
                serviceAccount.ApplicationId = existingServiceAccount.ApplicationId;
                serviceAccount.ServiceType = existingServiceAccount.ServiceType;
                serviceAccount.MusicServiceId = existingServiceAccount.MusicServiceId;
                serviceAccount.UpdatedDate = System.DateTime.UtcNow;

                var account = serviceAccountManager.SaveServiceAccount(serviceAccount);

                return Response.AsJson(account, HttpStatusCode.OK);
            };
        }

        private ServiceAccount BuildServiceAccount(ServiceAccountPostObject postObject)
        {
            var serviceAccount = Mapper.Map<ServiceAccountPostObject, ServiceAccount>(postObject);
            return serviceAccount;
        }

        private int? GetMusicServiceId(ServiceType? serviceType)
        {
            switch (serviceType)
            {
                case ServiceType.Apple: return 1;
                case ServiceType.Spotify: return 2;
                case ServiceType.Deezer: return 3;
                default:
                    return null;
            }
        }

        private ServiceType? GetServiceType(int? musicServiceId)
        {
            switch (musicServiceId)
            {
                case 1: return ServiceType.Apple;
                case 2: return ServiceType.Spotify;
                case 3: return ServiceType.Deezer;
                default:
                    return null;
            }
        }
    }
}
