/*
 * Result model for playlist updates, holding a single integer ID.
 */
namespace Sony.Norraro.DeezerAPI.Model
{
    public class CreateResponse
    {

        public int ID { get; set; }
    }
}
