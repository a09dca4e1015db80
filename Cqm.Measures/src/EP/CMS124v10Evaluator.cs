/*
 * Evaluates measure CMS124v10 for one patient as a single-population proportion measure. The logic
 * object limits the population by age, an administrative gender code of "F" and a qualifying
 * encounter in the period. It excludes patients for hospice, palliative care, a hysterectomy
 * procedure or a diagnosis of absent cervix. It counts the numerator when a Pap test within a
 * 3-year window or an HPV test within a 5-year window carries a non-empty result. Outcomes are
 * written only by calling setters on the shared LogicResult with 1.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{    
    public class CMS124v10Evaluator : MeasureEvaluator
    {
        public CMS124v10Evaluator() {
            this.MeasureId = "CMS124v10";
            this.Subject = MeasureSubject.Patient;
            this.Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS124v10Population1Evaluator());
        }
    }
    /// <summary>
    /// Holds the value-set identifiers the three overrides match against ActivityCode.ValueSets;
    /// only the setters for tests that pass are called.
    /// </summary>
    public class CMS124v10Population1Evaluator : LogicEvaluator
    {
        private const string LaboratoryTestPerformed_HPVTest = "2.16.840.1.113883.3.464.1003.110.12.1059";
        private const string LaboratoryTestPerformed_PapTest = "2.16.840.1.113883.3.464.1003.108.12.1017";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string ProcedurePerformed_HysterectomyWithNoResidualCervix = "2.16.840.1.113883.3.464.1003.198.12.1014";
        private const string Diagnosis_CongenitalAcquiredAbsenceofCervix = "2.16.840.1.113883.3.464.1003.111.12.1016";
        public CMS124v10Population1Evaluator()
         : base()
        {
            Name = "Population1";
        }
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, Cqm.Models.Core.PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            // Both bounds use true as the final flag, with 23 years against the period's Low bound
            // and 64 years against its High bound.
            bool age = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 23, true)
                && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 64, true);
            // This is an exact, case-sensitive string comparison, so "f", "female" or a null code
            // all leave sex false.
            bool sex = patient.PatientRef.AdministrativeGenderCode == "F";
            // As in the population check, the encounter must lie within the period and match any
            // one of six encounter value sets.
            bool encounter = patient.EncountersPerformed.Any(enc =>
                enc.During(period)
                && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
            );

            if (age && sex && encounter)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Uses a zero-minute offset, so no margin is added to the comparison between the
            // procedure's end and the period.
            bool procedurePerformed = patient.ProceduresPerformed.Any(pp =>
                pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HysterectomyWithNoResidualCervix)
                && pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)
            );
            // Diagnosis timing is checked by when it starts, not by overlap, so a long-standing
            // diagnosis that is still open can qualify.
            bool diagnosis = patient.Diagnosis.Any(pa =>
                pa.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)
                && pa.ActivityCode.ValueSets.Contains(Diagnosis_CongenitalAcquiredAbsenceofCervix)
            );
            // Any one condition is enough; the two helper checks receive only the period.
            if ((patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
                || procedurePerformed
                || diagnosis)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, Cqm.Models.Core.PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A Pap test with a null or empty result value never counts, however recent it is.
            bool lab = patient.LaboratoryTestPerformed.Any(ltp =>
                ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_PapTest)
                && ltp.Result != null
                && !string.IsNullOrEmpty(ltp.Result.Value)
                && ltp.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 3, true)
            );
            // The age check compares the birth with the test itself, not the period, so a patient
            // aged 32 now whose HPV test was done at 28 does not qualify through this test.
            bool lab2 = patient.LaboratoryTestPerformed.Any(ltp =>
                ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_HPVTest)
                && ltp.Result != null
                && !string.IsNullOrEmpty(ltp.Result.Value)
                && ltp.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 5, true)
                && patient.Birth.StartsBeforeStart(ltp, TemporalUnit.Year, TemporalBound.Low, 30, true)
            );
            // Either test type alone meets the numerator; when neither holds, the result is left
            // unchanged.
            if (lab || lab2)
            {
                result.SetNumerator(1);
            }
        }
    }
}
