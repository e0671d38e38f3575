namespace Sony.Norraro.Tasks.Helpers
{
    public class UpdateAlbumsHelper
    {
    }
}
