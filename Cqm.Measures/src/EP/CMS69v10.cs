/*
 * Evaluates CMS69v10 for one patient as a proportion measure: CMS69v10Evaluator registers one
 * population logic, and CMS69v10Population1Evaluator decides each population. PatientPopulation
 * gathers the patient's qualifying BMI encounters and stores them in result.Encounters under
 * OccurrenceAofEncounterPerformedBMIEncounterCodeSet. DenominatorExclusion, DenominatorException
 * and Numerator read that list back, so they rely on PatientPopulation having run first and stored
 * it. Exclusions come from palliative or hospice care around those encounters or a pregnancy
 * diagnosis, exceptions from documented medical or patient reasons on the same day, and the
 * numerator from the latest BMI value, with follow-up needed when it lies outside the normal
 * range.
 */
using System.Globalization;
using System.Linq;
using Cqm.Measures.Utils;
using Core = Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    // Exception reasons:
    // - medicalReason
    // - patientReason

    public class CMS69v10Evaluator : MeasureEvaluator
    {
        /// <summary>
        /// Sets the measure's identity, subject and scoring, and attaches the population logic
        /// evaluated for it.
        /// </summary>
        public CMS69v10Evaluator()
        {
            MeasureId = "CMS69v10";
            Subject = Core.MeasureSubject.Patient;
            Scoring = Core.MeasureScoring.Proportion;

            AddLogic(new CMS69v10Population1Evaluator());
        }
    }

    /// <summary>
    /// Each evaluation method calls at most one Set method on the LogicResult and leaves it
    /// untouched when its conditions fail.
    /// </summary>
    public class CMS69v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Most constants are value-set identifiers tested with ValueSets.Contains.
        /// EncounterPerformed_EncounterForPalliativeCare, Reason_Underweight and
        /// PhysicalExamPerformed_BodyMassIndexRatio_Code are instead compared against a single
        /// Code. Order and performed variants share an identifier where the same value set applies
        /// to both record types.
        /// </summary>
        const string Diagnosis_PregnancyOrOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";
        const string EncounterPerformed_EncounterToEvaluateBMI = "2.16.840.1.113883.3.600.1.1751";
        const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";
        const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        const string InterventionOrder_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
        const string InterventionOrder_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
        const string InterventionOrder_ReferralsWeightAssessment = "2.16.840.1.113883.3.600.1.1527";
        const string InterventionPerformed_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
        const string InterventionPerformed_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
        const string InterventionPerformed_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
        const string InterventionPerformed_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
        const string MedicationOrder_AboveNormalMedications = "2.16.840.1.113883.3.526.3.1561";
        const string MedicationOrder_BelowNormalMedications = "2.16.840.1.113883.3.526.3.1562";
        const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        const string PatientDeclined = "2.16.840.1.113883.3.526.3.1582";
        const string Reason_Overweight = "2.16.840.1.113762.1.4.1047.502";
        const string Reason_Underweight = "248342006";
        const string PhysicalExamPerformed_BodyMassIndexRatio_Code = "39156-5";
        /// <summary>
        /// Public key shared by the four methods for the list of qualifying encounters stored in
        /// result.Encounters.
        /// </summary>
        public const string OccurrenceAofEncounterPerformedBMIEncounterCodeSet = "Occurrence A of Encounter, Performed: BMI Encounter Code Set";

        public CMS69v10Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Qualifying encounters are kept as a list, not just counted, because every later step is
        /// scoped to them. The patient enters the population when at least one encounter matches
        /// the period, the BMI value set and the age condition.
        /// </summary>
        public override void PatientPopulation(Core.MeasureSubject subject, Core.MeasureScoring calculation, Core.PatientRoot patient, Core.MeasurementPeriod period, Core.LogicResult result)
        {
            // (EncounterPerformed: Encounter to Evaluate BMI, ends during MeasurementPeriod)
            // starts during or before the start of 'Patient Characteristic Birthdate' >= 18 years
            
            var encounterPerformedEncounterToEvaluateBMI = patient.EncountersPerformed.Where(enc => enc.During(period)
                && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterToEvaluateBMI)
                && patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true)
                )
                .ToList();

            if (encounterPerformedEncounterToEvaluateBMI.Any())
            {
                // The list is stored before the population flag is set, and only when it is
                // non-empty, so later methods see only encounters that passed every filter here.
                result.Encounters.Add(OccurrenceAofEncounterPerformedBMIEncounterCodeSet, encounterPerformedEncounterToEvaluateBMI);
                result.SetPatientPopulation();
            }            
        }

        /// <summary>
        /// A patient is excluded if any stored encounter has palliative or hospice care starting
        /// with it or before it, or if a pregnancy-related diagnosis overlaps the measurement
        /// period. The diagnosis check does not depend on the encounters.
        /// </summary>
        public override void DenominatorExclusion(Core.MeasureSubject subject, Core.PatientRoot patient, Core.MeasurementPeriod period, Core.LogicResult result)
        {
            // exists 'occEnc' 'Occurrence A of Encounter, Performed: BMI Encounter Code Set'
            bool occEncalive = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet].Any(enc =>
                // exist ['Intervention, Order': 'Palliative or hospice care' // 'Intervention, Performed': 'Palliative or hospice care' // 'Intervention, Order': 'Hospice care, ambulatory']
                // starts starts same day as 'occEnc' or 0 minutes or more before start of 'occEnc'
                patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)) &&
                    (io.StartsConcurrent(enc) || io.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, true)))
                || patient.InterventionPerformed.Any(io => (io.ActivityCode.ValueSets.Contains(InterventionPerformed_PalliativeOrHospiceCare) || io.ActivityCode.ValueSets.Contains(InterventionPerformed_HospiceCareAmbulatory)) &&
                    (io.StartsConcurrent(enc) || io.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, true)))
                || patient.EncountersPerformed.Any(io => io.ActivityCode.Code == EncounterPerformed_EncounterForPalliativeCare &&
                    (io.StartsConcurrent(enc) || io.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, true)))
            );

            // exists ['Diagnosis': 'Pregnancy or Other Related Diagnoses' overlaps MeasurementPeriod]
            var diagnosis = patient.Diagnosis.Any(enc => enc.ActivityCode.ValueSets.Contains(Diagnosis_PregnancyOrOtherRelatedDiagnoses) && enc.Overlaps(period));

            if (occEncalive || diagnosis)
            {
                result.SetDenominatorExclusion();
            }
        }

        /// <summary>
        /// Two independent routes lead to an exception. The first is a negated intervention order,
        /// performed intervention or medication order carrying MedicalReason on the same day as a
        /// stored encounter. The second is a negated BMI exam carrying MedicalReason or
        /// PatientDeclined on the same day as one. Intervention refusals come from dedicated
        /// refusal lists, while medication refusals are drawn from MedicationsOrdered filtered on
        /// Negation.
        /// </summary>
        public override void DenominatorException(Core.MeasureSubject subject, Core.PatientRoot patient, Core.MeasurementPeriod period, Core.LogicResult result)
        {
            // 'Occurrence A of Encounter, Performed: BMI Encounter Code Set'
            var occurrenceAofEncounterBmi = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];

            // exists 'occEnc' occurrence of 'Occurrence A of Encounter, Performed: BMI Encounter Code Set'
            var denominatorException = occurrenceAofEncounterBmi.Any(oeb =>
                // exists ['Intervention, Order' // 'Intervention, Performed' // 'Medication, Order' for follow-up, referral or medications] where [negationRationale is 'medicalReason'] starting same day as 'oeb'
                patient.InterventionOrdersRefusals.Any(ior => ior.StartsSameDay(oeb) &&
                    ior.Negation &&
                    ior.NegationReason != null && ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                    (ior.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) || ior.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment) ||
                    ior.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup)))
                || patient.InterventionPerformedRefusals.Any(ior => ior.StartsSameDay(oeb) &&
                    ior.Negation &&
                    ior.NegationReason != null && ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                    (ior.ActivityCode.ValueSets.Contains(InterventionPerformed_AboveNormalFollowup) ||
                    ior.ActivityCode.ValueSets.Contains(InterventionPerformed_BelowNormalFollowup)))

                || patient.MedicationsOrdered.Any(ior => ior.StartsSameDay(oeb) &&
                    ior.Negation &&
                    ior.NegationReason != null && ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) &&
                    (ior.ActivityCode.ValueSets.Contains(MedicationOrder_AboveNormalMedications) || ior.ActivityCode.ValueSets.Contains(MedicationOrder_BelowNormalMedications)))
            ) ||
            patient.PhysicalExamsPerformed.Any(pep =>
                // exists ['Physical Exam, Performed': 'BMI Percentile' where [negationRationale is 'medicalReason':'Patient Reasons N0000' or 'medicalReason':'Patient Reasons (SNOMED-CT Codes)']] (PhysicalExamPerformed_BodyMassIndexRatio_Code) starts same day as 'occEnc'
                pep.Negation && pep.NegationReason != null && pep.NegationReason.ReasonCode != null && 
                    (pep.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) || pep.NegationReason.ReasonCode.ValueSets.Contains(PatientDeclined)) &&
                    pep.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code
                    && occurrenceAofEncounterBmi.Any(oeb =>
                        pep.StartsSameDay(oeb)
                    )
            );

            if (denominatorException)
            {
                result.SetDenominatorException();
            }
        }

        /// <summary>
        /// Only one BMI exam is scored: the most recent by EffectiveTime.Low among exams that carry
        /// the BMI code, have a non-empty result value, and start within 12 months before or during
        /// some stored encounter. Earlier exams are ignored even if their value or follow-up would
        /// qualify.
        /// </summary>
        public override void Numerator(Core.MeasureSubject subject, Core.PatientRoot patient, Core.MeasurementPeriod period, Core.LogicResult result)
        {
            // 'Occurrence A of Encounter, Performed: BMI Encounter Code Set'
            var occurrenceAofEncounterBMI = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];

            // most recent 'BMI Percentile' [PhysicalExamPerformed_BodyMassIndexRatio_Code] not null starts 12 months before start or during 'OccurrenceAofEncounterPerformedBMIEncounterCodeSet' encounter
            var mostRecentDocumentedBMI = patient.PhysicalExamsPerformed
                .Where(pef => pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
                occurrenceAofEncounterBMI.Any(enc => pef.StartsBeforeStart(enc, TemporalUnit.Month, TemporalBound.High, 12, true) || pef.During(enc)) &&
                pef.Result != null && !string.IsNullOrEmpty(pef.Result.Value)
                )
                .MostRecent(ob => ob.EffectiveTime.Low);
                
            // When MostRecent returns null, no exam qualified and the numerator stays unset.
            if (mostRecentDocumentedBMI != null)
            {
                // exists ['Intervention, Performed': 'Above Normal Follow-up Documented' || 'Intervention, Order': 'Above Normal Follow-up Documented' || 'Intervention, Order': 'Referral(s) for Weight Assessment and Counseling Services' || 'Medication, Order': 'Above Normal Medications'] within 12 months of mostRecentDocumentedBMI
                bool antiHypertensiveMedicationOrdered1 = patient.MedicationsOrdered.Any(mo => !mo.Negation && 
                mostRecentDocumentedBMI.EndsBeforeStart(mo, TemporalUnit.Month, TemporalBound.High, 12, true) &&
                    mo.ActivityCode.ValueSets.Contains(MedicationOrder_AboveNormalMedications));
                
                // A performed above-normal follow-up counts only when its NegationReason carries a
                // code in the Reason_Overweight value set; one with no reason attached does not
                // match.
                bool antihypertensiveMedicationPerformed1 = patient.InterventionPerformed.Any(io => 
                    mostRecentDocumentedBMI.EndsBeforeStart(io, TemporalUnit.Month, TemporalBound.High, 12, true) &&
                    io.ActivityCode.ValueSets.Contains(InterventionPerformed_AboveNormalFollowup)
                    && io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_Overweight));
                
                // Because && binds tighter than ||, an order in the above-normal follow-up value
                // set matches on its own, while a weight-assessment referral order matches only
                // with an overweight reason.
                bool antiHypertensiveMedicationOrdered2 = patient.InterventionOrders.Any(io =>
                    mostRecentDocumentedBMI.EndsBeforeStart(io, TemporalUnit.Month, TemporalBound.High, 12, true) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment) &&
                    io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Reason_Overweight))
                    );

                // exists ['Intervention, Performed': 'Below Normal Follow-up Documented' || 'Intervention, Order': 'Below Normal Follow-up Documented' || 'Intervention, Order': 'Referral(s) for Weight Assessment and Counseling Services' || 'Medication, Order': 'Below Normal Medications'] within 12 months of mostRecentDocumentedBMI
                bool antiHypertensiveMedicationOrdered1Below = patient.MedicationsOrdered.Any(mo => !mo.Negation &&
                    mostRecentDocumentedBMI.EndsBeforeStart(mo, TemporalUnit.Month, TemporalBound.High, 12, true) &&
                    mo.ActivityCode.ValueSets.Contains(MedicationOrder_BelowNormalMedications));

                // The below-normal checks mirror the above-normal ones, except that the reason is
                // matched by the single code Reason_Underweight rather than by value-set
                // membership.
                bool antihypertensiveMedicationPerformed1Below = patient.InterventionPerformed.Any(io =>
                    mostRecentDocumentedBMI.EndsBeforeStart(io, TemporalUnit.Month, TemporalBound.High, 12, true) &&
                    io.ActivityCode.ValueSets.Contains(InterventionPerformed_BelowNormalFollowup)
                    && io.NegationReason != null && io.NegationReason.ReasonCode.Code == Reason_Underweight);

                // Same precedence as the above-normal order check: below-normal follow-up orders
                // match alone, while referral orders need the underweight reason code.
                bool antiHypertensiveMedicationOrdered2Below = patient.InterventionOrders.Any(io =>
                    mostRecentDocumentedBMI.EndsBeforeStart(io, TemporalUnit.Month, TemporalBound.High, 12, true) &&
                    (io.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment) &&
                    io.NegationReason != null && io.NegationReason.ReasonCode.Code == Reason_Underweight)
                    );

                // The value is read with the invariant culture, so the decimal separator is a point.
                // A result that does not parse leaves the numerator unset even when follow-up
                // exists.
                if (double.TryParse(mostRecentDocumentedBMI.Result?.Value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    // The normal band runs from 18.5 inclusive to 25 exclusive and needs no
                    // follow-up. Example: 18.5 and 24.9 are in the band, 25.0 is not.
                    bool above18andAbove25 = value < 25
                        && value >= 18.5;
                    // Out-of-band values need follow-up on the matching side only. A value of 27
                    // requires one of the three above-normal flags and 17 one of the three
                    // below-normal flags, so a below-normal follow-up does not bring a value of 27
                    // into the numerator.
                    bool numerator = above18andAbove25
                        || (value >= 25 && (antihypertensiveMedicationPerformed1 || antiHypertensiveMedicationOrdered2 || antiHypertensiveMedicationOrdered1))
                        || (value < 18.5 && (antihypertensiveMedicationPerformed1Below || antiHypertensiveMedicationOrdered2Below || antiHypertensiveMedicationOrdered1Below));

                    if (numerator)
                    {
                        result.SetNumerator();
                    }
                }
            }
        }
    }
}
