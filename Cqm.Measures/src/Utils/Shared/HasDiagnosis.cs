using System.Linq;

using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    public static class HasDiagnosisExtensions
    {
        /// <summary>
        /// One of the encounter's diagnoses is in one of the value sets or is one of the codes given.
        /// </summary>
        public static bool HasDiagnosis(this EncounterRef enc, params string[] valueSetsOrCodes)
            => enc.Diagnosis != null && enc.Diagnosis.Any(d => d.HasActivity(valueSetsOrCodes));
    }
}
