/*
 * One dated point of a graph series, with a value of any type T.
 */
namespace Sony.Norraro.AdminAPI.ViewModels.Graph
{
    using System;

    public class GraphEntry<T>
    {
        public DateTime Date { get; set; }
        public T Value { get; set; }
    }
}
