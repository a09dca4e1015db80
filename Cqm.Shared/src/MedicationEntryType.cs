/*
 * Kinds of medication entry, numbered from zero starting with Active.
 */
namespace Cqm.Shared
{
    public enum MedicationEntryType
    {
        Active = 0,
        Allergy,
        Order,
        Administered,
        Discharge,
        Dispensed,
        Immunization
    }
}
