/*
 * Personalization changes. GotPersonalized and NoLongerPersonalized alias the values 1 and 0.
 */
namespace Sony.Norraro.Contracts.Entities
{
    public enum PersonalizationStatusChange
    {
        SetAsNotPersonalized,
        SetAsPersonalized,
        GotPersonalized = SetAsPersonalized,
        NoLongerPersonalized = SetAsNotPersonalized
    }
}
