/*
 * Entry point for content pages and blocks keyed by Application: each method forwards to the
 * injected ContentFactory and, where the factory takes ids, passes the Application's ID. It adds
 * no checks of its own, so a null application throws when ID is read, and pages come back with
 * their blocks exactly as the factory loaded them.
 */
using System.Collections.Generic;

using Sony.Norraro.ContentManagement.Data;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Contracts.Entities;

namespace Sony.Norraro.ContentManagement
{
    public class ContentManager
    {
        private readonly ContentFactory _contentFactory;

        public ContentManager(ContentFactory contentFactory)
        {
            _contentFactory = contentFactory;
        }

        public List<ContentPage> GetPages(Application application, ServiceType service)
        {
            return _contentFactory.GetPages(application.ID, service);
        }

        public ContentPage GetPage(int id)
        {
            return _contentFactory.GetPage(id);
        }

        public ContentPage GetPage(Application application, ServiceType service, string pageKey)
        {
            return _contentFactory.GetPage(application.ID, service, pageKey);
        }

        public ContentPage SavePage(ContentPage page)
        {
            return _contentFactory.SavePage(page);
        }

        public List<ContentBlock> GetBlocks(Application application)
        {
            return _contentFactory.GetBlocks(application.ID);
        }

        public ContentBlock GetBlock(int id)
        {
            return _contentFactory.GetBlock(id);
        }

        public ContentBlock SaveBlock(ContentBlock block)
        {
            return _contentFactory.SaveBlock(block);
        }

        public void RemoveBlock(ContentBlock block)
        {
            _contentFactory.RemoveBlock(block);
        }

        public void RemovePage(ContentPage page)
        {
            _contentFactory.RemovePage(page);
        }

        /// <summary>
        /// Replaces the page's whole block list with ids in the given order; an empty list clears
        /// it, all within the factory's transaction.
        /// </summary>
        public void SetPageBlocks(ContentPage page, List<int> ids)
        {
            _contentFactory.SaveBlocksToPage(page, ids);
        }
    }
}
