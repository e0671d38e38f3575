/*
 * Maps a BuzzUser to a BuzzOwnerViewModel. The one-argument overload fetches every category from
 * BuzzAccountManager on each call, builds an ID-to-name lookup and delegates to the two-argument
 * overload. Callers mapping many users can build the lookup once and pass it in.
 */
using System.Collections.Generic;
using System.Linq;
using Sony.Norraro.Buzz;
using Sony.Norraro.Contracts.Entities.Buzz;
using Sony.Norraro.Utility.Extensions;

namespace Sony.Norraro.AdminAPI.ViewModels
{
    public class BuzzOwnerViewModelHelper
    {
        private readonly BuzzAccountManager _buzzAccountManager;

        public BuzzOwnerViewModelHelper(BuzzAccountManager buzzAccountManager)
        {
            _buzzAccountManager = buzzAccountManager;
        }

        public BuzzOwnerViewModel BuildBuzzOwner(BuzzUser buzzUser)
        {
            // Returning early skips the category fetch for a null user.
            if (buzzUser == null) return null;
            var buzzCategories = _buzzAccountManager.GetBuzzCategories();
            // ToDictionary throws if two categories share an ID.
            var buzzCategoriesLookup = buzzCategories.ToDictionary(k => k.ID, v => v.Name);
            return BuildBuzzOwner(buzzUser, buzzCategoriesLookup);
        }

        public BuzzOwnerViewModel BuildBuzzOwner(BuzzUser buzzUser, Dictionary<int, string> buzzCategoriesLookup)
        {
            if (buzzUser == null) return null;
            // AccountName falls back to Username when DisplayName is null. CategoryName is null
            // when BuzzCategoryId is null and otherwise comes from the lookup, so the lookup must
            // not be null for such users.
            return new BuzzOwnerViewModel()
            {
                AccountId = buzzUser.Username,
                AccountName = buzzUser.DisplayName ?? buzzUser.Username,
                CategoryId = buzzUser.BuzzCategoryId,
                CategoryName = buzzUser.BuzzCategoryId == null ? null : buzzCategoriesLookup.GetValueOrDefault((int)buzzUser.BuzzCategoryId),
                MarketCode = buzzUser.CountryCode
            };
        }
    }
}
