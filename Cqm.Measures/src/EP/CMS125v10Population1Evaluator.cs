/*
 * Decides for one patient and measurement period whether the patient is in the initial population,
 * is excluded from the denominator, or meets the numerator for one population logic block. Each
 * override builds boolean criteria from encounters, diagnoses, procedures and diagnostic studies.
 * It does this by testing whether activity codes belong to the value sets below and by asking
 * TemporalOps how their timing relates to the period. None of the three overrides reads another's
 * outcome. Each sets its flag on the LogicResult to 1 only when its criteria hold, and leaves the
 * result untouched otherwise.
 */
using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;
public class CMS125v10Population1Evaluator : LogicEvaluator
{
    public CMS125v10Population1Evaluator () 
    {
        Name = "Population1";
    }
    #region Value Sets
    private const string Diagnosis_Historyofbilateralmastectomy = "2.16.840.1.113883.3.464.1003.198.12.1068";
    private const string Diagnosis_StatusPostLeftMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1069";
    private const string Diagnosis_StatusPostRightMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1070";
    private const string Diagnosis_UnilateralMastectomyUnspecifiedLaterality = "2.16.840.1.113883.3.464.1003.198.12.1071";
    /// <summary>
    /// Unlike the other constants, these two are never looked up in ValueSets; they are compared
    /// with a diagnosis's TargetSiteCode.Code to give the unspecified-laterality diagnosis a side.
    /// </summary>
    private const string AnatomicalLocationSiteLeft = "7771000";
    private const string AnatomicalLocationSiteRight = "24028007";
    private const string DiagnosticStudyPerformed_Mammography = "2.16.840.1.113883.3.464.1003.108.12.1018";
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    private const string ProcedurePerformed_BilateralMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1005";
    private const string ProcedurePerformed_UnilateralMastectomyLeft = "2.16.840.1.113883.3.464.1003.198.12.1133";
    private const string ProcedurePerformed_UnilateralMastectomyRight = "2.16.840.1.113883.3.464.1003.198.12.1134";
    #endregion
    public override void PatientPopulation (MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The age window takes two StartsBeforeStart checks on the birth date, and both must pass:
        // one against the period's low bound with 51 and flag true, and one against the high bound
        // with 74 and flag false.
        bool ipp0p1 = TemporalOps.StartsBeforeStart (patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 51, true)
            && TemporalOps.StartsBeforeStart (patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 74, false);
        // This is plain string equality, so only the exact uppercase "F" qualifies; a lower-case
        // value or a null code gives false.
        bool ipp0p2 = patient.PatientRef.AdministrativeGenderCode == "F";
        // True when at least one encounter lies during the period and its code is in any of the
        // seven encounter value sets; an empty encounter list gives false.
        bool ipp0p3 = patient.EncountersPerformed.Any (enc => TemporalOps.During (enc, period) &&
            (enc.ActivityCode.ValueSets.Contains (EncounterPerformed_OfficeVisit) ||
            enc.ActivityCode.ValueSets.Contains (EncounterPerformed_AnnualWellnessVisit) ||
            enc.ActivityCode.ValueSets.Contains (EncounterPerformed_HomeHealthcareServices) ||
            enc.ActivityCode.ValueSets.Contains (EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
            enc.ActivityCode.ValueSets.Contains (EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
            enc.ActivityCode.ValueSets.Contains (EncounterPerformed_OnlineAssessments) ||
            enc.ActivityCode.ValueSets.Contains (EncounterPerformed_TelephoneVisits)));
        // All three criteria are required; if any one fails, the population flag stays unset.
        if (ipp0p1 && ipp0p2 && ipp0p3)
        {
            result.SetPatientPopulation (1);
        }
    }
    public override void DenominatorExclusion (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Left-side evidence is one of two things. The first is a diagnosis passing
        // StartsBeforeEnd at minute level that is either status-post-left or the
        // unspecified-laterality diagnosis with the left site code. The second is a left
        // unilateral procedure passing EndsBeforeEnd. A null TargetSiteCode makes the site test
        // false through the null-conditional operator.
        bool denexcep0p1 = patient.Diagnosis.Any (pa => TemporalOps.StartsBeforeEnd (pa, period, TemporalUnit.Minute, TemporalBound.Low) &&
            (pa.ActivityCode.ValueSets.Contains (Diagnosis_StatusPostLeftMastectomy) ||
            (pa.ActivityCode.ValueSets.Contains (Diagnosis_UnilateralMastectomyUnspecifiedLaterality) && pa.TargetSiteCode?.Code == AnatomicalLocationSiteLeft)))
            || patient.ProceduresPerformed.Any (pp => pp.ActivityCode.ValueSets.Contains (ProcedurePerformed_UnilateralMastectomyLeft) &&
            TemporalOps.EndsBeforeEnd (pp, period, TemporalUnit.Minute, TemporalBound.Low));
        // Mirrors the left-side check, using the right-side diagnosis set, procedure set and site
        // code.
        bool denexcep0p2 = patient.Diagnosis.Any (pa => TemporalOps.StartsBeforeEnd (pa, period, TemporalUnit.Minute, TemporalBound.Low) &&
            (pa.ActivityCode.ValueSets.Contains (Diagnosis_StatusPostRightMastectomy) ||
            (pa.ActivityCode.ValueSets.Contains (Diagnosis_UnilateralMastectomyUnspecifiedLaterality) && pa.TargetSiteCode?.Code == AnatomicalLocationSiteRight)))
            || patient.ProceduresPerformed.Any (pp => pp.ActivityCode.ValueSets.Contains (ProcedurePerformed_UnilateralMastectomyRight) &&
            TemporalOps.EndsBeforeEnd (pp, period, TemporalUnit.Minute, TemporalBound.Low));
        // A single bilateral history diagnosis is enough on its own, unlike the unilateral checks.
        bool denexcep0p3 = patient.Diagnosis.Any (pa => TemporalOps.StartsBeforeEnd (pa, period, TemporalUnit.Minute, TemporalBound.Low) &&
            pa.ActivityCode.ValueSets.Contains (Diagnosis_Historyofbilateralmastectomy));
        bool denexcep0p4 = patient.ProceduresPerformed.Any (pa => TemporalOps.EndsBeforeEnd (pa, period, TemporalUnit.Minute, TemporalBound.Low) &&
            pa.ActivityCode.ValueSets.Contains (ProcedurePerformed_BilateralMastectomy));
        // Unilateral evidence excludes only when both sides are found. For example, a
        // status-post-left diagnosis plus a right unilateral procedure excludes the patient, while
        // two left-side records do not. Any bilateral record, or any of the four shared helper
        // checks, also excludes.
        if ((denexcep0p1 && denexcep0p2) || denexcep0p3 || denexcep0p4 || PatientEvaluatorExtension.HasHospice (patient, period)
            || PatientEvaluatorExtension.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80 (patient, period)
            || PatientEvaluatorExtension.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays (patient, period)
            || PatientEvaluatorExtension.PalliativeCareInPeriod (patient, period))
        {
            result.SetDenominatorExclusion (1);
        }
    }
    public override void Numerator (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Unlike the minute-level exclusion checks, the study's end is compared with the period's
        // high bound in months, using 27.
        bool num0p1 = patient.DiagnosticStudyPerformed.Any (ip => ip.ActivityCode.ValueSets.Contains (DiagnosticStudyPerformed_Mammography) &&
            TemporalOps.EndsBeforeEnd (ip, period, TemporalUnit.Month, TemporalBound.High, 27));
        if (num0p1)
        {
            result.SetNumerator (1);
        }
    }
}
