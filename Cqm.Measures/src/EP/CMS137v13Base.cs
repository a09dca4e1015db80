/*
 * Holds the logic shared by both populations of the measure. The constructor registers three age
 * strata, and DenominatorExclusion checks for hospice. PatientPopulation builds a CMS137v13Query
 * for the patient and sets the population and stratum. The query finds the earliest qualifying
 * encounter whose SUD diagnosis starts within it, no later than 47 days before the period ends,
 * and rejects patients with SUD diagnosis or treatment in the 60 days before it. It then collects
 * initiation dates within 14 days of that episode and engagement events within 34 days after
 * initiation. Subclasses read Query in Numerator, so PatientPopulation must run first for the same
 * patient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public abstract class CMS137v13Base : LogicEvaluator
    {
        public const string Diagnosis_SUD = "2.16.840.1.113883.3.464.1003.106.12.1001";

        public const string EncounterPerformed_DetoxificationVisit = "2.16.840.1.113883.3.464.1003.101.12.1059";

        public const string EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge =
            "2.16.840.1.113883.3.464.1003.101.12.1006";

        public const string EncounterPerformed_DischargeServicesHospitalInpatient =
            "2.16.840.1.113883.3.464.1003.101.12.1007";

        public const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit =
            "2.16.840.1.113883.3.464.1003.101.12.1010";

        public const string EncounterPerformed_InitialHospitalInpatientVisit =
            "2.16.840.1.113883.3.464.1003.101.12.1004";

        public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        public const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
        public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";

        public const string InterventionPerformed_SUDTreatment = "2.16.840.1.113883.3.464.1003.106.12.1005";

        public const string InterventionPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";

        public const string MedicationOrder_SUDLongActingMedication = "2.16.840.1.113883.3.464.1003.1149";

        public const string MedicationOrder_SUDShortActingMedication = "2.16.840.1.113883.3.464.1003.1150";

        public const string ProcedurePerformed_SUDLongActingMedicationAdministration =
            "2.16.840.1.113883.3.464.1003.1156";

        public const string ProcedurePerformed_SUDShortActingMedicationAdministration =
            "2.16.840.1.113883.3.464.1003.1157";

        public const string Stratum1 = "Stratum 1";

        public const string Stratum2 = "Stratum 2";

        public const string Stratum3 = "Stratum 3";

        public static readonly string[] HistoricalTreatmentEncounters = [
            EncounterPerformed_DischargeServicesHospitalInpatient,
            EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge,
            EncounterPerformed_InitialHospitalInpatientVisit,
            EncounterPerformed_OfficeVisit,
            EncounterPerformed_VirtualEncounter,
            EncounterPerformed_TelephoneVisits
        ];

        public static readonly string[] QualifyingEncounters = [
            EncounterPerformed_DetoxificationVisit,
            EncounterPerformed_DischargeServicesHospitalInpatient,
            EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge,
            EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit,
            EncounterPerformed_InitialHospitalInpatientVisit,
            EncounterPerformed_OfficeVisit,
            EncounterPerformed_VirtualEncounter,
            EncounterPerformed_TelephoneVisits
        ];

        public static readonly string[] SUDInterventionSets =
        [
            InterventionPerformed_PsychVisitPsychotherapy,
            InterventionPerformed_SUDTreatment
        ];

        public static readonly string[] SUDMedicationSets =
        [
            MedicationOrder_SUDLongActingMedication,
            MedicationOrder_SUDShortActingMedication
        ];

        public static readonly string[] SUDProcedureSets =
        [
            ProcedurePerformed_SUDLongActingMedicationAdministration,
            ProcedurePerformed_SUDShortActingMedicationAdministration
        ];

        public static readonly string[] TelehealthEncounters =
        [
            EncounterPerformed_VirtualEncounter,
            EncounterPerformed_TelephoneVisits
        ];

        /// <summary>
        /// Replaced on each PatientPopulation call and read by the subclasses' Numerator; it stays
        /// null until the first PatientPopulation call.
        /// </summary>
        protected CMS137v13Query Query;

        protected CMS137v13Base()
        {
            // These names are the same constants that PatientPopulation passes to SetStratum, so
            // the registered and assigned strata match.
            AddStratum(Stratum1);
            AddStratum(Stratum2);
            AddStratum(Stratum3);
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            // Uses only the patient record and not Query, so it does not depend on
            // PatientPopulation having run.
            if (patient.HasHospice(period))
            {
                result.SetDenominatorExclusion();
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            // A new query for each call, so cached lists from the previous patient are not reused.
            Query = new CMS137v13Query(patient, period);

            var age = patient.AgeAtStart(period);

            // The null check must come before HasHistoryOfSudDiagnosisOrTreatment, which reads the
            // episode's EffectiveTime and would fail for a patient with no episode; && stops
            // evaluating before that read.
            if (age >= 13 &&
                Query.FirstSudEpisodeDuringMeasurementPeriod != null && !Query.HasHistoryOfSudDiagnosisOrTreatment)
            {
                result.SetPatientPopulation();

                // Age 15 falls in Stratum1 and 40 in Stratum2; any age that neither range matches,
                // such as 70, falls to Stratum3.
                if (age.Between(13, 17))
                {
                    result.SetStratum(Stratum1);
                }
                else if (age.Between(18, 64))
                {
                    result.SetStratum(Stratum2);
                }
                else
                {
                    result.SetStratum(Stratum3);
                }
            }
        }

        protected class CMS137v13Query : EncounterQuery
        {
            private EncounterRef _firstSudEpisodeDuringMeasurementPeriod;

            private List<EncounterRef> _qualifyingEncounters;

            private List<DateTime> _treatmentInitiationWithMedicationOrderDates;

            private List<DateTime> _treatmentInitiationWithNonMedicationInterventionDates;

            public CMS137v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
            }

            /// <summary>
            /// Rebuilt on every read. HasHistoryOfSudDiagnosisOrTreatment uses it to remove
            /// emergency and detoxification encounters from the history check.
            /// </summary>
            public List<EncounterRef> EmergencyDepartmentOrDetoxificationVisit
            {
                get
                {
                    var results = new List<EncounterRef>();

                    results.AddRange(_encounters.Where(enc =>
                        enc.HasActivity(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit,
                            EncounterPerformed_DetoxificationVisit)));

                    return results;
                }
            }

            public EncounterRef FirstSudEpisodeDuringMeasurementPeriod
            {
                get
                {
                    // For a period ending at time H, the range runs from the period start through
                    // H minus 47 days, and H's time of day is kept. Diagnoses starting after that
                    // do not open an episode.
                    var scanRange = new DateRangeRef(_period.EffectiveTime.Low,
                        _period.EffectiveTime.High.Value.AddDays(-47));

                    // Keeps qualifying encounters with an SUD diagnosis that starts both within
                    // the encounter and within scanRange, then takes the earliest by start. Inside
                    // this class, QualifyingEncounters means the instance property and not the
                    // outer static array. A null result is not stored, so it is recomputed on
                    // every read.
                    return _firstSudEpisodeDuringMeasurementPeriod ?? (_firstSudEpisodeDuringMeasurementPeriod =
                        QualifyingEncounters.Where(enc => _patient.Diagnosis.Any(d =>
                                d.HasActivity(Diagnosis_SUD) &&
                                d.StartsDuring(enc) &&
                                d.StartsDuring(scanRange)))
                        .OrderBy(enc => enc.EffectiveTime.Low)
                        .FirstOrDefault());
                }
            }

            public bool HasHistoryOfSudDiagnosisOrTreatment
            {
                get
                {
                    // Dereferences the episode, so this property needs a non-null
                    // FirstSudEpisodeDuringMeasurementPeriod.
                    var date = FirstSudEpisodeDuringMeasurementPeriod.EffectiveTime.Low.Date;

                    // For an episode starting at 14:00 on day D, the range runs from midnight of
                    // D−60 to 23:59:59 on D−1. Nothing on the episode day itself counts as
                    // history.
                    var sixtyDaysOrLessBeforeFirstSudEpisode = new DateRangeRef(date.AddDays(-60), date.AddSeconds(-1));

                    // Any one of four sources counts: SUD interventions, SUD medication
                    // administrations, qualifying encounters with an SUD diagnosis other than
                    // emergency or detoxification visits, and SUD medication orders dated by
                    // AuthorDate. Orders without an AuthorDate are skipped.
                    return _patient.InterventionPerformed.Any(ip =>
                               ip.HasActivity(InterventionPerformed_SUDTreatment,
                                   InterventionPerformed_PsychVisitPsychotherapy) &&
                               ip.StartsDuring(sixtyDaysOrLessBeforeFirstSudEpisode)) ||
                           _patient.ProceduresPerformed.Any(pp =>
                               pp.HasActivity(ProcedurePerformed_SUDLongActingMedicationAdministration,
                                   ProcedurePerformed_SUDShortActingMedicationAdministration) &&
                               pp.StartsDuring(sixtyDaysOrLessBeforeFirstSudEpisode)) ||
                           QualifyingEncounters.Except(EmergencyDepartmentOrDetoxificationVisit).Any(enc =>
                               enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_SUD)) &&
                               enc.StartsDuring(sixtyDaysOrLessBeforeFirstSudEpisode)) ||
                           _patient.MedicationsOrdered.Any(mo => mo.HasActivity(MedicationOrder_SUDLongActingMedication,
                                                                     MedicationOrder_SUDShortActingMedication) &&
                                                                 mo.AuthorDate.HasValue && mo.AuthorDate.During(
                                                                     sixtyDaysOrLessBeforeFirstSudEpisode));
                }
            }

            public bool HasTreatmentEngagementWithLongActingMedication
            {
                get
                {
                    // Initiation is the earliest date in either initiation list; Union also drops
                    // duplicate dates.
                    var initiationTreatmentDate = TreatmentInitiationWithMedicationOrderDates
                        .Union(TreatmentInitiationWithNonMedicationInterventionDates)
                        .OrderBy(x => x)
                        .FirstOrDefault();

                    // If both lists are empty, FirstOrDefault returns default(DateTime), which
                    // means no initiation and therefore no engagement.
                    if (initiationTreatmentDate == default)
                    {
                        return false;
                    }

                    // Long-acting orders are dated by AuthorDate and long-acting administrations
                    // by their start. A single one of either inside the engagement window is
                    // enough.
                    return _patient.MedicationsOrdered.Any(mo =>
                               mo.HasActivity(MedicationOrder_SUDLongActingMedication) &&
                               mo.AuthorDate.HasValue && InEngagementWindow(mo.AuthorDate.Value, initiationTreatmentDate)) ||
                           _patient.ProceduresPerformed.Any(pp =>
                               pp.HasActivity(ProcedurePerformed_SUDLongActingMedicationAdministration) &&
                               InEngagementWindow(pp.EffectiveTime.Low, initiationTreatmentDate));
                }
            }

            public bool HasTwoOrMoreTreatmentEngagementsWithShortActingMedicationOrNonMedicationIntervention
            {
                get
                {
                    var initiationTreatmentDate = TreatmentInitiationWithMedicationOrderDates
                        .Union(TreatmentInitiationWithNonMedicationInterventionDates)
                        .OrderBy(x => x)
                        .FirstOrDefault();

                    if (initiationTreatmentDate == default)
                    {
                        return false;
                    }

                    // Needs at least two distinct events in the 34 days after initiation, mixing
                    // psychosocial visits, short-acting administrations and short-acting orders.
                    // Union drops duplicate references, so the same event is never counted twice.
                    return PsychosocialVisit
                               .Union(_patient.ProceduresPerformed.Where(pp =>
                                   pp.HasActivity(ProcedurePerformed_SUDShortActingMedicationAdministration))).Where(
                                   x => InEngagementWindow(x.EffectiveTime.Low, initiationTreatmentDate))
                               .Union(_patient.MedicationsOrdered.Where(mo =>
                                   mo.HasActivity(MedicationOrder_SUDShortActingMedication) &&
                                   mo.AuthorDate.HasValue && InEngagementWindow(mo.AuthorDate.Value, initiationTreatmentDate))).Count() >= 2;
                }
            }

            /// <summary>
            /// From the day after the initiation day through the 34th day after it.
            /// </summary>
            private static bool InEngagementWindow(DateTime at, DateTime initiation)
                => (at.Date - initiation.Date).TotalDays is >= 1 and <= 34;

            /// <summary>
            /// Rebuilt on every read from SUD treatment or psychotherapy interventions plus
            /// telephone or virtual encounters that carry an SUD diagnosis. The initiation and
            /// engagement checks both use it to decide what counts as a visit.
            /// </summary>
            public List<ActivityRef> PsychosocialVisit
            {
                get
                {
                    var results = new List<ActivityRef>();

                    results.AddRange(_patient.InterventionPerformed.Where(ip =>
                        ip.HasActivity(InterventionPerformed_SUDTreatment,
                            InterventionPerformed_PsychVisitPsychotherapy)));

                    results.AddRange(_encounters.Where(enc =>
                        enc.HasActivity(EncounterPerformed_TelephoneVisits, EncounterPerformed_VirtualEncounter) &&
                        enc.HasDiagnosis(Diagnosis_SUD)));

                    return results;
                }
            }

            public List<EncounterRef> QualifyingEncounters
            {
                get
                {
                    // Cached on first read. The eight codes are the same as in the outer
                    // QualifyingEncounters array, but changing one list does not change the other.
                    return _qualifyingEncounters ?? (_qualifyingEncounters = new List<EncounterRef>(_encounters.Where(
                        enc => enc.HasActivity(EncounterPerformed_OfficeVisit,
                            EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit,
                            EncounterPerformed_DetoxificationVisit,
                            EncounterPerformed_InitialHospitalInpatientVisit,
                            EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge,
                            EncounterPerformed_DischargeServicesHospitalInpatient,
                            EncounterPerformed_TelephoneVisits, EncounterPerformed_VirtualEncounter))));
                }
            }

            public List<DateTime> TreatmentInitiationWithMedicationOrderDates
            {
                get
                {
                    // Dereferences the episode, so this property only works for patients who have
                    // one.
                    var firstSudEpisodeDuringMeasurementPeriod = FirstSudEpisodeDuringMeasurementPeriod.EffectiveTime;

                    // The range runs from midnight of the episode's start day through EndOfDay of
                    // the 14th day after it. Because only the date part is used, an episode at
                    // 14:00 on day D still admits an order at 08:00 on day D. Administrations are
                    // tested with During, while visits are tested with StartsDuring.
                    var firstSudStartPlus14Days =
                        new DateRangeRef(firstSudEpisodeDuringMeasurementPeriod.Low.Date,
                            firstSudEpisodeDuringMeasurementPeriod.Low.Date.AddDays(14).EndOfDay());

                    // Orders are filtered and dated by their AuthorDate.
                    return _treatmentInitiationWithMedicationOrderDates ?? (_treatmentInitiationWithMedicationOrderDates =
                    [
                        .._patient.MedicationsOrdered.Where(mo =>
                            mo.HasActivity(MedicationOrder_SUDShortActingMedication,
                                MedicationOrder_SUDLongActingMedication) &&
                            mo.AuthorDate.During(firstSudStartPlus14Days)).Select(mo => mo.AuthorDate.Value),
                        .._patient.ProceduresPerformed.Where(pp =>
                            pp.HasActivity(ProcedurePerformed_SUDShortActingMedicationAdministration,
                                ProcedurePerformed_SUDLongActingMedicationAdministration) && pp.During(
                                firstSudStartPlus14Days)).Select(mo => mo.EffectiveTime.Low)
                    ]);
                }
            }

            public List<DateTime> TreatmentInitiationWithNonMedicationInterventionDates
            {
                get
                {
                    var firstSudEpisodeDuringMeasurementPeriod = FirstSudEpisodeDuringMeasurementPeriod.EffectiveTime;

                    DateRangeRef firstSudStartPlus14Days =
                        new DateRangeRef(firstSudEpisodeDuringMeasurementPeriod.Low.Date,
                            firstSudEpisodeDuringMeasurementPeriod.Low.Date.AddDays(14).EndOfDay());

                    // The episode encounter itself is excluded, so a telephone or virtual episode
                    // visit with an SUD diagnosis cannot count as its own initiation. After the
                    // first read, the cached list is returned and the range is not used again.
                    return _treatmentInitiationWithNonMedicationInterventionDates ??
                           (_treatmentInitiationWithNonMedicationInterventionDates =
                           [
                               .. PsychosocialVisit
                                   .Where(visit =>
                                       visit.StartsDuring(firstSudStartPlus14Days) &&
                                       visit != FirstSudEpisodeDuringMeasurementPeriod)
                                   .Select(visit => visit.EffectiveTime.Low)
                           ]);
                }
            }
        }
    }
}
