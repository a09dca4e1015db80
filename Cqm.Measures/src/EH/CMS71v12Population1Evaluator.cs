using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;


namespace Cqm.Measures.EH
{
    /// <summary>
    /// Population1 : Initial Patient Population
    /// All patients, Female and Male, 18 years and older with a principal diagnosis of ischemic or hemorrhagic stroke (see Stroke Table 
    /// http://aspe.hhs.gov/DAB/SCG/Strokevhdlist.htm ), admitted to an inpatient acute care hospital or health care facility 
    /// during the Reporting Period.
    /// </summary>
    public class CMS71v12Population1Evaluator : LogicEvaluator
    {
        //Value Sets
        private const string Diagnosis_AtrialFibrillationFlutter = "2.16.840.1.113883.3.117.1.7.1.202"; //Diagnosis -- Atrial Fibrillation and Flutter
        private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212"; //Diagnosis -- Hemorrhagic Stroke
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247"; //Diagnosis -- Ischemic Stroke
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292"; //Encounter Performed -- Emergency Department Visit
        private const string EncounterPerformed_NonElectiveInpatient = "2.16.840.1.113883.3.117.1.7.1.424"; //Encounter Performed -- Non-Elective Inpatient
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143"; //Encounter Performed -- Observation Services
        private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45"; //Intervention Order -- Palliative or Comfort Measures
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473"; //Medical Reason
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93"; //Patient Reason
        private const string MedicationDischarge_AnticoagulantTherapy = "2.16.840.1.113883.3.117.1.7.1.200"; //Medication, Discharge -- Anticoagulant Therapy
        private const string ProcedurePerformed_AtrialAblation = "2.16.840.1.113883.3.117.1.7.1.203"; //Procedure, Performed -- Atrial Ablation
        private const string Dischargestatus_DischargedtoHomeforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.209"; //Discharge Status -- Discharged to Home for Hospice Care
        private const string Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare = "2.16.840.1.113883.3.117.1.7.1.207"; //Discharge Status -- Discharged to Health Care Facility for Hospice Care
        private const string Dischargestatus_LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308"; //Discharge Status -- Left Against Medical Advice (AMA)
        private const string Dischargestatus_PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309"; //Discharge Status -- Patient Expired
        private const string Dischargestatus_DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87"; //Discharge Status -- Discharge to Acute Care Facility

        //Data Element Qualifiers
        private const string OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter = "Occurrence A of Encounter, Performed: Non-Elective Inpatient Encounter";

        public CMS71v12Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation
        (
            MeasureSubject subject,
            MeasureScoring calculation,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // Candidate stays are non-elective inpatient encounters that end inside the
            // measurement period, filtered by a length-of-stay check with bound 120. This
            // unfiltered set is what gets stored for the later steps.
            var unionValueSet1 =
                from enc in patient.EncountersPerformed
                where enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NonElectiveInpatient)
                    && enc.LengthOfStay(120, TemporalBound.Low)
                    && enc.EndsDuring(period)
                select enc;

