/*
 * Pairs an editorial playlist with its separately gathered statistics; neither one is created
 * here.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public class ExtendedEditorialPlaylist
    {
        public EditorialPlaylist EditorialPlaylist { get; set; }

        public EditorialPlaylistAttributes Attributes { get; set; }
    }
}
