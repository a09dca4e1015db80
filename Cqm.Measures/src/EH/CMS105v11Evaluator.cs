/*
 * Scores the CMS105v11 episode measure, where each qualifying inpatient stay counts once, through
 * one population logic that narrows a patient's encounters stage by stage. PatientPopulation
 * stores the starting list in result.Encounters under a fixed key, and every later method reads
 * that entry by the same key, so it has to have run and stored a list first. Denominator swaps in
 * a narrower list, while DenominatorExclusion and Numerator remove the encounters they match from
 * the stored list. As a result, a later stage sees only the stays that are still left, and
 * DenominatorException counts its matches without removing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Sets up the measure as episode-based proportion scoring and hands all the population logic
    /// to a single Population1 evaluator.
    /// </summary>
    public class CMS105v11Evaluator : MeasureEvaluator
    {
        public CMS105v11Evaluator()
            : base()
        {
            MeasureId = "CMS105v11";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS105v11Population1Evaluator());
        }
    }

    /// <summary>
    /// Holds the per-stage filters for Population1. The only state they share is the encounter list
    /// stored under the occurrence key in the LogicResult.
    /// </summary>
    public class CMS105v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers. A code matches one when the code's ValueSets collection contains
        /// that identifier.
        /// </summary>
        private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        private const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424";
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string MedicationDischarge_StatinGrouper = "2.16.840.1.113762.1.4.1110.19";
        private const string LaboratoryTestResult_LDLcTest = "2.16.840.1.113883.3.117.1.7.1.215";
        private const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";
        private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
        private const string Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
        private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
        private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
        private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
        /// <summary>
        /// Dictionary key for the shared encounter list. It must be the same string in every stage,
        /// or a later stage reads a different entry.
        /// </summary>
        private const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = 
            "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

        public CMS105v11Population1Evaluator()
            : base()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Keeps encounters in the non-elective inpatient value set that pass the LengthOfStay(120,
        /// ...) check and end during the measurement period. It then keeps only those where the
        /// birth falls at least 18 years before the encounter start and the principal diagnosis is
        /// an ischemic or hemorrhagic stroke.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define "Encounter, Performed: Non-Elective Inpatient Encounter":
            //  ([Encounter, Performed: Non-Elective Inpatient Encounter] EncounterInpatient)
            var result_encounter = patient.EncountersPerformed
                .Where(enc => enc.LengthOfStay(120, TemporalBound.Low, true) 
                    && enc.EndsDuring(period) 
                    && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient))
                .ToList();

            // define "Initial Population": ["Encounter, Performed": "Non-Elective Inpatient Encounter"] EncounterInpatient with ["Diagnosis": "Ischemic Stroke"] DiagnosisEncounter
            //  where (AgePatient( Patient ) >= 18)
            //    and (EncounterInpatient.lengthOfStay() <= 120 hours)
            //    and (EncounterInpatient ends during "Measurement Period")
            //    and exists (DiagnosisEncounter.code in "Ischemic Stroke"
            //      or DiagnosisEncounter.code in "Hemorrhagic Stroke");
            var principal = result_encounter
                .Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true))
                .Where(enc => enc.PrincipalDiagnosis != null 
                    && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) 
                        || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke)))
                .ToList();

            // With no qualifying stay, nothing is stored and no population count is set. For
            // example, with three stays in the period and one for a patient under 18, two stays
            // are stored and the count is two.
            if (principal.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, principal);
                result.SetPatientPopulation((uint)principal.Count);
            }
        }

        /// <summary>
        /// Narrows the stored list to stays whose principal diagnosis is an ischemic stroke, which
        /// drops the hemorrhagic-only stays.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define Denominator: "Initial Population" EncounterInpatient with ["Diagnosis": "Ischemic Stroke"] DiagnosisEncounter
            //  where exists (DiagnosisEncounter.code in "Ischemic Stroke" )
            var denominator = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc => enc.PrincipalDiagnosis != null 
                    && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))
                .ToList();

            // When no stay qualifies, both the stored list and the denominator stay as they were.
            if (denominator.Count > 0)
            {
                // Replaces the stored entry, so the exclusion, numerator and exception stages work
                // only on ischemic-stroke stays.
                result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = denominator;
                result.SetDenominator((uint)denominator.Count);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This is a reference to the stored list, so the removals further down change the
            // entry that later stages read.
            var results_encounter = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            // define "Population to be Excluded": ["Patient Care Experience": "Comfort Measures"] CareExperience
            //    where exists (CareExperience.code in "Comfort Measures")
            //    or [Discharged to Acute Care Facility] DischargeStatus
            //    or [Discharged to Non-Health Care Facility Hospice] DischargeStatus
            //    or [Discharged to Health Care Facility Hospice] DischargeStatus
            //    or [Expired]            DischargeStatus
            var comfort1 = results_encounter
                .Where(enc =>
                    enc.DischargeCode != null &&
                    (
                        enc.DischargeCode.ValueSets.Contains(Dischargestatus_PatientExpired) == false
                        && enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargeToAcuteCareFacility) == false
                        && enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare) == false
                        && enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHomeforHospiceCare) == false
                        && enc.DischargeCode.ValueSets.Contains(Dischargestatus_LeftAgainstMedicalAdvice) == false
                    ) == false
                    || patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                            && io.StartsDuring(patient.HospitalizationWithObservation(enc)))
                    || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                            && ip.StartsDuring(patient.HospitalizationWithObservation(enc)))).ToList();

            // Each excluded stay adds one to the count and is then removed, so it cannot also
            // count toward the numerator or the exceptions.
            if(comfort1.Any())
            {
                result.SetDenominatorExclusion((uint)comfort1.Count());
                foreach (var enc in comfort1)
                {
                    results_encounter.Remove(enc);
                }
            }
        }

        /// <summary>
        /// Counts stays during which a statin discharge medication that is not negated and has no
        /// negation reason starts.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define "Numerator": ["Medication, Order": "Statin Grouper"] MedicationOrder
            //  where not MedicationOrder.negationRationale is not null
            var results_Encounter = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];
            // The discharge-status test above it wraps five "== false" checks in another "==
            // false", which makes it true when any one of the five statuses matches. For example,
            // an Expired code makes its first check false, which short-circuits the group to
            // false, and the outer "== false" turns that into true, so the stay is excluded.
            // Comfort measures count only when ordered or performed starting during the
            // hospitalization with observation for that stay.
            var numerator = results_Encounter
                .Where(enc => patient.MedicationsDischarge.Any(md => md.Negation == false
                        && md.NegationReason == null
                        && md.StartsDuring(enc)
                        && md.ActivityCode.ValueSets.Contains(MedicationDischarge_StatinGrouper))).ToList();

            // Numerator stays are removed from the shared list, so the exception stage looks only
            // at stays that missed the numerator.
            if( numerator.Any())
            {
                foreach (var enc in numerator)
                {
                    results_Encounter.Remove(enc);
                }
                // Uses the numerator list's own size, which is taken before any removals and is
                // not affected by them.
                result.SetNumerator((uint)numerator.Count());
            }
        }

        /// <summary>
        /// A remaining stay counts as an exception when any one of four things holds. A statin
        /// allergen record, from either the medication allergy or the allergy list, starts no later
        /// than the stay's end. Or a negated statin discharge medication starts during the stay
        /// with a medical-reason or patient-refusal code. Or an LDL-C test starts during the stay
        /// or ends at most 30 days before it starts, with a non-text result that parses below 70.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Same shared list that the numerator stage has already trimmed.
            var results_Encounter = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            // define "Denominator Exceptions":
            //  ["Medication, Not Ordered": "Medical Reason"] MedicationOrder
            //    such that MedicationOrder.authorDatetime overlaps EncounterInpatient.relevantPeriod

            //  ["Medication, Not Ordered": "Patient Refusal"] MedicationOrder
            //    such that MedicationOrder.authorDatetime overlaps EncounterInpatient.relevantPeriod

            // define "Statin Allergen Values":
            //  ["Medication, Adverse Effects": "Statin Allergen"] MedicationAdverseEffect
            //    such that MedicationAdverseEffect.authorDatetime starts
            //    before end of EncounterInpatient relevantPeriod or concurrent with end of EncounterInpatient relevantPeriod

            // define "LDL-C Less Than 70":
            //   ["Laboratory Test, Result": "LDL-C Test"] LabResult
            //     such that LabResult.result < 70 mg/dL
            //     and ( LabResult.relevantPeriod starts during EncounterInpatient.relevantPeriod
            //       or LabResult.relevantPeriod ends 30 days or less before start of EncounterInpatient.relevantPeriod )
            var exceptions = results_Encounter
                .Where(enc => patient.MedicationAllergies.Any(ma => ma.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen)
                            && (ma.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false)
                            || ma.ConcurrentWithEnd(enc)))
                        || patient.AllergyIntolerance.Any(ma => ma.ActivityCode.ValueSets.Contains(AllergyIntolerance_StatinAllergen)
                            && (ma.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false)
                            || ma.ConcurrentWithEnd(enc)))
                        || patient.MedicationsDischarge.Any(md => md.Negation
                            && md.StartsDuring(enc)
                            && md.ActivityCode.ValueSets.Contains(MedicationDischarge_StatinGrouper)
                            && md.NegationReason?.ReasonCode != null
                            && (md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                                || md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)))
                        || patient.LaboratoryTestPerformed.Any(ltr => ltr.ActivityCode.ValueSets.Contains(LaboratoryTestResult_LDLcTest)
                            && (ltr.StartsDuring(enc) || ltr.EndsBeforeStart(enc, TemporalUnit.Day, TemporalBound.High, 30, true))
                            && ltr.Result != null && !ltr.Result.IsTypeST && !String.IsNullOrEmpty(ltr.Result.Value)
                            && Double.TryParse(ltr.Result.Value.Trim(), out double d) && d < 70)
                    ).ToList();

            // Exceptions are only counted; the matching stays stay in the stored list. For
            // example, a lab value of " 65 " is trimmed, parses to 65 and qualifies, while "70"
            // does not, and any value that Double.TryParse cannot read under the current culture
            // is rejected.
            if (exceptions.Count > 0)
            {
                result.SetDenominatorException((uint)exceptions.Count);
            }
        }
    }
}
