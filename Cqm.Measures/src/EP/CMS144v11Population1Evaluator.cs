/*
 * Scores one patient for population 1 of a measure on beta-blocker therapy in heart failure with
 * moderate or severe left ventricular systolic dysfunction. Each override reads the patient record
 * and sets a flag on the LogicResult it is given. PatientPopulation stores the qualifying
 * outpatient heart failure encounters under one key in result.Encounters. Denominator narrows them
 * and stores the result under a second key. DenominatorExclusion, Numerator and
 * DenominatorException all test against that second list, so they depend on PatientPopulation and
 * Denominator having run first and set their flags.
 */
#pragma warning disable CS0219, CS8073
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Holds only constants, so the LogicResult passed into each override is the sole link between
    /// the steps.
    /// </summary>
    public class CMS144v11Population1Evaluator : LogicEvaluator
    {
        #region ValueSet Constants
        /// <summary>
        /// Value set identifiers, each tested by membership in the ValueSets collection of an
        /// activity, severity or reason code.
        /// </summary>
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";
        /// <summary>
        /// A single code rather than a value set; it is compared with ActivityCode.Code, not looked
        /// up in ValueSets.
        /// </summary>
        private const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction = "373254001";
        private const string Diagnosis_AllergytoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1177";
        private const string Diagnosis_Arrhythmia = "2.16.840.1.113883.3.526.3.366";
        private const string Diagnosis_Asthma = "2.16.840.1.113883.3.526.3.362";
        private const string Diagnosis_AtrioventricularBlock = "2.16.840.1.113883.3.526.3.367";
        private const string Diagnosis_Bradycardia = "2.16.840.1.113883.3.526.3.412";
        private const string Diagnosis_CardiacPacerinSitu = "2.16.840.1.113883.3.526.3.368";
        private const string Diagnosis_HeartFailure = "2.16.840.1.113883.3.526.3.376";
        private const string Diagnosis_Hypotension = "2.16.840.1.113883.3.526.3.370";
        private const string Diagnosis_IntolerancetoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1178";
        /// <summary>
        /// Also a single code, compared with ActivityCode.Code; it qualifies only together with a
        /// severity from the ModerateOrSevere set.
        /// </summary>
        private const string Diagnosis_LeftVentricularSystolicDysfunction_Code = "134401001";
        private const string Diagnosis_ModerateorSevereLVSD = "2.16.840.1.113883.3.526.3.1090";
        private const string Diagnosis_HeartTransplantRelatedDiagnoses = "2.16.840.1.113762.1.4.1178.56";
        private const string Diagnosis_LeftVentricularAssistDeviceRelatedDiagnoses = "2.16.840.1.113762.1.4.1178.58";
        private const string DiagnosticStudyPerformed_EjectionFraction = "2.16.840.1.113883.3.526.3.1134";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_DischargeServicesHospitalInpatient = "2.16.840.1.113883.3.464.1003.101.12.1007";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        private const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
        private const string Medication_BetaBlockerTherapyforLVSD = "2.16.840.1.113883.3.526.3.1184";
        private const string PhysicalExamPerformed_Heartrate = "2.16.840.1.113883.3.526.3.1176";
        private const string ProcedurePerformed_CardiacPacer = "2.16.840.1.113762.1.4.1178.53";
        private const string ProcedurePerformed_HeartTransplant = "2.16.840.1.113762.1.4.1178.33";
        private const string ProcedurePerformed_LeftVentricularAssistDevicePlacement = "2.16.840.1.113762.1.4.1178.61";
        private const string PatientReason = "2.16.840.1.113883.3.526.3.1008";
        private const string SystemReason = "2.16.840.1.113883.3.526.3.1009";
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string ModerateOrSevere = "2.16.840.1.113883.3.526.3.1092";
        
        // Variable name constants
        private const string HeartFailureOutpatientEncounter = "Heart Failure Outpatient Encounter";
        /// <summary>
        /// Keys into result.Encounters. PatientPopulation writes the first and Denominator the
        /// second, and later steps read them back by these exact strings.
        /// </summary>
        private const string ModerateOrSevereLVSDHFOutpatientEncounter = "ModerateOrSevereLVSDHFOutpatientEncounter";
        #endregion

        public CMS144v11Population1Evaluator()
        {
            Name = "Population1";
        }


        /// <summary>
        /// Decides initial population membership and, when it is met, saves the encounters that
        /// every later step builds on.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age test: birth is checked against the period's low bound with an 18-year offset.
            var population1_1 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            // Needs two or more encounters during the period from the six visit value sets, so a
            // single visit fails. Patient-provider interactions count toward this total but not in
            // the next step.
            var population1_2 = patient.EncountersPerformed.Count(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction))) >= 2;
            // Keeps encounters during the period from five of those sets, leaving out
            // patient-provider interactions, that overlap any heart failure diagnosis. This list,
            // not the count above, is what Denominator reads.
            var population1_3 = patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation))).ToList().Where(ff => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_HeartFailure) && TemporalOps.Overlaps(d, ff))).ToList();
            
            // All three tests must hold. Otherwise nothing is stored, and the key that later steps
            // read is never added.
            if (population1_1 && population1_2 && population1_3.Any())
            {
                result.SetPatientPopulation(1u);
                result.Encounters.Add(HeartFailureOutpatientEncounter, population1_3);
            }

        }

        /// <summary>
        /// Keeps heart failure encounters that have evidence of moderate or severe dysfunction. The
        /// evidence can pass any of three tests, and each test requires it to start before the
        /// encounter ends.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list stored by PatientPopulation, so this step relies on that key already
            // being present.
            var heartFailureOutpatientEncounterList = result.Encounters[HeartFailureOutpatientEncounter];
            var denominator_1 = heartFailureOutpatientEncounterList.Where(hfe => patient.DiagnosticStudyPerformed.Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) && TemporalOps.StartsBeforeEnd(dsp, hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dsp.Result != null && !dsp.Result.IsTypeST && !String.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40)).ToList();
            var denominator_2 = heartFailureOutpatientEncounterList.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false))).ToList();
            // Matches the single code only when a severity code is present and belongs to the
            // moderate-or-severe set, so a diagnosis without a severity fails.
            var denominator_3 = heartFailureOutpatientEncounterList.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere))).ToList();
            
            if (denominator_1.Count > 0 || denominator_2.Count > 0 || denominator_3.Count > 0)
            {
                result.SetDenominator(1u);
                // The three lists are appended, not merged, so an encounter that meets two tests
                // appears twice. Later steps only call Any on this list, so the duplicates do not
                // change their outcome.
                denominator_1.AddRange(denominator_2);
                denominator_1.AddRange(denominator_3);
                result.Encounters.Add(ModerateOrSevereLVSDHFOutpatientEncounter, denominator_1);
            }

        }

        /// <summary>
        /// Excludes the patient when any denominator encounter has a heart transplant or left
        /// ventricular assist device procedure, or a diagnosis related to either. Each of these
        /// must start before that encounter ends.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list stored by Denominator under the second key.
            if (result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter].Any(
                msot => patient.ProceduresPerformed.Any(med => med.ActivityCode.ValueSets.Contains(ProcedurePerformed_HeartTransplant) && TemporalOps.StartsBeforeEnd(med, msot, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                        patient.ProceduresPerformed.Any(med => med.ActivityCode.ValueSets.Contains(ProcedurePerformed_LeftVentricularAssistDevicePlacement) && TemporalOps.StartsBeforeEnd(med, msot, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                        patient.Diagnosis.Any(med => med.ActivityCode.ValueSets.Contains(Diagnosis_HeartTransplantRelatedDiagnoses) && TemporalOps.StartsBeforeEnd(med, msot, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                        patient.Diagnosis.Any(med => med.ActivityCode.ValueSets.Contains(Diagnosis_LeftVentricularAssistDeviceRelatedDiagnoses) && TemporalOps.StartsBeforeEnd(med, msot, TemporalUnit.Minute, TemporalBound.Low, 0, false))))
            {
                result.SetDenominatorExclusion(1u);
            }
        }


        /// <summary>
        /// Met by a beta-blocker order that is not negated and starts during a qualifying
        /// encounter, or by an active beta-blocker medication tied to an encounter through
        /// OverlapsAfter.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var moderateORsevereLVSD_HF_OutpatientEncounterList = result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter];
            
            // Negated orders are skipped here; DenominatorException judges them by their reason.
            var numerator_1 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msot => patient.MedicationsOrdered.Any(med => !med.Negation && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && TemporalOps.StartsDuring(med, msot)));
            var numerator_2 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msot => patient.MedicationsActive.Any(med => med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && OverlapsAfterExtensions.OverlapsAfter(med, msot)));
            
            if (numerator_1 || numerator_2)
            {
                result.SetNumerator(1u);
            }

        }

        /// <summary>
        /// Sets the exception flag when any of several clinical reasons against beta-blocker
        /// therapy is found around a qualifying encounter.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var moderateORsevereLVSD_HF_OutpatientEncounterList = result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter];
            
            var denominatorException_1_1 = false;
            var denominatorException_1_2 = false;

            // Finds the most recent heart rate exam in the whole record, ordered by the low end of
            // EffectiveTime. It is not limited to qualifying encounters, which are tested only
            // afterwards.
            var mostrecentHeartRate =
            patient.PhysicalExamsPerformed
                .Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);

            // Finds the reading before it: the latest heart rate exam that starts before the most
            // recent one. With no heart rate exams the value-set test fails first, so the null
            // most recent reading never reaches StartsBeforeStart.
            var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed.Where(pep =>
            pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) &&
            TemporalOps.StartsBeforeStart(pep, mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low, 0, false))
            .MostRecent(mr => mr.EffectiveTime.Low);

            // The value is null when no heart rate exam exists, and the flag then stays false.
            if (mostrecentHeartRate != null)
            {
                // The reading must fall during some qualifying encounter and parse below 50: 48
                // passes, 50 does not. A null, empty or IsTypeST result fails.
                denominatorException_1_1 =
                    moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd =>
                    TemporalOps.During(mostrecentHeartRate, msd) && mostrecentHeartRate.Result != null &&
                    !mostrecentHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) && mostrecentHeartRate.Result.Value.ToDouble() < 50);
            }
            if (mostrecentPriorHeartRate != null)
            {
                denominatorException_1_2 =
                    moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd =>
                    TemporalOps.During(mostrecentPriorHeartRate, msd) && mostrecentPriorHeartRate.Result != null &&
                    !mostrecentPriorHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) && mostrecentPriorHeartRate.Result.Value.ToDouble() < 50);
            }

            // Both the most recent heart rate and the one before it must be below 50 and fall
            // during the same qualifying encounter. One low reading alone does not meet this
            // exception.
            var denominatorException_1 = denominatorException_1_1 && denominatorException_1_2 && moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => TemporalOps.During(mostrecentHeartRate, msd) && TemporalOps.During(mostrecentPriorHeartRate, msd));
            // A negated beta-blocker order counts as an exception only when it gives a patient,
            // medical or system reason. Orders with no reason code do not count.
            var denominatorException_2 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.MedicationsOrdered.Any(med => TemporalOps.StartsDuring(med, msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.Negation && med.NegationReason != null && med.NegationReason.ReasonCode != null && (med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) || med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) || med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason))));
            // Exceptions 3 to 6, 8 and 10 need a diagnosis that overlaps the encounter. Exceptions
            // 7, 9 and 11 use OverlapsAfter instead, and exception 12 only needs the pacer
            // procedure to start before the encounter ends.
            var denominatorException_3 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia)));
            var denominatorException_4 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension)));
            var denominatorException_5 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Asthma)));
            var denominatorException_6 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy)));
            var denominatorException_7 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && (diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy) || diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy))));
            var denominatorException_8 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia)));
            // An allergy or intolerance entry matches either by the ingredient value set or by the
            // single substance code.
            var denominatorException_9 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.AllergyIntolerance.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) || diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction)));
            var denominatorException_10 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)));
            var denominatorException_11 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.Diagnosis.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));
            var denominatorException_12 = moderateORsevereLVSD_HF_OutpatientEncounterList.Any(msd => patient.ProceduresPerformed.Any(diag => TemporalOps.StartsBeforeEnd(diag, msd, TemporalUnit.Minute, TemporalBound.Low, 0, false) && diag.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacPacer)));
            
            // Atrioventricular block counts only when there is no pacer-in-situ diagnosis and no
            // pacer procedure. Any other exception is enough on its own. For example, block
            // together with a pacer procedure gives no exception unless another flag is also true.
            if (denominatorException_1 || denominatorException_2 || denominatorException_3 || denominatorException_4 || denominatorException_5 || denominatorException_6 || denominatorException_7 || denominatorException_8 || denominatorException_9 || (denominatorException_10 && !denominatorException_11 && !denominatorException_12))
            {
                result.SetDenominatorException(1u);
            }

        }
    }
}
