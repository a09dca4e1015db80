/*
 * Decides, for one patient and one measurement period, whether the patient belongs to each
 * population of a quality measure. It does this by scanning the patient's record lists with LINQ
 * Any and passing each record's timing to TemporalOps. A record matches when its activity code's
 * ValueSets contains one of the identifier strings declared below. PatientPopulation requires an
 * age test, a qualifying encounter and either a high LDL result or a hypercholesterolemia
 * diagnosis, and rejects patients with certain cardiovascular diagnoses or procedures. The other
 * three overrides test their own conditions independently and only ever mark the LogicResult with
 * 1u, so how their outcomes are combined is left to the caller.
 */
using System.Globalization;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
namespace Cqm.Measures.EP
{
    /// <summary>
    /// Overrides the LogicEvaluator population hooks; each override writes to the result only when
    /// its condition holds and never clears a mark, so a patient who fails a test leaves that
    /// population unset.
    /// </summary>
    public class CMS347v7Population2Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers are compared as whole strings against ValueSets collections.
        /// Several constants share the same string, for example the active and ordered statin
        /// groups, so the prefix names which patient list is searched, not a different code set.
        /// </summary>
        private const string AdverseEvent_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";

        private const string AllergyIntolerance_StatinAllergen = "2.16.840.1.113762.1.4.1110.42";

        private const string Diagnosis_AtherosclerosisPeripheralArterialDisease = "2.16.840.1.113762.1.4.1047.21";

        private const string Diagnosis_Breastfeeding = "2.16.840.1.113762.1.4.1047.73";

        private const string Diagnosis_CerebrovascularDiseaseStrokeTIA = "2.16.840.1.113762.1.4.1047.44";

        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";

        private const string Diagnosis_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";

        private const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";

        private const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";

        private const string Diagnosis_Hypercholesterolemia = "2.16.840.1.113762.1.4.1047.100";

        private const string Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis = "2.16.840.1.113762.1.4.1047.46";

        private const string Diagnosis_LiverDisease = "2.16.840.1.113762.1.4.1047.42";

        private const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";

        private const string Diagnosis_PregnancyorOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";

        private const string Diagnosis_Rhabdomyolysis = "2.16.840.1.113762.1.4.1047.102";

        private const string Diagnosis_StableandUnstableAngina = "2.16.840.1.113762.1.4.1047.47";

        private const string Diagnosis_StatinAssociatedMuscleSymptoms = "2.16.840.1.113762.1.4.1108.85";

        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";

        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";

        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";

        private const string EncounterPerformed_OutpatientEncountersforPreventiveCare = "2.16.840.1.113883.3.526.3.1576";

        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";

        private const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";

        private const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";

        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";

        /// <summary>
        /// Unlike the other constants, this string is compared with an activity code's Code, not
        /// with its ValueSets.
        /// </summary>
        private const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";

        private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";

        private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";

        private const string LaboratoryTestPerformed_LDLCholesterol = "2.16.840.1.113883.3.526.3.1573";

        private const string MedicationActive_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";

        private const string MedicationActive_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";

        private const string MedicationActive_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";

        private const string MedicationOrder_HighIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1572";

        private const string MedicationOrder_LowIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1574";

        private const string MedicationOrder_ModerateIntensityStatinTherapy = "2.16.840.1.113883.3.526.3.1575";

        private const string ProcedurePerformed_CABGSurgeries = "2.16.840.1.113883.3.666.5.694";

        private const string ProcedurePerformed_CABGPCIProcedure = "2.16.840.1.113762.1.4.1138.566";

        private const string ProcedurePerformed_CarotidIntervention = "2.16.840.1.113883.3.117.1.7.1.204";

        private const string ProcedurePerformed_PCI = "2.16.840.1.113762.1.4.1045.67";

        /// <summary>
        /// Matched against a negation reason's ReasonCode value sets, not against an activity code.
        /// </summary>
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";

        /// <summary>
        /// Name labels this evaluator as Population2; nothing else is set at construction.
        /// </summary>
        public CMS347v7Population2Evaluator()
        {
            Name = "Population2";
        }

