using System.Linq;

using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class HasDiagnosisExtensions
    {
        /// <summary>
        /// One of the encounter's own diagnoses is in one of the value sets or codes given.
        /// </summary>
        public static bool HasDiagnosis(this EncounterRef encounter, params string[] valueSetsOrCodes)
            => encounter.Diagnosis != null && encounter.Diagnosis.Any(d => d.HasActivity(valueSetsOrCodes));
    }
}
