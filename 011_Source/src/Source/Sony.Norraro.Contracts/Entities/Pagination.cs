/*
 * Optional page limit and offset, plus a total item count.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public class Pagination
    {
        public int? Limit { get; set; }

        public int? Offset { get; set; }

        public long Total { get; set; }
    }
}
