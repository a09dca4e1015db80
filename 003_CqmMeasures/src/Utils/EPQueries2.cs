using System;
using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Patient, medication and value helpers of the EP measures CMS156 to CMS871.
    /// </summary>
    public static class EPQueries2
    {
        private const string Device_Frailty = "2.16.840.1.113883.3.464.1003.118.12.1300";
        private const string Diagnosis_Frailty = "2.16.840.1.113883.3.464.1003.113.12.1074";
        private const string EncounterPerformed_Frailty = "2.16.840.1.113883.3.464.1003.101.12.1088";
        private const string Symptom_Frailty = "2.16.840.1.113883.3.464.1003.113.12.1075";

        /// <summary>
        /// low &lt;= age at the start of the event &lt;= high.
        /// </summary>
        public static bool AgeAtStartBetween(this PatientRoot patient, EventRef at, int low, int high)
            => patient.AgeAtStart(at).Between(low, high);

        /// <summary>
        /// The value is one of those given.
        /// </summary>
        public static bool In(this string value, params string[] values)
            => values.Contains(value);

        /// <summary>
        /// The days the medications cover within the period, added up per medication.
        /// </summary>
        public static double CumulativeMedicationDuration(this IEnumerable<MedicationRef> medications, EventRef period)
            => medications.Sum(m =>
            {
                DateTime low = m.EffectiveTime.Low > period.EffectiveTime.Low ? m.EffectiveTime.Low : period.EffectiveTime.Low;
                DateTime high = m.EffectiveTime.High ?? m.EffectiveTime.Low;
                if (period.EffectiveTime.High.HasValue && period.EffectiveTime.High.Value < high)
                {
                    high = period.EffectiveTime.High.Value;
                }
                return high > low ? (high - low).TotalDays : 0;
            });

        /// <summary>
        /// The advanced illness and frailty exclusion with its over-80 branch: aged 66 to 80 at the
        /// period end, frail and with an advanced illness, or aged 81 or more and frail.
        /// </summary>
        public static bool AIFrailLTCFIsAge66To80WithAdvancedIllnessAndFrailtyOrIs81OlderWithFrailty(this PatientRoot patient, MeasurementPeriod period)
        {
            int age = patient.AgeAtEnd(period);
            return (age <= 80 && patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period))
                   || (age >= 81 && patient.HasFrailty(period));
        }

        public static bool FrailtyLTIAdvancedIllnessandFrailtyExclusionIncludingOverAge80(this PatientRoot patient, MeasurementPeriod period)
            => patient.AIFrailLTCFIsAge66To80WithAdvancedIllnessAndFrailtyOrIs81OlderWithFrailty(period);

        /// <summary>
        /// A frailty device, diagnosis, encounter or symptom in the period.
        /// </summary>
        private static bool HasFrailty(this PatientRoot patient, MeasurementPeriod period)
            => patient.DeviceOrderd.Any(d => d.HasActivity(Device_Frailty) && d.StartsDuring(period))
               || patient.DeviceApplied.Any(d => d.HasActivity(Device_Frailty) && d.Overlaps(period))
               || patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Frailty) && d.Overlaps(period))
               || patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_Frailty) && enc.Overlaps(period))
               || patient.Symptoms.Any(s => s.HasActivity(Symptom_Frailty) && s.Overlaps(period));
    }
}
