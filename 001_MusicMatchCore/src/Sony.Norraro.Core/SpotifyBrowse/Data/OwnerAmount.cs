/*
 * Pairs a nullable Buzz category id and its name with an integer Amount.
 */
namespace Sony.Norraro.Core.SpotifyBrowse.Data
{
    public class OwnerAmount
    {
         public int? BuzzCategoryId { get; set; }
        public string BuzzCategoryName { get; set; }

        public int Amount { get; set; }
    }
}
