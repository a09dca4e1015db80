/*
 * Evaluates one patient's record against the influenza immunization criteria, one criterion per
 * override of LogicEvaluator. Each override scans the patient's coded lists (encounters,
 * procedures, immunizations, assessments, diagnoses, allergies). It looks for entries whose code
 * falls in a value set named by the constants below and whose timing fits either the measurement
 * period or a window built from the period start. When any entry matches, it records a 1 in the
 * LogicResult. The methods share only the constants and each builds its own windows, so nothing in
 * this class ties them to a call order. A failed check leaves the result untouched rather than
 * setting anything to zero.
 */
using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Population1: Influenza Immunization
    /// </summary>
    public class CMS147v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers matched against ActivityCode.ValueSets or
        /// NegationReason.ReasonCode.ValueSets. Two pairs here hold the same string:
        /// AllergyIntolerance_InfluenzaVaccination with ProcedurePerformed_InfluenzaVaccination,
        /// and AllergyIntolerance_InfluenzaVaccine with ImmunizationAdministered_InfluenzaVaccine,
        /// so a lookup by either name of a pair tests the same set.
        /// </summary>
        private const string AllergyIntolerance_EggSubstance = "2.16.840.1.113883.3.526.3.1537";
        private const string AllergyIntolerance_InfluenzaVaccination = "2.16.840.1.113883.3.526.3.402";
        private const string AllergyIntolerance_InfluenzaVaccine = "2.16.840.1.113883.3.526.3.1254";
        private const string AssessmentPerformed_PreviousReceiptofInfluenzaVaccine = "2.16.840.1.113883.3.526.3.1185";
        private const string Diagnosis_AllergytoEggs = "2.16.840.1.113883.3.526.3.1253";
        private const string Diagnosis_AllergytoInfluenzaVaccine = "2.16.840.1.113883.3.526.3.1256";
        private const string Diagnosis_IntoleranceToInfluenzaVaccine = "2.16.840.1.113883.3.526.3.1257";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";
        private const string EncounterPerformed_EncounternIfluenza = "2.16.840.1.113883.3.526.3.1252";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        private const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesGroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
        private const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        private const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        /// <summary>
        /// Unlike the other encounter constants, this is a single code, so it is compared with
        /// ActivityCode.Code rather than looked up among the value sets.
        /// </summary>
        private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";
        private const string ImmunizationAdministered_InfluenzaVaccine = "2.16.840.1.113883.3.526.3.1254";
        private const string ProcedurePerformed_Hemodialysis = "2.16.840.1.113883.3.526.3.1083";
        private const string ProcedurePerformed_InfluenzaVaccination = "2.16.840.1.113883.3.526.3.402";
        private const string ProcedurePerformed_PeritonealDialysis = "2.16.840.1.113883.3.526.3.1084";
        private const string Reason_PatientReason = "2.16.840.1.113883.3.526.3.1008";
        private const string Reason_SystemReason = "2.16.840.1.113883.3.526.3.1009";
        private const string Reason_MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string Reason_InfluenzaVaccinationDeclined = "2.16.840.1.113883.3.526.3.1255";

        /// <summary>
        /// Only the Name is set on construction; none of the criterion methods below reads instance
        /// state.
        /// </summary>
        public CMS147v11Population1Evaluator()
        {
            this.Name = "Population1";
        }
        /// <summary>
        /// Initial population: the patient qualifies only when the age test passes and at least one
        /// qualifying encounter or dialysis procedure is found.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Tests the birth event against the low bound of the period with a six-month offset;
            // allowAbutting lets a birth that touches that offset boundary pass as well.
            var isAge6months = TemporalOps.StartsBeforeStart(patient.Birth, period,
                TemporalUnit.Month, TemporalBound.Low, 6, allowAbutting: true);

            // An encounter counts if its code is in any listed value set or equals the single code
            // constant, and it must also fall within the measurement period. The outer parentheses
            // make the timing test apply to every branch of the OR, not only the last one.
            var isEncounter = (from enc in patient.EncountersPerformed
                               where (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                               enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                               enc.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code)
                               && TemporalOps.During(enc, period)
                               select enc).Any();

            // Dialysis only has to overlap the period, a looser test than the During used for
            // encounters, so a procedure that began before the period start can still qualify.
            var isHemodialysis = (from pp in patient.ProceduresPerformed
                                  where pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Hemodialysis) &&
                                  TemporalOps.Overlaps(pp, period)
                                  select pp).Any();

            var isPeritonealdialysis = (from pp in patient.ProceduresPerformed
                                        where pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_PeritonealDialysis) &&
                                        TemporalOps.Overlaps(pp, period)
                                        select pp).Any();

            // Age is required in every case, and any one of the three record kinds is enough
            // alongside it.
            if (isAge6months && (isEncounter || isHemodialysis || isPeritonealdialysis))
            {
                result.SetPatientPopulation(1);
            }

        }

        /// <summary>
        /// Denominator: an influenza encounter or a dialysis procedure within the season window
        /// around the period start.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Window from three months before to three months after the period start. For a period
            // starting in month 1, it runs from month 10 of the prior year to month 4.
            var InfluenzaSeason = new EventRef()
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddMonths(-3),
                    High = period.EffectiveTime.Low.AddMonths(3)
                }
            };

            // Only encounters in the influenza encounter value set count here, and they need only
            // start inside the season window, not end inside it.
            var isEncounter = (from enc in patient.EncountersPerformed
                               where (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounternIfluenza) &&
                               TemporalOps.StartsDuring(enc, InfluenzaSeason))
                               select enc).Any();

            // Dialysis is tested against the season window here, not against the measurement
            // period as in PatientPopulation, so the two criteria can disagree for the same
            // procedure.
            var isHemodialysis = (from pp in patient.ProceduresPerformed
                                  where pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_Hemodialysis) &&
                                  TemporalOps.Overlaps(pp, InfluenzaSeason)
                                  select pp).Any();

            var isPeritonealdialysis = (from pp in patient.ProceduresPerformed
                                        where pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_PeritonealDialysis) &&
                                        TemporalOps.Overlaps(pp, InfluenzaSeason)
                                        select pp).Any();

            if (isEncounter || isHemodialysis || isPeritonealdialysis)
            {
                result.SetDenominator(1);
            }
        }
        /// <summary>
        /// Exception: a documented reason for not giving the vaccine, or a recorded egg or vaccine
        /// allergy or intolerance.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Same upper bound as the season window, but it starts five months before the period
            // start, two months earlier. For a period starting in month 1, the low bound is month
            // 8 of the prior year.
            var InfluenzaSeasonIncludingAugustSeptemberPriorYear = new EventRef()
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddMonths(-5),
                    High = period.EffectiveTime.Low.AddMonths(3)
                }
            };
            // The narrower window, used only for the diagnosis and allergy checks below.
            var InfluenzaSeason = new EventRef()
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddMonths(-3),
                    High = period.EffectiveTime.Low.AddMonths(3)
                }
            };

            // Counts a negated vaccination procedure that starts in the wider window and carries a
            // reason in one of the four reason sets. The NegationReason null check comes before
            // ReasonCode is read, so a negated entry without a reason is skipped instead of
            // throwing.
            var procedurePerformed = (from pp in patient.ProceduresPerformed
                                      where pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVaccination) &&
                                      TemporalOps.StartsDuring(pp, InfluenzaSeasonIncludingAugustSeptemberPriorYear) & pp.Negation &&
                                      pp.NegationReason != null && (pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_MedicalReason) ||
                                      pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientReason) ||
                                      pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_SystemReason) ||
                                      pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_InfluenzaVaccinationDeclined))
                                      select pp).Any();

            // Same test as for procedures, applied to immunization records coded with
            // ImmunizationAdministered_InfluenzaVaccine.
            var immunizationAdministered = (from pp in patient.ImmunizationAdministered
                                            where pp.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVaccine) &&
                                            TemporalOps.StartsDuring(pp, InfluenzaSeasonIncludingAugustSeptemberPriorYear) & pp.Negation &&
                                            pp.NegationReason != null && (pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_MedicalReason) ||
                                            pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_PatientReason) ||
                                            pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_SystemReason) ||
                                            pp.NegationReason.ReasonCode.ValueSets.Contains(Reason_InfluenzaVaccinationDeclined))
                                            select pp).Any();

            // Diagnoses use the narrower window and the OverlapsAfter extension rather than a
            // TemporalOps test; a code in any of the three egg or vaccine allergy or intolerance
            // sets qualifies.
            var diagnosis = (from diag in patient.Diagnosis
                             where (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoEggs) ||
                             diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoInfluenzaVaccine) ||
                             diag.ActivityCode.ValueSets.Contains(Diagnosis_IntoleranceToInfluenzaVaccine))
                             && OverlapsAfterExtensions.OverlapsAfter(diag, InfluenzaSeason)
                             select diag).Any();

            // Allergy records follow the same rule as diagnoses, with three sets of their own.
            var allergyIntolerance = (from diag in patient.AllergyIntolerance
                                      where (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_EggSubstance) ||
                                      diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_InfluenzaVaccine) ||
                                      diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_InfluenzaVaccination))
                                      && OverlapsAfterExtensions.OverlapsAfter(diag, InfluenzaSeason)
                                      select diag).Any();

            // Any single one of the four findings raises the exception.
            if (procedurePerformed || immunizationAdministered || diagnosis || allergyIntolerance)
            {
                result.SetDenominatorException(1);
            }
        }
        /// <summary>
        /// Numerator: a vaccination actually given, or a reported previous receipt, within the
        /// wider window.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Same wider window as in DenominatorException, so a vaccine recorded from five months
            // before the period start up to three months after it counts.
            var InfluenzaSeasonIncludingAugustSeptemberPriorYear = new EventRef()
            {
                EffectiveTime = new DateRangeRef()
                {
                    Low = period.EffectiveTime.Low.AddMonths(-5),
                    High = period.EffectiveTime.Low.AddMonths(3)
                }
            };
            // Negation == false excludes the declined records that DenominatorException looks for.
            // During requires the whole event to lie inside the window, which is stricter than the
            // StartsDuring used there.
            var procedurePerformed = (from pp in patient.ProceduresPerformed
                                      where pp.Negation == false &&
                                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVaccination) &&
                                      TemporalOps.During(pp, InfluenzaSeasonIncludingAugustSeptemberPriorYear)
                                      select pp).Any();

            var immunizationAdministered = (from pp in patient.ImmunizationAdministered
                                            where pp.Negation == false &&
                                            pp.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVaccine) &&
                                            TemporalOps.During(pp, InfluenzaSeasonIncludingAugustSeptemberPriorYear)
                                            select pp).Any();

            // A performed assessment of previous receipt counts the same as a recorded
            // vaccination.
            var assessmentPerformed = (from pp in patient.AssessmentPerformed
                                       where pp.Negation == false &&
                                       pp.ActivityCode.ValueSets.Contains(AssessmentPerformed_PreviousReceiptofInfluenzaVaccine) &&
                                       TemporalOps.During(pp, InfluenzaSeasonIncludingAugustSeptemberPriorYear)
                                       select pp).Any();


            // Any one of the three sources is enough to set the numerator.
            if (procedurePerformed || immunizationAdministered || assessmentPerformed)
            {
                result.SetNumerator(1);
            }

        }
    }
}
