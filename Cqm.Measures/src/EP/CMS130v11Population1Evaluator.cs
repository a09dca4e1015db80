/*
 * Evaluates one patient against a period for a proportion measure with an age-and-encounter
 * initial population, two age strata, a denominator exclusion and a screening numerator. The
 * constructor registers both stratum labels so that PatientPopulation can later assign a patient
 * to them by name. Each override writes its outcome into the shared LogicResult only when its
 * condition holds and otherwise leaves it unchanged. Qualifying events are found by value-set
 * membership of their activity code plus a temporal test against the period. The exclusion step
 * also calls helper checks on the patient model.
 */
using System;
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS130v11Population1Evaluator : LogicEvaluator
    {
        // Value Sets

        // Diagnosis
        private const string Diagnosis_MalignantNeoplasmofColon = "2.16.840.1.113883.3.464.1003.108.12.1001";

        //Encounter Performed
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";

        //Laboratory
        private const string LaboratoryTestPerformed_FecalOccultBloodTestFOBT = "2.16.840.1.113883.3.464.1003.198.12.1011";
        private const string LaboratoryTestPerformed_FITDNA = "2.16.840.1.113883.3.464.1003.108.12.1039";



        //DiagnosticStudy Performed

        private const string DiagnosticStudyPerformed_CTColonography = "2.16.840.1.113883.3.464.1003.108.12.1038";


        //Proceudre Performed
        private const string ProcedurePerformed_Colonoscopy = "2.16.840.1.113883.3.464.1003.108.12.1020";
        private const string ProcedurePerformed_FlexibleSigmoidoscopy = "2.16.840.1.113883.3.464.1003.198.12.1010";
        private const string ProcedurePerformed_TotalColectomy = "2.16.840.1.113883.3.464.1003.198.12.1019";



        // AGE STRATA
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";

        public CMS130v11Population1Evaluator()
        {
            Name = "Population1";
            // The strata are registered once per evaluator instance, at construction, using the
            // same constants later passed to SetStratum.
            AddStratum(Stratum1);
            AddStratum(Stratum2);
        }

        /// <summary>
        /// The age window is made of two birth-date tests: a 46-year offset against the period end
        /// and a 75-year offset against the period start. The encounter check is computed
        /// separately and is combined with the age window only for the initial population flag.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // DEFINE: Initial Population
            var defineInitialPopulation =
                TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 46, true) &&
                TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 75, false);

                // This scan is its own statement, so it runs even when the age window has already
                // failed.
                var checkEncounters = 
                patient.EncountersPerformed.Any(
                enc =>
                    TemporalOps.During(enc, period) &&
                    (
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                        )
                );

            // The initial population is set only when the age window holds and a qualifying
            // encounter during the period is present.
            if(defineInitialPopulation && checkEncounters)
            {
                result.SetPatientPopulation(1);

            }

            // DEFINE:  Check for start sterta 1 
            var checkStertta1 = TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 46, true) &&
                TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 49, true);

            // Stratum 1 uses the same lower bound as the initial population, 46 years against the
            // period end, with an upper bound of 49 years against the period start. It is assigned
            // only when the age window held in defineInitialPopulation also holds.
            if(defineInitialPopulation && checkStertta1)
            {
                result.SetStratum(Stratum1);
            }

            // DEFINE:  Check for start sterta 2
            var checkStertta2 = TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 50, true) &&
            TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 75, false);

            // Stratum 2 starts at 50 years against the period end and reuses the 75-year upper
            // test of the initial population. Its check runs independently of stratum 1, so both
            // setters are reached in turn.
            if (defineInitialPopulation && checkStertta2)
            {
                result.SetStratum(Stratum2);
            }


        }

        /// <summary>
        /// Any one of the four helper checks on the patient model, a colon cancer diagnosis, or a
        /// total colectomy procedure is enough to exclude. All of them are computed before the
        /// single combined test, so every Any scan runs even when an earlier one has already
        /// matched.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // DEFINE: Denominator Exclusions
            // Hospice Palliative Care 
            // Encounter Palliative or BeingCaringforSomeone
             var defineDenominatorExcusions = patient.HasHospice(period) || patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period) || patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period) || patient.PalliativeCareInPeriod(period);

            // To check for Diagnonsis of MalignantNeoplasmOfColon 
            var diagnosis_MalignantNeoplasmOfColon = patient.Diagnosis.Any(pp => pp.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofColon) &&
                (TemporalOps.StartsConcurrent(pp, period) || TemporalOps.StartsBeforeEnd(pp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            );

            //checkfor Total Colectomy 
            var procedurePerformedTotalColectomy = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_TotalColectomy) &&
            TemporalOps.EndsBeforeEnd(pp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false)
            );

            if (diagnosis_MalignantNeoplasmOfColon || procedurePerformedTotalColectomy || defineDenominatorExcusions)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        /// <summary>
        /// Five screening checks are evaluated, and any single match sets the numerator.
        /// Colonoscopy, flexible sigmoidoscopy and CT colonography each pair an EndsBeforeStart
        /// test, with look-back offsets of 10, 4 and 5 years, with a zero-minute EndsBeforeEnd
        /// test. The FIT-DNA check uses start-based tests in the same way, with a 2-year offset.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var procedurePerformedColonoscopy = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Colonoscopy) &&  (TemporalOps.EndsBeforeStart(pp, period, TemporalUnit.Year, TemporalBound.Low, 10, true) ||
                TemporalOps.EndsBeforeEnd(pp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            );
            // Lab tests count only when a result value is recorded. The FOBT check also requires
            // the test to fall during the period, with no look-back offset.
            var laboratoryTestPerformedFecalOccultBloodTestFOBT = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_FecalOccultBloodTestFOBT)  && TemporalOps.During(ltp, period) && ltp.Result != null
            );
            var procedurePerformedFlexibleSigmoidoscopy = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_FlexibleSigmoidoscopy) 
            && (TemporalOps.EndsBeforeStart(pp, period, TemporalUnit.Year, TemporalBound.Low, 4, true) ||
                TemporalOps.EndsBeforeEnd(pp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            );
            var laboratoryTestPerformedFITDNA = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_FITDNA) 
            &&ltp.Result != null && (TemporalOps.StartsBeforeStart(ltp, period, TemporalUnit.Year, TemporalBound.Low, 2, true) ||
                TemporalOps.StartsBeforeEnd(ltp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            );

           
            var diagnosticStudyPerformedCTColonography = patient.DiagnosticStudyPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_CTColonography) 
            && (TemporalOps.EndsBeforeStart(pp, period, TemporalUnit.Year, TemporalBound.Low, 5, true) ||
                TemporalOps.EndsBeforeEnd(pp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            );

            if (procedurePerformedColonoscopy || laboratoryTestPerformedFecalOccultBloodTestFOBT || procedurePerformedFlexibleSigmoidoscopy || laboratoryTestPerformedFITDNA || diagnosticStudyPerformedCTColonography)
            {
                result.SetNumerator(1);
            }


        }

    }
                    
}
