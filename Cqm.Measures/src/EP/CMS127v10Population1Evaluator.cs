/*
 * Evaluates one patient for a single population logic block. The initial population needs an age
 * check plus a qualifying encounter during the period, the exclusion is a hospice check, and the
 * numerator needs vaccination or adverse-reaction evidence. Most criteria test whether activity
 * codes belong to value sets, but three compare a raw Code string directly. Each override sets its
 * flag on the LogicResult to 1 only when its criteria hold.
 */
using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;
public class CMS127v10Population1Evaluator : LogicEvaluator
{
    public CMS127v10Population1Evaluator () 
    {
        Name = "Population1";
    }
    #region Value Sets
    private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
    private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
    private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.11.1065";
    private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
    private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    /// <summary>
    /// Matched against ActivityCode.Code itself rather than ValueSets, so a procedure counts only
    /// when its own code equals this string.
    /// </summary>
    private const string ProcedurePerformed_PneumococcalPolysaccharideVaccine23ValentPPSV23_Code = "90732";
    private const string ImmunizationAdministered_PneumococcalPolysaccharide23Vaccine = "2.16.840.1.113883.3.464.1003.110.12.1089";
    #endregion
    #region NQF Codes
    /// <summary>
    /// Both of these are single codes compared for equality with ActivityCode.Code; they are used
    /// alongside the value-set checks.
    /// </summary>
    private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient = "99211";
    private const string Diagnosis_AdverseReactiontovaccineproductcontainingStreptococcuspneumoniaeantigenDisorder_Code = "293116002";
    #endregion
    public override void PatientPopulation (MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Only a lower age limit is checked: StartsBeforeStart of the birth date against the
        // period's low bound with 65 and flag true. There is no upper limit.
        bool ipp0p1 = TemporalOps.StartsBeforeStart (patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 65, true);
        // Any one encounter during the period qualifies if its code is in one of the ten value
        // sets or equals the single established-patient visit code; having no encounters gives
        // false.
        bool ipp0p2 = patient.EncountersPerformed.Any (enc => TemporalOps.During (enc, period) &&
            (enc.ActivityCode.ValueSets.Contains (EncounterPerformed_OfficeVisit)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_HomeHealthcareServices)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18Up)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18Up)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_AnnualWellnessVisit)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_DischargeServicesNursingFacility)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_NursingFacilityVisit)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_CareServicesinLongTermResidentialFacility)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_OnlineAssessments)
                || enc.ActivityCode.ValueSets.Contains (EncounterPerformed_TelephoneVisits)
                || enc.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient
                ));
        if (ipp0p1 && ipp0p2)
        {
            result.SetPatientPopulation (1);
        }
    }
    public override void DenominatorExclusion (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Exclusion here rests solely on the shared hospice helper.
        if (PatientEvaluatorExtension.HasHospice (patient, period))
        {
            result.SetDenominatorExclusion (1);
        }
    }
    public override void Numerator (MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Timing passes when either StartsBeforeEnd (minute, low bound) or StartsConcurrent holds
        // for the period; the two calls are ORed, so either one is enough.
        bool num0p1 = patient.ImmunizationAdministered.Any (rca =>
            (TemporalOps.StartsBeforeEnd (rca, period, TemporalUnit.Minute, TemporalBound.Low) || TemporalOps.StartsConcurrent (rca, period))
                && rca.ActivityCode.ValueSets.Contains (ImmunizationAdministered_PneumococcalPolysaccharide23Vaccine));
        // Uses the same timing rule as the immunization check, applied to procedures matched by
        // raw code.
        bool num0p2 = patient.ProceduresPerformed.Any (pro =>
            (TemporalOps.StartsBeforeEnd (pro, period, TemporalUnit.Minute, TemporalBound.Low) || TemporalOps.StartsConcurrent (pro, period))
                && pro.ActivityCode.Code == ProcedurePerformed_PneumococcalPolysaccharideVaccine23ValentPPSV23_Code);
        // A second birth-date check, using 60 in place of 65; it gates only the vaccine evidence.
        bool numexcl0p1 = TemporalOps.StartsBeforeStart (patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 60, true);
        bool numexcl0p2 = patient.Diagnosis.Any (d =>
            (TemporalOps.StartsBeforeEnd (d, period, TemporalUnit.Minute, TemporalBound.Low) || TemporalOps.StartsConcurrent (d, period))
                && d.ActivityCode.Code == Diagnosis_AdverseReactiontovaccineproductcontainingStreptococcuspneumoniaeantigenDisorder_Code
        );
        // Vaccine evidence counts only together with the 60-year birth check, while the
        // adverse-reaction diagnosis sets the numerator on its own. For example, a patient with no
        // vaccine record but a matching diagnosis still gets 1.
        if ((numexcl0p1 && (num0p1 || num0p2)) || numexcl0p2)
        {
            result.SetNumerator (1);
        }
    }
}
