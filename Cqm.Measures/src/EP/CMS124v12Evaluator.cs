/*
 * Evaluates the CMS124v12 measure per patient. The measure class registers a patient-subject
 * proportion measure with a single population evaluator. Population requires an age window, the
 * "F" gender code and a qualifying encounter in the period. Exclusion covers hospice, palliative
 * care, hysterectomy and absence-of-cervix records. The numerator looks for a Pap or HPV test that
 * has a non-empty result within its look-back window. Every override only raises its flag on the
 * shared LogicResult when its test passes.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS124v12Evaluator : MeasureEvaluator
    {
        #region Constructors
        public CMS124v12Evaluator(): base()
        {
            MeasureId = "CMS124v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS124v12Population1Evaluator());
        }
        #endregion
    }
    public class CMS124v12Population1Evaluator : LogicEvaluator
    {
        #region Constants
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
        #endregion

        #region Constructors
        public CMS124v12Population1Evaluator() : base()
        {
            Name = "Population1";
        }
        #endregion

        #region Methods
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Both age bounds are measured against the period start and both pass allowAbutting
            // true, unlike the measures in the neighbouring files. The offsets are 24 with the Low
            // bound and 64 with the High bound.
            var birthInRange = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 24, allowAbutting: true) &&
                            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 64, allowAbutting: true);

            // Exact, case-sensitive comparison: "f", "female" or a null gender code all fail.
            var isFemale = patient.PatientRef.AdministrativeGenderCode == "F";

            // Six value sets qualify here, and there are no exact-code comparisons. The encounter
            // must still lie During the period.
            var encounterOrVisit = patient.EncountersPerformed.Any(enc => enc.During(period) &&
                            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));

            if (birthInRange && isFemale && encounterOrVisit)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Denominator Exclusion
            // Documentation of one of the following:
            // Hysterectomy with No Residual Cervix before end of the measurement period
            // Congenital or acquired diagnosis of absence of cervix before the end of the 
            // measurement period

            var hysterectomy = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HysterectomyWithNoResidualCervix) &&
                                    pp.EndsBeforeEnd(period));
            // The diagnosis is anchored on its start (StartsBeforeEnd) while the hysterectomy
            // procedure above is anchored on its end (EndsBeforeEnd). Both are compared against
            // the period.
            var absenceOfCervix = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period) &&
                                    pa.ActivityCode.ValueSets.Contains(Diagnosis_CongenitalAcquiredAbsenceofCervix));


            // The inner parentheses do not change the result, since every term is joined with ||.
            // Any single condition sets the exclusion.
            if ((patient.HasHospice(period) ||
                patient.PalliativeCareInPeriod(period)) ||
                hysterectomy ||
                absenceOfCervix)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Numerator
            // Pap test with a result within 3 years, or HPV test with a result
            // within 5 years performed at age 30 or older
            var papTestInPeriod = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_PapTest) &&
                                    ltp.Result != null && !string.IsNullOrEmpty(ltp.Result.Value) && ltp.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 3, allowAbutting: true));
            // HPV differs from Pap in three ways: a 5-year rather than 3-year offset on
            // StartsBeforeEnd, and an extra age check. That age check passes the lab test itself,
            // not the period, to StartsBeforeStart, so it is measured at the test's own time. Both
            // checks require a non-null Result with a non-empty Value, and that check runs before
            // the date tests, so a test without a result is rejected early.
            var hpvTestInPeriod = patient.LaboratoryTestPerformed.Any(ltp =>
                                    ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_HPVTest) &&
                                    ltp.Result != null && !string.IsNullOrEmpty(ltp.Result.Value) &&
                                    ltp.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 5, allowAbutting: true) &&
                                    patient.Birth.StartsBeforeStart(ltp, TemporalUnit.Year, TemporalBound.Low, 30, allowAbutting: true));

            // Either test alone satisfies the numerator; the two are not counted separately.
            if (papTestInPeriod || hpvTestInPeriod)
            {
                result.SetNumerator(1);
            }
        }
        #endregion

    }
}
