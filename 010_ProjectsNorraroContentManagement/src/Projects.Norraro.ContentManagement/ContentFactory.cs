/*
 * Reads and writes content pages and blocks through the PetaPoco repository, and manages the
 * page-to-block link table with raw MySQL commands. Page reads first fetch page rows, then
 * LoadPageBlocks fetches the link rows and the linked blocks in two more queries and attaches each
 * page's blocks in link order. Block and page saves and deletes go straight to the repository.
 * SaveBlocksToPage replaces a page's whole link set in one transaction, and the Order values it
 * writes are what LoadPageBlocks later sorts by.
 */
using System.Collections.Generic;
using System.Linq;

using Sony.Norraro.ContentManagement.Data;
using Sony.Norraro.Contracts.Definitions;
using Sony.Norraro.Database;
using Sony.Norraro.Utility.Extensions;

using MySql.Data.MySqlClient;

using PetaPoco.Business;

namespace Sony.Norraro.ContentManagement
{
    public class ContentFactory
    {
        public List<ContentPage> GetPages(int applicationId, ServiceType service)
        {
            List<ContentPage> results = PetaPocoRepository.Instance.Fetch<ContentPage>("WHERE ApplicationId = @0 AND Service = @1", applicationId, service);
            results = LoadPageBlocks(results);
            return results;
        }

        /// <summary>
        /// Fills ContentBlocks on the given page objects in place and returns the same list. Pages
        /// are already loaded, then one query reads the links for all page ids and one reads the
        /// blocks for all linked ids; if either step finds nothing, it returns early and leaves
        /// ContentBlocks untouched, null unless set before.
        /// </summary>
        private List<ContentPage> LoadPageBlocks(List<ContentPage> pages)
        {
            if (!pages.Any()) {return pages;}
            List<int> pageIds = pages.Select(p => p.Id).ToList();
            List<PageBlockConnection> connections = PetaPocoRepository.Instance.Fetch<PageBlockConnection>("WHERE PageId IN (@pageIds)", new { pageIds = pageIds.ToArray() });
            if (!connections.Any()) {return pages;}
            List<int> blockIds = connections.Select(connection => connection.BlockId).ToList();
            List<ContentBlock> allBlocks = PetaPocoRepository.ReadOnlyInstance.Fetch<ContentBlock>("WHERE Id IN (@ids)", new { ids = blockIds.ToArray() });
            // Inner join: a link whose block row is gone drops out, and a block linked to several
            // pages appears once under each page. Example: page 5 with links (block 9, Order 1)
            // and (block 3, Order 0) ends up with blocks [3, 9].
            var blocksByConnection = allBlocks
                .Join(connections, block => block.Id, connection => connection.BlockId,
                    (block, connection) => new { BlockId = connection.BlockId, PageId = connection.PageId, Order = connection.Order, Block = block })
                .GroupBy(b => b.PageId).ToDictionary(k => k.Key, v => v.OrderBy(c => c.Order).Select(b => b.Block).ToList());
            // Pages with no surviving links are skipped, not given an empty list.
            pages.ForEach(page => {
                if (blocksByConnection.TryGetValue(page.Id, out List<ContentBlock> blocks)) {
                    page.ContentBlocks = blocks;
                }
            });
            return pages;
        }

        public ContentPage GetPage(int id)
        {
            ContentPage result = PetaPocoRepository.Instance.SingleOrDefault<ContentPage>(id);
            // Wraps the single page in a list to reuse LoadPageBlocks; First returns that same
            // page object.
            return result == null ? null : LoadPageBlocks(new List<ContentPage>() { result }).First();
        }

        public ContentPage GetPage(int applicationId, ServiceType service, string pageKey)
        {
            ContentPage result = PetaPocoRepository.Instance.SingleOrDefaultWithSql<ContentPage>("WHERE ApplicationId = @0 AND Service = @1 AND PageKey = @2", applicationId, service, pageKey);
            return result == null ? null : LoadPageBlocks(new List<ContentPage>() { result }).First();
        }

        public ContentPage SavePage(ContentPage page)
        {
            page = PetaPocoRepository.Instance.Upsert<ContentPage>(page);
            return page;
        }

        public void RemovePage(ContentPage page)
        {
            PetaPocoRepository.Instance.Delete<ContentPage>(page);
        }

        public List<ContentBlock> GetBlocks(int applicationId)
        {
            return PetaPocoRepository.Instance.Fetch<ContentBlock>("WHERE ApplicationId = @0", applicationId);
        }

        public ContentBlock GetBlock(int id)
        {
            return PetaPocoRepository.Instance.SingleOrDefault<ContentBlock>(id);
        }

        public ContentBlock SaveBlock(ContentBlock block)
        {
            return PetaPocoRepository.Instance.Upsert<ContentBlock>(block);
        }

        public void RemoveBlock(ContentBlock block)
        {
            PetaPocoRepository.Instance.Delete<ContentBlock>(block);
        }

        /// <summary>
        /// Runs on its own connection with no transaction and leaves the block rows themselves in
        /// place.
        /// </summary>
        public void RemoveAllBlockConnectionsForBlock(int blockId)
        {
            using (MySqlConnection connection = DatabaseHandler.GetOpenConnection())
            {
                MySqlCommand sqlCommand = new MySqlCommand("DELETE FROM tblContentPageBlockConnection WHERE BlockId = @blockId", connection);
                sqlCommand.Parameters.AddWithValue("@blockId", blockId);
                sqlCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Replaces rather than merges: every existing link of the page is deleted, then one row
        /// per id is inserted with that id's ItemIndex index as Order. An empty blockIds leaves the
        /// page with no links.
        /// </summary>
        public void SaveBlocksToPage(ContentPage contentPage, IEnumerable<int> blockIds)
        {
            using (MySqlConnection connection = DatabaseHandler.GetOpenConnection())
            {
                using (MySqlTransaction transaction = connection.BeginTransaction())
                {
                    MySqlCommand deleteCommand = connection.CreateCommand();
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText = "DELETE FROM tblContentPageBlockConnection WHERE PageId = @pageId";
                    deleteCommand.Parameters.AddWithValue("@pageId", contentPage.Id);
                    deleteCommand.ExecuteNonQuery();
                    List<ItemIndex<int>> items = blockIds.ItemIndex().ToList();
                    // Each item gets its own @blockN and @orderN parameters, N being its Index, so
                    // two ids give two value tuples that share @pageId and differ only in N.
                    List<string> values = items.Select(block => $"(@pageId, @block{block.Index}, @order{block.Index})").ToList();
                    if (values.Any())
                    {
                        MySqlCommand insertCommand = connection.CreateCommand();
                        insertCommand.Transaction = transaction;
                        string allValues = string.Join(", ", values);
                        // Order is backquoted because it is an SQL keyword.
                        insertCommand.CommandText = $"INSERT INTO tblContentPageBlockConnection (PageId, BlockId, `Order`) VALUES {allValues}";
                        insertCommand.Parameters.AddWithValue("@pageId", contentPage.Id);
                        foreach (ItemIndex<int> block in items)
                        {
                            insertCommand.Parameters.AddWithValue($"@block{block.Index}", block.Item);
                            insertCommand.Parameters.AddWithValue($"@order{block.Index}", block.Index);
                        }
                        insertCommand.ExecuteNonQuery();
                    }
                    // The delete persists only once Commit runs; if a command throws first, the
                    // using block disposes the uncommitted transaction, which rolls the delete
                    // back.
                    transaction.Commit();
                }
            }
        }
    }
}
