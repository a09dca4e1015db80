using System;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Payer and hospitalization facts of the hybrid measures. A payer is one of the patient
    /// characteristic payer entries, matched on the value sets its code is in.
    /// </summary>
    public static class HybridExtensions
    {
        private const string PatientCharacteristic_MedicareFFSPayer = "2.16.840.1.113762.1.4.1104.10";
        private const string PatientCharacteristic_MedicareAdvantagePayer = "2.16.840.1.113762.1.4.1104.12";
        private const string EncounterPerformed_OutpatientSurgeryService = "2.16.840.1.113762.1.4.1110.38";

        /// <summary>
        /// Medicare of either kind, fee-for-service or Advantage.
        /// </summary>
        public static bool HasMedicare(this PatientRoot patient)
            => patient.HasMedicareFFS() || patient.HasMedicareAdvantagePayer();

        public static bool HasMedicareFFS(this PatientRoot patient)
            => HasPayer(patient, PatientCharacteristic_MedicareFFSPayer);

        public static bool HasMedicareAdvantagePayer(this PatientRoot patient)
            => HasPayer(patient, PatientCharacteristic_MedicareAdvantagePayer);

        /// <summary>
        /// Days from the start date to the end date of the hospitalization with observation.
        /// </summary>
        public static int HospitalizationWithObservationLengthofStay(this PatientRoot patient, EncounterRef enc)
        {
            EventRef hospitalization = patient.HospitalizationWithObservation(enc);
            return LengthInDays(hospitalization.EffectiveTime.Low, hospitalization.EffectiveTime.High);
        }

        /// <summary>
        /// As HospitalizationWithObservationLengthofStay, starting instead at the last outpatient
        /// surgery service that ends 1 hour or less before the hospitalization starts.
        /// </summary>
        public static int HospitalizationWithObservationAndOutpatientSurgeryServiceLengthOfStay(this PatientRoot patient, EncounterRef enc)
        {
            EventRef hospitalization = patient.HospitalizationWithObservation(enc);
            EncounterRef surgery = patient.EncountersPerformed
                .Where(e => e.HasActivity(EncounterPerformed_OutpatientSurgeryService) && e.EndsBeforeStart(hospitalization, TemporalUnit.Hour, TemporalBound.High, 1, true))
                .MostRecent(e => e.EffectiveTime.High.Value);
            return LengthInDays(surgery?.EffectiveTime.Low ?? hospitalization.EffectiveTime.Low, hospitalization.EffectiveTime.High);
        }

        private static bool HasPayer(PatientRoot patient, string valueSet)
            => patient.PatientRef.Payers.Any(p => p.ActivityCode != null && p.ActivityCode.ValueSets.Contains(valueSet));

        /// <summary>
        /// Date to date; an open end has not come yet.
        /// </summary>
        private static int LengthInDays(DateTime low, DateTime? high)
            => ((high ?? DateTime.MaxValue).Date - low.Date).Days;
    }
}
