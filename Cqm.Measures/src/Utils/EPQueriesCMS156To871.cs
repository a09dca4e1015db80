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
    public static class EPQueriesCMS156To871
    {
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

    }
}
