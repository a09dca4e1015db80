/*
 * Decides, for one patient and measurement period, whether the patient enters the population, is
 * excluded from the denominator and meets the numerator, each by calling a setter on the shared
 * LogicResult with 1. The population needs two age checks, a hypertension diagnosis overlapping a
 * window that reaches one year before the period, and a qualifying encounter during the period.
 * The exclusion step accepts any one of several hospice, diagnosis, procedure, encounter, frailty
 * or palliative conditions. The numerator uses blood-pressure readings taken outside inpatient and
 * emergency encounters. It asks whether the lowest diastolic and systolic values on the day of the
 * latest readings are under 90 and 140.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Population logic whose three overrides read the patient's records and set a value only on a
    /// positive outcome, leaving the result untouched otherwise.
    /// </summary>
    public class CMS165v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers, each tested with ActivityCode.ValueSets.Contains; the two
        /// blood-pressure constants further down are compared with ActivityCode.Code instead.
        /// </summary>
        const string DiagnosisActive_ChronicKidneyDiseaseStage5 = "2.16.840.1.113883.3.526.3.1002";
        const string DiagnosisActive_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";
        const string DiagnosisActive_EssentialHypertension = "2.16.840.1.113883.3.464.1003.104.12.1011";
        const string DiagnosisActive_Pregnancy = "2.16.840.1.113883.3.526.3.378";
        const string DiagnosisActive_KidneyTransplantRecipient = "2.16.840.1.113883.3.464.1003.109.12.1029";
        const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_ESRDMonthlyOutpatientServices = "2.16.840.1.113883.3.464.1003.109.12.1014";
        const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        const string EncounterPerformed_PreventiveCare_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCare_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string PhysicalExamFinding_DiastolicBloodPressure = "8462-4";
        const string PhysicalExamFinding_SystolicBloodPressure = "8480-6";
        const string ProcedurePerformed_DialysisServices = "2.16.840.1.113883.3.464.1003.109.12.1013";
        const string ProcedurePerformed_KidneyTransplant = "2.16.840.1.113883.3.464.1003.109.12.1012";
        const string ProcedurePerformed_VascularAccessforDialysis = "2.16.840.1.113883.3.464.1003.109.12.1011";
        public CMS165v11Population1Evaluator()
        {
            // Same name as the population logic in CMS177v11.cs.
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Both age checks must pass: the first passes 18 years, TemporalBound.Low and true,
            // the second 85 years, TemporalBound.High and false, each against the period.
            var ageIP=TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 85, false);
            // The hypertension diagnosis only has to overlap a window built here, which starts one
            // year before the period's low bound and ends at its high bound, so a diagnosis lying
            // wholly in the prior year can still count.
            var deniff1=patient.Diagnosis.Any(pro=>pro.ActivityCode.ValueSets.Contains(DiagnosisActive_EssentialHypertension) && TemporalOps.Overlaps(pro, new EventRef(){EffectiveTime = new DateRangeRef(){Low= period.EffectiveTime.Low.AddYears(-1), High = period.EffectiveTime.High}}));
            // The encounter must fall during the period and belong to any one of seven value sets.
            var deniff2=patient.EncountersPerformed.Any(enc=>TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCare_EstablishedOfficeVisit18up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCare_InitialOfficeVisit18up) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));
            // If any of the three checks fails nothing is recorded, so the result keeps whatever
            // population value it already had.
            if (ageIP && deniff1 && deniff2)
            {
            	result.SetPatientPopulation(1);
            }
        }

        
        /// <summary>
        /// Sets the exclusion when at least one of eight conditions holds; the patient extension
        /// checks after the hospice one are skipped by short-circuit once an earlier condition is
        /// true.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Diagnoses here must overlap the period itself, unlike the widened window used in
            // PatientPopulation.
            var diagnosisexclusion=patient.Diagnosis.Any(pro=>TemporalOps.Overlaps(pro, period) && (pro.ActivityCode.ValueSets.Contains(DiagnosisActive_Pregnancy) || pro.ActivityCode.ValueSets.Contains(DiagnosisActive_EndStageRenalDisease) || pro.ActivityCode.ValueSets.Contains(DiagnosisActive_KidneyTransplantRecipient) || pro.ActivityCode.ValueSets.Contains(DiagnosisActive_ChronicKidneyDiseaseStage5)));
            // Procedures and the ESRD encounters below are tested with StartsBeforeEnd at zero
            // minutes rather than with During, unlike the encounters in the other two methods.
            var procedureexclusion=patient.ProceduresPerformed.Any(pp=>TemporalOps.StartsBeforeEnd(pp, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_DialysisServices) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KidneyTransplant) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_VascularAccessforDialysis)));
            var encounterexclusion=patient.EncountersPerformed.Any(enc=>TemporalOps.StartsBeforeEnd(enc, period, TemporalUnit.Minute, TemporalBound.Low, 0, false) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ESRDMonthlyOutpatientServices));
            if (patient.HasHospice(period) || diagnosisexclusion || procedureexclusion || encounterexclusion || patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period) || patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period) || patient.FrailtyLTIAdvancedIllnessandFrailtyExclusionIncludingOverAge80(period) || patient.PalliativeCareInPeriod(period))
            {
            	result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Inpatient and emergency encounters during the period; readings authored inside any
            // of them are dropped below. The query is not materialized, so it is re-run for each
            // reading checked and each time vitalsInCalPeriod is enumerated.
            var encList= patient.EncountersPerformed.Where(enc=>TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)));
            // Keeps diastolic and systolic readings authored during the period that have a
            // non-null result in mm[Hg] and an author date and lie outside every encounter in
            // encList. This is also a deferred query, re-evaluated by every Count, Where and
            // LastOrDefault below.
            var vitalsInCalPeriod= patient.PhysicalExamsPerformed.Where(p => !encList.Any(enc => TemporalOps.During(p.AuthorDate, enc.EffectiveTime)) && p.Result != null && p.Result.Unit == "mm[Hg]")
            .Where(p => TemporalOps.During(p.AuthorDate, period.EffectiveTime) && (p.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure || p.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure) && p.AuthorDate.HasValue);
            // When no reading qualifies the method ends with nothing set.
            if (vitalsInCalPeriod.Count() > 0)
            {
                // The lowest of each kind is taken among the readings on the day of the latest
                // reading of that kind.
                PhysicalExamPerformedRef lowestDbp = vitalsInCalPeriod.Where(e => e.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure
                    && TemporalOps.StartsSameDay(e, vitalsInCalPeriod.Where(l => l.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure).OrderBy(o => (DateTime)o.AuthorDate).LastOrDefault()))
                    .OrderBy(o => PatientEvaluatorExtension.ToDouble(o.Result.Value)).FirstOrDefault();
                PhysicalExamPerformedRef lowestSbp = vitalsInCalPeriod.Where(e => e.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure
                    && TemporalOps.StartsSameDay(e, vitalsInCalPeriod.Where(l => l.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure).OrderBy(o => (DateTime)o.AuthorDate).LastOrDefault()))
                    .OrderBy(o => PatientEvaluatorExtension.ToDouble(o.Result.Value)).FirstOrDefault();
                // Without at least one reading of each kind, one of these is null and the
                // numerator stays unset.
                if (lowestDbp != null && lowestSbp != null)
                {
                    // Latest diastolic reading whose parsed value equals the chosen lowest. Since
                    // no diastolic reading is later than the latest day, this one lies on that day
                    // too.
                    PhysicalExamPerformedRef lowestDbpLAEncounter = vitalsInCalPeriod.Where(
                        e => e.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure && PatientEvaluatorExtension.ToDouble(e.Result.Value) == PatientEvaluatorExtension.ToDouble(lowestDbp.Result.Value)
                    ).OrderBy(o => (DateTime)o.AuthorDate).LastOrDefault();
                    // Latest diastolic reading by author date, whatever its value, used only as
                    // the reference day in the check further down.
                    PhysicalExamPerformedRef lowestDbpAll = vitalsInCalPeriod.Where(e => e.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure)
                        .OrderBy(o => (DateTime)o.AuthorDate).LastOrDefault();
                    // Systolic counterparts of the two diastolic picks above.
                    PhysicalExamPerformedRef lowestSPLAEcnounter = vitalsInCalPeriod.Where(
                        e => e.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure && PatientEvaluatorExtension.ToDouble(e.Result.Value) == PatientEvaluatorExtension.ToDouble(lowestSbp.Result.Value)
                    ).OrderBy(o => (DateTime)o.AuthorDate).LastOrDefault();
                    PhysicalExamPerformedRef lowestSbpAll = vitalsInCalPeriod.Where(e => e.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure)
                        .OrderBy(o => (DateTime)o.AuthorDate).LastOrDefault();
                    // The diastolic and systolic picks must start on the same day: diastolic last
                    // taken on one day and systolic only on the next day leaves the numerator
                    // unset.
                    if (!TemporalOps.StartsSameDay(lowestDbpLAEncounter, lowestSPLAEcnounter)) return;
                    // Both flags start false, so an empty or unparseable value keeps the patient
                    // out of the numerator.
                    bool value1 = false, value2 = false;
                    double temp;
                    // The latest lowest diastolic reading starts on the day of the latest
                    // diastolic reading overall, so that day's lowest decides. Example: 80 on one
                    // day and a later reading of 95 on another day give 95, so value1 is false.
                    if (TemporalOps.StartsSameDay(lowestDbpLAEncounter, lowestDbpAll))
                    {
                        // The value is trimmed and parsed with the invariant culture and
                        // NumberStyles.Float, so 85.5 parses while 85,5 fails and leaves value1
                        // false.
                        if (lowestDbpLAEncounter != null && lowestDbpLAEncounter.Result != null && !string.IsNullOrEmpty(lowestDbpLAEncounter.Result.Value) &&
                            double.TryParse(lowestDbpLAEncounter.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                        {
                            // Strictly below the limit: 89 passes, 90 fails.
                            value1 = temp < 90;
                        }
                    }
                    if (TemporalOps.StartsSameDay(lowestSPLAEcnounter, lowestSbpAll))
                    {
                        if (lowestSPLAEcnounter != null && lowestSPLAEcnounter.Result != null && !string.IsNullOrEmpty(lowestSPLAEcnounter.Result.Value) &&
                            double.TryParse(lowestSPLAEcnounter.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out temp))
                        {
                            // 139 passes, 140 fails.
                            value2 = temp < 140;
                        }
                    }
                    // Both readings must be under their limits for the patient to count.
                    if (value1 && value2)
                    {
                        result.SetNumerator(1);
                    }
                }
            }
        }
    }
}
