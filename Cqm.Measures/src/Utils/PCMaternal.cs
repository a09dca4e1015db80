/*
 * Extension methods on a patient that read delivery-related assessments for one encounter, most of
 * them anchored on the delivery time. LastTimeOfDelivery finds the latest delivery-time assessment
 * starting within the hospitalization from HospitalizationWithEDOBTriageObservation. The other
 * lookups call it again and return null, or 0 for the two non-nullable results, when it yields no
 * time. Each lookup filters AssessmentPerformed by code and by a time relation to the delivery,
 * then takes the entry with the latest EffectiveTime.Low. CalculatedGestationalAge combines the
 * delivery time with the date-only estimated delivery date. No state is shared beyond the code
 * constants.
 */
using System;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Core;

namespace Cqm.Measures.Utils
{
    public static class PCMaternal
    {
        /// <summary>
        /// The plain codes are compared with ActivityCode.Code, while the two dotted identifiers
        /// are passed to HasActivity.
        /// </summary>
        private const string AssessmentPerformed_DateAndTimeOfObstetricDeliveryCode = "93857-1";
        private const string AssessmentPerformed_DeliveryDateEstimatedCode = "11778-8";
        private const string AssessmentPerformed_EstimatedGestationalAgeAtDelivery = "2.16.840.1.113762.1.4.1045.26";
        private const string AssessmentPerformed_AbnormalPresentation = "2.16.840.1.113762.1.4.1045.105";
        private const string AssessmentPerformed_NoOfBrithsPreterm = "11637-6";
	    private const string AssessmentPerformed_NoOfBrithsTerm = "11639-2";
        private const string AssessmentPerformed_NoOfParity = "11977-6";
        private const string AssessmentPerformed_NoOfPregnancies = "11996-6";
        /// <summary>
        /// The estimated date arrives truncated to midnight, but the delivery keeps its time of
        /// day, so results can be fractional. With a due date at midnight and delivery at noon the
        /// day before, the distance is 0.5 days, giving (280 - 0.5) / 7 ≈ 39.93.
        /// </summary>
        public static Double CalculatedGestationalAge(this PatientRoot patient, EncounterRef encounter)
        {
            var lastDelivery = patient.LastTimeOfDelivery(encounter);
            var lastEstimatedDeliveryDate = patient.FormattedLastEstimatedDeliveryDate(encounter);
            if (lastDelivery.HasValue && lastEstimatedDeliveryDate.HasValue)
            {
                // Gestational age in weeks is 280 days minus the distance between estimated due
                // date and delivery, divided by 7. For a due date 14 days from delivery, (280 -
                // 14) / 7 = 38. The distance is signed, so a delivery after the due date gives
                // more than 40 weeks.
                return (280 - (lastEstimatedDeliveryDate.Value - lastDelivery.Value).TotalDays) / 7;
            }
            // Zero is returned when either the delivery time or the estimated delivery date is
            // missing.
            return 0;
        }
        /// <summary>
        /// Returns the ResultDateTime of the latest matching assessment, or null when there is
        /// none. It is also null when that latest entry has no result, even if earlier entries do.
        /// </summary>
        public static DateTime? LastTimeOfDelivery(this PatientRoot patient, EncounterRef encounter)
        {
            var eval_period = patient.HospitalizationWithEDOBTriageObservation(encounter);
            var result = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.Code == AssessmentPerformed_DateAndTimeOfObstetricDeliveryCode && ap.StartsDuring(eval_period)).ToList();
            if (result.Count > 0)
            {
                // OrderBy is a stable sort, so among entries with equal EffectiveTime.Low the one
                // later in AssessmentPerformed is picked.
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result?.ResultDateTime;

            }
            return null;
        }
        /// <summary>
        /// Drops the time of day so that gestational age is measured from midnight of the estimated
        /// date.
        /// </summary>
        public static DateTime? FormattedLastEstimatedDeliveryDate(this PatientRoot patient, EncounterRef encounter)
        {
            DateTime? date = patient.LastEstimatedDeliveryDate(encounter);
            if(date.HasValue)
            {
                return date.Value.Date;
            }
            return null;
        }
        public static DateTime? LastEstimatedDeliveryDate(this PatientRoot patient, EncounterRef encounter)
        {
            // Only estimates starting no more than 294 days before the last delivery count. With
            // no recorded delivery in the hospitalization, null is returned.
            var lastDelivery = patient.LastTimeOfDelivery(encounter);
            if (!lastDelivery.HasValue)
            {
                return null;
            }
            // Requiring a non-null ResultDateTime here lets the .Value below succeed for whichever
            // entry is picked.
            var result = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.Code == AssessmentPerformed_DeliveryDateEstimatedCode && ap.Result?.ResultDateTime != null  && ap.StartsBeforeStart(new DateRangeRef(lastDelivery.Value), TemporalUnit.Day, TemporalBound.High, 294, true)).ToList();
            if (result.Count > 0)
            {
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result.ResultDateTime.Value;

            }
            return null;
        }
        /// <summary>
        /// Returns the latest estimated gestational age at delivery as a number, or 0 when no
        /// delivery time or no qualifying assessment exists.
        /// </summary>
        public static Double LastEstimatedGestationalAge(this PatientRoot patient, EncounterRef encounter)
        {
            var eval_hospitalization = patient.HospitalizationWithEDOBTriageObservation(encounter);
            var lastTimeOfDelivery = patient.LastTimeOfDelivery(encounter);
            // An assessment qualifies if it passes StartsBeforeStart against the delivery instant
            // with a 24-hour bound, or if it falls on the delivery's calendar date and starts
            // during the hospitalization. The HasValue check comes before either branch, so
            // lastTimeOfDelivery.Value is read only when a delivery time exists.
            var result = patient.AssessmentPerformed.Where(ega =>
                    ega.HasActivity(AssessmentPerformed_EstimatedGestationalAgeAtDelivery) &&
                    ega.Result?.Value != null &&
                    lastTimeOfDelivery.HasValue &&
                    (ega.StartsBeforeStart(new DateRangeRef(lastTimeOfDelivery.Value), TemporalUnit.Hour, TemporalBound.High, 24, true) || ( lastTimeOfDelivery.HasValue && ega.EffectiveTime.Low.Date == lastTimeOfDelivery.Value.Date && ega.StartsDuring(eval_hospitalization)))
            ).ToList();
            if (result.Count > 0)
            {
                // The Result?.Value filter above ensures the picked entry has a value to convert.
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result.Value.ToDouble();
            }
            return 0;
        }
        public static Double? LastGravida(this PatientRoot patient, EncounterRef enounter)
        {
            // The same 294-day window as the estimated delivery date applies here. With no
            // recorded delivery time null is returned.
            var lastDelivery = patient.LastTimeOfDelivery(enounter);
            if (!lastDelivery.HasValue)
            {
                return null;
            }
            var result = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.Code == AssessmentPerformed_NoOfPregnancies && ap.Result?.Value != null && ap.StartsBeforeStart(new DateRangeRef(lastDelivery.Value), TemporalUnit.Day, TemporalBound.High, 294, true)).ToList();
            if (result.Count > 0)
            {
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result.Value.ToDouble();
            }
            return null;
        }
        /// <summary>
        /// Follows the same pattern as LastGravida, using the preterm-birth count code and the same
        /// 294-day bound.
        /// </summary>
        public static Double? LastHistoryPretermBirth(this PatientRoot patient, EncounterRef enounter)
        {
            var lastDelivery = patient.LastTimeOfDelivery(enounter);
            if (!lastDelivery.HasValue)
            {
                return null;
            }
            var result = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.Code == AssessmentPerformed_NoOfBrithsPreterm && ap.Result?.Value != null && ap.StartsBeforeStart(new DateRangeRef(lastDelivery.Value), TemporalUnit.Day, TemporalBound.High, 294, true)).ToList();
            if (result.Count > 0)
            {
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result.Value.ToDouble();
            }
            return null;
        }
        /// <summary>
        /// Follows the same pattern as LastGravida, using the term-birth count code.
        /// </summary>
        public static Double? LastHistoryTermBirth(this PatientRoot patient, EncounterRef enounter)
        {
            var lastDelivery = patient.LastTimeOfDelivery(enounter);
            if (!lastDelivery.HasValue)
            {
                return null;
            }
            var result = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.Code == AssessmentPerformed_NoOfBrithsTerm && ap.Result?.Value != null && ap.StartsBeforeStart(new DateRangeRef(lastDelivery.Value), TemporalUnit.Day, TemporalBound.High, 294, true)).ToList();
            if (result.Count > 0)
            {
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result.Value.ToDouble();
            }
            return null;
        }
        /// <summary>
        /// Follows the same pattern as LastGravida, using the parity code.
        /// </summary>
        public static Double? LastParity(this PatientRoot patient, EncounterRef enounter)
        {
            var lastDelivery = patient.LastTimeOfDelivery(enounter);
            if (!lastDelivery.HasValue)
            {
                return null;
            }
            var result = patient.AssessmentPerformed.Where(ap => ap.ActivityCode.Code == AssessmentPerformed_NoOfParity && ap.Result?.Value != null && ap.StartsBeforeStart(new DateRangeRef(lastDelivery.Value), TemporalUnit.Day, TemporalBound.High, 294, true)).ToList();
            if (result.Count > 0)
            {
                return result.OrderBy(o => o.EffectiveTime.Low).Last().Result.Value.ToDouble();
            }
            return null;
        }

        /// <summary>
        /// Returns the whole assessment record rather than a number, so callers can inspect its
        /// fields. It is null when there is no delivery time or no match.
        /// </summary>
        public static AssessmentPerformedRef LastAbnormalPresentation(this PatientRoot patient, EncounterRef encounter)
        {
            var lastDelivery = patient.LastTimeOfDelivery(encounter);
            if (!lastDelivery.HasValue)
            {
                return null;
            }
            // A zero-length range at the delivery instant serves as the reference point for both
            // time tests.
            var interval = new DateRangeRef(lastDelivery.Value);
            // An assessment is kept if StartsBeforeStart accepts it with a zero-minute,
            // non-inclusive bound on the low side, or if StartsConcurrent reports that it starts
            // together with the delivery instant.
            var assessments = patient.AssessmentPerformed.Where(ap => ap.HasActivity(AssessmentPerformed_AbnormalPresentation) && (ap.StartsBeforeStart(interval, TemporalUnit.Minute, TemporalBound.Low, 0, false) || ap.StartsConcurrent(interval))).ToList();
            if (assessments.Count > 0)
            {
                return assessments.OrderBy(o => o.EffectiveTime.Low).Last();
            }
            return null;
        }
    }
}
