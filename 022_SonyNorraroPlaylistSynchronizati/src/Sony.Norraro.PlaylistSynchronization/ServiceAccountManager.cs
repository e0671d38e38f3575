/*
 * Stores and looks up service accounts through the shared PetaPoco repository, by id, by
 * application, or by music service together with the user identifier.
 */
using System.Collections.Generic;
using System.Linq;
using PetaPoco;
using PetaPoco.Business;
using Sony.Norraro.Contracts.Abstractions;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.PlaylistSynchronization
{
	public class ServiceAccountManager : IServiceAccountManager
	{
		public ServiceAccount SaveServiceAccount(ServiceAccount serviceAccount)
		{
			// Upsert inserts or updates the row depending on whether it already exists, and its
			// return value is passed straight back.
			return PetaPocoRepository.Instance.Upsert(serviceAccount);
		}

		public ServiceAccount AddServiceAccount(ServiceAccount serviceAccount)
		{
			// The value Insert returns is used as the new id, and the account is re-read from the
			// database.
			return GetServiceAccount(PetaPocoRepository.Instance.Insert(serviceAccount));
		}

		public List<ServiceAccount> GetServiceAccounts()
		{
			return PetaPocoRepository.Instance.Fetch<ServiceAccount>();
		}

		public List<ServiceAccount> GetServiceAccounts(int applicationId)
		{
			return PetaPocoRepository.Instance.Fetch<ServiceAccount>(new Sql("WHERE ApplicationId = @0", applicationId));
		}

		public void DeleteServiceAccount(ServiceAccount serviceAccount)
		{
			PetaPocoRepository.Instance.Delete<ServiceAccount>(serviceAccount.Id);
		}

		public ServiceAccount GetServiceAccount(int serviceAccountId)
		{
			return PetaPocoRepository.Instance.SingleOrDefault<ServiceAccount>(serviceAccountId);
		}

		public ServiceAccount GetServiceAccount(MusicService musicService, string userIdentifier)
		{
			// The enum is cast to its int value, which is compared against MusicServiceId.
			return GetServiceAccount((int)musicService, userIdentifier);
		}

		public ServiceAccount GetServiceAccount(int musicServiceId, string userIdentifier)
		{
			// Fetches all accounts and filters in memory; SingleOrDefault returns null when none
			// match and throws when more than one matches.
			return GetServiceAccounts().SingleOrDefault(a => a.UserIdentifier == userIdentifier && a.MusicServiceId == musicServiceId);
		}
	}
}
