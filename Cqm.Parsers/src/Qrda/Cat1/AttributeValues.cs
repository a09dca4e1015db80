/*
 * Holds string literals for HL7 data type names and a participation type code.
 */
namespace Cqm.Parsers.Qrda.Cat1
{
    public class AttributeValues
    {
        public const string MedicationEffectiveTime = "IVL_TS";
        public const string MedicationEffectiveTimePeriod = "PIVL_TS";
        public const string SUBJ = "SUBJ";
    }
}
