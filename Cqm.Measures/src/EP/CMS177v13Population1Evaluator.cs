/*
 * Counts, encounter by encounter, patients aged 6 to 16 at the period start who have major
 * depressive disorder visits, and the visits among them that include a suicide risk assessment.
 * PatientPopulation builds the query and records the matching visits as both the initial
 * population and the population count. Numerator then reuses the same Query, so it must run after
 * PatientPopulation for the same patient.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// CMS177v13Population1Evaluator evaluates CMS177v13 population 1.
    /// </summary>
    public class CMS177v13Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_MajorDepressiveDisorderActive = "2.16.840.1.113883.3.526.3.1491";
        private const string EncounterPerformed_GroupPsychotherapy = "2.16.840.1.113883.3.526.3.1187";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        private const string EncounterPerformed_PsychVisitDiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
        private const string EncounterPerformed_PsychVisitFamilyPsychotherapy = "2.16.840.1.113883.3.526.3.1018";
        private const string EncounterPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
        private const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string InterventionPerformed_SuicideRiskAssessmentSNOMEDCT = "225337009";

        /// <summary>
        /// Rebuilt for each patient in PatientPopulation. Numerator depends on it.
        /// </summary>
        private CMS177v13Query Query;

        public CMS177v13Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Keeps each depressive disorder encounter that has a suicide risk assessment
            // intervention starting during it. An encounter with several assessments still counts
            // once.
            var BrightFuturesAssessmentOfTheAdolescent = Query.MajorDepressiveDisorderEncounter
                .Where(enc => patient.InterventionPerformed.Any(ip => TemporalOps.StartsDuring(ip, enc) && ip.HasActivityCode(InterventionPerformed_SuicideRiskAssessmentSNOMEDCT)))
                .ToList();

            if (BrightFuturesAssessmentOfTheAdolescent.Any())
            {
                // The numerator is a count of encounters. For example, two of three qualifying
                // visits with an assessment give 2. When none match, no numerator is set.
                result.SetNumerator(BrightFuturesAssessmentOfTheAdolescent.Count);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            Query = new CMS177v13Query(patient, period);

            if (patient.AgeAtStartBetween(period, 6, 16)
                && Query.MajorDepressiveDisorderEncounter.Any())
            {
                // The population is the list of encounters, so its count becomes the population
                // value. For example, three visits give 3.
                Query.SetInitialPopulation(Query.MajorDepressiveDisorderEncounter);
                result.SetPatientPopulation(Query.MajorDepressiveDisorderEncounter.Count);
            }
        }

        private class CMS177v13Query : EncounterQuery
        {
            private List<EncounterRef> _majorDepressiveDisorderEncounter = null;

            public CMS177v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            { }

            public List<EncounterRef> MajorDepressiveDisorderEncounter
            {
                get
                {
                    // Cached on first read. An encounter must fall within the days of the period,
                    // carry the active major depressive disorder diagnosis, and match one of eight
                    // visit types.
                    return _majorDepressiveDisorderEncounter ??= new List<EncounterRef>(_patient.EncountersPerformed.Where(
                                    enc => TemporalOps.DuringDayOf(enc, _period) && enc.HasDiagnosis(Diagnosis_MajorDepressiveDisorderActive) && enc.HasActivity(EncounterPerformed_OfficeVisit, EncounterPerformed_OutpatientConsultation, EncounterPerformed_PsychVisitDiagnosticEvaluation, EncounterPerformed_PsychVisitFamilyPsychotherapy, EncounterPerformed_PsychVisitPsychotherapy, EncounterPerformed_Psychoanalysis, EncounterPerformed_GroupPsychotherapy, EncounterPerformed_TelephoneVisits)
                                ));
                }
            }
        }
    }
}
