/*
 * Scores an episode-based proportion measure with one population, worked out per patient in two
 * steps. PatientPopulation builds a per-patient query. It keeps inpatient encounters of adults
 * that end in the period and whose hospitalization holds the start of a non-negated hypoglycemic
 * medication administration, and stores them as the query's initial population. Numerator then
 * reads the same query. It counts those encounters whose hospitalization holds a low glucose
 * result, preceded by a qualifying medication and not followed by a prompt result above 80, so
 * PatientPopulation must run first.
 */
using System;
using System.Collections.Generic;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System.Linq;
using Cqm.Measures.Utils;
namespace Cqm.Measures.EH
{
    public class CMS816v4Evaluator : MeasureEvaluator
    {
        public CMS816v4Evaluator()
        {
            MeasureId = "CMS816v4";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS816v4Population1Evaluator());
        }
    }

    public class CMS816v4Population1Evaluator : LogicEvaluator
    {
        const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        const string LaboratoryTestPerformed_GlucoseLabTestMassPerVolume = "2.16.840.1.113762.1.4.1248.34";
        const string MedicationAdministered_HypoglycemicSevereHypoglycemia = "2.16.840.1.113762.1.4.1196.393";

        /// <summary>
        /// Replaced on each PatientPopulation call, so the lazily filled lists never carry over
        /// between patients.
        /// </summary>
        private CMS816v4Query Query;
        public CMS816v4Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Dereferences Query, which only PatientPopulation assigns.
            var npop = Query.EncounterWithSevereHypoglycemicHarmEvent;
            // Counts distinct encounters, not harm events; with none, no numerator is set.
            if (npop.Count != 0) result.SetNumerator(npop.Count);
        }


        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS816v4Query(patient, period);
            var npop = Query.EncounterWithHypoglycemicMedicationAdministration;
            if (npop.Count != 0)
            {
                result.SetPatientPopulation(npop.Count);
                // The numerator properties iterate InitialPopulation, which is seeded only when at
                // least one encounter qualifies.
                Query.SetInitialPopulation(npop);
            }
        }
        class CMS816v4Query : EncounterQuery
        {
            List<EncounterRef> _buildEncounterWithHypoglycemicMedicationAdministration()
            {
                var temp = new List<EncounterRef>();
                // The medication must start within the encounter's
                // hospitalization-with-observation interval, not merely within the encounter.
                temp.AddRange(QualifyingEncounter.Where(
                    enc =>
                     HypoglycemicMedicationAdministration.Any(
                     ma =>
                     ma.StartsDuring(_patient.HospitalizationWithObservation(enc)))));
                return temp;
            }
            public CMS816v4Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }
            public List<MedicationRef> HypoglycemicMedicationAdministration
            {
                get
                {
                    // Filled on first read and reused; negated administrations are dropped.
                    return _hypoglycemicMedicationAdministration
                    ?? (_hypoglycemicMedicationAdministration = new List<MedicationRef>(
                    _patient.MedicationsAdministered.Where(
                        ma =>
                        !ma.Negation &&
                        ma.HasActivity(MedicationAdministered_HypoglycemicSevereHypoglycemia))));
                }
            }
            List<MedicationRef> _hypoglycemicMedicationAdministration = null;
            public IEnumerable<EncounterRef> QualifyingEncounter
            {
                get
                {
                    // Not cached, so it is re-evaluated on each enumeration; the age test keeps 18
                    // and over, so age 17 is excluded and 18 is included.
                    return _encounters.Where(
                        enc =>
                        enc.HasActivity(EncounterPerformed_EncounterInpatient) &&
                        enc.EndsDuring(_period) &&
                        !(_patient.AgeAtStart(enc) < 18));
                }
            }
            public List<EncounterRef> EncounterWithHypoglycemicMedicationAdministration
            {
                get
                {
                    // Built once through GetOrBuild under this key, using the builder method
                    // above.
                    return GetOrBuild(_buildEncounterWithHypoglycemicMedicationAdministration, "EncounterWithHypoglycemicMedicationAdministration");
                }
            }
            public List<EncounterRef> EncounterWithSevereHypoglycemicHarmEvent
            {
                get
                {
                    var temp = new List<EncounterRef>();
                    // Pairs each initial-population encounter with every harm event and keeps the
                    // encounter when an event starts in its hospitalization; Distinct makes an
                    // encounter with two events count once.
                    temp.AddRange(InitialPopulation.SelectMany(enc => SevereHypoglycemicHarmEvent, (enc, hypoglycemicEvent) => new { enc, hypoglycemicEvent })
                    .Where(a =>
                    a.hypoglycemicEvent.StartsDuring(_patient.HospitalizationWithObservation(a.enc)))
                    .Select(a => a.enc).Distinct());
                    return temp;
                }
            }
            public List<ResultActivityRef> GlucoseTestWithResultLessThan40
            {
                get
                {
                    // For each encounter, medication administration and resulted glucose test, the
                    // test is kept when it starts in the hospitalization, its value passes
                    // Between(1, 40), and the administration starts no more than 24 hours before
                    // it or at the same time; a test matched by several pairs appears several
                    // times.
                    return _glucoseTestWithResultLessThan40
                    ?? (_glucoseTestWithResultLessThan40 = new List<ResultActivityRef>(
                    InitialPopulation.SelectMany(enc => HypoglycemicMedicationAdministration,
                    (enc, hma) => new { enc, hma })
                    .SelectMany(a => _patient.LaboratoryTestPerformed.Where(
                        ltp => ltp.HasActivity(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) && ltp.Result != null), (a, glucoseTest) => new { a, glucoseTest })
                    .Select(a => new { a, hospitalization = _patient.HospitalizationWithObservation(a.a.enc) })
                    .Where(a =>
                    a.a.glucoseTest.StartsDuring(a.hospitalization) &&
                    a.a.glucoseTest.Result != null &&
                    a.a.glucoseTest.Result.Value.ToDouble().Between(1, 40) &&
                    (a.a.a.hma.StartsBeforeStart(a.a.glucoseTest, TemporalUnit.Hour, TemporalBound.High, 24) ||
                    a.a.a.hma.StartsConcurrent(a.a.glucoseTest)))
                    .Select(a => a.a.glucoseTest)));
                }
            }
            public List<ResultActivityRef> LowGlucoseTestFollowedByGlucoseTestResultGreaterThan80
            {
                get
                {
                    // A low test counts as recovered when a different test (by SourceId) with a
                    // result starts after it ends, within StartsAfterEnd's 5-minute high bound,
                    // both start in the hospitalization, and the follow-up exceeds 80 (81 passes,
                    // 80 fails).
                    return _lowGlucoseTestFollowedByGlucoseTestResultGreaterThan80
                    ?? (_lowGlucoseTestFollowedByGlucoseTestResultGreaterThan80 = new List<ResultActivityRef>(
                    InitialPopulation.SelectMany(enc => GlucoseTestWithResultLessThan40,
                    (enc, lowGlucoseTest) => new { enc, lowGlucoseTest })
                    .SelectMany(a => _patient.LaboratoryTestPerformed.Where(ltp =>
                    ltp.HasActivity(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume) &&
                    ltp.SourceId != a.lowGlucoseTest.SourceId &&
                    ltp.StartsAfterEnd(a.lowGlucoseTest, TemporalUnit.Minute, TemporalBound.High, 5) &&
                    ltp.Result != null), (a, FollowupGlucoseTest) => new { a, FollowupGlucoseTest })
                    .Select(a => new { a, hospitalization = _patient.HospitalizationWithObservation(a.a.enc) })
                    .Where(a =>
                    a.a.a.lowGlucoseTest.StartsDuring(a.hospitalization) &&
                    a.a.FollowupGlucoseTest.StartsDuring(a.hospitalization) &&
                    a.a.FollowupGlucoseTest.Result.Value.ToDouble() > 80)
                    .Select(a => a.a.a.lowGlucoseTest)));

                }
            }
            public List<ResultActivityRef> SevereHypoglycemicHarmEvent
            {
                get
                {
                    // Low tests without a recovering follow-up; repeats from the low-test list
                    // stay, and the numerator's Distinct absorbs them.
                    return _severeHypoglycemicHarmEvent
                      ?? (_severeHypoglycemicHarmEvent = new List<ResultActivityRef>(
                      GlucoseTestWithResultLessThan40.Where(ltp => !LowGlucoseTestFollowedByGlucoseTestResultGreaterThan80.Contains(ltp))));
                }
            }
            /// <summary>
            /// Null means not yet computed; each getter assigns its field on first read.
            /// </summary>
            List<ResultActivityRef> _glucoseTestWithResultLessThan40 = null;
            List<ResultActivityRef> _lowGlucoseTestFollowedByGlucoseTestResultGreaterThan80 = null;
            List<ResultActivityRef> _severeHypoglycemicHarmEvent = null;
        }
    }
}
