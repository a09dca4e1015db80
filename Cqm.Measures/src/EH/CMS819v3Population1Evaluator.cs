/*
 * Evaluates one population of an encounter-counting measure for a single patient.
 * PatientPopulation creates a CMS819v3Query for the patient and period, counts adult inpatient
 * encounters with an opioid given outside any operating room suite during the hospitalization, and
 * passes them to the query. Numerator reuses that same query instance, so it must run after
 * PatientPopulation for the same patient. The query computes its medication lists lazily and
 * caches them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    public class CMS819v3Population1Evaluator : LogicEvaluator
    {

        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string MedicationAdministered_OpioidAntagonist = "2.16.840.1.113762.1.4.1248.119";
        private const string MedicationAdministered_OpioidsAll = "2.16.840.1.113762.1.4.1196.226";
        private const string Location_OperatingRoomSuiteCode = "1096-7";
        private const string RoutesOfAdministration_OpioidAntagonists = "2.16.840.1.113762.1.4.1248.187";

        /// <summary>
        /// Created per patient in PatientPopulation and read by Numerator, so its cached lists
        /// belong to that patient only.
        /// </summary>
        private CMS819v3Query Query;

        public CMS819v3Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var catching = Query.EncounterWithnonEnteralOpioidAntagonistAdministeredOutsideOfORAndWithin12HrsAfterOpioidAdministeredOutsideOfOR;
            if (catching.Any())
            {
                // Set only when at least one encounter matched; the count is of distinct
                // encounters, not of medication pairs.
                result.SetNumerator(catching.Count());
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS819v3Query(patient, period);
            var catching = Query.EncounterWithOpioidAdministrationOutsideOfOperatingRoom;
            if (catching.Count() > 0)
            {
                // When no encounter qualifies, nothing is recorded and the query gets no initial
                // population.
                result.SetPatientPopulation(catching.Count());
                Query.SetInitialPopulation(catching);
            }
        }

        class CMS819v3Query : EncounterQuery
        {
            public CMS819v3Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }

            private List<EncounterRef> _encounterWithnonEnteralOpioidAntagonistAdministeredOutsideOfORAndWithin12HrsAfterOpioidAdministeredOutsideOfOR;
            public List<EncounterRef> EncounterWithnonEnteralOpioidAntagonistAdministeredOutsideOfORAndWithin12HrsAfterOpioidAdministeredOutsideOfOR
            {
                get
                {
                    // Cross joins every antagonist, opioid and encounter, so one encounter can
                    // match many times and Distinct keeps it once. Because && binds tighter than
                    // ||, an encounter without a suite passes the location test outright;
                    // otherwise neither dose may start in the suite. Example: an antagonist
                    // starting at 14:00 gives a window of 02:00–14:00, so an opioid ending at
                    // 05:30 counts and one ending at 01:00 does not.
                    return _encounterWithnonEnteralOpioidAntagonistAdministeredOutsideOfORAndWithin12HrsAfterOpioidAdministeredOutsideOfOR
                    ?? (_encounterWithnonEnteralOpioidAntagonistAdministeredOutsideOfORAndWithin12HrsAfterOpioidAdministeredOutsideOfOR = new List<EncounterRef>(
                    from NonEnteralOpioidAntagonistGiven in NonEnteralOpioidAntagonistAdministration
                    from OpioidGiven in OpioidAdministration
                    from enc in _encounters
                    let hospitalization = _patient.HospitalizationWithObservation(enc)
                    let operatingRoomSuite = GetOperatingRoomSuite(enc)
                    where operatingRoomSuite == null
                        || !NonEnteralOpioidAntagonistGiven.StartsDuring(operatingRoomSuite)
                        && !OpioidGiven.StartsDuring(operatingRoomSuite)
                    let opioidAntagonistTime12HoursPrior = new DateRangeRef(NonEnteralOpioidAntagonistGiven.EffectiveTime.Low.AddHours(-12), NonEnteralOpioidAntagonistGiven.EffectiveTime.Low)
                    where NonEnteralOpioidAntagonistGiven.StartsDuring(hospitalization)
                          && OpioidGiven.EndsDuring(opioidAntagonistTime12HoursPrior)
                    select enc
                    ).Distinct().ToList());
                }
            }

            public List<EncounterRef> EncounterWithOpioidAdministrationOutsideOfOperatingRoom
            {
                get
                {
                    var list = new List<EncounterRef>();
                    // Rebuilt on every read. An encounter qualifies if any opioid dose starts
                    // during its hospitalization and, when it has a suite, not during that suite.
                    list.AddRange(
                    from enc in QualifyingEncounter
                    let operatingRoomSuite = GetOperatingRoomSuite(enc)
                    where OpioidAdministration.Any(oa => oa.StartsDuring(_patient.HospitalizationWithObservation(enc)) && (operatingRoomSuite == null || !oa.StartsDuring(operatingRoomSuite)))
                    select enc
                    );
                    return list;
                }
            }

            private List<MedicationRef> _nonEnteralOpioidAntagonistAdministration;
            public List<MedicationRef> NonEnteralOpioidAntagonistAdministration
            {
                get
                {
                    // A null RouteCode makes the comparison null, which fails the == true test and
                    // drops that record.
                    return _nonEnteralOpioidAntagonistAdministration
                    ?? (_nonEnteralOpioidAntagonistAdministration = new List<MedicationRef>(
                        from ma in _patient.MedicationsAdministered
                        where ma.HasActivity(MedicationAdministered_OpioidAntagonist)
                        where ma.RouteCode?.ValueSets.Contains(RoutesOfAdministration_OpioidAntagonists) == true
                        select ma
                    ));
                }
            }

            private List<MedicationRef> _opioidAdministration;
            public List<MedicationRef> OpioidAdministration
            {
                get
                {
                    // Every administration in the opioid value set, with no route or time filter.
                    return _opioidAdministration
                      ?? (_opioidAdministration = new List<MedicationRef>(
                          from ma in _patient.MedicationsAdministered
                          where ma.HasActivity(MedicationAdministered_OpioidsAll)
                          select ma
                      ));
                }
            }

            public IEnumerable<EncounterRef> QualifyingEncounter
            {
                // Deferred filter that re-runs on each enumeration: inpatient encounters ending in
                // the period whose AgeAtStart is at least 18.
                get => _encounters.Where(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient)
                                    && enc.EndsDuring(_period)
                                    && _patient.AgeAtStart(enc) >= 18);
            }

            private static ActivityRef GetOperatingRoomSuite(EncounterRef enc)
            {
                // The first participant with the suite code wins. Only if none has it is the
                // encounter's own Location checked. Null, which callers treat as no suite, comes
                // back when neither matches.
                var location = enc.Participants.FirstOrDefault(p => p.HasActivityCode(Location_OperatingRoomSuiteCode));
                if (location == null)
                {
                    // ActivityCode is checked for null before HasActivityCode is called on
                    // Location.
                    if (enc.Location?.ActivityCode != null && enc.Location.HasActivityCode(Location_OperatingRoomSuiteCode))
                    {
                        location = enc.Location;
                    }
                }
                return location;
            }
        }
    }
}
