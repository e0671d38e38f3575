/*
 * Passes last-modified reads and writes through to the factory, and adds overloads that take a
 * bare application ID or none. An ID is wrapped in a new Application that carries only that ID,
 * which is all the factory's key uses. Passing no ID maps to a null application, so those writes
 * land on the key that is shared across applications.
 */
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;
using System;
using System.Threading.Tasks;

namespace Sony.Norraro.Core.LastModified
{
    public class LastModifiedManager
    {
        private readonly LastModifiedFactory _lastModifiedFactory;

        public LastModifiedManager(LastModifiedFactory lastModifiedFactory)
        {
            _lastModifiedFactory = lastModifiedFactory;
        }

        public DateTime GetLastModifyDate(Application application, EntityType entityType)
        {
            return _lastModifiedFactory.GetLastModifyDate(application, entityType);
        }

        public async Task<DateTime> GetLastModifyDateAsync(Application application, EntityType entityType)
        {
            return await _lastModifiedFactory.GetLastModifyDateAsync(application, entityType);
        }

        public void SetLastModifyDate(Application application, EntityType entityType)
        {
            _lastModifiedFactory.SetLastModifyDate(application, entityType);
        }

        /// <summary>
        /// Only ID is set on the new Application, and it is the only field the factory reads to
        /// build the key.
        /// </summary>
        public void SetLastModifyDate(int applicationId, EntityType entityType)
        {
            _lastModifiedFactory.SetLastModifyDate(new Application { ID = applicationId }, entityType);
        }

        /// <summary>
        /// Stamps the entry that has no application part in its key, the same one that reads with a
        /// null application use.
        /// </summary>
        public Task SetLastModifyDateAsync(EntityType entityType) => SetLastModifyDateAsync(null, entityType);

        /// <summary>
        /// A null applicationId forwards a null Application rather than ID 0, so the key has no ID.
        /// With ID 0 it would be "Last-Modified:0…".
        /// </summary>
        public async Task SetLastModifyDateAsync(int? applicationId, EntityType entityType)
        {
            if (applicationId.HasValue)
            {
                await _lastModifiedFactory.SetLastModifyDateAsync(new Application { ID = applicationId.Value }, entityType);
            }
            else
            {
                await _lastModifiedFactory.SetLastModifyDateAsync(null, entityType);
            }
        }
    }
}
