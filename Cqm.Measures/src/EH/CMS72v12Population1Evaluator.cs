/*
 * Evaluates one stroke-measure population over a patient's QRDA data in stages that share a single
 * encounter list, stored in the LogicResult under one fixed key. PatientPopulation builds that
 * list from inpatient encounters with a stroke principal diagnosis, and Denominator narrows it to
 * ischemic stroke. DenominatorExclusion and Numerator each remove the encounters they match, while
 * DenominatorException only counts what is left. Every later stage reads the list by key, so the
 * counts depend on PatientPopulation having stored it and on the stages running in that order.
 * Most medication, comfort-measure and lab timing is tested against a window from the
 * hospitalization start to the end of the following calendar day.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EH
{
    public class CMS72v12Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers, matched against ActivityCode.ValueSets or
        /// NegationReason.ReasonCode.ValueSets of the patient's entries.
        /// </summary>
        private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        private const string Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival = "2.16.840.1.113762.1.4.1110.21";
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        private const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424";
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        private const string LaboratoryTestPerformed_INR = "2.16.840.1.113883.3.117.1.7.1.213";
        private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string MedicationAdministered_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        private const string MedicationAdministered_ThrombolytictPATherapy = "2.16.840.1.113883.3.117.1.7.1.226";
        private const string MedicationOrder_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        private const string MedicationAdministered_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";
        private const string ProcedurePerformed_IntravenousThrombolytictPATherapy = "2.16.840.1.113762.1.4.1045.21";
        /// <summary>
        /// Key under which the qualifying encounters are stored in result.Encounters and read back
        /// by every later stage.
        /// </summary>
        private const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

        public CMS72v12Population1Evaluator()
        {
			Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps encounters that pass LengthOfStay with 120 and a low bound and end during the
            // measurement period. They must also carry a non-elective inpatient code and have
            // birth starting before the encounter start with an 18-year low bound. Finally, the
            // principal diagnosis must be in the ischemic or hemorrhagic stroke value set.
            var populationCheck = patient.EncountersPerformed
				.ToList() // Convert IEnumerable to List
                .Where(enc => LengthOfStayExtensions.LengthOfStay(enc, 120, TemporalBound.Low))
                .Where(enc => TemporalOps.EndsDuring(enc, period))
                .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient))
				.ToList() // Convert IEnumerable to List
                .Where(enc => TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18))
				.ToList() // Convert IEnumerable to List
                .Where(enc => enc.PrincipalDiagnosis != null && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke))).ToList();

            // With no match nothing is stored, so the later stages find no entry under the key.
            if (populationCheck.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, populationCheck);
                // The population is counted per encounter, not per patient: a patient with two
                // qualifying stays adds 2.
                result.SetPatientPopulation((uint)populationCheck.Count);
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
			// Narrows the stored list to ischemic-stroke principal diagnoses, so encounters with
			// only a hemorrhagic diagnosis drop out here.
			var filteredEncounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
			    .Where(enc => enc.PrincipalDiagnosis != null && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))
			    .ToList(); // Convert IEnumerable to List
            if (filteredEncounters.Any())
            {
                // Replacing the stored list makes the exclusion, numerator and exception stages
                // work only on the ischemic encounters.
                result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = filteredEncounters;
                result.SetDenominator((uint)filteredEncounters.Count());
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This is the same list object that is stored in the result, so the removals below
            // change what Numerator and DenominatorException see.
            var encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            // An encounter is kept only when every test in the if holds and no prior-arrival
            // thrombolytic diagnosis is on the encounter or starts during the hospitalization.
            // Every other path returns true and excludes it.
            var exclusions = encounters
                .Where(enc =>
                {
                    // Thrombolytic checks use the hospitalization period widened to begin 24 hours
                    // earlier. For a stay starting at 08:00 on the 3rd, the window starts at 08:00
                    // on the 2nd, so treatment started at 09:00 on the 2nd still falls inside it.
                    var locationPeriod = new EventRef { EffectiveTime = new DateRangeRef { Low = HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc).EffectiveTime.Low.AddHours(-24), High = HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc).EffectiveTime.High } };

                    // All five negated tests must pass to reach the diagnosis check. LengthOfStay
                    // with 2 and a low bound must return false. No comfort-measure order or
                    // performance may lie in the day-of-or-after window. No non-negated tPA
                    // medication or procedure may start in the widened window.
                    if (!LengthOfStayExtensions.LengthOfStay(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc), 2, TemporalBound.Low, false) &&
                        !patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && TemporalOps.During(io, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))) &&
                        !patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && TemporalOps.During(ip, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))) &&
                        !patient.MedicationsAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(MedicationAdministered_ThrombolytictPATherapy) && !ma.Negation && TemporalOps.StartsDuring(ma, locationPeriod)) &&
                        !patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_IntravenousThrombolytictPATherapy) && !pp.Negation && TemporalOps.StartsDuring(pp, locationPeriod)))
                    {
                        // A prior-arrival thrombolytic diagnosis on the encounter skips this
                        // branch and falls through to exclusion. Otherwise, a patient-level one
                        // starting during the hospitalization decides.
                        if (!enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival)))
                        {
                            return patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival) &&
                                TemporalOps.StartsDuring(d, HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)));
                        }
                    }
                    return true;
                }).ToList();

            if (exclusions.Count > 0)
            {
                // The exclusions were materialized with ToList before this loop, so removing from
                // the list that was filtered does not disturb its enumeration.
                foreach (var enc in exclusions)
                {
                    encounters.Remove(enc);
                }
                // Numerator and DenominatorException read the same list, so encounters counted
                // here are no longer tested there.
                result.SetDenominatorExclusion((uint)exclusions.Count);
            }
        }


        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            // Met when a non-negated administration starts between the hospitalization start and
            // the end of the next calendar day. The literal is the same identifier held in
            // MedicationAdministered_AntithromboticTherapy.
            var numerator = encounters
                .Where(enc => patient.MedicationsAdministered.Any(ma =>
                    ma.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1110.62") && !ma.Negation &&
                    TemporalOps.StartsDuring(ma, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))))
                .ToList();

            if (numerator.Count > 0)
            {
                // Met encounters are removed so that DenominatorException counts only the
                // encounters that did not meet the numerator.
                foreach (var enc in numerator)
                {
                    encounters.Remove(enc);
                }
                result.SetNumerator((uint)numerator.Count);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter qualifies through any of these: a negated antithrombotic order or
            // administration with a medical-reason or patient-refusal code, a non-negated
            // contraindicating medication, or an INR result above 3.5. Each is timed against the
            // day-of-or-after window. The ?. on NegationReason makes a negated entry without a
            // reason simply not match. INR 3.6 counts, 3.5 does not.
            var encounters = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc => patient.MedicationsOrdered.Any(mo =>
                    mo.Negation && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1110.62") &&
                    TemporalOps.StartsDuring(mo, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))) &&
                    mo.NegationReason?.ReasonCode != null &&
                    (mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) || mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal))) ||
                    patient.MedicationsAdministered.Any(mo =>
                    mo.Negation && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113762.1.4.1110.62") &&
                    TemporalOps.StartsDuring(mo, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))) &&
                    mo.NegationReason?.ReasonCode != null &&
                    (mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) || mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal))) ||
                    patient.MedicationsAdministered.Any(ma =>
                        !ma.Negation && ma.ActivityCode.ValueSets.Contains(MedicationAdministered_PharmacologicalContraindicationsForAntithromboticTherapy) &&
                        TemporalOps.StartsDuring(ma, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))) ||
                    patient.LaboratoryTestPerformed.Any(lt =>
                        lt.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_INR) && lt.Result != null && !lt.Result.IsTypeST && !string.IsNullOrEmpty(lt.Result.Value) &&
                        PatientEvaluatorExtension.ToDouble((lt.Result.Value)) > 3.5 && TemporalOps.During(lt, CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))))
                .ToList();

            // Encounters are counted, not reasons: one encounter with several exception reasons
            // still adds 1, and nothing is removed from the stored list.
            if (encounters.Count > 0)
            {
                result.SetDenominatorException((uint)encounters.Count);
            }
        }

        /// <summary>
        /// Builds a window from the event start to 23:59:59 of the calendar day after it;
        /// for a start at 10:00 on the 1st the window ends at 23:59:59 on the 2nd.
        /// </summary>
        public EventRef CalendarDayOfOrDayAfter(EventRef StartValue)
        {
            var computedValue = new EventRef();
            var StartDate = StartValue.EffectiveTime.Low;
            // Only the event's start is read and its end is ignored, so a five-day stay still gets
            // a window ending on the day after admission.
            computedValue.EffectiveTime = new DateRangeRef
            {
                Low = StartDate,
                High = new DateTime(StartDate.Year, StartDate.Month, StartDate.Day)
                    .AddDays(1).AddHours(23.0).AddMinutes(59.0).AddSeconds(59.0)
            };
            return computedValue;
        }
    }
}
