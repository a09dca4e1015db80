/*
 * Defines measure CMS816v3 as an episode-based proportion measure with one population logic, which
 * finds inpatient stays where a glucose result below 40 comes with a medication from the
 * hypoglycemic value set. PatientPopulation stores the qualifying encounters in the LogicResult
 * under one key. Numerator reads them back from that key, so it depends on PatientPopulation
 * having stored them first. Timing is judged against each encounter's
 * hospitalization-with-observation period.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    public class CMS816v3Evaluator : MeasureEvaluator
    {
        public CMS816v3Evaluator()
        {
            MeasureId = "CMS816v3";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS816v3Population1Evaluator());
        }
    }

    public class CMS816v3Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers tested against ActivityCode.ValueSets, plus the key for the stored
        /// encounter list.
        /// </summary>
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string LaboratoryTestPerformed_GlucoseLabTestMassPerVolume = "2.16.840.1.113762.1.4.1248.34";
        private const string MedicationAdministered_HypoglycemicSevereHypoglycemia = "2.16.840.1.113762.1.4.1196.393";
        private const string EncounterWithHospitalizationPeriod = "Encounter With Hospitalization Period";

        public CMS816v3Population1Evaluator()
        {
            Name = "Population1";
        }

		public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
		{
		    // Keeps inpatient encounters ending in the period, with an 18-year age bound measured
		    // against the hospitalization period. A hypoglycemic-value-set medication must also
		    // start during that period. The tuple only carries that period to the medication test,
		    // and the encounter itself is what is kept.
		    var tuples = patient.EncountersPerformed
		        .Where(enc => TemporalOps.EndsDuring(enc, period))                              // Ends Within Measurement Period
		        .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient))           // Encounter
		        .Where(enc => TemporalOps.StartsBeforeStart(patient.Birth, HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc), TemporalUnit.Year, TemporalBound.Low, 18))  // Age
		        .Select(encPerfInp => (encPerfInp, HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, encPerfInp))) // Tuple assignment "encounter with Hospitalization Period"
		        .Where(enc => patient.MedicationsAdministered.Any(pa => pa.ActivityCode.ValueSets.Contains(MedicationAdministered_HypoglycemicSevereHypoglycemia) && TemporalOps.StartsDuring(pa, enc.Item2)))
		        .Select(enc => enc.Item1);

		    // The query is lazy, so each Count and ToList reruns it over the patient data.
		    if (tuples.Count() > 0)
		    {
		        result.Encounters.Add(EncounterWithHospitalizationPeriod, tuples.ToList() );
		        result.SetPatientPopulation((uint)tuples.Count());
		    }

		}

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var terr = result.Encounters[EncounterWithHospitalizationPeriod];
			// An encounter meets the numerator when any in-stay glucose result below 40 has a
			// hypoglycemic medication starting with it or before it, with a 24-hour high bound.
			// That low must also have no other glucose result above 80 starting after it ends,
			// with a 5-minute high bound. The SourceId test stops a low from cancelling itself. A
			// value of 39.9 qualifies but 40 does not, and a follow-up of exactly 80 cancels
			// nothing.
			var numerators = terr
                .Where(enc => {
                    // Every low result of the stay is checked, not only the first one listed.
                    return patient.LaboratoryTestPerformed
                        .Where(ltp => TemporalOps.During(ltp, HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc)) 
                            && ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                            && ltp.Result != null && !ltp.Result.IsTypeST
                            && PatientEvaluatorExtension.ToDouble((ltp.Result.Value)) < 40.0
                            && patient.MedicationsAdministered.Any(ma => (TemporalOps.StartsConcurrent(ma, ltp) || TemporalOps.StartsBeforeStart(ma, ltp, TemporalUnit.Hour, TemporalBound.High, 24)) && ma.ActivityCode.ValueSets.Contains(MedicationAdministered_HypoglycemicSevereHypoglycemia))
                        )
                        .Any(lowLab =>
                           !patient.LaboratoryTestPerformed.Any(ltp => ltp.SourceId != lowLab.SourceId && ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_GlucoseLabTestMassPerVolume)
                                                               && TemporalOps.StartsAfterEnd(ltp, lowLab, TemporalUnit.Minute, TemporalBound.High, 5)
                                                               && TemporalOps.During(ltp, HospitalizationWithObservationExtensions.HospitalizationWithObservation(patient, enc))
                                                               && ltp.Result != null && !ltp.Result.IsTypeST && PatientEvaluatorExtension.ToDouble(ltp.Result.Value) > 80.0));
                });
			if(numerators.Any())
			{
				// Encounters are counted, so several low results in one stay still add 1, and the
				// stored list is left unchanged.
				result.SetNumerator((uint)numerators.Count());
			}
        }

    }
}