            // This keeps only the stays of patients who were 18 or older at the start of the stay
            // and whose principal diagnosis is an ischemic or hemorrhagic stroke. Stays without a
            // principal diagnosis are dropped rather than throwing.
            var encounterPerformedNonElectiveInpatientEncounters =
                from enc in unionValueSet1
                where patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18)
                    && enc.PrincipalDiagnosis != null
                    && (enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)
                        || enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke))
                select enc;

            if (encounterPerformedNonElectiveInpatientEncounters.Any())
            {
                // This stores unionValueSet1, not the age and stroke filtered list. Denominator
                // therefore reapplies the age and principal diagnosis tests to the stored list.
                result.Encounters.Add(OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter, unionValueSet1.ToList());

                //
                // define population for reporting:
                //   "Population1" := "Initial Patient Population";
                //
                result.SetPatientPopulation((uint)encounterPerformedNonElectiveInpatientEncounters.Count());
            }
        }

        public override void Denominator
        (
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            // Only ischemic stroke qualifies here, even though the initial population also admits
            // hemorrhagic stroke.
            var encounterPerformedNonElectiveInpatientEncounters =
                from enc in result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                where patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18)
                    && enc.PrincipalDiagnosis != null
                    && enc.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)
                select enc;

            // Despite the variable name, this selects performed atrial ablations with no negation
            // test. Any ablation that starts before the stay qualifies it.
            var notPerformedAtrialAblations =
                from pp in patient.ProceduresPerformed
                where pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_AtrialAblation)
                select pp;

            var aFDiagnoses =
                from pa in patient.Diagnosis
                where pa.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter)
                select pa;

            // A stay qualifies through any one of three routes: an ablation before the stay
            // starts, an atrial fibrillation or flutter diagnosis before or at the end of the
            // stay, or such a diagnosis recorded on the encounter itself.
            var qualifyingEncounter =
                from enc in encounterPerformedNonElectiveInpatientEncounters
                where notPerformedAtrialAblations.Any(pp => pp.StartsBeforeStart(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false))
                    || aFDiagnoses.Any(pa => pa.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) || pa.ConcurrentWithEnd(enc))
                    || enc.Diagnosis.Any(pap => pap.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter))
                select enc;

            // When no stay qualifies, the stored list is left unreplaced, so later steps still see
            // the initial population's list.
            if (qualifyingEncounter.Count() > 0)
            {
                // This replaces the shared list, so the exclusion, numerator and exception steps
                // only see denominator stays. It depends on the steps running in that order.
                result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter] = qualifyingEncounter.ToList();

                //
                // define denominator:
                //   "Denominator" := "Denominator";
                //
                result.SetDenominator((uint)qualifyingEncounter.Count());
            }
        }

        public override void DenominatorExclusion
        (
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            //
            // define "Patient Expired or Discharge for Hospice":
            //   "Discharge to Health Care Facility for Hospice Care" 
            //     ["Discharge Status: Discharge to Health Care Facility for Hospice Care"] Discharge
            //     where Discharge.dischargeDatetime during "Hospitalization or Observation"	
            //     
            //   union "Discharge for Home Hospice" 
            //     [ "Discharge Status: Discharge to Home for Hospice Care"] Discharge
            //     where Discharge.dischargeDatetime during "Hospitalization or Observation"
            //   
            //   union "Patient Expired"
            //     [ "Discharge Status: Patient Expired"] Discharge
            //     where Discharge.dischargeDatetime during "Hospitalization or Observation"
            //   
            //   union "Left Against Medical Advice"
            //     [ "Discharge Status: Left Against Medical Advice (AMA)"] Discharge
            //     where Discharge.dischargeDatetime during "Hospitalization or Observation"
            //   
            //   union "Care Prior to Transfer to Acute Care Facility"
            //     [ "Discharge Status: Discharge to Acute Care Facility"] Discharge
            //     where Discharge.dischargeDatetime during "Hospitalization or Observation";
            //

            var encounterPerformedNonElectiveInpatientEncounters =
                from enc in result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                where (enc.DischargeCode is not null
                    && (enc.DischargeCode.ValueSets.Contains(Dischargestatus_PatientExpired)
                    || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargeToAcuteCareFacility)
                    || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHealthCareFacilityforHospiceCare)
                    || enc.DischargeCode.ValueSets.Contains(Dischargestatus_DischargedtoHomeforHospiceCare)
                    || enc.DischargeCode.ValueSets.Contains(Dischargestatus_LeftAgainstMedicalAdvice)))
                    || patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                        && io.StartsDuring(patient.HospitalizationWithObservation(enc)))
                    || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                        && ip.StartsDuring(patient.HospitalizationWithObservation(enc)))
                select enc;

            // The query is deferred and reads the shared list it is about to change, so ToList
            // takes a snapshot before any removal. The count is also taken before the removal.
            if (encounterPerformedNonElectiveInpatientEncounters.Count() > 0)
            {
                // The exclusion count goes into the result, but the excluded stays are also
                // removed. This keeps them out of the numerator and the exception.
                result.SetDenominatorExclusion((uint)encounterPerformedNonElectiveInpatientEncounters.Count());
                foreach (var exEncounter in encounterPerformedNonElectiveInpatientEncounters.ToList())
                {
                    result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Remove(exEncounter);
                }
            }
        }

        public override void Numerator
        (
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            //
            // define "Numerator":
            // define "Anticoagulant Therapy Prescribed at Discharge":
            //   [MedicationDischarge: "Anticoagulant Therapy"] MedDischgChg
            //   where MedDischgChg.relevantDatetime during "Hospitalization or Observation";
            //
            var encounterPerformedNonElectiveInpatientEncounters =
                from enc in result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                where patient.MedicationsDischarge.Any(md => md.ActivityCode.ValueSets.Contains(MedicationDischarge_AnticoagulantTherapy) && !md.Negation && md.StartsDuring(enc))
                select enc;

            // Stays that meet the numerator are removed from the shared list. As a result,
            // DenominatorException only counts stays without anticoagulant prescribed at
            // discharge, so no stay is counted twice.
            if (encounterPerformedNonElectiveInpatientEncounters.Count() > 0)
            {
                result.SetNumerator((uint)encounterPerformedNonElectiveInpatientEncounters.Count());
                foreach (var coEncounter in encounterPerformedNonElectiveInpatientEncounters.ToList())
                {
                    result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter].Remove(coEncounter);
                }
            }
        }

        public override void DenominatorException
        (
            MeasureSubject subject,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result
        )
        {
            //
            // define "Medical or Patient Reason for not Prescribing Anticoagulant Therapy":
            //   ( ["MedicationDischarge :"Anticoagulant Therapy""] MedDischgChg 
            //     where MedDischgChg.isNegated therefore(MedDischgChg.negation.reason) in "Medical Reason"
            //     and MedDischgChg.relevantDatetime during "Hospitalization or Observation" )
            //   
            //   union ( ["MedicationDischarge : "Anticoagulant Therapy"] MedDischgChg 
            //     where MedDischgChg.isNegated therefore(MedDischgChg.negation.reason) in "Patient Reason"
            //     and MedDischgChg.relevantDatetime during "Hospitalization or Observation" );
            //
            var encounterPerformedNonElectiveInpatientEncounters =
                from enc in result.Encounters[OccurrenceAofEncounterPerformedNonElectiveInpatientEncounter]
                where patient.MedicationsDischarge.Any(md => md.Negation
                    && md.ActivityCode.ValueSets.Contains(MedicationDischarge_AnticoagulantTherapy)
                    && md.NegationReason?.ReasonCode != null
                    && (md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                        || md.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal))
                    && md.StartsDuring(enc))
                select enc;

            // Nothing is removed here. This assumes DenominatorException runs last among the steps
            // that read the shared list.
            if (encounterPerformedNonElectiveInpatientEncounters.Count() > 0)
            {
                result.SetDenominatorException((uint)encounterPerformedNonElectiveInpatientEncounters.Count());
            }
        }
    }
}
