namespace Sony.Norraro.Tasks.Tasks.AppleMusic.Aggregation
{
    public class ChartsAggregation
    {
    }
}
