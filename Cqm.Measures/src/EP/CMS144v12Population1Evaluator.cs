/*
 * Decides, for one patient and measurement period, which of this measure's populations the patient
 * falls into, and records each outcome as a flag on a LogicResult. PatientPopulation selects
 * qualifying outpatient encounters that overlap a heart failure diagnosis and stores them in
 * result.Encounters under one string key. Denominator narrows that list to encounters with a low
 * ejection fraction or a moderate/severe LVSD diagnosis and stores the combined list under a
 * second key. DenominatorExclusion, Numerator and DenominatorException all read that second list.
 * So for a given result, PatientPopulation must run before Denominator, and Denominator before the
 * other three.
 */
using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Each override tests one population against the patient's records and calls the matching Set
    /// method with 1 when the criteria hold. Nothing is set when they do not.
    /// </summary>
    public class CMS144v12Population1Evaluator : LogicEvaluator
    {
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient= "2.16.840.1.113883.3.526.3.1493"; //AllergyIntolerance_BetaBlockerTherapyIngredient
        private const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction= "373254001"; //AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction
        private const string Diagnosis_AllergytoBetaBlockerTherapy= "2.16.840.1.113883.3.526.3.1177"; //Diagnosis_AllergytoBetaBlockerTherapy
        private const string Diagnosis_Arrhythmia= "2.16.840.1.113883.3.526.3.366"; //Diagnosis_Arrhythmia
        private const string Diagnosis_Asthma= "2.16.840.1.113883.3.526.3.362"; //Diagnosis_Asthma
        private const string Diagnosis_AtrioventricularBlock= "2.16.840.1.113883.3.526.3.367"; //Diagnosis_AtrioventricularBlock
        private const string Diagnosis_Bradycardia= "2.16.840.1.113883.3.526.3.412"; //Diagnosis_Bradycardia
        private const string Diagnosis_CardiacPacerinSitu= "2.16.840.1.113883.3.526.3.368"; //Diagnosis_CardiacPacerinSitu
        private const string Diagnosis_HeartFailure= "2.16.840.1.113883.3.526.3.376"; //Diagnosis_HeartFailure
        private const string Diagnosis_Hypotension= "2.16.840.1.113883.3.526.3.370"; //Diagnosis_Hypotension
        private const string Diagnosis_IntolerancetoBetaBlockerTherapy= "2.16.840.1.113883.3.526.3.1178"; //Diagnosis_IntolerancetoBetaBlockerTherapy
        private const string Diagnosis_LeftVentricularSystolicDysfunction_Code= "134401001"; //Diagnosis_LeftVentricularSystolicDysfunction
        private const string Diagnosis_ModerateorSevereLVSD= "2.16.840.1.113883.3.526.3.1090"; //Diagnosis_ModerateorSevereLVSD
        private const string Diagnosis_HeartTransplantRelatedDiagnoses= "2.16.840.1.113762.1.4.1178.56"; //Diagnosis_HeartTransplantRelatedDiagnoses
        private const string Diagnosis_LeftVentricularAssistDeviceRelatedDiagnoses= "2.16.840.1.113762.1.4.1178.58"; //Diagnosis_LeftVentricularAssistDeviceRelatedDiagnoses
        private const string DiagnosticStudyPerformed_EjectionFraction= "2.16.840.1.113883.3.526.3.1134"; //DiagnosticStudyPerformed_EjectionFraction
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility= "2.16.840.1.113883.3.464.1003.101.12.1014"; //EncounterPerformed_CareServicesinLongTermResidentialFacility
        private const string EncounterPerformed_DischargeServicesHospitalInpatient= "2.16.840.1.113883.3.464.1003.101.12.1007"; //EncounterPerformed_DischargeServicesHospitalInpatient
        private const string EncounterPerformed_HomeHealthcareServices= "2.16.840.1.113883.3.464.1003.101.12.1016"; //EncounterPerformed_HomeHealthcareServices
        private const string EncounterPerformed_NursingFacilityVisit= "2.16.840.1.113883.3.464.1003.101.12.1012"; //EncounterPerformed_NursingFacilityVisit
        private const string EncounterPerformed_OfficeVisit= "2.16.840.1.113883.3.464.1003.101.12.1001"; //EncounterPerformed_OfficeVisit
        private const string EncounterPerformed_OutpatientConsultation= "2.16.840.1.113883.3.464.1003.101.12.1008"; //EncounterPerformed_OutpatientConsultation
        private const string EncounterPerformed_PatientProviderInteraction= "2.16.840.1.113883.3.526.3.1012"; //EncounterPerformed_PatientProviderInteraction
        private const string Medication_BetaBlockerTherapyforLVSD= "2.16.840.1.113883.3.526.3.1184"; //Medication_BetaBlockerTherapyforLVSD
        private const string PhysicalExamPerformed_Heartrate= "2.16.840.1.113883.3.526.3.1176"; //PhysicalExamPerformed_Heartrate
        private const string ProcedurePerformed_CardiacPacer= "2.16.840.1.113762.1.4.1178.53"; //ProcedurePerformed_CardiacPacer
        private const string ProcedurePerformed_HeartTransplant= "2.16.840.1.113762.1.4.1178.33"; //ProcedurePerformed_HeartTransplant
        private const string ProcedurePerformed_LeftVentricularAssistDevicePlacement= "2.16.840.1.113762.1.4.1178.61"; //ProcedurePerformed_LeftVentricularAssistDevicePlacement
        private const string PatientReason= "2.16.840.1.113883.3.526.3.1008"; //PatientReason
        private const string SystemReason= "2.16.840.1.113883.3.526.3.1009"; //SystemReason
        private const string MedicalReason= "2.16.840.1.113883.3.526.3.1007"; //MedicalReason
        private const string ModerateOrSevere= "2.16.840.1.113883.3.526.3.1092"; //ModerateOrSevere
        /// <summary>
        /// These two strings are dictionary keys in result.Encounters that carry encounter lists
        /// from one evaluation step to the next. Renaming one means updating every lookup that uses
        /// it.
        /// </summary>
        private const string HeartFailureOutpatientEncounter = "Heart Failure Outpatient Encounter";
        private const string ModerateOrSevereLVSDHFOutpatientEncounter = "ModerateOrSevereLVSDHFOutpatientEncounter";

        /// <summary>
        /// Name labels which population of the measure this evaluator produces.
        /// </summary>
        public CMS144v12Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Per the trailing expression, a is true when at least 18 years separate the birth
            // time from the start of the measurement period.
            var a = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true); //((day of"Measurement Period".start) - ("Patient".Birth)) >= 18
            // b needs at least two encounters within the period from the six qualifying encounter
            // value sets. The encounters need not be related to heart failure. Example: one office
            // visit plus one home healthcare visit gives a count of 2, which passes.
            var b = patient.EncountersPerformed.Count(
                    enc => ((enc.During(period)) && //enc.Prevalence Period during day of "Measurement Period"
                            ((enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction))))
                    ) >= 2;

            // This list uses five encounter value sets; patient-provider interaction is left out,
            // unlike the count above. An encounter is kept only if some heart failure diagnosis
            // overlaps it. Example: two office visits in the period, with only the second
            // overlapping a heart failure diagnosis, yields a one-element list.
            var HeartFailureOutpatientEncounter1 = patient.EncountersPerformed.Where(enc => (enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation)))).ToList()
                             .Where(ff => patient.Diagnosis.Any(d =>
                             (d.ActivityCode.ValueSets.Contains(Diagnosis_HeartFailure) &&
                              d.Overlaps(ff)))).ToList();

            // All three conditions are required. A patient with two qualifying visits but no
            // heart-failure-overlapping encounter stays out of the population, and no list is
            // stored.
            if (a && b && HeartFailureOutpatientEncounter1.Any())
            {
                result.SetPatientPopulation(1);
                // This list is the input read by Denominator under the same key.
                result.Encounters.Add(HeartFailureOutpatientEncounter, HeartFailureOutpatientEncounter1);
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the encounter list stored by PatientPopulation for this result.
            var hfoe = result.Encounters[HeartFailureOutpatientEncounter];

            // Keeps an encounter when an ejection fraction study starts before the encounter ends
            // and has a non-ST result that converts to a number below 40. Results that are null,
            // empty or of type ST are skipped before the conversion. Example: "35" becomes 35.0
            // and qualifies; "40" does not.
            var denPop1 = hfoe.Where(hfe => patient.DiagnosticStudyPerformed.Any(dsp => (dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) &&
                                        dsp.StartsBeforeEnd(hfe, TemporalUnit.Minute)) &&
                                        dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40.0d
                            )).ToList();

            // Keeps an encounter when a diagnosis from the moderate-or-severe LVSD value set
            // starts before the encounter ends.
            var denPop2 = hfoe.Where(hfe => patient.Diagnosis.Any(dia => (dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) &&
                                       dia.StartsBeforeEnd(hfe, TemporalUnit.Minute)))).ToList();

            // Matches the LVSD code exactly, then requires a severity code in the
            // moderate-or-severe value set. The null check on SeverityCode comes before ValueSets
            // is read.
            var denPop3 = hfoe.Where(hfe => patient.Diagnosis.Any(dia => (dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code &&
                                       dia.StartsBeforeEnd(hfe, TemporalUnit.Minute)) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere))).ToList();

            // Any one of the three branches is enough to enter the denominator.
            if (denPop1.Count > 0 || denPop2.Count > 0 || denPop3.Count > 0)
            {
                result.SetDenominator(1);

                // The three lists are concatenated without removing duplicates, so an encounter
                // matched by more than one branch appears more than once. Later steps only call
                // Any on this list, so duplicates do not change their outcome.
                denPop1.AddRange(denPop2);
                denPop1.AddRange(denPop3);
    
                // The merged list is what the exclusion, numerator and exception steps read under
                // this key.
                result.Encounters.Add(ModerateOrSevereLVSDHFOutpatientEncounter, denPop1);
            }
        }

        /*
define "Denominator Exclusion":
  "Moderate or Severe LVSD Heart Failure Outpatient Encounter" msot
    where exists (
        from [Procedure, Performed: "Heart Transplant"] msp
        where StartsBeforeEnd(msp, msot, minute)
      ) 
      or exists (
        from [Procedure, Performed: "Left Ventricular Assist Device Placement"] msp
        where StartsBeforeEnd(msp, msot, minute)
      ) or exists (
        from [Diagnosis: "Heart Transplant Related Diagnoses"] msp
        where StartsBeforeEnd(msp, msot, minute)
      ) or exists (
        from [Diagnosis: "Left Ventricular Assist Device Related Diagnoses"] msp
        where StartsBeforeEnd(msp, msot, minute)
      )
        */
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Tests the four clauses in the CQL above against every encounter from Denominator.
            // Any single clause on any single encounter sets the exclusion, and evaluation stops
            // at the first match.
            if(result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter].Any(
                msot => patient.ProceduresPerformed.Any(med => (med.ActivityCode.ValueSets.Contains(ProcedurePerformed_HeartTransplant) &&
                        med.StartsBeforeEnd(msot,TemporalUnit.Minute))) ||
                        patient.ProceduresPerformed.Any(med => (med.ActivityCode.ValueSets.Contains(ProcedurePerformed_LeftVentricularAssistDevicePlacement) &&
                        med.StartsBeforeEnd(msot,TemporalUnit.Minute))) ||
                        patient.Diagnosis.Any(med => (med.ActivityCode.ValueSets.Contains(Diagnosis_HeartTransplantRelatedDiagnoses) &&
                        med.StartsBeforeEnd(msot,TemporalUnit.Minute))) ||
                        patient.Diagnosis.Any(med => (med.ActivityCode.ValueSets.Contains(Diagnosis_LeftVentricularAssistDeviceRelatedDiagnoses) &&
                        med.StartsBeforeEnd(msot,TemporalUnit.Minute)))))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the moderate/severe LVSD encounter list stored by Denominator.
            var msot = result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter];

            // a requires a beta blocker order that is not negated and starts during one of the
            // encounters. Negated orders are handled separately, as an exception, in
            // DenominatorException.
            bool a = msot.Any(msd => patient.MedicationsOrdered.Any(med => ((!med.Negation) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) &&
                med.StartsDuring(msd))));

            // b accepts an active beta blocker medication, with no negation check, where
            // OverlapsAfter holds against an encounter.
            bool b = msot.Any(msd => patient.MedicationsActive.Any(med => (med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) &&
                med.OverlapsAfter(msd))));

            if (a || b)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// The exception holds if any one of several independent checks is true. The
        /// atrioventricular block check is the only one that needs other conditions to be false.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var msot = result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter];

            // Takes the heart rate exam with the latest EffectiveTime.Low across all records, not
            // only those inside an encounter. The null check below shows the result can be null
            // when there are no readings.
            var mostrecentHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);
            // Among heart rate exams starting before the latest one, takes the latest. This gives
            // the second most recent reading.
            var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed.Where(
                    pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) &&
                           pep.StartsBeforeStart(mostrecentHeartRate, TemporalUnit.Minute)).MostRecent(mr => mr.EffectiveTime.Low);

            bool numerator1Part1 = false;
            bool numerator1Part2 = false;
            // Each part needs its reading to fall during some encounter and to convert to a number
            // below 50. Null, empty or ST-typed results count as false.
            if (mostrecentHeartRate != null)
            {
                numerator1Part1 = (msot.Any(msd => mostrecentHeartRate.During(msd) && (mostrecentHeartRate.Result != null) &&
                                   !mostrecentHeartRate.Result.IsTypeST &&
                                   !String.IsNullOrEmpty(mostrecentHeartRate.Result.Value) &&
                                   mostrecentHeartRate.Result.Value.ToDouble() < 50.0d));
            }

            if (mostrecentPriorHeartRate != null)
            {
                numerator1Part2 = (msot.Any(msd => mostrecentPriorHeartRate.During(msd) && (mostrecentPriorHeartRate.Result != null) &&
                                   !mostrecentPriorHeartRate.Result.IsTypeST &&
                                   !String.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) &&
                                   mostrecentPriorHeartRate.Result.Value.ToDouble() < 50.0d));
            }

            // The && short-circuit means the last clause runs only when both parts were true, so
            // both readings are non-null there. It also requires both readings to fall within the
            // same encounter. Example: readings of 48 then 45 in one encounter pass; 48 and 52 do
            // not.
            var numerator1 = numerator1Part1 && numerator1Part2 &&
                             msot.Any(msd => mostrecentHeartRate.During(msd) && mostrecentPriorHeartRate.During(msd));

            // Counts a beta blocker order that is negated and starts during an encounter, with a
            // negation reason from the patient-reason or medical-reason value set. Each step of
            // the null chain is checked before ReasonCode.ValueSets is read.
            var numerator2 = msot.Any(msd => patient.MedicationsOrdered.Any(med => ((med.StartsDuring(msd)) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) &&
                                             ((med.Negation)) && med.NegationReason != null && med.NegationReason.ReasonCode != null && (med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) ||
                                              med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason)))));

            var numerator3 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.Overlaps(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia)));
            var numerator4 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.Overlaps(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension)));
            var numerator5 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.Overlaps(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Asthma)));
            var numerator6 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.Overlaps(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy)));
            var numerator7 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.OverlapsAfter(msd)) && (diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy) ||
                                                                              diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy))));
            var numerator8 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.Overlaps(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia)));
            // Checks allergy/intolerance records by value set or by the single substance code,
            // under OverlapsAfter.
            var numerator9 = msot.Any(msd => patient.AllergyIntolerance.Any(diag => (diag.OverlapsAfter(msd)) && (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                                                                                    diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction )));
            var numerator10 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.Overlaps(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)));
            var numerator11 = msot.Any(msd => patient.Diagnosis.Any(diag => (diag.OverlapsAfter(msd)) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));
            // A cardiac pacer procedure counts if it starts before the end of any encounter.
            var numerator12 = msot.Any(msd => patient.ProceduresPerformed.Any(diag => (diag.StartsBeforeEnd(msd,TemporalUnit.Minute)) &&  diag.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacPacer)));

            // Atrioventricular block counts only when neither a pacer diagnosis nor a pacer
            // procedure is found. Each flag is computed over the whole encounter list, so a pacer
            // matched against one encounter cancels an AV block found in another. All other flags
            // count on their own.
            if (numerator1 || numerator2 || numerator3 || numerator4 || numerator5 || numerator6 || numerator7 || numerator8 || numerator9 ||
                (numerator10 && !numerator11 && !numerator12))
            {
                result.SetDenominatorException(1);
            }
        }
    }
}
