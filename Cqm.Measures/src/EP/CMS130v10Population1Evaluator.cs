/*
 * Decides, for one patient and one measurement period, whether the patient enters the initial
 * population, is excluded from the denominator, and meets the numerator, by matching coded records
 * against the value-set identifiers declared below. Each of the three overrides reads only the
 * patient and the period and does not depend on what the others produced. Each sets its flag on
 * the shared LogicResult to 1 when its condition holds and otherwise writes nothing, so the result
 * keeps whatever value it already had.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS130v10Population1Evaluator : LogicEvaluator
    {
        // VALUESETS:
        const string Diagnosis_MalignantNeoplasmofColon = "2.16.840.1.113883.3.464.1003.108.12.1001";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        const string LaboratoryTestPerformed_FecalOccultBloodTestFOBT = "2.16.840.1.113883.3.464.1003.198.12.1011";
        const string LaboratoryTestPerformed_FITDNA = "2.16.840.1.113883.3.464.1003.108.12.1039";
        const string DiagnosticStudyPerformed_CTColonography = "2.16.840.1.113883.3.464.1003.108.12.1038";
        const string ProcedurePerformed_Colonoscopy = "2.16.840.1.113883.3.464.1003.108.12.1020";
        const string ProcedurePerformed_FlexibleSigmoidoscopy = "2.16.840.1.113883.3.464.1003.198.12.1010";
        const string ProcedurePerformed_TotalColectomy = "2.16.840.1.113883.3.464.1003.198.12.1019";

        public CMS130v10Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age window: the first check uses a 50-year offset from the period's low bound with
            // the flag true, and the second uses a 75-year offset from the high bound with the
            // flag false. Both must hold, so failing either one keeps the patient out whatever
            // encounters exist.
            bool IPPVar1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 50, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false);
            // One encounter inside the period from any of the seven encounter sets is enough. Any
            // returns false on an empty list, so a patient with no encounters never enters the
            // population.
            bool IPPVar2 = patient.EncountersPerformed.Any(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));

            // When either condition fails, nothing is written to the result.
            if (IPPVar1 && IPPVar2)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Because of the OR, a colon-cancer diagnosis counts if it starts concurrently with
            // the period or starts before the period ends (zero-minute offset), not only if it
            // lies inside the period.
            bool denomExclVar1 = patient.Diagnosis.Any(pp => pp.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofColon) && (pp.StartsConcurrent(period) || pp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)));
            // A total colectomy needs only to end before the period ends, because no lower bound
            // is checked here.
            bool denomExclVar2 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_TotalColectomy) && pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false));
            // The two local checks are computed first. The patient helpers are short-circuited
            // left to right, so the hospice, frailty and palliative lookups run only while no
            // earlier test has matched.
            if (denomExclVar1 || denomExclVar2 || patient.HasHospice(period) || patient.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(period)  || patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period)    || patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Each lookback test pairs a year offset against the period's low bound (10 years
            // here) with a zero-minute ends-before-end check. Either half is enough for the record
            // to qualify.
            bool numerVar1 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Colonoscopy) && (pp.EndsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 10, true) || pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)));
            // FOBT is the only test that must fall during the period itself. It and FIT-DNA are
            // the only tests that also require a non-null Result.
            bool numerVar2 = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_FecalOccultBloodTestFOBT) && ltp.During(period) && ltp.Result != null);
            // This uses the same pattern as colonoscopy, with a 5-year offset.
            bool numerVar3 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_FlexibleSigmoidoscopy) && (pp.EndsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 5, true) || pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)));
            // FIT-DNA is compared by its start rather than its end, with a 3-year offset.
            bool numerVar4 = patient.LaboratoryTestPerformed.Any(ltp => ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_FITDNA) && ltp.Result != null && (ltp.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 3, true) || ltp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)));
            bool numerVar5 = patient.DiagnosticStudyPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_CTColonography) && (pp.EndsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 5, true) || pp.EndsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false)));

            // Any one of the five tests sets the numerator.
            if (numerVar1 || numerVar2 || numerVar3 || numerVar4 || numerVar5)
            {
                result.SetNumerator(1);
            }
        }
    }
}
