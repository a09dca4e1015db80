/*
 * Evaluates a per-encounter proportion measure for inpatient stroke encounters, with each stage
 * working on one encounter list kept in result.Encounters under a fixed key. PatientPopulation
 * builds and stores that list, and the later stages read it back by the same key, so they depend
 * on an entry having been stored first. Denominator replaces the list with a narrower copy, while
 * DenominatorExclusion and Numerator remove their matches from the stored list in place.
 * DenominatorException only counts and leaves the list unchanged. Because stages change the shared
 * list, what each one counts depends on which stages ran before it.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EH
{
    public class CMS72v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers matched against ActivityCode.ValueSets, or against negation reason
        /// codes for the two Notdone entries.
        /// </summary>
        const String Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        const String Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        const String Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival = "2.16.840.1.113762.1.4.1110.21";
        const String EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        const String EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424";
        const String EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        const String LaboratoryTestPerformed_INR = "2.16.840.1.113883.3.117.1.7.1.213";
        const String ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
        const String Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        const String Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        const String MedicationAdministered_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        const String MedicationAdministered_ThrombolytictPATherapy = "2.16.840.1.113883.3.117.1.7.1.226";
        const String MedicationOrder_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        const String MedicationAdministered_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";
        const String ProcedurePerformed_IntravenousThrombolytictPATherapy = "2.16.840.1.113762.1.4.1045.21";
        /// <summary>
        /// Key for the encounter list in result.Encounters, written by PatientPopulation and read
        /// or replaced by every later stage.
        /// </summary>
        const String OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

        public CMS72v10Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation,
                                         PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // First pass applies the length-of-stay bound, requires the encounter to end inside
            // the measurement period and requires a non-elective inpatient code.
            var Occurrence_A_of_Encounter = patient.EncountersPerformed
                .Where(enc => enc.LengthOfStay(120, TemporalBound.Low, true) &&
                              enc.EndsDuring(period) &&
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient))
                .ToList();

            // Age filter on the already narrowed list: the birth event must start before the
            // encounter start by the 18-year bound passed to StartsBeforeStart.
            Occurrence_A_of_Encounter = Occurrence_A_of_Encounter
                .Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true))
                .ToList();

            // Encounters with no principal diagnosis are dropped, and the rest must carry either
            // an ischemic or a hemorrhagic stroke principal diagnosis.
            Occurrence_A_of_Encounter = Occurrence_A_of_Encounter
                .Where(enc => enc.PrincipalDiagnosis != null &&
                              (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) ||
                               enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke)))
                .ToList();

            // With no qualifying encounter, nothing is stored under the key and no population
            // count is set.
            if (Occurrence_A_of_Encounter.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, Occurrence_A_of_Encounter);
                // The count is of encounters, not patients: two qualifying stays for one patient
                // give a population of 2.
                result.SetPatientPopulation((uint)Occurrence_A_of_Encounter.Count);
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient,
                                         MeasurementPeriod period, LogicResult result)
        {
            // The population may still hold hemorrhagic stroke encounters, and this narrows it to
            // those with an ischemic principal diagnosis.
            var EncounterOccurrences = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc => enc.PrincipalDiagnosis != null &&
                              enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))
                .ToList();

            if (EncounterOccurrences.Any())
            {
                // Because ToList builds a new list, the narrowed copy is written back so that
                // later stages see only ischemic encounters.
                result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = EncounterOccurrences;
                result.SetDenominator((uint)EncounterOccurrences.Count());
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient,
                                                   MeasurementPeriod period, LogicResult result)
        {
            // This is the stored list itself, so the removals below change what Numerator and
            // DenominatorException later read.
            var Occurrence_A_of_Encounter = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            var Denominator_Exclusions = Occurrence_A_of_Encounter
                .Where(enc =>
                {
                    // Each test below is measured against the hospitalization span returned for
                    // the encounter, not against the encounter's own times.
                    var HospitalizationWithObservation = patient.HospitalizationWithObservation(enc);

                    // Widened window for thrombolytic therapy, from 24 hours before the
                    // hospitalization start to its end; a start at 10:00 on day 3 gives a low of
                    // 10:00 on day 2.
                    var interval = new EventRef
                    {
                        EffectiveTime = new DateRangeRef
                        {
                            Low = HospitalizationWithObservation.EffectiveTime.Low.AddHours(-24d),
                            High = HospitalizationWithObservation.EffectiveTime.High
                        }
                    };

                    // Any one match excludes the encounter: the short-stay bound, a
                    // comfort-measures order or intervention within the day-of-or-day-after
                    // window, or non-negated tPA medication or procedure starting in the widened
                    // window. The prior-arrival thrombolytic diagnosis also excludes, either
                    // listed on the encounter or starting during the hospitalization.
                    return HospitalizationWithObservation.LengthOfStay(2, TemporalBound.Low, false) ||
                           patient.InterventionOrders.Any(io =>
                               io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) &&
                               io.During(CalendarDayOfOrDayAfter(HospitalizationWithObservation))) ||
                           patient.InterventionPerformed.Any(ip =>
                               ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) &&
                               ip.During(CalendarDayOfOrDayAfter(HospitalizationWithObservation))) ||
                           patient.MedicationsAdministered.Any(ma =>
                               ma.ActivityCode.ValueSets.Contains(MedicationAdministered_ThrombolytictPATherapy) &&
                               ma.Negation == false &&
                               ma.StartsDuring(interval)) ||
                           patient.ProceduresPerformed.Any(pp =>
                               pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_IntravenousThrombolytictPATherapy) &&
                               pp.Negation == false &&
                               pp.StartsDuring(interval)) ||
                           enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival)) ||
                           patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival) &&
                                                      d.StartsDuring(HospitalizationWithObservation));
                })
                .ToList();

            if (Denominator_Exclusions.Count > 0)
            {
                // Excluded encounters are taken out of the shared list so they are not considered
                // for the numerator or exceptions.
                foreach (var enc in Denominator_Exclusions)
                {
                    Occurrence_A_of_Encounter.Remove(enc);
                }

                result.SetDenominatorExclusion((uint)Denominator_Exclusions.Count);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient,
                                       MeasurementPeriod period, LogicResult result)
        {
            // Reads whatever remains in the shared list after any earlier removals.
            var Occurrence_A_of_Encounter = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            var Numerator = Occurrence_A_of_Encounter
                .Where(enc =>
                {
                    var HospitalizationWithObservation = patient.HospitalizationWithObservation(enc);

                    // Met when any non-negated antithrombotic administration starts between the
                    // hospitalization start and 23:59:59 of the next calendar day.
                    return patient.MedicationsAdministered.Any(ma =>
                        ma.ActivityCode.ValueSets.Contains(MedicationAdministered_AntithromboticTherapy) &&
                        ma.Negation == false &&
                        ma.StartsDuring(CalendarDayOfOrDayAfter(HospitalizationWithObservation)));
                })
                .ToList();

            if (Numerator.Count > 0)
            {
                // Encounters that met the numerator are removed, leaving only unmet encounters for
                // DenominatorException.
                foreach (var enc in Numerator)
                {
                    Occurrence_A_of_Encounter.Remove(enc);
                }

                result.SetNumerator((uint)Numerator.Count);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient,
                                                  MeasurementPeriod period, LogicResult result)
        {
            var Occurrence_A_of_Encounter = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            var Denominator_Exception = Occurrence_A_of_Encounter
                .Where(enc =>
                {
                    var HospitalizationWithObservation = patient.HospitalizationWithObservation(enc);

                    // Four alternatives give an exception. The first two are a negated
                    // antithrombotic order or administration whose reason is medical or patient
                    // refusal. The others are a non-negated contraindicating medication, or an INR
                    // result above 3.5 in the window. The == true comparisons make a missing
                    // reason or reason code count as no match.
                    return patient.MedicationsOrdered.Any(mo =>
                               mo.Negation &&
                               mo.ActivityCode.ValueSets.Contains(MedicationOrder_AntithromboticTherapy) &&
                               mo.StartsDuring(CalendarDayOfOrDayAfter(HospitalizationWithObservation)) &&
                               (mo.NegationReason?.ReasonCode?.ValueSets.Contains(Notdone_MedicalReason) == true ||
                                mo.NegationReason?.ReasonCode?.ValueSets.Contains(Notdone_PatientRefusal) == true)) ||

                           patient.MedicationsAdministered.Any(mo =>
                               mo.Negation &&
                               mo.ActivityCode.ValueSets.Contains(MedicationAdministered_AntithromboticTherapy) &&
                               mo.StartsDuring(CalendarDayOfOrDayAfter(HospitalizationWithObservation)) &&
                               (mo.NegationReason?.ReasonCode?.ValueSets.Contains(Notdone_MedicalReason) == true ||
                                mo.NegationReason?.ReasonCode?.ValueSets.Contains(Notdone_PatientRefusal) == true)) ||

                           patient.MedicationsAdministered.Any(ma =>
                               !ma.Negation &&
                               ma.ActivityCode.ValueSets.Contains(MedicationAdministered_PharmacologicalContraindicationsForAntithromboticTherapy) &&
                               ma.StartsDuring(CalendarDayOfOrDayAfter(HospitalizationWithObservation))) ||

                           patient.LaboratoryTestPerformed.Any(lt =>
                               lt.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_INR) &&
                               lt.Result != null && !lt.Result.IsTypeST && !String.IsNullOrEmpty(lt.Result.Value) &&
                               lt.Result.Value.ToDouble() > 3.5d &&
                               lt.During(CalendarDayOfOrDayAfter(HospitalizationWithObservation)));
                })
                .ToList();

            // Unlike the exclusion and numerator stages, matched encounters stay in the list and
            // are only counted.
            if (Denominator_Exception.Count > 0)
            {
                result.SetDenominatorException((uint)Denominator_Exception.Count);
            }
        }

        /// <summary>
        /// Interval starting at the start of StartValue and ending at 23:59:59 of the
        /// calendar day after the day on which StartValue starts
        /// </summary>
        public EventRef CalendarDayOfOrDayAfter(EventRef StartValue)
        {
            // The window starts at the exact start time but ends at the close of a whole calendar
            // day, with the time of day dropped. For a start at 14:30 on day 5, the end is
            // 23:59:59 on day 6.
            var low = StartValue.EffectiveTime.Low;

            // The DateTime constructor used for the end yields a value of unspecified kind,
            // whatever kind low carries.
            return new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = low,
                    High = new DateTime(low.Year, low.Month, low.Day)
                        .AddDays(1d)
                        .AddHours(23d)
                        .AddMinutes(59d)
                        .AddSeconds(59d),
                }
            };
        }
    }
}