        public override void PatientPopulation(
            MeasureSubject subject,
            MeasureScoring calculation,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // The age half passes 20 with TemporalUnit.Year, the Low bound and allowAbutting true
            // to StartsBeforeStart on the birth date. The encounter half needs at least one
            // encounter whose code is in any of the eight listed value sets and which
            // TemporalOps.During places within the period; one match anywhere in the list is
            // enough.
            bool flag =
                TemporalOps.StartsBeforeStart(
                    patient.Birth,
                    period,
                    TemporalUnit.Year,
                    TemporalBound.Low,
                    20,
                    allowAbutting: true
                ) // Patient Characteristic Birthdate: birth date (Payload)
                && patient.EncountersPerformed.Any(enc =>
                    (
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientEncountersforPreventiveCare)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling)
                        || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
                    )
                    && TemporalOps.During(enc, period)
                );

            // The conditions short-circuit in a needed order: the null check guards Result.Value,
            // the empty check and the IsTypeST exclusion keep blank and text-typed results away
            // from the number conversion, and only then is the value read with the invariant
            // culture. For example "195" passes and "189.9" fails the threshold of 190. A
            // hypercholesterolemia diagnosis starting before the period ends satisfies the flag
            // without any lab result.
            bool flag2 =
                patient.LaboratoryTestPerformed.Any(ltp =>
                    ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_LDLCholesterol)
                    && ltp.Result is not null
                    && !string.IsNullOrEmpty(ltp.Result.Value)
                    && !ltp.Result.IsTypeST
                    && System.Convert.ToDouble(ltp.Result.Value, CultureInfo.InvariantCulture) >= 190
                    && TemporalOps.StartsBeforeEnd(ltp, period)
                )
                || patient.Diagnosis.Any(
                    d =>
                        TemporalOps.StartsBeforeEnd(d, period)
                        && d.ActivityCode.ValueSets.Contains(Diagnosis_Hypercholesterolemia)
                );

            // Any diagnosis in the five cardiovascular value sets that starts before the period
            // ends sets this flag, which is negated below and so removes the patient from the
            // population.
            bool flag3 = patient.Diagnosis.Any(d =>
                TemporalOps.StartsBeforeEnd(d, period)
                && (
                    d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_CerebrovascularDiseaseStrokeTIA)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_AtherosclerosisPeripheralArterialDisease)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_IschemicHeartDiseaseCoronaryOcclusionRuptureThrombosis)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_StableandUnstableAngina)
                )
            );

            // Works like the diagnosis check but over procedures, with four value sets; the lambda
            // parameter is named d even though it holds a procedure.
            bool flag4 = patient.ProceduresPerformed.Any(d =>
                TemporalOps.StartsBeforeEnd(d, period)
                && (
                    d.ActivityCode.ValueSets.Contains(ProcedurePerformed_PCI)
                    || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGSurgeries)
                    || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CABGPCIProcedure)
                    || d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CarotidIntervention)
                )
            );
            // All four flags are computed before this test. For example, a patient who meets the
            // age and encounter checks and has an LDL of 200 is still left out if a myocardial
            // infarction diagnosis starts before the period ends, because flag3 is true.
            if (flag && flag2 && !flag3 && !flag4)
            {
                result.SetPatientPopulation(1u);
            }
        }

        public override void DenominatorExclusion(
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // The exclusion holds when a diagnosis in either value set overlaps the period at any
            // point; a diagnosis that merely starts before the period would not count.
            if (
                patient.Diagnosis.Any(d =>
                    TemporalOps.Overlaps(d, period)
                    && (
                        d.ActivityCode.ValueSets.Contains(Diagnosis_Rhabdomyolysis)
                        || d.ActivityCode.ValueSets.Contains(Diagnosis_Breastfeeding)
                    )
                )
            )
            {
                result.SetDenominatorExclusion(1u);
            }
        }

        public override void Numerator(
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // Only orders that are not negated and that start during the period count. The three
            // literals are the same strings held by the statin-therapy order constants.
            bool flag = patient.MedicationsOrdered.Any(med =>
                !med.Negation && TemporalOps.StartsDuring(med, period) &&
                (
                    med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1574")
                    || med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1575")
                    || med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1572")
                )
            );

            // Active medications need only to overlap the period, and no Negation check is applied
            // to them.
            bool flag2 = patient.MedicationsActive.Any(med =>
                TemporalOps.Overlaps(med, period)
                && (
                    med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1574")
                    || med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1575")
                    || med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1572")
                )
            );
            // Either an order or an active medication is enough to mark the numerator.
            if (flag || flag2)
            {
                result.SetNumerator(1u);
            }
        }

        public override void DenominatorException(
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // Orders, performed interventions and encounters are checked the same way: the record
            // must start concurrently with the period or satisfy StartsBeforeEnd with Minute, Low,
            // 0 and true. The encounter branch compares the raw Code with the palliative string,
            // and the property pattern also rejects an encounter whose ActivityCode is null.
            bool flag = patient.InterventionOrders.Any(io =>
                (
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)
                )
                && (
                    TemporalOps.StartsConcurrent(io, period)
                    || TemporalOps.StartsBeforeEnd(io, period, TemporalUnit.Minute, TemporalBound.Low, 0, true)
                )
            )
            || patient.InterventionPerformed.Any(io =>
                (
                    io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeOrHospiceCare)
                    || io.ActivityCode.ValueSets.Contains(InterventionOrder_HospiceCareAmbulatory)
                )
                && (
                    TemporalOps.StartsConcurrent(io, period)
                    || TemporalOps.StartsBeforeEnd(io, period, TemporalUnit.Minute, TemporalBound.Low, 0, true)
                )
            )
            || patient.EncountersPerformed.Any(io =>
                io is { ActivityCode.Code: "Z51.5" }
                && (
                    TemporalOps.StartsConcurrent(io, period)
                    || TemporalOps.StartsBeforeEnd(io, period, TemporalUnit.Minute, TemporalBound.Low, 0, true)
                )
            );

            // End-stage renal disease and statin-associated muscle symptoms count when the
            // diagnosis overlaps the period.
            bool flag2 = patient.Diagnosis.Any(d =>
                TemporalOps.Overlaps(d, period)
                && (
                    d.ActivityCode.ValueSets.Contains(Diagnosis_EndStageRenalDisease)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_StatinAssociatedMuscleSymptoms)
                )
            );

            // Liver-related diagnoses are tested separately from flag2 but with the same overlap
            // rule.
            bool flag3 = patient.Diagnosis.Any(d =>
                TemporalOps.Overlaps(d, period)
                && (
                    d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB)
                    || d.ActivityCode.ValueSets.Contains(Diagnosis_LiverDisease)
                )
            );

            // Adverse events must fall During the period, a stricter timing than the Overlaps test
            // used for allergies below, although both compare against the same literal.
            bool flag4 = patient.AdverseEvent.Any(med =>
                TemporalOps.During(med, period)
                && med.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1110.42")
            );

            // Allergy or intolerance records count if they overlap the period at any point.
            bool flag5 = patient.AllergyIntolerance.Any(med =>
                TemporalOps.Overlaps(med, period)
                && med.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1110.42")
            );

            // The property pattern ensures NegationReason is not null before ReasonCode is read.
            // This flag counts the same statin order value sets that the numerator skips when they
            // are negated, but only when the negation carries a medical reason.
            bool flag6 = patient.MedicationsOrdered.Any(med =>
                med is { Negation: true, NegationReason: not null }
                && med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason)
                && TemporalOps.StartsDuring(med, period)
                && (
                    med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1574")
                    || med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1575")
                    || med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1572")
                )
            );

            // Any single condition marks the exception. The two patient-level hospice and
            // palliative checks are evaluated first, and the flags were already computed above
            // regardless of their outcome.
            if (
                (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
                || flag
                || flag2
                || flag3
                || flag4
                || flag5
                || flag6
            )
            {
                result.SetDenominatorException(1u);
            }
        }
    }
}
