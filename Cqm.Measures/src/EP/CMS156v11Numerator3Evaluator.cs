/*
 * Evaluates one patient against one measurement period for the logic named "Population3", with the
 * same population test and denominator exclusion as the Population1 and Population2 classes. Its
 * Numerator merges the shared CMS156NumeratorLogic rules into one test. Numerator2 counts only
 * when NumeratorExclusion2 is false, while Numerator1 counts on its own. Exclusion 2 is consulted
 * only inside Numerator, so this logic records no separate numerator-exclusion flag. Each override
 * writes 1 when its test passes and otherwise leaves the result as it was.
 */
namespace Cqm.Measures.EP
{
   using Cqm.Models.Core;
   using Cqm.Measures;
   using Cqm.Measures.Utils;
   using System;
   using System.Linq;

   /// <summary>
   /// Apart from Name and the numerator rule, everything in this class duplicates the two sibling
   /// evaluators. Edits to constants or population logic belong in all three.
   /// </summary>
   public class CMS156v11Numerator3Evaluator : LogicEvaluator
   {
      /// <summary>
      /// These are value-set identifiers tested against ActivityCode.ValueSets. An encounter needs
      /// to carry only one of the eleven constants from here to TelephoneVisits.
      /// </summary>
      private const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";

      private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";

      private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";

      private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";

      private const string EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";

      private const string EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";

      private const string EnccounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";

      private const string EnccounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";

      private const string EnccounterPerformed_OphthalmologicOutpatientVisit = "2.16.840.1.113883.3.464.1003.101.11.1206";

      private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";

      private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";

      /// <summary>
      /// This one is tested against ActivityCode.Code by string equality, so a match does not
      /// depend on the encounter's value sets.
      /// </summary>
      private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";

      protected const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";

      protected const string MedicationOrder_AntiInfectivesOther = "2.16.840.1.113883.3.464.1003.196.12.1481";

      protected const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";

      protected const string MedicationOrder_AnticholinergicsAntiParkinsonAgents = "2.16.840.1.113883.3.464.1003.1049";

      protected const string MedicationOrder_AnticholinergicsFirstGenerationAntihistamines = "2.16.840.1.113883.3.464.1003.1043";

      protected const string MedicationOrder_Antispasmodics = "2.16.840.1.113883.3.464.1003.1050";

      protected const string MedicationOrder_Antithrombotic = "2.16.840.1.113883.3.464.1003.1051";

      protected const string MedicationOrder_CardiovascularAlphaAgonistsCentral = "2.16.840.1.113883.3.464.1003.1052";

      protected const string MedicationOrder_CardiovascularOther = "2.16.840.1.113883.3.464.1003.1053";

      protected const string MedicationOrder_CentralNervousSystemAntidepressants = "2.16.840.1.113883.3.464.1003.1054";

      protected const string MedicationOrder_CentralNervousSystemBarbiturates = "2.16.840.1.113883.3.464.1003.1055";

      protected const string MedicationOrder_CentralNervousSystemOther = "2.16.840.1.113883.3.464.1003.1057";

      protected const string MedicationOrder_CentralNervousSystemVasodilators = "2.16.840.1.113883.3.464.1003.1056";

      protected const string MedicationOrder_Digoxin = "2.16.840.1.113883.3.464.1003.1065";

      protected const string MedicationOrder_Doxepin = "2.16.840.1.113883.3.464.1003.1067";

      protected const string MedicationOrder_EndocrineSystemEstrogensProgestins = "2.16.840.1.113883.3.464.1003.1058";

      protected const string MedicationOrder_EndocrineSystemOther = "2.16.840.1.113883.3.464.1003.1060";

      protected const string MedicationOrder_EndocrineSystemSulfonylureaslongDration = "2.16.840.1.113883.3.464.1003.1059";

      protected const string MedicationOrder_NonbenzodiazepineHypnotics = "2.16.840.1.113883.3.464.1003.196.12.1480";

      protected const string MedicationOrder_PainMedicationsOther = "2.16.840.1.113883.3.464.1003.1063";

      protected const string MedicationOrder_PainMedicationsSkeletalMuscleRelaxants = "2.16.840.1.113883.3.464.1003.1062";

      protected const string MedicationOrder_Reserpine = "2.16.840.1.113883.3.464.1003.1044";

      protected const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";

      protected const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";

      protected const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1157";

      protected const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";

      protected const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";

      protected const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";

      protected const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";

      protected const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";

      public CMS156v11Numerator3Evaluator() : base()
      {
         // This name sets the logic apart from its siblings, whose population and exclusion code
         // is identical.
         Name = "Population3";
      }

      /// <summary>
      /// The population flag is set only when both tests pass. With no encounters in the period,
      /// the flag stays unset.
      /// </summary>
      public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
      {
         // The age check gives TemporalOps.StartsBeforeEnd the birth date, the period, years, the
         // low bound, 67 and true. Any change to these moves the age boundary for this logic.
         bool result1 = TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 67, true);
         // Encounters outside the period fail During and are never code-checked. Inside the
         // period, the first matching identifier, or a Code equal to "99211", makes Any return
         // true at once.
         bool result2 = patient.EncountersPerformed.Any(e => TemporalOps.During(e, period) && (e.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || e.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) || e.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || e.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || e.ActivityCode.ValueSets.Contains(EnccounterPerformed_OphthalmologicOutpatientVisit) || e.ActivityCode.ValueSets.Contains(EnccounterPerformed_HomeHealthcareServices) || e.ActivityCode.ValueSets.Contains(EnccounterPerformed_AnnualWellnessVisit) || e.ActivityCode.ValueSets.Contains(EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) || e.ActivityCode.ValueSets.Contains(EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) || e.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || e.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) || e.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code));
         // Both values are already computed, so the non-short-circuit & changes nothing compared
         // with &&.
         if (result1 & result2)
         {
            result.SetPatientPopulation(1);
         }
      }

      public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
      {
         // Hospice alone or palliative care alone excludes the patient. PalliativeCareInPeriod is
         // skipped when HasHospice is already true.
         if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
         {
            result.SetDenominatorExclusion(1);
         }
      }

      /// <summary>
      /// Numerator2 runs first, and NumeratorExclusion2 runs only if Numerator2 is true. Numerator1
      /// runs only if that first clause fails. Example: Numerator2 true, exclusion true and
      /// Numerator1 false give no flag. The same patient with Numerator1 true is counted.
      /// </summary>
      public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
      {
         // Counts a patient who meets rule 2 and is not excluded by exclusion 2, or who meets rule
         // 1, whether or not an excluded rule 2 also holds.
         if ((CMS156NumeratorLogic.Numerator2(patient, period) && !CMS156NumeratorLogic.NumeratorExclusion2(patient, period)) || CMS156NumeratorLogic.Numerator1(patient, period))
         {
            // The flag is set once per call, even when both branches of the test hold.
            result.SetNumerator(1);
         }
      }
   }
}
