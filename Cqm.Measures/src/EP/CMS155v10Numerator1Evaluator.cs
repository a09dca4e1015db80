/*
 * Defines the base population of a patient-based measure. A patient counts once when aged 3 to
 * under 17 at the period start and having at least one listed encounter within the period.
 * Exclusion applies for hospice or a pregnancy diagnosis overlapping the period. Numerator checks
 * for BMI percentile, height and weight findings. The Population2 and Population3 classes inherit
 * the population and exclusion steps unchanged and replace only Numerator, so edits to those steps
 * here affect all three.
 */
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{

    public class CMS155v10Numerator1Evaluator : LogicEvaluator
    {
        public const string Diagnosis_Pregnancy = "2.16.840.1.113883.3.526.3.378";
        public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        public const string EncounterPerformed_EstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        public const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
        public const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        public const string EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        public const string PhysicalExamFinding_BMIPercentile = "2.16.840.1.113883.3.464.1003.121.12.1012";
        public const string PhysicalExamFinding_Height = "2.16.840.1.113883.3.464.1003.121.12.1014";
        public const string PhysicalExamFinding_Weight = "2.16.840.1.113883.3.464.1003.121.12.1015";

        /// <summary>
        /// These two IDs are read only by the derived Population2 and Population3 numerators.
        /// </summary>
        public const string InterventionPerformed_CounselingNutrition = "2.16.840.1.113883.3.464.1003.195.12.1003";
        public const string InterventionPerformed_CounselingPhysicalActivity = "2.16.840.1.113883.3.464.1003.118.12.1035";

        public const string Stratum1 = "Stratum 1";

        public const string Stratum2 = "Stratum 2";

        public const string OutpatientVisits = "OutpatientVisits";

        /// <summary>
        /// Derived classes run this constructor first, keeping both strata, and then overwrite
        /// Name.
        /// </summary>
        public CMS155v10Numerator1Evaluator()
        {
            Name = "Population1";

            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps encounters within the period whose code is in any of seven encounter value
            // sets. The list only decides membership: the population is 1 however many visits
            // match.
            var outpatientVisits = patient
                .EncountersPerformed
                .Where(enc => TemporalOps.During(enc, period) &&
                    (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EstablishedOfficeVisit0to17) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)))
                .ToList();

            // Age at the period start must be at least 3 years and, with the false flag, strictly
            // under 17 years.
            var patientAge = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 3) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17, false);

            if (patientAge && outpatientVisits.Any())
            {
                result.Encounters.Add(OutpatientVisits, outpatientVisits);
                result.SetPatientPopulation(1);
            }

            // Stratum 1 covers 3 to under 12 years and Stratum 2 covers 12 to under 17. A patient
            // born exactly 12 years before the period start fails the exclusive High 12 bound here
            // but meets Stratum 2's Low 12 bound.
            var outpatientStratum1 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 3) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 12, false);
            if (patientAge && outpatientStratum1)
            {
                result.SetStratum(Stratum1);
            }

            var outpatientStratum2 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 12) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17, false);
            if (patientAge && outpatientStratum2)
            {
                result.SetStratum(Stratum2);
            }
        }

        /// <summary>
        /// Excludes the patient once, with count 1, when HasHospice holds or any pregnancy
        /// diagnosis overlaps any part of the period.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var denominatorExclusion = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Pregnancy) && TemporalOps.Overlaps(pa, period));

            if (patient.HasHospice(period) || denominatorExclusion)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Met when a BMI percentile, a height and a weight finding each fall within the period and
        /// have a result. The result needs a code or a value. A finding with a null result does not
        /// count.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // All requires each of the three IDs to be matched by at least one finding. Different
            // findings may satisfy different IDs, and one finding listed in several sets can
            // satisfy more than one.
            if (new[] { PhysicalExamFinding_BMIPercentile, PhysicalExamFinding_Height, PhysicalExamFinding_Weight }.All(finding => patient
                .PhysicalExamsPerformed
                .Any(pef => TemporalOps.During(pef, period) &&
                    pef.ActivityCode.ValueSets.Contains(finding) &&
                    pef.Result != null && (pef.Result.Code != null || pef.Result.Value != null))))
            {
                result.SetNumerator(1);
            }
        }
    }
}
