using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Population logic for the CMS104v11 antithrombotic-at-discharge measure. The phases share one
    /// encounter list, which is keyed by OccurrenceAEncounterPerformedNonElectiveInpatientEncounter
    /// in result.Encounters. Denominator, exclusion and numerator each narrow that list in place,
    /// so the order in which the phases run changes every count.
    /// </summary>
    public class CMS104v11Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        private const string EncounterPerformed_NonElectiveInpatientEncounter = "2.16.840.1.113883.3.117.1.7.1.424";
        private const string InterventionComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";
        private const string MedicationDischarge_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
        private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209";
        private const string Dischargestatus_DischargedHealthCareFacilityHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207";
        private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
        private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
        /// <summary>
        /// This is the dictionary key for the shared encounter list. Every phase must use the same
        /// string, or its indexer lookup will miss the entry.
        /// </summary>
        private const string OccurrenceAEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

        public CMS104v11Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define "Initial Population": ["Encounter, Performed": "Non-Elective Inpatient Encounter"] EncounterInpatient with ["Diagnosis": "Ischemic Stroke"] DiagnosisEncounter
            //  where (AgePatient( Patient ) >= 18)
            //    and (EncounterInpatient.lengthOfStay() <= 120 hours)
            //    and (EncounterInpatient ends during "Measurement Period")
            //    and exists (DiagnosisEncounter.code in "Ischemic Stroke"
            //      or DiagnosisEncounter.code in "Hemorrhagic Stroke");

            // define "Encounter, Performed: Non-Elective Inpatient Encounter":
            //  [Encounter, Performed: Non-Elective Inpatient Encounter] EncounterInpatient  // EncounterPerformed_NonElectiveInpatientEncounter

            //  EncounterInpatient.LengthOfStay() <= 120 hours
            var encounters = patient.EncountersPerformed
                .Where(enc => enc.LengthOfStay(120, TemporalBound.Low, true)
                    && enc.EndsDuring(period)
                    && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatientEncounter))
                .ToList();

            // The age and principal-diagnosis filters apply to the count and to the list that is
            // stored.
            var principal = encounters
                .Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true))
                .Where(enc => enc.PrincipalDiagnosis != null && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)
                    || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke)))
                .ToList();

            // When no encounter qualifies, nothing is added under the key. The later phases index
            // result.Encounters directly, so they depend on the caller skipping them when the
            // initial population is zero.
            if (principal.Any())
            {
                // The stored list is principal, so stays that fail the age or stroke-diagnosis
                // filter do not reach the denominator step. This matches CMS105v11, which also
                // stores the filtered list.
                result.Encounters.Add(OccurrenceAEncounterPerformedNonElectiveInpatientEncounter, principal);
                result.SetPatientPopulation((uint)principal.Count);
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define Denominator: "Initial Population" EncounterInpatient with ["Diagnosis": "Ischemic Stroke"] DiagnosisEncounter
            //  where exists (DiagnosisEncounter.code in "Ischemic Stroke" )
            var denominator = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc => enc.PrincipalDiagnosis != null && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))
                .ToList();

            // When no stay has an ischemic principal diagnosis, the stored list is not replaced.
            // It then still holds the wider set, and no denominator is recorded.
            if (denominator.Count > 0)
            {
                // Later phases must work only on the ischemic-stroke stays, so the stored list is
                // replaced with the narrowed one.
                result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter] = denominator;
                result.SetDenominator((uint)denominator.Count);
            }
        }

        /// <summary>
        /// A stay is excluded when comfort measures were ordered or performed within the
        /// hospitalization with observation. It is also excluded when its discharge code is in one
        /// of the five listed discharge-status sets.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var denominatorException = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter];
            if (denominatorException.Count > 0)
            {
                // define "Denominator Exclusions": ["Patient Care Experience": "Comfort Measures"] CareExperience
                //  where exists (CareExperience.code in "Comfort Measures")
                var comfort1 = denominatorException
                    .Where(enc => patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(InterventionComfortMeasures) && io.StartsDuring(patient.HospitalizationWithObservation(enc)))
                    || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(InterventionComfortMeasures) && ip.StartsDuring(patient.HospitalizationWithObservation(enc)))
                    || (enc.DischargeCode != null && (enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargeToAcuteCareFacility)
                        || enc.DischargeCode.ValueSets.Contains(Dischargestatus_LeftAgainstMedicalAdvice)
                        || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHomeforHospiceCare)
                        || enc.DischargeCode.ValueSets.Contains(Dischargestatus_PatientExpired)
                        || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedHealthCareFacilityHospiceCare))))
                    .ToList();

                // The count is taken before any removal. Excluded stays are then dropped from the
                // shared list so that the numerator and exception phases cannot count them again.
                if (comfort1.Count > 0)
                {
                    result.SetDenominatorExclusion((uint)comfort1.Count());
                    foreach (var enc in comfort1)
                    {
                        result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Remove(enc);
                    }
                }
            }
        }

        /// <summary>
        /// A stay meets the numerator when a non-negated antithrombotic discharge medication starts
        /// during it. Numerator stays are then removed from the shared list, so the exception phase
        /// sees only stays that failed the numerator.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define Numerator: ["Medication, Discharge": "Antithrombotic Therapy"] MedicationDischarge
            //  where not MedicationDischarge.negationRationale is not null
            //  and MedicationDischarge.authorDatetime during "Encounter, Performed: Non-Elective Inpatient Encounter"
            var numerator = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc => patient.MedicationsDischarge.Any(md => !md.Negation && md.ActivityCode.ValueSets.Contains(MedicationDischarge_AntithromboticTherapy) && md.StartsDuring(enc)))
                .ToList();

            if (numerator.Count > 0)
            {
                foreach (var enc in numerator)
                {
                    result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter].Remove(enc);
                }
                result.SetNumerator((uint)numerator.Count);
            }
        }

        /// <summary>
        /// An exception is either a negated antithrombotic discharge medication with a
        /// medical-reason or patient-refusal reason within the stay, or a contraindication
        /// medication within the hospitalization with observation. This phase only counts; it
        /// leaves the shared list unchanged.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // define "Denominator Exceptions": ["Medication, Not Received": "Medical Reason"] ReasonAntithromboticTherapy
            //  where ReasonAntithromboticTherapy.relevantDatetime during "Encounter, Performed: Non-Elective Inpatient Encounter"

            // define "Denominator Exceptions": ["Medication, Not Received": "Patient Refusal"] ReasonAntithromboticTherapy
            //  where ReasonAntithromboticTherapy.relevantDatetime during "Encounter, Performed: Non-Elective Inpatient Encounter"

            // define "Denominator Exceptions": ["Medication, Adverse Effects": "Pharmacological Contraindications for Antithrombotic Therapy"] MedicationAdverseEffect
            //  where MedicationAdverseEffect.authorDatetime during "Hospitalization with Observation"
            var exceptions = result.Encounters[OccurrenceAEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc => patient.MedicationsDischarge.Any(md =>
                    md.Negation && md.ActivityCode.ValueSets.Contains(MedicationDischarge_AntithromboticTherapy) && md.NegationReason?.ReasonCode != null && (md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                        || md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)) && md.StartsDuring(enc))
                    || patient.MedicationsDischarge.Any(ma => !ma.Negation && ma.ActivityCode.ValueSets.Contains(MedicationDischarge_PharmacologicalContraindicationsForAntithromboticTherapy)
                        && ma.StartsDuring(patient.HospitalizationWithObservation(enc))))
                .ToList();

            if (exceptions.Count > 0)
            {
                result.SetDenominatorException((uint)exceptions.Count);
            }
        }
    }
}
