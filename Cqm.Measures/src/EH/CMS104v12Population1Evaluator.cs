/*
 * Works out one patient's share of a stroke discharge measure by narrowing the patient's
 * encounters step by step. PatientPopulation picks qualifying inpatient encounters and stores a
 * working list in result.Encounters under a single key. The other methods read that list and
 * change it. Denominator replaces it with the ischemic-stroke subset. DenominatorExclusion and
 * Numerator remove the encounters they count. DenominatorException therefore sees only what is
 * left. Every later method indexes the key that PatientPopulation adds, so they depend on it
 * having run first and found at least one stroke encounter.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Supplies the Population1 logic for the measure, with each override setting one population
    /// count on the shared LogicResult.
    /// </summary>
    public class CMS104v12Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers that are looked up in the ValueSets collections of activity,
        /// diagnosis, discharge and reason codes.
        /// </summary>
        const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        const string EncounterPerformed_NonElectiveInpatientEncounter = "2.16.840.1.113883.3.117.1.7.1.424";
        const string InterventionComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45";
        const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        const string MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";
        const string MedicationDischarge_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
        const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
        const string Dischargestatus_DischargedHealthCareFacilityHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
        const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
        const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
        /// <summary>
        /// Key for the working encounter list that the population methods pass to one another
        /// through result.Encounters.
        /// </summary>
        const string OccurrenceAEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

        public CMS104v12Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps inpatient encounters from the value set that end within the measurement period
            // and pass the LengthOfStay check with the given arguments.
            var EncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd = patient.EncountersPerformed.Where((EncounterRef enc) =>
            {
                return enc.LengthOfStay(120, TemporalBound.Low, true) && enc.EndsDuring (period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatientEncounter);
            }).ToList();

            var OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_18YearsOrOlder = EncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd.Where((EncounterRef enc) =>
            {
                // Keeps only encounters for which the patient's birth passes the year-based
                // comparison against 18 relative to the encounter.
                return patient.Birth.StartsBeforeStart (enc, TemporalUnit.Year, TemporalBound.Low, 18, true);
            }).ToList();

            var OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicorhemorrhagicstroke = OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_18YearsOrOlder.Where((EncounterRef enc) =>
            {
                // A missing principal diagnosis drops the encounter, and an ischemic or a
                // hemorrhagic principal diagnosis keeps it.
                return (enc.PrincipalDiagnosis != null) && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains (Diagnosis_IschemicStroke) || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains (Diagnosis_HemorrhagicStroke));
            }).ToList();

            if (OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicorhemorrhagicstroke.Any ())
            {
                // Stores the adult encounter list, not the stroke-filtered one, so Denominator
                // narrows it again by diagnosis. Nothing is stored when no stroke encounter
                // exists.
                result.Encounters.Add (OccurrenceAEncounterPerformedNonElectiveInpatientEncounter, OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_18YearsOrOlder);

                // The population equals the number of stroke encounters. For example, two adult
                // encounters with one ischemic stroke give a population of 1 and a stored list of
                // 2.
                result.SetPatientPopulation ((uint)OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicorhemorrhagicstroke.Count);
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Narrows the stored list to ischemic-stroke principal diagnoses, leaving out
            // hemorrhagic ones.
            var OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Where((EncounterRef enc) =>
            {
                return (enc.PrincipalDiagnosis != null) && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains (Diagnosis_IschemicStroke);
            }).ToList();

            if(OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke.Count > 0)
            {
                // Replaces the shared list so that the later methods work only on ischemic
                // encounters. When none match, the stored list and the denominator are left
                // unchanged.
                result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter] = OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke;

                result.SetDenominator((uint)OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke.Count);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var occurrenceA_Encounter = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter];
            if(occurrenceA_Encounter.Count > 0)
            {
                
                // An encounter is excluded if comfort measures were ordered or performed starting
                // during its hospitalization with observation, or if it has a discharge code in
                // any of the five listed discharge-status value sets.
                var OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_DischargedAgainstMedicalAdvice_or_ComfortMeasures = occurrenceA_Encounter.Where((EncounterRef enc) =>
                {
                    return patient.InterventionOrders.Any ((ResultActivityRef io) =>
                    {
                        // Orders and performed interventions are checked separately, so either one
                        // alone excludes the encounter.
                        return io.ActivityCode.ValueSets.Contains (InterventionComfortMeasures) && io.StartsDuring (patient.HospitalizationWithObservation (enc));
                    }) || patient.InterventionPerformed.Any((ResultActivityRef ip) =>
                    {
                        return ip.ActivityCode.ValueSets.Contains (InterventionComfortMeasures) && ip.StartsDuring (patient.HospitalizationWithObservation (enc));
                    }) || ((enc.DischargeCode != null) && (enc.DischargeCode.ValueSets.Contains (Dischargestatus_DischargeToAcuteCareFacility) || enc.DischargeCode.ValueSets.Contains (Dischargestatus_LeftAgainstMedicalAdvice) || enc.DischargeCode.ValueSets.Contains (Dischargestatus_DischargedtoHomeforHospiceCare) || enc.DischargeCode.ValueSets.Contains (Dischargestatus_PatientExpired) || enc.DischargeCode.ValueSets.Contains (Dischargestatus_DischargedHealthCareFacilityHospiceCare)));
                }).ToList();

                if (OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_DischargedAgainstMedicalAdvice_or_ComfortMeasures.Count > 0)
                {
                    result.SetDenominatorExclusion((uint)OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_DischargedAgainstMedicalAdvice_or_ComfortMeasures.Count());
                    // Removing excluded encounters keeps them out of the numerator and exception
                    // counts that follow.
                    foreach (EncounterRef enc in OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_DischargedAgainstMedicalAdvice_or_ComfortMeasures)
                    {
                        result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Remove(enc);
                    }
                }
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter meets the numerator when any non-negated antithrombotic discharge
            // medication starts during the encounter itself, not during its wider hospitalization.
            var OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_NoContraindications = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Where((EncounterRef enc) =>
                patient.MedicationsDischarge.Any ((MedicationRef md) => !md.Negation && md.ActivityCode.ValueSets.Contains (MedicationDischarge_AntithromboticTherapy) && md.StartsDuring (enc))).ToList();

            if (OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_NoContraindications.Count > 0)
            {
                // Met encounters are removed so DenominatorException only considers encounters
                // that did not meet the numerator. For example, with 3 denominator encounters, 1
                // excluded and 1 met, the exception step checks 1.
                foreach (var removeEnc in OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_NoContraindications)
                {
                    result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Remove (removeEnc);
                }

                result.SetNumerator((uint)OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_NoContraindications.Count);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An exception holds when antithrombotic therapy at discharge was negated for a
            // medical reason or patient refusal during the encounter, or when a contraindicating
            // medication starts during the hospitalization with observation.
            var OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_AntithromboticTherapyContraindications = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Where((EncounterRef enc) =>
            {
                return patient.MedicationsDischarge.Any ((MedicationRef md) =>
                    md.Negation && md.ActivityCode.ValueSets.Contains (MedicationDischarge_AntithromboticTherapy) && md.NegationReason.ReasonCode != null &&
                    ((md.NegationReason.ReasonCode.ValueSets.Contains (Notdone_MedicalReason) || (md.NegationReason.ReasonCode.ValueSets.Contains (Notdone_PatientRefusal))) &&
                     md.StartsDuring (enc)))
                || patient.MedicationsDischarge.Any ((MedicationRef ma) =>
                    !ma.Negation && ma.ActivityCode.ValueSets.Contains (MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy) && ma.StartsDuring (patient.HospitalizationWithObservation (enc)));
            }).ToList();

            // The exception count is recorded without removing encounters, so the list stays as
            // the numerator left it.
            if (OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_AntithromboticTherapyContraindications.Count > 0)
            {
                result.SetDenominatorException((uint)OccurrenceAEncounterPerformedNonElectiveInpatientEncounter_AgeAtLEnd_Ischemicstroke_AntithromboticTherapyContraindications.Count);
            }
        }
    }
}
