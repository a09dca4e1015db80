/*
 * Scores a stroke episode measure per inpatient encounter. PatientPopulation selects qualifying
 * non-elective inpatient encounters and stores them in result.Encounters under a single key.
 * Denominator, DenominatorExclusion, Numerator and DenominatorException each read that same stored
 * list. Denominator replaces it with the ischemic-stroke subset, while DenominatorExclusion and
 * Numerator remove the encounters they count from the stored list itself, so any step that reads
 * it afterwards sees only what remains. Several checks build a time window with
 * CalendarDayOfOrDayAfter around the encounter's hospitalization-with-observation period and count
 * the encounters that match.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Linq;
using System.Linq.Expressions;
using Cqm.Measures.Utils;
namespace Cqm.Measures.EH
{
    /// <summary>
    /// Each population method reports a count of encounters, cast to uint, rather than a
    /// per-patient flag, so one patient with two qualifying stays contributes two.
    /// </summary>
    public class CMS72v11Population1Evaluator : LogicEvaluator
    {
        // Diagnosis
        const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        const string Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival = "2.16.840.1.113762.1.4.1110.21";

        // EncounterPerformed
        const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424";
        const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";

        // LaboratoryTestPerformed
        const string LaboratoryTestPerformed_INR = "2.16.840.1.113883.3.117.1.7.1.213";

        // InterventionOrder
        const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";

        // Negation reason value sets
        const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";

        // MedicationAdministered
        const string MedicationAdministered_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        const string MedicationAdministered_ThrombolytictPATherapy = "2.16.840.1.113883.3.117.1.7.1.226";
        /// <summary>
        /// This holds the same identifier string as MedicationAdministered_AntithromboticTherapy,
        /// so Numerator and DenominatorException match the same value set under different names.
        /// </summary>
        const string MedicationOrder_AntithromboticTherapy = "2.16.840.1.113762.1.4.1110.62";
        const string MedicationAdministered_PharmacologicalContraindicationsForAntithromboticTherapy = "2.16.840.1.113762.1.4.1110.52";

        // ProcedurePerformed
        const string ProcedurePerformed_IntravenousThrombolytictPATherapy = "2.16.840.1.113762.1.4.1045.21";

        //Data Element Definitions
        const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";


        //Logic Methods
        public CMS72v11Population1Evaluator()
        {
            Name = "Population1";
        }

        // Initial Population
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Filters in three passes, each materialized with ToList. First the encounter must
            // pass LengthOfStay with 120 and TemporalBound.Low, end during the measurement period,
            // and be in the non-elective inpatient value set. Then the birth-to-encounter-start
            // check with 18 years must hold. Finally the principal diagnosis must exist and be in
            // the ischemic or hemorrhagic stroke value set. A null principal diagnosis drops the
            // encounter instead of throwing.
            var StrokeHospitalizationResult = ((patient.EncountersPerformed
                .Where(enc =>
                    LengthOfStayExtensions.LengthOfStay(enc,120, TemporalBound.Low,true) &&
                    TemporalOps.EndsDuring(enc,period) &&
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient)
                ).ToList()
                .Where(enc =>
                    TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, true)
                ).ToList()
                .Where(enc => 
                    enc.PrincipalDiagnosis != null && 
                    (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke) ||
                    enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke))
                ).ToList()));

            // When nothing qualifies, no list is stored under the data element key and the
            // population is not set. The later methods index result.Encounters by that key, so
            // they rely on this entry having been stored.
            if (StrokeHospitalizationResult.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, StrokeHospitalizationResult);
                result.SetPatientPopulation((uint)StrokeHospitalizationResult.Count);
            }
        }

        // Denominator
        public override void Denominator(MeasureSubject subject,
            PatientRoot patient, MeasurementPeriod period,
             LogicResult result)
        {
            // Narrows the initial population to encounters whose principal diagnosis is ischemic
            // stroke, so encounters with only a hemorrhagic stroke diagnosis fall out here.
            var StrokeHospitalizationResult = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                .Where(enc =>
                    enc.PrincipalDiagnosis != null &&
                    enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)
                ).ToList();

            if (StrokeHospitalizationResult.Any())
            {
                // Replacing the stored list means the exclusion, numerator and exception steps
                // work only on ischemic stroke encounters. If none match, the stored list is left
                // unchanged and the denominator is not set.
                result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = StrokeHospitalizationResult;
                result.SetDenominator((uint)StrokeHospitalizationResult.Count());
            }
        }

        // Denominator Exclusion
        public override void DenominatorExclusion(MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            var WillBeTransferedOrMeasured = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            var ComfortMeasures = WillBeTransferedOrMeasured
                .Where(enc => 
                    {
                        // This is the window for thrombolytic therapy, from 24 hours before the
                        // hospitalization start to its end. For a hospitalization starting at
                        // 08:00 on day D, the window opens at 08:00 on day D-1.
                        EventRef interval = new EventRef()
                        {
                            EffectiveTime = new DateRangeRef()
                            {
                                Low = HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc).EffectiveTime.Low.AddHours(-24),
                                High = HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc).EffectiveTime.High
                            }
                        };

                        // An encounter escapes exclusion only when all of these hold: the
                        // LengthOfStay call with 2 and TemporalBound.Low returns false, no comfort
                        // measures order or performance falls in CalendarDayOfOrDayAfter of the
                        // hospitalization, and no non-negated thrombolytic medication or procedure
                        // starts within the widened window. If any of them fails, the lambda
                        // reaches return true and the encounter is excluded.
                        if (!LengthOfStayExtensions.LengthOfStay(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc), 2, TemporalBound.Low,false) &&
                            !(patient.InterventionOrders
                                .Any(io => 
                                    io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) &&
                                    TemporalOps.During(io,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))
                                )
                            ) &&
                            !(patient.InterventionPerformed
                                .Any(ip => 
                                    ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) &&
                                    TemporalOps.During(ip,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))
                                )
                            ) &&
                            !(patient.MedicationsAdministered
                                .Any(ma => 
                                    ma.ActivityCode.ValueSets.Contains(MedicationAdministered_ThrombolytictPATherapy) &&
                                    ma.Negation == false &&    
                                    TemporalOps.StartsDuring(ma,  interval)
                                )
                            ) &&
                            !(patient.ProceduresPerformed
                                .Any(pp => 
                                    pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_IntravenousThrombolytictPATherapy) &&
                                    pp.Negation == false &&    
                                    TemporalOps.StartsDuring(pp,  interval)
                                )
                            )
                        )
                        {                   
                        // Once all those checks pass, an encounter that carries the prior-arrival
                        // thrombolytic diagnosis itself falls through to return true. Otherwise
                        // the patient-level diagnoses decide, and one that starts during the
                        // hospitalization excludes the encounter.
                        if(!enc.Diagnosis
                            .Any(d =>
                                d.ActivityCode.ValueSets.Contains(Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival))
                        ) {
                            return patient.Diagnosis
                                    .Any(d =>
                                        d.ActivityCode.ValueSets.Contains(Diagnosis_IntravenousIntraArterialThrombolyticTherapyPriorArrival) &&
                                        TemporalOps.StartsDuring(d,  HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))
                                    );

                        }
                    }

                    return true;
                }).ToList();


            if (ComfortMeasures.Count > 0)
            {
                foreach(Cqm.Models.Qrda.EncounterRef enc in ComfortMeasures)
                {
                    // Removing from the stored list keeps excluded encounters away from any later
                    // step that reads the same key, such as Numerator if it runs afterwards.
                    WillBeTransferedOrMeasured.Remove(enc);
                }
                result.SetDenominatorExclusion((uint)ComfortMeasures.Count);
            }
        }

        // Numerator
        public override void Numerator(MeasureSubject subject,
            PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            var ChosenToRecieveAntithromboticTherapy = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            // An encounter meets the numerator when any non-negated antithrombotic administration
            // starts between the hospitalization start and 23:59:59 of the following calendar day.
            // The patient's administrations are searched across all encounters and matched only by
            // time.
            var AntithromboticTherapyByEndOfHospitalDay3 = ChosenToRecieveAntithromboticTherapy
                .Where(enc => 
                    patient.MedicationsAdministered
                        .Any(ma => 
                            ma.ActivityCode.ValueSets.Contains(MedicationOrder_AntithromboticTherapy) &&
                            ma.Negation == false &&    
                            TemporalOps.StartsDuring(ma,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))
                        )
                    ).ToList();
                
            if (AntithromboticTherapyByEndOfHospitalDay3.Count > 0)
            {
                foreach(Cqm.Models.Qrda.EncounterRef enc in AntithromboticTherapyByEndOfHospitalDay3)
                {
                    // Numerator encounters are taken out of the stored list, so a
                    // DenominatorException that reads the key afterwards would not count them.
                    ChosenToRecieveAntithromboticTherapy.Remove(enc);
                }
                result.SetNumerator((uint)AntithromboticTherapyByEndOfHospitalDay3.Count);
            }
        }
        
        // Definitions
        public EventRef CalendarDayOfOrDayAfter(EventRef StartValue)
        {
            // Builds a window from the event's start to the last second of the next calendar day.
            // A start at 14:30 on day D gives a High of 23:59:59 on day D+1. High is built from
            // Year, Month and Day only, so the time of day is dropped before adding one day, 23
            // hours, 59 minutes and 59 seconds. Only Low of the input is read.
            var start = StartValue.EffectiveTime.Low;
            var start_val = new EventRef()
            {
                EffectiveTime = new DateRangeRef() {
                   Low = start, 
                   High = new DateTime(start.Year,start.Month,start.Day).AddDays(1).AddHours(23).AddMinutes(59).AddSeconds(59) 
                }
            };
            return start_val;
        }

        // Denominator Exception
        public override void DenominatorException(MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // Reads the stored list without removing anything, and each encounter is counted once
            // even if several branches match it.
            var WillBeTransferedOrMeasured = result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter];

            var IneligibleForAntithromboticTherapyWithExceptionCode = WillBeTransferedOrMeasured
                .Where(enc => 
                    patient.MedicationsOrdered
                        .Any(mo =>
                            mo.Negation == true &&
                            mo.ActivityCode.ValueSets.Contains(MedicationAdministered_AntithromboticTherapy) &&
                            TemporalOps.StartsDuring(mo,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))) &&
                            mo.NegationReason?.ReasonCode != null &&
                            (mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) ||
                             mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal))
                        ) ||
                    patient.MedicationsAdministered
                        .Any(mo =>
                            mo.Negation == true &&
                            mo.ActivityCode.ValueSets.Contains(MedicationAdministered_AntithromboticTherapy) &&
                            TemporalOps.StartsDuring(mo,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))) &&
                            mo.NegationReason?.ReasonCode != null &&
                            (mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) ||
                             mo.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal))
                        ) ||
                    patient.MedicationsAdministered
                        .Any(ma =>
                            ma.Negation == false &&
                            ma.ActivityCode.ValueSets.Contains(MedicationAdministered_PharmacologicalContraindicationsForAntithromboticTherapy) &&
                            TemporalOps.StartsDuring(ma,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))
                        ) ||
                    patient.LaboratoryTestPerformed
                        .Any(lt =>
                            lt.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_INR) &&
                            lt.Result != null && 
                            !lt.Result.IsTypeST && 
                            !String.IsNullOrEmpty(lt.Result.Value) &&
                            lt.Result.Value.ToDouble() > 3.5 && 
                            TemporalOps.During(lt,  CalendarDayOfOrDayAfter(HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)))
                        )
                    ).ToList();

            // Counted exception encounters stay in the stored list; only the count is recorded,
            // and nothing is set when none match.
            if (IneligibleForAntithromboticTherapyWithExceptionCode.Count > 0)
            {
                result.SetDenominatorException((uint)IneligibleForAntithromboticTherapyWithExceptionCode.Count);
            }
        }
    }
}
