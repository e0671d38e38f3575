/*
 * Defines CsvHelper column mappings by zero-based position for two report layouts. A content row
 * supplies an Apple identifier and an ISRC. A stream row has only selected columns read, so the
 * others, such as positions 5 to 13 and 16 to 19, are ignored.
 */
using CsvHelper.Configuration;

namespace Sony.Norraro.AppleMusic.Streams
{
    public sealed class AppleMusicContentMap : ClassMap<AppleMusicContent>
    {
        public AppleMusicContentMap()
        {
            Map(m => m.AppleIdentifier).Index(0);
            Map(m => m.Isrc).Index(1);
        }
    }

    public sealed class AppleMusicStreamMap : ClassMap<AppleMusicStream>
    {
        public AppleMusicStreamMap()
        {
            Map(m => m.Datestamp).Index(0);
            Map(m => m.IngestDatestamp).Index(1);
            Map(m => m.Identifier).Index(2);
            Map(m => m.Storefront).Index(3);
            Map(m => m.AnonymizedPersonID).Index(4);
            Map(m => m.SourceOfStream).Index(14);
            Map(m => m.ContainerType).Index(15);
            Map(m => m.ContainerSubType).Index(20);
            Map(m => m.ContainerID).Index(21);
        }
    }

    public class AppleMusicContent
    {
        public long AppleIdentifier { get; set; }

        public string Isrc { get; set; }
    }
}
