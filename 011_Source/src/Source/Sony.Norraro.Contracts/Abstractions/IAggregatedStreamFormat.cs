/*
 * Contract for any type that carries a readable and writable integer DistributerId.
 */
namespace Sony.Norraro.Contracts.Abstractions
{
    public interface IAggregatedStreamFormat
    {
        int DistributerId { get; set; }
    }
}
