/*
 * Stores and queries starred items for each user directly through the PetaPoco repository
 * singleton, with no caching; rows are identified by user id and content URI.
 */
using PetaPoco.Business;
using Sony.Norraro.Contracts.Entities;
using System.Collections.Generic;

namespace Sony.Norraro.Core
{
    public class StarredContentManager
    {
        public StarredContent AddStarredContent(StarredContent starredContent)
        {
            starredContent.Id = PetaPocoRepository.Instance.Insert(starredContent);
            return starredContent;
        }

        public List<StarredContent> GetStarredContent(string userId)
        {
            return PetaPocoRepository.Instance.Fetch<StarredContent>("WHERE UserId=@0", userId);
        }

        public bool HasStarredContent(string userId, string contentUri)
        {
            // Returns true when a row exists that matches both the user id and the URI.
            return (PetaPocoRepository.Instance.SingleOrDefaultWithSql<StarredContent>("WHERE UserId=@0 AND Uri=@1", userId,contentUri) != null);
        }

        public void RemoveStarredContent(string userId, string contentUri)
        {
            // Deletes by condition, so matching rows for that user and URI are removed without
            // loading them first.
            PetaPocoRepository.Instance.Delete<StarredContent>("WHERE UserId=@0 AND Uri=@1", userId,contentUri);
        }

    }
}
