/*
 * Pairs a page of items with its Pagination; Items starts as an empty list while Pagination stays
 * null.
 */
using System.Collections.Generic;

namespace Sony.Norraro.Contracts.Entities
{
    public class PaginatedContent<T>
    {
        public PaginatedContent()
        {
            Items = new List<T>();
        }

        public List<T> Items { get; set; }

        public Pagination Pagination { get; set; }
    }
}
