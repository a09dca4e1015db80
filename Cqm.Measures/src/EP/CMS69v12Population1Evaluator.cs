/*
 * Decides, for each patient and measurement period, whether the patient belongs to each population
 * of a proportion measure: initial population, denominator exclusion, denominator exception and
 * numerator. PatientPopulation selects the qualifying encounters for the period and stores them in
 * the LogicResult under a shared key. The later methods read that entry back, so PatientPopulation
 * must run first on the same result. Each method only sets its population flag to 1 when its
 * criteria match and never clears it. Matching uses value-set membership of activity and reason
 * codes, plus timing helpers that compare records with the period or with the stored encounters.
 */
using System;
using System.Globalization;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Registered under the name Population1 and holds no per-patient state, so all data flows
    /// through the PatientRoot and LogicResult arguments.
    /// </summary>
    public class CMS69v12Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Identifiers in this block are tested with ValueSets.Contains, except the BMI exam code,
        /// which is compared directly with ActivityCode.Code.
        /// </summary>
        private const string Diagnosis_PregnancyOrOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";
        private const string Diagnosis_OverweightOrObese = "2.16.840.1.113762.1.4.1047.502";
        private const string Diagnosis_Underweight = "2.16.840.1.113883.3.526.3.1563";
        private const string EncounterPerformed_EncounterToEvaluateBMI = "2.16.840.1.113883.3.600.1.1751";
        private const string EncounterPerformed_PalliativeCareEncounter = "2.16.840.1.113883.3.464.1003.101.12.1090";
        private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        private const string InterventionOrder_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
        private const string InterventionOrder_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
        private const string InterventionOrder_ReferralsWeightAssessment = "2.16.840.1.113883.3.600.1.1527";
        private const string InterventionPerformed_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        private const string InterventionPerformed_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        private const string InterventionPerformed_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
        private const string InterventionPerformed_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
        private const string InterventionPerformed_PalliativeCareIntervention = "2.16.840.1.113883.3.464.1003.198.12.1135";
        private const string MedicationOrder_AboveNormalMedications = "2.16.840.1.113883.3.526.3.1561";
        private const string MedicationOrder_BelowNormalMedications = "2.16.840.1.113883.3.526.3.1562";
        private const string AssessmentPerformed_FunctionalAssessmentofChronicIllnessTherapy = "71007-9";
        private const string AssessmentPerformed_HospiceCareMinimumDataSet = "45755-6";
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string PatientDeclined = "2.16.840.1.113883.3.526.3.1582";
        private const string Reason_Overweight = "2.16.840.1.113762.1.4.1047.502";
        private const string Reason_Underweight = "2.16.840.1.113883.3.526.3.1563";
        private const string PhysicalExamPerformed_BodyMassIndexRatio_Code = "39156-5";
        private const string Yes_Qualifier = "373066001";
        /// <summary>
        /// Key under which PatientPopulation stores the qualifying encounters and the later
        /// population methods look them up; it is public, so other code can read the same entry
        /// from a LogicResult.
        /// </summary>
        public const string OccurrenceAofEncounterPerformedBMIEncounterCodeSet = "Occurrence A of Encounter, Performed: BMI Encounter Code Set";

        public CMS69v12Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps only encounters that are not virtual, lie within the period, carry the
            // evaluation value set and pass StartsBeforeStart between birth and the encounter,
            // with an 18-year offset at year precision and abutting allowed.
            var occurrenceAOfEncounterPerformed = patient.EncountersPerformed
                .Where(enc => !enc.Virtual && enc.During(period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterToEvaluateBMI)
                              && patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, allowAbutting: true))
                .ToList();

            // The list is stored only when it is non-empty, so a patient with no qualifying
            // encounter gets no entry under the key and is not placed in the population.
            if (occurrenceAOfEncounterPerformed.Any())
            {
                result.Encounters.Add(OccurrenceAofEncounterPerformedBMIEncounterCodeSet, occurrenceAOfEncounterPerformed);
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var occurrence = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];

            // Uses Overlaps rather than During, so a pregnancy diagnosis that began before the
            // period and continues into it still excludes the patient.
            bool DeliveryOrPregnancyDiagnosis = patient.Diagnosis.Any(enc => enc.ActivityCode.ValueSets.Contains(Diagnosis_PregnancyOrOtherRelatedDiagnoses) 
                                                                          && enc.Overlaps(period));

            // Any one of the three conditions is enough; the hospice and palliative checks are
            // patient-level helpers scoped to the same period.
            if ((patient.HasHospice(period) || patient.PalliativeCareInPeriod(period)) || DeliveryOrPregnancyDiagnosis)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Both exception checks are anchored to the encounters stored by PatientPopulation: a
            // refusal counts only when it starts on the same day as at least one of them.
            var occurrenceAOfEncounterBmi = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];

            // True when some qualifying encounter has a same-day negated intervention order,
            // negated performed intervention or negated medication order whose negation reason is
            // in the medical-reason set and whose activity is in one of the listed follow-up or
            // medication sets. NegationReason is null-checked before its ReasonCode is read.
            bool Exceptions = occurrenceAOfEncounterBmi.Any(oeb =>
                patient.InterventionOrdersRefusals.Where(ior => ior.StartsSameDay(oeb) && ior.Negation &&
                ior.NegationReason != null &&
                ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                (ior.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) ||
                ior.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment) ||
                ior.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup))).Any() ||
                patient.InterventionPerformedRefusals.Where(ior => ior.StartsSameDay(oeb) && ior.Negation &&
                                                                ior.NegationReason != null &&
                                                                ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                                                                (ior.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) ||
                                                                ior.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup))).Any() ||
                patient.MedicationsOrdered.Where(ior => ior.StartsSameDay(oeb) && ior.Negation &&
                                                   ior.NegationReason != null &&
                                                   ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                                                   (ior.ActivityCode.ValueSets.Contains(MedicationOrder_AboveNormalMedications) ||
                                                   ior.ActivityCode.ValueSets.Contains(MedicationOrder_BelowNormalMedications))).Any()
            );

            // A BMI exam recorded as not done also counts when its reason is medical or
            // patient-declined and it starts on the same day as a qualifying encounter; ReasonCode
            // is null-checked here as well.
            bool ExclusionDueToMedicalReason = patient.PhysicalExamsPerformed.Any(pep =>
                pep.Negation && pep.NegationReason != null && pep.NegationReason.ReasonCode != null &&
                (pep.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) || pep.NegationReason.ReasonCode.ValueSets.Contains(PatientDeclined)) &&
                pep.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
                occurrenceAOfEncounterBmi.Any(oeb => pep.StartsSameDay(oeb))
            );

            // Either a same-day refusal or a not-done BMI exam is enough to set the exception.
            if (ExclusionDueToMedicalReason || Exceptions)
            {
                result.SetDenominatorException(1);
            }
        }

        /// <summary>
        /// Tries three routes in order and returns at the first match, so SetNumerator is called at
        /// most once: BMI of 25 or more with overweight follow-up, BMI below 18.5 with underweight
        /// follow-up, or a most recent BMI in the normal range.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Route one needs any BMI exam in the period with a non-empty result of 25 or more
            // (for example 27.3), not necessarily the latest, plus a follow-up intervention, order
            // or medication order starting in the period. Each follow-up is tied to overweight
            // through its negation reason code, or through an overweight diagnosis that passes
            // StartsBeforeStart against it with a zero-minute offset or starts on the same day. A
            // missing NegationReason makes the == true comparison false instead of throwing, which
            // leaves the diagnosis test to decide.
            if (patient.PhysicalExamsPerformed.Any(pef =>
                    pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
                    pef.During(period) &&
                    pef.Result?.Value != null &&
                    !string.IsNullOrEmpty(pef.Result.Value) &&
                    pef.Result.Value.ToDouble() >= 25)
                    &&
                (patient.InterventionPerformed.Any(io =>
                    io.StartsDuring(period) &&
                    io.ActivityCode.ValueSets.Contains(InterventionPerformed_AboveNormalFollowup) &&
                    (io.NegationReason?.ReasonCode.ValueSets.Contains(Reason_Overweight) == true ||
                     patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_OverweightOrObese) && (d.StartsBeforeStart(io, TemporalUnit.Minute, TemporalBound.Low, 0) || d.StartsSameDay(io))))) ||

                patient.InterventionOrders.Any(io =>
                    io.StartsDuring(period) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment)) &&
                    (io.NegationReason?.ReasonCode.ValueSets.Contains(Reason_Overweight) == true ||
                     patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_OverweightOrObese) && (d.StartsBeforeStart(io, TemporalUnit.Minute, TemporalBound.Low, 0) || d.StartsSameDay(io))))) ||

                patient.MedicationsOrdered.Any(mo =>
                    mo.StartsDuring(period) &&
                    mo.ActivityCode.ValueSets.Contains(MedicationOrder_AboveNormalMedications) &&
                    !mo.Negation &&
                    (mo.NegationReason?.ReasonCode.ValueSets.Contains(Reason_Overweight) == true ||
                     patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_OverweightOrObese) && (d.StartsBeforeStart(mo, TemporalUnit.Minute, TemporalBound.Low, 0) || d.StartsSameDay(mo)))))))
            {
                result.SetNumerator(1);
                return;
            }
            // Route two mirrors route one for values below 18.5 (for example 17.9), using the
            // underweight follow-up, medication and diagnosis sets; the referral order set counts
            // in both routes.
            if (patient.PhysicalExamsPerformed.Any(pef =>
                    pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
                    pef.During(period) &&
                    pef.Result?.Value != null &&
                    !string.IsNullOrEmpty(pef.Result.Value) &&
                    pef.Result.Value.ToDouble() < 18.5)
                    &&
                (patient.InterventionPerformed.Any(io =>
                    io.StartsDuring(period) &&
                    io.ActivityCode.ValueSets.Contains(InterventionPerformed_BelowNormalFollowup) &&
                    (io.NegationReason?.ReasonCode.ValueSets.Contains(Reason_Underweight) == true ||
                        patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_Underweight) && (d.StartsBeforeStart(io, TemporalUnit.Minute, TemporalBound.Low, 0) || d.StartsSameDay(io))))) ||

                patient.InterventionOrders.Any(io =>
                    io.StartsDuring(period) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup) || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment)) &&
                    (io.NegationReason?.ReasonCode.ValueSets.Contains(Reason_Underweight) == true ||
                     patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_Underweight) && (d.StartsBeforeStart(io, TemporalUnit.Minute, TemporalBound.Low, 0) || d.StartsSameDay(io))))) ||

                patient.MedicationsOrdered.Any(mo =>
                    mo.StartsDuring(period) &&
                    mo.ActivityCode.ValueSets.Contains(MedicationOrder_BelowNormalMedications) &&
                    !mo.Negation &&
                    (mo.NegationReason?.ReasonCode.ValueSets.Contains(Reason_Underweight) == true ||
                     patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_Underweight) && (d.StartsBeforeStart(mo, TemporalUnit.Minute, TemporalBound.Low, 0) || d.StartsSameDay(mo)))))))
            {
                result.SetNumerator(1);
                return;
            }
            var occurrenceAOfEncounterBmi = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];

            // Route three: among BMI exams in the period with a non-empty result, MostRecent picks
            // the one with the latest EffectiveTime.Low, and earlier readings are ignored here.
            var latestBmiValue = patient.PhysicalExamsPerformed.Where(pef => pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
                                                pef.During(period) &&
                                                pef.Result?.Value != null &&
                                                !string.IsNullOrEmpty(pef.Result.Value)).MostRecent(ob => ob.EffectiveTime.Low);
            // When no such exam exists, nothing is set and the patient is not in the numerator.
            if (latestBmiValue != null)
            {
                // Trims and parses with the invariant culture, so " 22.4 " reads as 22.4, while a
                // comma decimal or non-numeric text fails to parse and leaves the numerator unset.
                if (double.TryParse(latestBmiValue.Result?.Value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    // The normal range is half-open: 18.5 counts and 25.0 does not, so 24.9 sets
                    // the numerator here while 25.0 can qualify only through route one.
                    if ((value < 25.0) && (value >= 18.5))
                    {
                        result.SetNumerator(1);
                    }
                }
            }
        }
    }
}
