using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.Utils
{
    /// <summary>
    /// Patient facts the measures share: ages, and the hospice, palliative care, advanced illness,
    /// frailty and long-term care exclusions (after the eCQM Hospice, PalliativeCare and AIFrailLTCF
    /// libraries).
    /// </summary>
    public static class PatientEvaluatorExtension
    {
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";
        private const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
        private const string EncounterPerformed_HospiceEncounter = "2.16.840.1.113883.3.464.1003.1003";
        private const string AssessmentPerformed_HospiceCareMinimumDataSet = "45755-6";
        private const string Result_Yes = "373066001";
        private const string Intervention_HospiceCareAmbulatory = "2.16.840.1.113762.1.4.1108.15";
        private const string Intervention_HospiceCareAmbulatoryOld = "2.16.840.1.113883.3.526.3.1584";
        private const string Diagnosis_Hospice = "2.16.840.1.113883.3.464.1003.1165";

        private const string AssessmentPerformed_PalliativeCareQuestionnaire = "71007-9";
        private const string Diagnosis_PalliativeCare = "2.16.840.1.113883.3.464.1003.1167";
        private const string EncounterPerformed_PalliativeCare = "2.16.840.1.113883.3.464.1003.101.12.1090";
        private const string InterventionPerformed_PalliativeCare = "2.16.840.1.113883.3.464.1003.198.12.1135";

        private const string Device_Frailty = "2.16.840.1.113883.3.464.1003.118.12.1300";
        private const string Diagnosis_Frailty = "2.16.840.1.113883.3.464.1003.113.12.1074";
        private const string EncounterPerformed_Frailty = "2.16.840.1.113883.3.464.1003.101.12.1088";
        private const string Symptom_Frailty = "2.16.840.1.113883.3.464.1003.113.12.1075";
        private const string Diagnosis_AdvancedIllness = "2.16.840.1.113883.3.464.1003.110.12.1082";
        private const string Medication_Dementia = "2.16.840.1.113883.3.464.1003.196.12.1510";
        private const string AssessmentPerformed_HousingStatus = "71802-3";
        private const string Result_LivesInNursingHome = "160734000";
        private const string EncounterPerformed_CareServicesInLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";

        /// <summary>
        /// Age in whole years at the start of the event (the period's first day).
        /// </summary>
        public static int AgeAtStart(this PatientRoot patient, EventRef at)
            => AgeAt(patient.PatientRef.BirthTime, at.EffectiveTime.Low);

        /// <summary>
        /// Age in whole years at the end of the event; at its start when it has no end.
        /// </summary>
        public static int AgeAtEnd(this PatientRoot patient, EventRef at)
            => AgeAt(patient.PatientRef.BirthTime, at.EffectiveTime.High ?? at.EffectiveTime.Low);

        public static bool AgeAtEndBetween(this PatientRoot patient, EventRef at, int low, int high)
            => patient.AgeAtEnd(at).Between(low, high);

        /// <summary>
        /// The text as a number, read with the invariant culture; 0 for none or unreadable text.
        /// </summary>
        public static double ToDouble(this string value)
            => double.TryParse(value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;

        /// <summary>
        /// low &lt;= value &lt;= high.
        /// </summary>
        public static bool Between(this int value, int low, int high)
            => low <= value && value <= high;

        /// <summary>
        /// value lies between low and high, each end in or out as given.
        /// </summary>
        public static bool Between(this double value, double low, double high, bool lowInclusive = true, bool highInclusive = true)
            => (lowInclusive ? value >= low : value > low) && (highInclusive ? value <= high : value < high);

        /// <summary>
        /// Hospice care in the period: an inpatient stay ending in it with discharge to hospice,
        /// or a hospice encounter, a "yes" hospice assessment, a hospice care order or intervention,
        /// or a hospice diagnosis at some time in it.
        /// </summary>
        public static bool HasHospice(this PatientRoot patient, MeasurementPeriod period)
            => patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient) && enc.EndsDuring(period)
                   && enc.DischargeCode != null && (enc.DischargeCode.Code == DischargeStatus_DischargedHomeHospiceCare || enc.DischargeCode.Code == DischargeStatus_DischargedHealthCareFacilityHospiceCare))
               || patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_HospiceEncounter) && enc.Overlaps(period))
               || patient.AssessmentPerformed.Any(ap => ap.HasActivity(AssessmentPerformed_HospiceCareMinimumDataSet) && ap.Overlaps(period)
                   && (ap.HasResultCode(Result_Yes) || ap.Result?.Value == Result_Yes))
               || patient.InterventionOrders.Any(io => io.HasActivity(Intervention_HospiceCareAmbulatory, Intervention_HospiceCareAmbulatoryOld) && io.StartsDuring(period))
               || patient.InterventionPerformed.Any(ip => ip.HasActivity(Intervention_HospiceCareAmbulatory, Intervention_HospiceCareAmbulatoryOld) && ip.Overlaps(period))
               || patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Hospice) && d.Overlaps(period));

        /// <summary>
        /// Palliative care in the period: a palliative care questionnaire, diagnosis, encounter or
        /// intervention at some time in it.
        /// </summary>
        public static bool PalliativeCareInPeriod(this PatientRoot patient, MeasurementPeriod period)
            => patient.AssessmentPerformed.Any(ap => ap.HasActivityCode(AssessmentPerformed_PalliativeCareQuestionnaire) && ap.Overlaps(period))
               || patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_PalliativeCare) && d.Overlaps(period))
               || patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_PalliativeCare) && enc.Overlaps(period))
               || patient.InterventionPerformed.Any(ip => ip.HasActivity(InterventionPerformed_PalliativeCare) && ip.Overlaps(period));

        /// <summary>
        /// Aged 66 or more at the period end, with a frailty indicator in the period and an
        /// advanced illness in the period or the year before.
        /// </summary>
        public static bool AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(this PatientRoot patient, MeasurementPeriod period)
            => patient.AgeAtEnd(period) >= 66 && patient.HasFrailty(period) && patient.HasAdvancedIllness(period);

        /// <summary>
        /// Aged 66 or more at the period end, and the latest housing status assessed before the
        /// period ends is "lives in nursing home".
        /// </summary>
        public static bool AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(this PatientRoot patient, MeasurementPeriod period)
        {
            if (patient.AgeAtEnd(period) < 66)
            {
                return false;
            }
            AssessmentPerformedRef housing = patient.AssessmentPerformed
                .Where(ap => ap.HasActivity(AssessmentPerformed_HousingStatus) && ap.StartsBeforeEnd(period, allowAbutting: true))
                .MostRecent(ap => ap.EffectiveTime.Low);
            return housing.HasResultCode(Result_LivesInNursingHome);
        }

        /// <summary>
        /// The advanced illness and frailty exclusion without its over-80 branch: aged 66 or more
        /// at the period end, frail and with an advanced illness.
        /// </summary>
        public static bool FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(this PatientRoot patient, MeasurementPeriod period)
            => patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period);

        /// <summary>
        /// Aged 66 or more at the period end, with long-term care stays in the period that, merged
        /// where they overlap or meet, last more than 90 days on end.
        /// </summary>
        public static bool FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(this PatientRoot patient, MeasurementPeriod period)
        {
            if (patient.AgeAtEnd(period) < 66)
            {
                return false;
            }
            List<DateRangeRef> stays = patient.EncountersPerformed
                .Where(enc => enc.HasActivity(EncounterPerformed_CareServicesInLongTermResidentialFacility, EncounterPerformed_NursingFacilityVisit) && enc.Overlaps(period))
                .Select(enc => enc.DayOf())
                .ToList();
            return stays.Merge().Any(s => (s.High.Value.Date - s.Low.Date).Days + 1 > 90);
        }

        /// <summary>
        /// Joins the ranges that overlap or meet (the next begins by the day after one ends).
        /// </summary>
        public static List<DateRangeRef> Merge(this IEnumerable<DateRangeRef> ranges)
        {
            List<DateRangeRef> merged = new List<DateRangeRef>();
            foreach (DateRangeRef r in ranges.OrderBy(r => r.Low))
            {
                DateRangeRef last = merged.LastOrDefault();
                if (last != null && r.Low.Date <= last.High.Value.Date.AddDays(1))
                {
                    if (r.High > last.High)
                    {
                        last.High = r.High;
                    }
                }
                else
                {
                    merged.Add(new DateRangeRef(r.Low, r.High));
                }
            }
            return merged;
        }

        internal static bool HasFrailty(this PatientRoot patient, MeasurementPeriod period)
            => patient.DeviceOrderd.Any(d => d.HasActivity(Device_Frailty) && d.StartsDuring(period))
               || patient.DeviceApplied.Any(d => d.HasActivity(Device_Frailty) && d.Overlaps(period))
               || patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_Frailty) && d.Overlaps(period))
               || patient.EncountersPerformed.Any(enc => enc.HasActivity(EncounterPerformed_Frailty) && enc.Overlaps(period))
               || patient.Symptoms.Any(s => s.HasActivity(Symptom_Frailty) && s.Overlaps(period));

        private static bool HasAdvancedIllness(this PatientRoot patient, MeasurementPeriod period)
        {
            DateRangeRef window = new DateRangeRef(period.EffectiveTime.Low.AddYears(-1), period.EffectiveTime.High);
            return patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_AdvancedIllness) && d.StartsDuring(window))
                   || patient.MedicationsActive.Any(m => m.HasActivity(Medication_Dementia) && m.Overlaps(window));
        }

        private static int AgeAt(DateTime birth, DateTime at)
        {
            int age = at.Year - birth.Year;
            if (at.Date < birth.Date.AddYears(age))
            {
                age--;
            }
            return age;
        }
    }
}
