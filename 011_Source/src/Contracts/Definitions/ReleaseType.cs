namespace Sony.Norraro.Contracts.Definitions
{
    /// <summary>
    /// Describes the different types of releases
    /// </summary>
    public enum ReleaseType
    {
        /// <summary>
        /// A single release
        /// </summary>
        Single = 2,
        /// <summary>
        /// An album
        /// </summary>
        Album = 1,
    }
}
