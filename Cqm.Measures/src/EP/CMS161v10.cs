/*
 * Defines an episode-scored proportion measure whose single population counts encounters rather
 * than patients. PatientPopulation collects encounters in the measurement period that carry the
 * depressive-disorder diagnosis set and one of seven encounter value sets. It drops each one that
 * another qualifying encounter precedes by the 104-day EndsBeforeStart test and stores the rest in
 * result.Encounters under a shared key. Numerator reads that list back and counts encounters
 * during which the suicide-risk intervention code was recorded, so it must run after
 * PatientPopulation has stored the list.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Registers one proportion measure scored per encounter, with a single population.
    /// </summary>
    public class CMS161v10Evaluator : MeasureEvaluator
    {
        public CMS161v10Evaluator()
        {
            MeasureId = "CMS161v10";
            // Episode scoring fits PatientPopulation, which sets the population to the number of
            // stored encounters.
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
            AddLogic(new CMS161v10Population1Evaluator());
        }
    }

    public class CMS161v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Both encounter filters in PatientPopulation accept the same seven encounter value sets.
        /// </summary>
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";

        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";

        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";

        private const string EncounterPerformed_PsychVisitDiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";

        private const string EncounterPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";

        private const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";

        private const string EncounterPerformed_TelehealthServices = "2.16.840.1.113883.3.464.1003.101.12.1031";

        private const string Diagnosis_MajorDepressiveDisorderActive = "2.16.840.1.113883.3.526.3.1491";



        /// <summary>
        /// Compared with ActivityCode.Code directly, not through ActivityCode.ValueSets like the
        /// other constants.
        /// </summary>
        private const string InterventionPerformed_SuicideRiskAssessmentProcedureSNOMEDCT = "225337009";


        /// <summary>
        /// Key shared by PatientPopulation, which writes the encounter list, and Numerator, which
        /// reads it.
        /// </summary>
        private const string NeworRecurrentMajorDepressiveDisorderEncounters =
            "New or Recurrent Major Depressive Disorder Encounter";

        public CMS161v10Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            // p1 compares birth with the measurement period in years with threshold 17, so it
            // depends on no encounter; encounters are gathered anyway but stored only if p1 holds.
            var p1 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 17, true);

            var newMddEncounterRefs = patient.EncountersPerformed.Where(enc =>
                 {
                     if (TemporalOps.During(enc, period))
                     {
                         if (enc.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive)))
                         {
                             return enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_EmergencyDepartmentVisit)
                                 || enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_OfficeVisit)
                                 || enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_OutpatientConsultation)
                                 || enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_PsychVisitDiagnosticEvaluation)
                                 || enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_PsychVisitPsychotherapy)
                                 || enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_Psychoanalysis)
                                 || enc.ActivityCode.ValueSets.Contains(
                                     EncounterPerformed_TelehealthServices);
                         }
                     }

                     return false;
                 })
                 .ToList();

            // Repeats the qualifying filter, then excludes an encounter when another qualifying
            // encounter precedes it. For qualifying A and B with different SourceIds, if
            // EndsBeforeStart(A, B, Day, High, 104, true) holds, B is excluded, while A stays
            // unless some third encounter precedes it the same way.
            var exclusions = patient.EncountersPerformed.Where(enc =>
                    {
                       if (TemporalOps.During(enc, period))
                       {
                           if (enc.Diagnosis.Any(dia =>
                                   dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive)))
                           {
                               if (enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_OfficeVisit)
                                   || enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_EmergencyDepartmentVisit)
                                   || enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_OutpatientConsultation)
                                   || enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_PsychVisitDiagnosticEvaluation)
                                   || enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_PsychVisitPsychotherapy)
                                   || enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_Psychoanalysis)
                                   || enc.ActivityCode.ValueSets.Contains(
                                       EncounterPerformed_TelehealthServices))
                               {
                                   // The SourceId inequality stops an encounter from matching
                                   // itself.
                                   return newMddEncounterRefs.Any(ny => ny.SourceId != enc.SourceId && 
                                                                        TemporalOps.EndsBeforeStart(ny,
                                                                                                    enc, 
                                                                                                    TemporalUnit.Day, 
                                                                                                    TemporalBound.High, 
                                                                                                    104,
                                                                                                    true));
                               }
                           }
                       }

                       return false;
                    })
                    .ToList();

            // Exclusions were computed against the full list before any removal, so removing one
            // encounter never changes whether another is excluded; List.Remove drops the first
            // element equal to each excluded one.
            if (exclusions.Count > 0)
            {
                foreach (var ex in exclusions)
                {
                    newMddEncounterRefs.Remove(ex);
                }
            }

            // Without this entry Numerator would find no list, so both conditions decide whether
            // the later stage has input.
            if (p1 && newMddEncounterRefs.Count > 0)
            {
                result.Encounters.Add(NeworRecurrentMajorDepressiveDisorderEncounters, newMddEncounterRefs);
                // The population equals the remaining list length: three qualifying encounters
                // with one excluded give 2.
                result.SetPatientPopulation((uint)result.Encounters[NeworRecurrentMajorDepressiveDisorderEncounters].Count);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Each stored encounter counts at most once, however many matching interventions fall
            // during it.
            var num = result.Encounters[NeworRecurrentMajorDepressiveDisorderEncounters].Where(res => patient.InterventionPerformed.Any(ip => ip.ActivityCode.Code == InterventionPerformed_SuicideRiskAssessmentProcedureSNOMEDCT && TemporalOps.During(ip, res))).ToList();

            // A count of zero leaves the numerator unset rather than setting it to 0.
            if (num.Count > 0)
            {
                result.SetNumerator((uint)num.Count);
            }
        }
    }
}
