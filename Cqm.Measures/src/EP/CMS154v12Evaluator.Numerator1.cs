/*
 * Computes one population of a proportion measure in which each qualifying encounter, not the
 * patient, is the counted unit. PatientPopulation picks encounters in the measurement period whose
 * code is in one of the listed encounter value sets and that have a diagnosis in the upper
 * respiratory infection value set. It stores that list in result.Encounters under OutpatientVisits
 * and under one key per matching stratum, and sets the counts. DenominatorExclusion then removes
 * excluded encounters from the stored list, and Numerator counts what is left. The three overrides
 * therefore rely on being called in that order on the same LogicResult.
 */
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS154v12Numerator1Evaluator : LogicEvaluator
{
    /// <summary>
    /// Value-set identifiers, matched against ActivityCode.ValueSets of encounters, diagnoses and
    /// medications. Two names can share one identifier, as the intervention pair and the medication
    /// pair below do.
    /// </summary>
    public const string Diagnosis_ComorbidConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1025";
    public const string Diagnosis_CompetingConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1017";
    public const string Diagnosis_UpperRespiratoryInfection = "2.16.840.1.113883.3.464.1003.102.12.1022";
    public const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
    public const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    public const string EncounterPerformed_HospitalObservationCareInitial = "2.16.840.1.113883.3.464.1003.101.12.1002";
    public const string EncounterPerformed_MedicalDisabilityExam = "2.16.840.1.113883.3.464.1003.101.12.1073";
    public const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";
    /// <summary>
    /// This one is compared with ActivityCode.Code directly, not looked up in ValueSets like the
    /// rest.
    /// </summary>
    public const string EncounterPerformed_UnlistedPreventiveMedicineService = "99429";
    public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    public const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
    public const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
    public const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    public const string EncounterPerformed_PreventiveCareServicesGroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
    public const string EncounterPerformed_PreventiveCareServicesOther = "2.16.840.1.113883.3.464.1003.101.12.1030";
    public const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
    public const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
    public const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    public const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
    public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    public const string InterventionOrder_Hospicecareambulatory = "2.16.840.1.113762.1.4.1108.15";
    public const string InterventionPerformed_Hospicecareambulatory = "2.16.840.1.113762.1.4.1108.15";
    public const string MedicationActive_AntibioticMedicationsforPharyngitis = "2.16.840.1.113883.3.464.1003.1190";
    public const string MedicationOrder_AntibioticMedicationsforPharyngitis = "2.16.840.1.113883.3.464.1003.1190";
    const string DischargeStatus_DischargedHealthCareFacilityHospiceCare = "428371000124100";
    const string DischargeStatus_DischargedHomeHospiceCare = "428361000124107";
    /// <summary>
    /// Stratum names are also used as prefixes of result.Encounters keys: Stratum1 +
    /// OutpatientVisits gives "Stratum 1OutpatientVisits", with no separator.
    /// </summary>
    public const string Stratum1 = "Stratum 1";
    public const string Stratum2 = "Stratum 2";
    public const string Stratum3 = "Stratum 3";
    public const string OutpatientVisits = "OutpatientVisits";

    /// <summary>
    /// Names this logic Population1 and registers the three strata that PatientPopulation may set.
    /// </summary>
    public CMS154v12Numerator1Evaluator() : base()
    {
        Name = "Population1";
        AddStratum(Stratum1);
        AddStratum(Stratum2);
        AddStratum(Stratum3);
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Initial population
        var initialPopulationEncounters = patient.EncountersPerformed
                .Where(enc =>
                        enc.During(period) &&
                        (
                            enc.ActivityCode.Code == EncounterPerformed_UnlistedPreventiveMedicineService ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HospitalObservationCareInitial) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_MedicalDisabilityExam) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_Observation) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesGroupCounseling) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesIndividualCounseling) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesOther)
                        )
                ).ToList();

        // with pharyngitis
        initialPopulationEncounters = initialPopulationEncounters.Where(enc => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_UpperRespiratoryInfection) && (d.StartsDuring(enc) || d.OverlapsBefore(enc)))).ToList();

        // The patient enters only if the birth check with a 3-month Low bound passes and at least
        // one encounter survived both filters. An empty list leaves ipop1 false, so nothing is
        // stored and no count is set.
        var ipop1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Month, TemporalBound.Low, 3, true) && initialPopulationEncounters.Any();

        if (ipop1 && initialPopulationEncounters.Any())
        {
            result.Encounters.Add(OutpatientVisits, initialPopulationEncounters);
            // The population count is the number of qualifying encounters, so three matching
            // visits give 3, not 1.
            result.SetPatientPopulation((uint)initialPopulationEncounters.Count);
        }

        // Calculate for stratum 1 outpatient visits
        var stratum1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Month, TemporalBound.Low, 3, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, true);
        // Stratum entries are added only when ipop1 holds, so with no qualifying encounter no
        // stratum key or flag is set. The three stratum checks are independent of each other, so a
        // birth date that passes two of them sets two strata.
        if (ipop1 && stratum1)
        {
            result.Encounters.Add(Stratum1 + OutpatientVisits, initialPopulationEncounters);
            result.SetStratum(Stratum1);
        }

        // Calculate for stratum 2 outpatient visits
        var stratum2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 65, false);
        // The 65-year High check here passes false, while stratum 3 uses a 65-year Low check that
        // passes true.
        if (ipop1 && stratum2)
        {
            result.Encounters.Add(Stratum2 + OutpatientVisits, initialPopulationEncounters);
            result.SetStratum(Stratum2);
        }

        // Calculate for stratum 3 outpatient visits
        var stratum3 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65, true);
        if (ipop1 && stratum3)
        {
            result.Encounters.Add(Stratum3 + OutpatientVisits, initialPopulationEncounters);
            result.SetStratum(Stratum3);
        }
    }

    /// <summary>
    /// Excludes single encounters rather than the patient. An encounter is excluded if any of these
    /// holds: an active antibiotic for pharyngitis overlaps the window from 30 days to 1 day before
    /// its start; a competing-condition diagnosis starts with it or passes the 3-day
    /// StartsAfterStart check; a comorbid-condition diagnosis starts in the year up to its start;
    /// or HasHospice(period) is true.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Expects the list that PatientPopulation stored under OutpatientVisits. This method does
        // not add that key itself.
        var outpatientVisits = result.Encounters[OutpatientVisits];

        // For an encounter starting on 31 January, the medication window is 1 January to 30
        // January, and the comorbidity window runs from 31 January of the previous year to 31
        // January. The hospice test does not look at the encounter, so when it is true every
        // encounter is excluded.
        var denominatorExceptionEncounters = outpatientVisits.Where(enc =>
                patient.MedicationsActive.Any(pa =>
                        pa.ActivityCode.ValueSets.Contains(MedicationActive_AntibioticMedicationsforPharyngitis) &&
                        pa.Overlaps(new EventRef { EffectiveTime = new DateRangeRef { Low = enc.EffectiveTime.Low.AddDays(-30), High = enc.EffectiveTime.Low.AddDays(-1) } }))
                || patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_CompetingConditionsforRespiratoryConditions) && (d.StartsConcurrent(enc) || d.StartsAfterStart(enc, TemporalUnit.Day, TemporalBound.High, 3, true))) ||
                patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_ComorbidConditionsforRespiratoryConditions) && d.StartsDuring(new EventRef { EffectiveTime = new DateRangeRef { Low = enc.EffectiveTime.Low.AddYears(-1), High = enc.EffectiveTime.Low } }))
                || patient.HasHospice(period)).ToList();

        if (denominatorExceptionEncounters.Count() > 0)
        {
            foreach (var enc in denominatorExceptionEncounters)
            {
                // Removing the encounters from the stored list is what makes Numerator see only
                // the encounters that were not excluded.
                result.Encounters[OutpatientVisits].Remove(enc);
            }
            // The exclusion count is the number of removed encounters. It is set only when at
            // least one encounter was removed.
            result.SetDenominatorExclusion((uint)denominatorExceptionEncounters.Count());
        }
    }

    /// <summary>
    /// Counts the remaining encounters that have no antibiotic order for pharyngitis passing
    /// StartsAfterStart against that encounter with a 3-day High bound.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // For example, four remaining encounters, one of which has such an order, give a numerator
        // of 3.
        var numerator = result.Encounters[OutpatientVisits].Count(enc =>
            !patient.MedicationsOrdered.Any(mo =>
                mo.ActivityCode.ValueSets.Contains(MedicationOrder_AntibioticMedicationsforPharyngitis) &&
                mo.StartsAfterStart(enc, TemporalUnit.Day, TemporalBound.High, 3, true)
            )
        );

        // A count of zero leaves the numerator unset.
        if (numerator > 0)
        {
            result.SetNumerator((uint)numerator);
        }
    }
}
