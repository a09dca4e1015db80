/*
 * Defines the CMS349v4 measure as a patient-based proportion measure and supplies its single block
 * of population logic. CMS349v4Evaluator sets the measure id, subject and scoring and registers
 * one CMS349v4Population1Evaluator through AddLogic. The population needs an age match and a
 * qualifying visit during the period. Patients with an HIV-related diagnosis starting before the
 * period are excluded, and the numerator counts any matching HIV laboratory test. Each method
 * writes a count of 1 to the shared LogicResult only when its test passes.
 */
using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS349v4Evaluator : MeasureEvaluator
    {
        public CMS349v4Evaluator()
        {
            MeasureId = "CMS349v4";
            Subject = Cqm.Models.Core.MeasureSubject.Patient;
            Scoring = Cqm.Models.Core.MeasureScoring.Proportion;

            // This is the only AddLogic call, so this evaluator holds a single population set.
            AddLogic(new CMS349v4Population1Evaluator());
        }
    }

    public class CMS349v4Population1Evaluator : LogicEvaluator
    {
        const string Diagnosis_ConditionsDueToHumanImmunodeficiencyVirus = "2.16.840.1.113762.1.4.1056.54";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        const string LaboratoryTestPerformed_HumanImmunodeficiencyVirusLaboratoryTestCodesAbAg = "2.16.840.1.113762.1.4.1056.50";
        /// <summary>
        /// Unlike the value-set OIDs above, this is a single code compared with ActivityCode.Code
        /// by exact string equality in Numerator.
        /// </summary>
        const string LaboratoryTestPerformed_HIV1_2TestsMeaningfulUseLioncCode = "75622-1";

        public CMS349v4Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The age window uses Year units: 15 against the Low bound with flag true, and 66
            // against the High bound with flag false. The two flags differ, so swapping them
            // changes the test.
            var populationCriteria = Utils.TemporalOps.StartsBeforeStart(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.Low, 15, true) &&
                                    Utils.TemporalOps.StartsBeforeStart(patient.Birth, period, Utils.TemporalUnit.Year, Utils.TemporalBound.High, 66, false);

            // Any of the five office or preventive-care value sets qualifies, provided the
            // encounter falls During the period.
            var boolean0 = patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                                                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17)) &&
                                                                Utils.TemporalOps.During(enc, period));

            if (populationCriteria && boolean0)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An HIV-related diagnosis counts only when it satisfies StartsBeforeStart against the
            // period, in Minute units with offset 0 and flag false.
            if (patient.Diagnosis.Any(ep => Utils.TemporalOps.StartsBeforeStart(ep, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) &&
                ep.ActivityCode.ValueSets.Contains(Diagnosis_ConditionsDueToHumanImmunodeficiencyVirus)))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The age test is repeated against each lab test rather than the period. Birth is
            // compared with the test's own timing: 15 years through StartsBeforeStart and 66
            // through StartsBeforeEnd. A test taken outside that age range does not count even
            // when the patient is in the population. The test must also StartsBeforeEnd the period
            // and match either the value set or the single code.
            var boolean0 = patient.LaboratoryTestPerformed.Any(ltp => Utils.TemporalOps.StartsBeforeStart(patient.Birth, ltp, Utils.TemporalUnit.Year, Utils.TemporalBound.Low, 15, true) &&
                                                                        Utils.TemporalOps.StartsBeforeEnd(patient.Birth, ltp, Utils.TemporalUnit.Year, Utils.TemporalBound.High, 66, false) &&
                                                                        Utils.TemporalOps.StartsBeforeEnd(ltp, period, Utils.TemporalUnit.Minute, Utils.TemporalBound.Low, 0, false) &&
                                                                        (ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_HumanImmunodeficiencyVirusLaboratoryTestCodesAbAg) ||
                                                                        ltp.ActivityCode.Code == LaboratoryTestPerformed_HIV1_2TestsMeaningfulUseLioncCode));

            if (boolean0)
            {
                result.SetNumerator(1);
            }
        }
    }
}
