/*
 * Holds one Apple Music stream record as plain settable properties, with no logic or validation,
 * so every value is stored exactly as assigned.
 */
namespace Sony.Norraro.AppleMusic.Streams
{
    /// <summary>
    /// Apple Music Stream internal model
    /// </summary>
    public class AppleMusicStream
    {
        public string Datestamp { get; set; }
        public string IngestDatestamp { get; set; }
        public long Identifier { get; set; }
        public string Storefront { get; set; }
        public string AnonymizedPersonID { get; set; }
        public int SourceOfStream { get; set; }
        public int ContainerType { get; set; }
        /// <summary>
        /// Nullable, unlike the other codes, so a record can carry no subtype at all.
        /// </summary>
        public int? ContainerSubType { get; set; }
        public string ContainerID { get; set; }
    }
}
