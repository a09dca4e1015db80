/*
 * Evaluates one population of CMS986v2 per patient. PatientPopulation selects qualifying inpatient
 * encounters, stores them on the shared result under a fixed key and counts them.
 * MeasureObservation then reads that list back, sums four shared observation scores and scales the
 * sum to a percentage against a denominator of 4, 2 or 1, chosen from screening and assessment
 * findings. PatientPopulation must therefore run first on the same result.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EH
{
    public class CMS986v2Population6Evaluator : LogicEvaluator
    {
        // Encounters
        private const string EncounterPerformed_EncounterInpatient =
            "2.16.840.1.113883.3.666.5.307";
        private const string EncounterPerformed_EmergencyDepartmentVisit =
            "2.16.840.1.113883.3.117.1.7.1.292";
        private const string EncounterPerformed_ObservationServices =
            "2.16.840.1.113762.1.4.1111.143";
        // Malnutrition
        private const string Diagnosis_MalnutritionDiagnosis =
            "2.16.840.1.113762.1.4.1095.55";
        private const string AssessmentPerformed_MalnutritionRiskScreening =
            "2.16.840.1.113762.1.4.1095.92";
        private const string AssessmentPerformed_NutritionAssessment =
            "2.16.840.1.113762.1.4.1095.21";
        private const string Status_NutritionAssessment_ModeratelyMalnourished =
            "2.16.840.1.113762.1.4.1095.44";
        private const string Status_NutritionAssessment_NotMildlyMalnourished =
            "2.16.840.1.113762.1.4.1095.48";
        private const string Status_NutritionAssessment_SeverelyMalnourished =
            "2.16.840.1.113762.1.4.1095.42";
        // Dietitian Orders
        private const string InterventionOrder_HospitalDietitianReferral =
            "2.16.840.1.113762.1.4.1095.91";
        // Care Plan
        private const string InterventionPerformed_NutritionCarePlan =
            "2.16.840.1.113762.1.4.1095.93";
        // Result
        private const string Result_MalnutritionScreeningAtRisk =
            "2.16.840.1.113762.1.4.1095.38";
        private const string Result_MalnutritionScreeningNotAtRisk =
            "2.16.840.1.113762.1.4.1095.34";
        // Misc
        private const string GlobalMalnutritionEncounter = "Global Malnutrition Encounter";

        public CMS986v2Population6Evaluator()
        {
            Name = "Population6";
            // Marks this population's observations to be combined with the Average operator.
            Operator = MeasureObservationOp.Average;
        }

        public override void PatientPopulation(
            MeasureSubject subject,
            MeasureScoring calculation,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // An encounter qualifies only if it falls during the period, passes the length-of-stay
            // check with bound 1, carries the inpatient value set and passes the inclusive 65-year
            // comparison between birth and encounter start.
            var encs = (
                from enc in patient.EncountersPerformed
                where
                    enc.During(period)
                    && enc.LengthOfStay(1, TemporalBound.High, true)
                    && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                    && patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 65, true)
                select enc
            );

            var encsList = encs.ToList();
            // With no qualifying encounter, nothing is stored and neither population is set, so
            // the key exists only for patients with at least one encounter.
            if (encsList.Count() > 0)
            {
                result.Encounters.Add(GlobalMalnutritionEncounter, encsList);
                // Both populations equal the encounter count, so three qualifying stays set each
                // to 3.
                result.SetPatientPopulation((uint)encsList.Count());
                result.SetMeasurePopulation((uint)encsList.Count());
            }
        }

        public override void MeasureObservation(
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // The numerator is the sum of the four shared observation helpers, each given the same
            // subject, patient, period and result.
            var number = CMS986v2Logic.MeasureObservation1(subject, patient, period, result)
                + CMS986v2Logic.MeasureObservation2(subject, patient, period, result)
                + CMS986v2Logic.MeasureObservation3(subject, patient, period, result)
                + CMS986v2Logic.MeasureObservation4(subject, patient, period, result);

            // This lookup depends on PatientPopulation having added the key for this result.
            var encounters = result.Encounters[GlobalMalnutritionEncounter];

            // True when any encounter has a not-at-risk screening starting during its
            // hospitalization with observation and no dietitian referral ordered in that same
            // window.
            bool anyNotMalnourished = encounters.Any(enc => {
                bool hasMalnutritionRiskScreening = patient.AssessmentPerformed.Any(ap =>
                    ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_MalnutritionRiskScreening)
                    && ap.StartsDuring(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))
                    && ap.Result is not null
                    && ap.Result.Code.ValueSets.Contains(Result_MalnutritionScreeningNotAtRisk)
                );

                bool hasDietitianOrder = patient.InterventionOrders.Any(ap =>
                    ap.ActivityCode.ValueSets.Contains(InterventionOrder_HospitalDietitianReferral)
                    && ap.StartsDuring(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))
                );

                return hasMalnutritionRiskScreening && !hasDietitianOrder;
            });

            // True when any encounter has a nutrition assessment in that window whose result is in
            // the NotMildlyMalnourished status set.
            bool anyMildlyMalnourished = encounters.Any(enc => {
                bool hasNutritionAssessment = patient.AssessmentPerformed.Any(ap =>
                    ap.ActivityCode.ValueSets.Contains(AssessmentPerformed_NutritionAssessment)
                    && ap.StartsDuring(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))
                    && ap.Result is not null
                    && ap.Result.Code.ValueSets.Contains(Status_NutritionAssessment_NotMildlyMalnourished)
                );

                return hasNutritionAssessment;
            });

            // The denominator defaults to 4, and the not-at-risk case is tested first, so 1 wins
            // when both flags hold. Because the denominator is a float, the division is not
            // truncated: a sum of 2 gives 2/4*100 = 50, or 200 with denominator 1.
            float denominator = 4;
            if (anyNotMalnourished)
            {
                denominator = 1;
            }
            else if (anyMildlyMalnourished)
            {
                denominator = 2;
            }

            float result1 = number / denominator * 100;
            // Reports the percentage as a single-element observation list.
            result.SetMeasureObservationResult([ result1 ]);
        }
    }
}
