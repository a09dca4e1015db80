/*
 * Evaluates the CMS125v12 measure per patient. The measure class declares a patient-subject
 * proportion measure and adds one population evaluator. Population combines an age window, the "F"
 * gender code and a qualifying encounter. Exclusion mainly decides whether both breasts are
 * accounted for, either by a bilateral record or by separate left and right evidence drawn from
 * diagnoses and procedures, alongside helper checks for hospice, frailty, long-term care and
 * palliative care. The numerator looks for a mammography study ending within a month-based window.
 * Overrides only set their LogicResult flag when the condition holds.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EP
{
    public class CMS125v12Evaluator : MeasureEvaluator
    {
        #region Constructors
        public CMS125v12Evaluator(): base()
        {
            MeasureId = "CMS125v12";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS125v12Population1Evaluator());
        }
        #endregion
    }
    public class CMS125v12Population1Evaluator : LogicEvaluator
    {
        #region Constants
        private const string Diagnosis_Historyofbilateralmastectomy = "2.16.840.1.113883.3.464.1003.198.12.1068";
        private const string Diagnosis_StatusPostLeftMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1069";
        private const string Diagnosis_StatusPostRightMastectomy = "2.16.840.1.113883.3.464.1003.198.12.1070";
        private const string Diagnosis_UnilateralMastectomyUnspecifiedLaterality = "2.16.840.1.113883.3.464.1003.198.12.1071";

        // SNOMEDCT:7771000 Left (qualifier value) Left
        private const string AnatomicalLocationSiteLeft = "7771000";
        // SNOMEDCT:24028007 Right (qualifier value) Right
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

        #region Constructors
        public CMS125v12Population1Evaluator() : base()
        {
            Name = "Population1";
        }
        #endregion

        #region Methods
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The two age bounds use different anchors. The Low bound with offset 52 is tested by
            // StartsBeforeEnd against the period end. The High bound with offset 74 is tested by
            // StartsBeforeStart against the period start, with allowAbutting false.
            var birthInRange = patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 52, allowAbutting: true) &&
                            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 74, allowAbutting: false);

            // Case-sensitive match on "F"; any other value, including null, leaves the patient out
            // of the population.
            var isFemale = patient.PatientRef.AdministrativeGenderCode == "F";

            // Seven value sets qualify, including the annual wellness visit, which the
            // neighbouring cervical screening file does not use.
            var encounterOrVisit = patient.EncountersPerformed.Any(enc => enc.During(period) &&
                            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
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
            // Documentation of a bilateral mastectomy or two unilateral mastectomies 
            // with service codes indicating a right- and left-sided mastectomy 
            // any time prior to or during the measurement period

            var unilateralMastectomeyLeft = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period) &&
                                                (pa.ActivityCode.ValueSets.Contains(Diagnosis_StatusPostLeftMastectomy) ||
                                                (pa.ActivityCode.ValueSets.Contains(Diagnosis_UnilateralMastectomyUnspecifiedLaterality) && pa.TargetSiteCode?.Code == AnatomicalLocationSiteLeft)))
                                    || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UnilateralMastectomyLeft) && pp.EndsBeforeEnd(period));
            // Mirrors the left-side check. A side is true from a status-post diagnosis, from an
            // unspecified-laterality diagnosis whose TargetSiteCode.Code equals that side's
            // constant, or from a side-specific procedure. Because of ?., an unspecified diagnosis
            // with no target site counts for neither side. For example, a left procedure plus an
            // unspecified diagnosis coded with the right site makes both sides true.
            var unilateralMastectomeyRight = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period) &&
                                                (pa.ActivityCode.ValueSets.Contains(Diagnosis_StatusPostRightMastectomy) ||
                                                (pa.ActivityCode.ValueSets.Contains(Diagnosis_UnilateralMastectomyUnspecifiedLaterality) && pa.TargetSiteCode?.Code == AnatomicalLocationSiteRight)))
                                    || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UnilateralMastectomyRight) && pp.EndsBeforeEnd(period));

            // A bilateral history diagnosis or a bilateral procedure each suffice alone, without
            // any left/right pairing.
            var hasBilateralMastectomy = patient.Diagnosis.Any(pa => pa.StartsBeforeEnd(period) && pa.ActivityCode.ValueSets.Contains(Diagnosis_Historyofbilateralmastectomy));
            var hasBilateralService = patient.ProceduresPerformed.Any(pa => pa.EndsBeforeEnd(period) && pa.ActivityCode.ValueSets.Contains(ProcedurePerformed_BilateralMastectomy));

            // Left and right must both be true to exclude by unilateral evidence. One side alone
            // does not exclude unless another term holds.
            if ((unilateralMastectomeyLeft && unilateralMastectomeyRight) ||
                hasBilateralMastectomy ||
                hasBilateralService ||
                patient.HasHospice(period) ||
                patient.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(period) ||
                patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period) ||
                patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Numerator
            // Mammography within Measurement Period +27 month

            var mammographyResult = patient.DiagnosticStudyPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_Mammography) &&
                                        ip.EndsBeforeEnd(period, TemporalUnit.Month, TemporalBound.High, 27));

            // The window is a single EndsBeforeEnd call using TemporalUnit.Month,
            // TemporalBound.High and offset 27, called without allowAbutting.
            if (mammographyResult)
            {
                result.SetNumerator(1);
            }
        }
        #endregion

    }
}
