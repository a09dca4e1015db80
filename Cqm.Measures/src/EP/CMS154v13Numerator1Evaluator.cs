/*
 * Scores a per-encounter proportion over upper respiratory infection episodes, with three age
 * strata. PatientPopulation runs first: it builds the shared Query from the patient and period,
 * counts the qualifying encounters that have an infection diagnosis for patients aged 3 or more at
 * period start, and picks the stratum. DenominatorExclusion then combines four exclusion lists and
 * removes those encounters from Query. Numerator counts the infection encounters that have no
 * antibiotic order in a four-day window. Query is assigned only in PatientPopulation, so the other
 * two methods read whatever that call built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
  /// <summary>
  /// Each evaluated patient can add several encounters to a population, so every count passed to
  /// result is a number of encounters, not 1.
  /// </summary>
  public class CMS154v13Numerator1Evaluator : LogicEvaluator
  {
    #region ValueSets
    public const string Diagnosis_AcutePharyngitis = "2.16.840.1.113883.3.464.1003.102.12.1011";
    public const string Diagnosis_AcuteTonsillitis = "2.16.840.1.113883.3.464.1003.102.12.1012";
    public const string Diagnosis_ComorbidConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1025";
    public const string Diagnosis_CompetingConditionsforRespiratoryConditions = "2.16.840.1.113883.3.464.1003.102.12.1017";
    public const string Diagnosis_UpperRespiratoryInfection = "2.16.840.1.113883.3.464.1003.102.12.1022";
    public const string EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit = "2.16.840.1.113883.3.464.1003.101.12.1010";
    public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    public const string EncounterPerformed_MedicalDisabilityExam = "2.16.840.1.113883.3.464.1003.101.12.1073";
    /// <summary>
    /// Unlike the identifiers above, this code goes to HasActivity in the second array of the
    /// qualifying-encounter filter.
    /// </summary>
    public const string EncounterPerformed_UnlistedPreventiveMedicineServiceCode = "99429";
    public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    public const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
    public const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
    public const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    public const string EncounterPerformed_PreventiveCareServicesGroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
    public const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
    public const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
    public const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    public const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
    public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    public const string MedicationActive_AntibioticMedicationsforUpperRespiratoryInfection = "2.16.840.1.113883.3.464.1003.1190";
    public const string MedicationOrder_AntibioticMedicationsforUpperRespiratoryInfection = "2.16.840.1.113883.3.464.1003.1190";
    #endregion

    public const string Stratum1 = "Stratum 1";
    public const string Stratum2 = "Stratum 2";
    public const string Stratum3 = "Stratum 3";

    /// <summary>
    /// The three stratum names are registered here so that PatientPopulation can later assign one
    /// of them by age.
    /// </summary>
    public CMS154v13Numerator1Evaluator() : base()
    {
      Name = "Population1";
      AddStratum(Stratum1);
      AddStratum(Stratum2);
      AddStratum(Stratum3);
    }

    /// <summary>
    /// Builds the encounter lists for one patient and period; each list property delegates to
    /// GetOrBuild with its builder.
    /// </summary>
    private class CMS154v13Query : EncounterQuery
    {
      public CMS154v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }
      
      /// <summary>
      /// The where clause tests only the patient and period, not the encounter, so this returns
      /// every entry of _encounters when HasHospice is true and an empty list otherwise.
      /// </summary>
      public List<EncounterRef> EncountersAndAssessmentsWithHospicePatient
      {
        get {
          var selectedList = new List<EncounterRef>();
          selectedList.AddRange(
            from enc in _encounters
            where PatientEvaluatorExtension.HasHospice(_patient, _period)
            select enc);
          return selectedList; 
        }
      }
      
      public List<EncounterRef> EncounterWithComorbidConditionForUpperRespiratoryInfectionPrior
      {
        get { return GetOrBuild(_buildEncounterWithComorbidConditionForUpperRespiratoryInfectionPrior); }
      }

      public List<EncounterRef> EncounterWithCompetingDiagnosisForUpperRespiratoryInfection
      {
        get { return GetOrBuild(_buildEncounterWithCompetingDiagnosisForUpperRespiratoryInfection); }
      }

      public List<EncounterRef> EncounterWithUpperRespiratoryInfection
      {
        get { return GetOrBuild(_buildEncounterWithUpperRespiratoryInfection); }
      }

      public List<EncounterRef> EncounterWithUpperRespiratoryInfectionAndAntibioticsActiveIn30DaysPriorToEpisodeDate
      {
        get { return GetOrBuild(_buildEncounterWithUpperRespiratoryInfectionAndAntibioticsActiveIn30DaysPriorToEpisodeDate); }
      }

      public List<EncounterRef> QualifyingEncounters
      {
        get { return GetOrBuild(_buildQualifyingEncounters); }
      }
      /// <summary>
      /// Window runs from one year before the encounter's start date at midnight to the last second
      /// of that date; for a start at 14:00 on day D, diagnoses starting between D minus one year
      /// at 00:00 and D at 23:59:59 match.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithComorbidConditionForUpperRespiratoryInfectionPrior()
      {
        var selectedList = new List<EncounterRef>();
        selectedList.AddRange(
          from enc in EncounterWithUpperRespiratoryInfection
          let scanPeriod = new DateRangeRef(
            enc.EffectiveTime.Low.Date.AddYears(-1),
            enc.EffectiveTime.Low.Date.AddDays(1).AddSeconds(-1))
          where (from d in _patient.Diagnosis
                 where d.StartsDuring(scanPeriod) &&
                 d.HasActivity(Diagnosis_ComorbidConditionsforRespiratoryConditions)
                 select d).Any()
          select enc);
        return selectedList; 
      }
      /// <summary>
      /// Window covers four calendar days from the start date: D at 00:00 through D+3 at 23:59:59,
      /// so a diagnosis starting on D+4 does not exclude.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithCompetingDiagnosisForUpperRespiratoryInfection()
      {
        var selectedList = new List<EncounterRef>();
        selectedList.AddRange(
          from enc in EncounterWithUpperRespiratoryInfection
          let scanPeriod = new DateRangeRef(
            enc.EffectiveTime.Low.Date,
            enc.EffectiveTime.Low.Date.AddDays(4).AddSeconds(-1))
          where (from d in _patient.Diagnosis
                 where d.StartsDuring(scanPeriod) &&
                 d.HasActivity(Diagnosis_CompetingConditionsforRespiratoryConditions,Diagnosis_AcutePharyngitis,Diagnosis_AcuteTonsillitis)
                 select d).Any()
          select enc);
        return selectedList; 
      }
      /// <summary>
      /// Every other list is derived from this one; it keeps qualifying encounters with an
      /// infection diagnosis that starts during the encounter or overlaps it from before.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithUpperRespiratoryInfection()
      {
        var selectedList = new List<EncounterRef>();
        selectedList.AddRange(
          from enc in QualifyingEncounters
          where (from d in _patient.Diagnosis
                 where d.HasActivity(Diagnosis_UpperRespiratoryInfection) &&
                 (d.StartsDuring(enc) || d.OverlapsBefore(enc))
                 select d).Any()
          select enc);
        return selectedList; 
      }
      /// <summary>
      /// Window is the 30 days before the start date, D-30 at 00:00 through D-1 at 23:59:59, so a
      /// medication active only on day D itself does not match.
      /// </summary>
      private List<EncounterRef> _buildEncounterWithUpperRespiratoryInfectionAndAntibioticsActiveIn30DaysPriorToEpisodeDate()
      {
        var selectedList = new List<EncounterRef>();
        selectedList.AddRange(
          from enc in EncounterWithUpperRespiratoryInfection
          let antibioticSearchInterval = new DateRangeRef(
            enc.EffectiveTime.Low.Date.AddDays(-30),
            enc.EffectiveTime.Low.Date.AddSeconds(-1))
          where (from ma in _patient.MedicationsActive
                 where ma.HasActivity("2.16.840.1.113883.3.464.1003.1190") &&
                 ma.Overlaps(antibioticSearchInterval)
                 select ma).Any()
          select enc);
        return selectedList; 
      }
      private List<EncounterRef> _buildQualifyingEncounters()
      {
        // High must be set, because .Value throws on a null nullable; the end is pulled back three
        // days, and the encounter only has to end within this range.
        DateRangeRef qualifyingEncounterPeriod =  new DateRangeRef(_period.EffectiveTime.Low, _period.EffectiveTime.High.Value.AddDays(-3)); 	
        var selectedList = new List<EncounterRef>();
        selectedList.AddRange(
          from enc in _patient.EncountersPerformed
          where 	enc.EndsDuring(qualifyingEncounterPeriod) 
          	&& 	enc.HasActivity(new string[] { EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit, EncounterPerformed_HomeHealthcareServices, EncounterPerformed_MedicalDisabilityExam, EncounterPerformed_OfficeVisit, EncounterPerformed_OutpatientConsultation, EncounterPerformed_PreventiveCareServicesGroupCounseling, EncounterPerformed_PreventiveCareServicesIndividualCounseling, EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17, EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17, EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp, EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp, EncounterPerformed_TelephoneVisits, EncounterPerformed_VirtualEncounter }, new string[] { EncounterPerformed_UnlistedPreventiveMedicineServiceCode })
          select enc);
        return selectedList; 
      }
    }
    /// <summary>
    /// Shared by all three overrides and replaced for each patient in PatientPopulation.
    /// </summary>
    private CMS154v13Query Query;
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
      // Union drops entries that are equal under EncounterRef's equality, so an encounter matched
      // by several rules counts once in the exclusion total.
      var exclusions = (Query.EncountersAndAssessmentsWithHospicePatient.Union(Query.EncounterWithComorbidConditionForUpperRespiratoryInfectionPrior).Union(Query.EncounterWithUpperRespiratoryInfectionAndAntibioticsActiveIn30DaysPriorToEpisodeDate).Union(Query.EncounterWithCompetingDiagnosisForUpperRespiratoryInfection)).ToList();
      if (exclusions.Count > 0)
      {
        result.SetDenominatorExclusion(exclusions.Count);
        // The excluded encounters are handed back to the query so that later steps work on the
        // remaining set.
        Query.RemoveAll(exclusions);
      }
    }
    
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
      List<EncounterRef> selectedList = new List<EncounterRef>();
      selectedList.AddRange(
        from x in
          from enc in Query.EncounterWithUpperRespiratoryInfection
          let scanPeriod = new DateRangeRef(enc.EffectiveTime.Low.Date, enc.EffectiveTime.Low.Date.AddDays(4).AddSeconds(-1))
          where !patient.MedicationsOrdered.Any(mo => mo.HasActivity(MedicationOrder_AntibioticMedicationsforUpperRespiratoryInfection) && mo.AuthorDate >= scanPeriod.Low && mo.AuthorDate <= scanPeriod.High)
          select new { enc, scanPeriod }
        select x.enc);
      List<EncounterRef> Populations = selectedList;
      // The numerator is recorded only when at least one encounter passes, so a patient with none
      // leaves the result untouched.
      if (Populations.Count > 0) result.SetNumerator(Populations.Count);
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
      // A new query is built for each patient before any list is read, so no encounter lists carry
      // over from the previous patient.
      Query = new CMS154v13Query(patient, period);

      // Patients under 3, or with no infection encounter, get no population, stratum or initial
      // population.
      if (Query.EncounterWithUpperRespiratoryInfection.Count > 0 && patient.AgeAtStart(period) >= 3)
      {
        result.SetPatientPopulation(Query.EncounterWithUpperRespiratoryInfection.Count);
        // The same encounter list that was counted is registered as the initial population.
        Query.SetInitialPopulation(Query.EncounterWithUpperRespiratoryInfection);
        
        // The Between(3,17) check goes to Stratum1 and Between(18,64) to Stratum2; any other age
        // that passed the check of 3 or more falls to Stratum3.
        if (patient.AgeAtStart(period).Between(3,17))
        {
          result.SetStratum(Stratum1);
        }
        else if (patient.AgeAtStart(period).Between(18,64))
        {
          result.SetStratum(Stratum2);
        }
        else 
        {
          result.SetStratum(Stratum3);
        }
      }
      
    }
  }
}
