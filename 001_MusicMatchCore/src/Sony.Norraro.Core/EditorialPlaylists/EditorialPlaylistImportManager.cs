namespace Sony.Norraro.Core.EditorialPlaylists
{
    public class EditorialPlaylistImportManager
    {
    }
}
