/*
 * Defines an episode-based proportion measure and its single population logic, in which each
 * qualifying encounter is one episode. PatientPopulation collects encounters during the period
 * that carry a major depressive disorder diagnosis and belong to one of eight encounter value
 * sets. When the age check also passes, it stores that list in result.Encounters under the
 * MDDEncounters key and sets the population to its length. Numerator reads the stored list back,
 * so it depends on PatientPopulation having stored it first. It then counts the encounters during
 * which a matching suicide risk assessment intervention took place.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
namespace Cqm.Measures.EP
{
    public class CMS177v11Evaluator : MeasureEvaluator
    {
        public CMS177v11Evaluator()
        {
            MeasureId = "CMS177v11";
            Subject = MeasureSubject.Episode;
            Scoring = MeasureScoring.Proportion;
    
            AddLogic(new CMS177v11Population1Evaluator());
        }
    }
    public class CMS177v11Population1Evaluator : LogicEvaluator
    {
        const string EncounterPerformed_GroupPsychotherapy = "2.16.840.1.113883.3.526.3.1187";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        const string EncounterPerformed_PsychVisitDiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
        const string EncounterPerformed_PsychVisitFamilyPsychotherapy = "2.16.840.1.113883.3.526.3.1018";
        const string EncounterPerformed_PsychVisitPsychotherapy = "2.16.840.1.113883.3.526.3.1496";
        const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
        const string EncounterPerformed_TelehealthServices = "2.16.840.1.113883.3.464.1003.101.12.1031";
        const string InterventionPerformed_SuicideRiskAssessmentSNOMEDCT = "225337009";
        const string Diagnosis_MajorDepressiveDisorderActive = "2.16.840.1.113883.3.526.3.1491";
        /// <summary>
        /// Key under which PatientPopulation stores, and Numerator reads back, the qualifying
        /// encounters.
        /// </summary>
        const string MDDEncounters = "Major Depressive Disorder Encounter";
        public CMS177v11Population1Evaluator()
        {
            Name = "Population1";
        }
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age checks passing 6 years with the low bound and 17 with the high bound, in the
            // same pattern as the 18 and 85 checks in CMS165.
            bool aFnIps = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 6, true) && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17, false);
            // ToList fixes the list, so the stored encounters do not change when Numerator reads
            // them back.
            var encounters = patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, period) && enc.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressiveDisorderActive)))
                .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitDiagnosticEvaluation) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitFamilyPsychotherapy) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PsychVisitPsychotherapy) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Psychoanalysis) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_GroupPsychotherapy) ||
                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelehealthServices)).ToList();
            if (aFnIps && encounters.Count > 0)
            {
                result.Encounters.Add(MDDEncounters, encounters);
                // One per encounter: three qualifying encounters give a population of 3. Nothing
                // is stored or set when either check fails.
                result.SetPatientPopulation((uint)encounters.Count());
            }
        }

        
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter counts once however many assessments fall during it; the intervention
            // is matched on ActivityCode.Code, not on a value set.
            var encList = result.Encounters[MDDEncounters].Where(enc => patient.InterventionPerformed.Any(ip => ip.ActivityCode.Code == InterventionPerformed_SuicideRiskAssessmentSNOMEDCT && TemporalOps.During(ip, enc)));	
            if (encList != null && encList.Count() > 0)
            {
                result.SetNumerator((uint)encList.Count());
            }
        }
    }
}
