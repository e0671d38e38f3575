using Sony.Norraro.Contracts.Entities.Buzz;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IBuzzAccountManager
    {
        /// <summary>
        /// Gets a list of all active Buzz users.
        /// </summary>
        /// <param name="buzzCategoryId">
        /// The optional Buzz category Id to use for filtering.
        /// </param>
        /// <param name="musicServiceId">
        /// The optional music service Id to use for filtering.
        /// </param>
        /// <returns>
        /// A list of Buzz users.
        /// </returns>
        Task<IEnumerable<BuzzUser>> GetBuzzUsersAsync(int? buzzCategoryId = null, int? musicServiceId = null);
    }
}
