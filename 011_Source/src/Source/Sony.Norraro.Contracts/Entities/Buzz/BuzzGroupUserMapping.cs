/*
 * Links a buzz group to a user in the BuzzGroupUser table; no key attribute is declared.
 */
using PetaPoco;

namespace Sony.Norraro.Contracts.Entities.Buzz
{
    [TableName("BuzzGroupUser")]
    public class BuzzGroupUserMapping
    {
        public int GroupId { get; set; }

        public int UserId { get; set; }
    }
}
