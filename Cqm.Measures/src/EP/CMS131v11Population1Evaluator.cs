/*
 * Evaluates one patient against a period for a measure whose initial population needs a diabetes
 * diagnosis, an age window and a qualifying encounter. Exclusions are handed to patient-model
 * helpers, and the numerator is based on eye exams. Each override records its result on the shared
 * LogicResult only when its condition holds. The numerator builds a widened date range locally and
 * uses the same exam value set for two look-ups, one within the period and one within that wider
 * range.
 */
using System;
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using System.Linq;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS131v11Population1Evaluator : LogicEvaluator
    {
        // Value Sets

        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";

        private const string Diagnosis_DiabeticRetinopathy = "2.16.840.1.113883.3.526.3.327";

        // Encounter Performed
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";

        //Physical Exam
        private const string PhysicalExam_RetinalorDilatedEyeExam = "2.16.840.1.113883.3.464.1003.115.12.1088";

        public CMS131v11Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// All four conditions are chained with &amp;&amp;, so the birth-date tests and the
        /// encounter scan run only after a diabetes diagnosis overlapping the period is found. The
        /// age window uses an 18-year offset against the period end and a 75-year offset against
        /// the period start.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // DEFINE: Initial Population
            var defineInitialPopulation =

                patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes) && TemporalOps.Overlaps(pa, period)) &&
                TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true) &&
                TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 75, false)   &&                                                    
                patient.EncountersPerformed.Any(
                enc =>
                    TemporalOps.During(enc, period) &&
                    (
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                        )

                );

            if (defineInitialPopulation)
            {
                result.SetPatientPopulation(1);
            }
        }
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Hospice, either of the two frailty-related helpers, or palliative care in the period
            // excludes the patient. The || chain stops at the first helper that returns true.
            var definePatientHospice = patient.HasHospice(period) || patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period) || patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period) || patient.PalliativeCareInPeriod(period);

            if (definePatientHospice)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            var diagnosisDiabeticRetinopathy = patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_DiabeticRetinopathy) && TemporalOps.Overlaps(d, period));

            var physicalExamRetinalorDilatedEyeExam = patient.PhysicalExamsPerformed.Any(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExam_RetinalorDilatedEyeExam) &&
                TemporalOps.During(pep, period));


            // The wider window keeps the period's end but moves its start back one year, so a
            // period running from day D to day E gives a window from D minus one year through E.
            // Only EffectiveTime is set on this EventRef.
            var priorYear = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddYears(-1),
                    High = period.EffectiveTime.High,
                }
            };
            var physicalExamRetinalorDilatedOver12MonthsPrior = patient.PhysicalExamsPerformed.Any(pef =>
                pef.ActivityCode.ValueSets.Contains(PhysicalExam_RetinalorDilatedEyeExam) && TemporalOps.During(pef, priorYear));

            // When retinopathy overlaps the period, only an exam during the period counts. Without
            // retinopathy, an exam anywhere in the widened window counts, and that window also
            // contains the period itself.
            if ((diagnosisDiabeticRetinopathy && physicalExamRetinalorDilatedEyeExam) ||
                (!diagnosisDiabeticRetinopathy && physicalExamRetinalorDilatedOver12MonthsPrior))
            {
                result.SetNumerator(1);
            }
        }

    }


}
