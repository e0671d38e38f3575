/*
 * An item paired with its 1-based position, as built by ItemIndex.
 */
namespace Sony.Norraro.Utility.Extensions
{
    public class ItemIndex<T>
    {
        public T Item { get; set; }

        public int Index { get; set; }
    }
}
