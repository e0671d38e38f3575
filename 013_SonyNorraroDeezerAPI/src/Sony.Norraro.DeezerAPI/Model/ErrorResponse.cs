/*
 * Shapes the top-level error object a Deezer body may carry; GetAsync throws DeezerException when
 * its type is set.
 */
namespace Sony.Norraro.DeezerAPI.Model
{
    public class ErrorResponse
    {
        public Error error { get; set; }
    }

    public class Error
    {
        public int code { get; set; }
        public string message { get; set; }
        public string type { get; set; }
    }

}
