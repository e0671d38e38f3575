/*
 * Inherits OnlyDateConverter unchanged, giving the same behaviour under another name.
 */
using Sony.Norraro.Contracts.ViewModels;

namespace Sony.Norraro.Utility.Serialization
{
    public class DateNoTimeConverter : OnlyDateConverter
    {
    }
}
