/*
 * Decides, for one patient and measurement period, whether the patient enters the population,
 * which of three age strata apply, whether hospice excludes them, and whether they count in the
 * numerator. PatientPopulation filters in-period encounters by value set and takes the earliest
 * SUD diagnosis that starts during one of them and passes the 47-day check against the period. It
 * then rejects the patient if any qualifying intervention, procedure, encounter or medication
 * order passes the 60-day look-back check against that diagnosis. Numerator rebuilds the same
 * encounter list, picks the earliest encounter holding such a diagnosis, and looks for treatment
 * within 14 days of that encounter's start date. The methods share only the value-set and stratum
 * constants; no computed state passes between them.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Overrides three LogicEvaluator hooks; each receives the same patient and period and records
    /// its outcome on the LogicResult it is given instead of returning a value.
    /// </summary>
    public class CMS137v12Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers matched against ActivityCode.ValueSets of each clinical entry; the
        /// SUD diagnosis set both picks the episode and qualifies encounters in the exception and
        /// numerator checks.
        /// </summary>
        protected const string Diagnosis_SUD = "2.16.840.1.113883.3.464.1003.106.12.1001";
        protected const string EncounterPerformed_DetoxificationVisit = "2.16.840.1.113883.3.464.1003.101.12.1059";
        protected const string EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge = "2.16.840.1.113883.3.464.1003.101.12.1006";
        protected const string EncounterPerformed_DischargeServicesHospitalInpatient = "2.16.840.1.113883.3.464.1003.101.12.1007";
        protected const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
        protected const string EncounterPerformed_HospitalInpatientVisitInitial = "2.16.840.1.113883.3.464.1003.101.12.1004";
        protected const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        protected const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        protected const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        protected const string InterventionPerformed_SUDTreatment = "2.16.840.1.113883.3.464.1003.106.12.1005";
        protected const string InterventionPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
        protected const string MedicationOrder_SUDLongActingMedication = "2.16.840.1.113883.3.464.1003.1149";
        protected const string MedicationOrder_SUDShortActingMedication = "2.16.840.1.113883.3.464.1003.1150";
        protected const string ProcedurePerformed_SUDLongActingMedicationAdministration = "2.16.840.1.113883.3.464.1003.1156";
        protected const string ProcedurePerformed_SUDShortActingMedicationAdministration = "2.16.840.1.113883.3.464.1003.1157";
        /// <summary>
        /// Stratum labels registered in the constructor and later passed to SetStratum; both sides
        /// use these constants so the labels always match.
        /// </summary>
        public const string Stratum1 = "Stratum 1";
        public const string Stratum2 = "Stratum 2";
        public const string Stratum3 = "Stratum 3";

        public CMS137v12Population1Evaluator()
        {
            Name = "Population1";

            // All three strata are registered up front so PatientPopulation can set any of them
            // later.
            AddStratum(Stratum1);
            AddStratum(Stratum2);
            AddStratum(Stratum3);
        }

        public override void PatientPopulation(
            MeasureSubject subject,
            MeasureScoring calculation,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // Same comparison as the stratum 1 lower bound: birth against the period start with a
            // 13-year low bound and abutting allowed.
            var isMemberOfInitialPopulationCondition1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13, allowAbutting: true);
            // Materialized with ToList because the diagnosis filter below re-scans it once per
            // diagnosis. Only encounters during the period count, and membership in any one of
            // nine encounter value sets qualifies.
            var validEncounter = patient.EncountersPerformed
                .Where(enc =>
                    enc.During(period) &&
                    (
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                    ))
                .ToList();
            // Despite the name this holds a diagnosis, not a bool: the earliest by
            // EffectiveTime.Low among SUD diagnoses that start inside some in-period encounter and
            // pass the 47-day check against the period; null when none match.
            var isDiagnosisCondition1 = patient.Diagnosis.Where(d =>
                d.ActivityCode.ValueSets.Contains(Diagnosis_SUD) &&
                validEncounter.Any(ve => d.StartsDuring(ve) &&
                                         d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47, allowAbutting: true)))
                .OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
            // Stays false when no episode diagnosis exists, so the prior-care search only runs
            // when there is a diagnosis to anchor it.
            var isExceptionCondition2 = false;

            if (isDiagnosisCondition1 is not null)
            {
                // True if any of four kinds of prior SUD care passes the 60-day StartsBeforeStart
                // check against the episode diagnosis, with abutting allowed. The encounter branch
                // is not limited to the period, leaves out the emergency-department and
                // detoxification sets used in validEncounter, and also requires an SUD diagnosis
                // attached to the encounter itself.
                isExceptionCondition2 =
                    patient.InterventionPerformed.Any(d =>
                        (d.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy) ||
                         d.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)) &&
                        d.StartsBeforeStart(isDiagnosisCondition1, TemporalUnit.Day, TemporalBound.High, 60, allowAbutting: true)
                    ) ||
                    patient.ProceduresPerformed.Any(d =>
                        (d.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration) ||
                         d.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration)) &&
                        d.StartsBeforeStart(isDiagnosisCondition1, TemporalUnit.Day, TemporalBound.High, 60, allowAbutting: true)
                    ) ||
                    patient.EncountersPerformed.Any(enc =>
                        enc.StartsBeforeStart(isDiagnosisCondition1, TemporalUnit.Day, TemporalBound.High, 60, allowAbutting: true) &&
                        (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                         enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) &&
                        enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD))
                    ) ||
                    patient.MedicationsOrdered.Any(d =>
                        (d.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication) ||
                         d.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication)) &&
                        d.StartsBeforeStart(isDiagnosisCondition1, TemporalUnit.Day, TemporalBound.High, 60, allowAbutting: true)
                    );
            }

            // Population membership needs all three: the age check, an episode diagnosis, and no
            // prior care found.
            if (isMemberOfInitialPopulationCondition1 && isDiagnosisCondition1 is not null && !isExceptionCondition2)
            {
                result.SetPatientPopulation();
            }

            // Low bound at 13 with abutting allowed and high bound at 17 with abutting disallowed,
            // so the two edges are treated differently; the 18 to 64 band follows the same
            // pattern.
            var isAge13To17 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13, allowAbutting: true) &&
                              patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, allowAbutting: false);

            // Each stratum repeats the full population condition, so a stratum is set only for a
            // patient who was also placed in the population.
            if (isMemberOfInitialPopulationCondition1 && isDiagnosisCondition1 is not null && !isExceptionCondition2 && isAge13To17)
            {
                result.SetStratum(Stratum1);
            }

            var isAge18To64 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, allowAbutting: true) &&
                              patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 64, allowAbutting: false);

            if (isMemberOfInitialPopulationCondition1 && isDiagnosisCondition1 is not null && !isExceptionCondition2 && isAge18To64)
            {
                result.SetStratum(Stratum2);
            }

            // Open-ended band: only a low bound at 65, with no upper check.
            var isAge65Older = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65, allowAbutting: true);

            if (isMemberOfInitialPopulationCondition1 && isDiagnosisCondition1 is not null && !isExceptionCondition2 && isAge65Older)
            {
                result.SetStratum(Stratum3);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // The hospice check is the only exclusion; its timing rules are decided inside
            // HasHospice.
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion();
            }
        }

        public override void Numerator(
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // Same nine-set, in-period filter as in PatientPopulation; if the value sets here and
            // there diverge, the episode chosen here can differ from the one that admitted the
            // patient.
            var validEncounter = patient.EncountersPerformed
                .Where(enc =>
                    enc.During(period) &&
                    (
                        enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DetoxificationVisit)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalInpatientVisitInitial)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesHospitalInpatient)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                    ))
                .ToList();

            // Picks the earliest encounter by EffectiveTime.Low that contains an SUD diagnosis
            // passing the same 47-day check. First throws when no encounter qualifies, so this
            // relies on the patient having met the population diagnosis condition.
            var firstSUDEpisode = validEncounter
                .Where(ve => patient.Diagnosis.Any(d =>
                    d.ActivityCode.ValueSets.Contains(Diagnosis_SUD) &&
                    d.StartsDuring(ve) &&
                    d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47, allowAbutting: true)))
                .OrderBy(x => x.EffectiveTime.Low).First();
            // Interval runs from midnight of the episode start day to midnight 14 days later; an
            // encounter starting on day D at 16:45 gives D 00:00 to D+14 00:00, so the time of day
            // never shortens the window.
            var treatmentInterval = new EventRef
                { EffectiveTime = new DateRangeRef() { Low = firstSUDEpisode.EffectiveTime.Low.Date, High = firstSUDEpisode.EffectiveTime.Low.Date.AddDays(14) } };

            // Any one of four sources satisfies the numerator: an SUD treatment or psychotherapy
            // intervention, a telephone or online encounter other than the episode itself that
            // carries an SUD diagnosis, or an SUD medication-administration procedure, each
            // starting within the interval; or an SUD medication order whose AuthorDate is
            // non-null and falls within the interval's EffectiveTime.
            var receivedTreatment = patient.InterventionPerformed.Any(enc =>
                                        (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment) ||
                                         enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)) &&
                                        enc.StartsDuring(treatmentInterval)) ||
                                    patient.EncountersPerformed.Any(enc => enc != firstSUDEpisode &&
                                                                           enc.Diagnosis.Any(d =>
                                                                               d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)) &&
                                                                           (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                                                                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)) &&
                                                                           enc.StartsDuring(treatmentInterval)) ||
                                    patient.MedicationsOrdered.Any(enc => (enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication) ||
                                                                           enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication)) &&
                                                                          enc.AuthorDate is not null &&
                                                                          enc.AuthorDate.During(treatmentInterval.EffectiveTime)) ||
                                    patient.ProceduresPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration) ||
                                                                            enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration)) &&
                                                                           enc.StartsDuring(treatmentInterval));

            // Leaving the numerator unset when nothing is found is the only negative outcome; no
            // other flag is written.
            if (receivedTreatment)
            {
                result.SetNumerator();
            }
        }
    }
}
