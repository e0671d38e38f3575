/*
 * Writes playlist themes. SavePlaylistTheme upserts a theme row, and SetPlaylistTheme sets an
 * editorial playlist's intPlaylistThemeId to the given theme's ID with a parameterized update.
 */
namespace Sony.Norraro.Core.EditorialPlaylists
{
    using PetaPoco;
    using Sony.Norraro.Contracts.Entities;
    using PetaPoco.Business;


    public class PlaylistThemeFactory
    {
        public PlaylistTheme SavePlaylistTheme(PlaylistTheme playlistTheme)
        {
            return PetaPocoRepository.Instance.Upsert(playlistTheme);
        }

        public void SetPlaylistTheme(EditorialPlaylist playlist, PlaylistTheme theme)
        {
            Sql sql = new Sql("UPDATE tblEditorialPlaylist SET intPlaylistThemeId=@0 WHERE intID=@1", theme.ID, playlist.ID);
            PetaPocoRepository.Instance.Execute(sql);
        }
    }
}
