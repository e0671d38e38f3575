using System.Collections.Generic;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IServiceAccountManager
    {
        /// <summary>
        /// Updates a service account.
        /// </summary>
        /// <param name="serviceAccount">
        /// The service account to update.
        /// </param>
        /// <returns>
        /// The saved service account.
        /// </returns>
        ServiceAccount SaveServiceAccount(ServiceAccount serviceAccount);

        /// <summary>
        /// Creates a service account.
        /// </summary>
        /// <param name="serviceAccount">
        /// The new service account.
        /// </param>
        /// <returns>
        /// The saved service account.
        /// </returns>
        ServiceAccount AddServiceAccount(ServiceAccount serviceAccount);

        /// <summary>
        /// Gets all the service accounts.
        /// </summary>
        /// <returns>
        /// The list of service accounts.
        /// </returns>
        List<ServiceAccount> GetServiceAccounts();

        /// <summary>
        /// Gets all the service accounts.
        /// </summary>
        /// <param name="applicationId">
        /// Filter by application id.
        /// </param>
        /// <returns>
        /// The list of service accounts.
        /// </returns>
        List<ServiceAccount> GetServiceAccounts(int applicationId);

        /// <summary>
        /// Deletes a service account.
        /// </summary>
        /// <param name="serviceAccount">
        /// The service account to delete.
        /// </param>
        void DeleteServiceAccount(ServiceAccount serviceAccount);

        /// <summary>
        /// Gets an existing service account.
        /// </summary>
        /// <param name="musicService">
        /// The music service to look for.
        /// </param>
        /// <param name="userIdentifier">
        /// The service user identifier.
        /// </param>
        /// <returns>
        /// The service account or null if it does not exist.
        /// </returns>
        ServiceAccount GetServiceAccount(MusicService musicService, string userIdentifier);

        /// <summary>
        /// Gets an existing service account.
        /// </summary>
        /// <param name="musicServiceId">
        /// The music service id to look for.
        /// </param>
        /// <param name="userIdentifier">
        /// The service user identifier.
        /// </param>
        /// <returns>
        /// The service account or null if it does not exist.
        /// </returns>
        ServiceAccount GetServiceAccount(int musicServiceId, string userIdentifier);

        /// <summary>
        /// Gets an existing service account.
        /// </summary>
        /// <param name="serviceAccountId">
        /// The user account id.
        /// </param>
        /// <returns>
        /// The service account or null if it does not exist.
        /// </returns>
        ServiceAccount GetServiceAccount(int serviceAccountId);
    }
}
