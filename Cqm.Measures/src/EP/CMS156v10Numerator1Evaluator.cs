/*
 * Decides, for one patient and one measurement period, the initial population, denominator
 * exclusion and numerator flags of a measure evaluator. PatientPopulation needs both an age test
 * against the period and at least one qualifying encounter during it. DenominatorExclusion relies
 * on the patient's hospice and palliative-care helpers. Numerator hands off to Numerator1, which
 * tries four medication tests in a fixed order and stops at the first success: a paired
 * single-concept high-risk match, a pairwise search over each HighRiskMeds value set, a cumulative
 * anti-infective duration of at least 90, and one long anti-infective order. Each outcome is
 * recorded only by passing 1 to a setter on the supplied LogicResult, and a failed test leaves
 * that result untouched.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Keeps no per-patient state between calls: every method reads the patient and period it is
    /// given and writes only to the LogicResult passed in, apart from the shared HighRiskMeds list.
    /// </summary>
    public class CMS156v10Numerator1Evaluator : LogicEvaluator
    {
      /// <summary>
      /// Value-set identifiers checked against each encounter's ActivityCode.ValueSets in
      /// PatientPopulation; an encounter qualifies when its value sets contain any one of them.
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
      /// Unlike the identifiers above, this is compared with ActivityCode.Code itself, so an
      /// encounter carrying this code qualifies even when none of its value sets are listed.
      /// </summary>
      private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";      
      /// <summary>
      /// Protected, so derived evaluators can read these; Numerator1 here uses the single-concept
      /// high-risk list and the anti-infective set.
      /// </summary>
      protected const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";
      protected const string MedicationOrder_AntiInfectivesOther = "2.16.840.1.113883.3.464.1003.196.12.1481";
      protected const string MedicationOrder_ListofSingleRxNormCodeConceptsforHighRiskDrugsfortheElderly = "2.16.840.1.113883.3.464.1003.196.12.1272";
      protected const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";
      protected const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";
      protected const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";
      protected const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1157";
      protected const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";
      protected const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";
      protected const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";
      protected const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";
      protected const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";

      /// <summary>
      /// Each entry is searched on its own in the fallback loop of Numerator1, so two orders only
      /// pair up when both belong to the same listed value set. Entry order changes only which
      /// match is found first, not the result. As a public instance field it can be changed per
      /// instance, and Numerator1 reads it on each call.
      /// </summary>
      public List<string> HighRiskMeds = new List<string>(){
        "2.16.840.1.113883.3.464.1003.196.12.1373",
        "2.16.840.1.113883.3.464.1003.196.12.1273",
        "2.16.840.1.113883.3.464.1003.196.12.1274",
        "2.16.840.1.113883.3.464.1003.196.12.1361",
        "2.16.840.1.113883.3.464.1003.196.12.1427",
        "2.16.840.1.113883.3.464.1003.196.12.1402",
        "2.16.840.1.113883.3.464.1003.196.12.1514",
        "2.16.840.1.113883.3.464.1003.196.12.1306",
        "2.16.840.1.113883.3.464.1003.196.12.1369",
        "2.16.840.1.113883.3.464.1003.196.12.1352",
        "2.16.840.1.113883.3.464.1003.196.12.1303",
        "2.16.840.1.113883.3.464.1003.196.12.1362",
        "2.16.840.1.113883.3.464.1003.196.12.1308",
        "2.16.840.1.113883.3.464.1003.196.12.1336",
        "2.16.840.1.113883.3.464.1003.196.12.1357",
        "2.16.840.1.113883.3.464.1003.196.12.1372",
        "2.16.840.1.113883.3.464.1003.196.12.1277",
        "2.16.840.1.113883.3.464.1003.196.12.1354",
        "2.16.840.1.113883.3.464.1003.196.12.1278",
        "2.16.840.1.113883.3.464.1003.196.12.1375",
        "2.16.840.1.113883.3.464.1003.196.12.1300",
        "2.16.840.1.113883.3.464.1003.196.12.1279",
        "2.16.840.1.113883.3.464.1003.196.12.1500",
        "2.16.840.1.113883.3.464.1003.196.12.1293",
        "2.16.840.1.113883.3.464.1003.196.12.1349",
        "2.16.840.1.113883.3.464.1003.196.12.1311",
        "2.16.840.1.113883.3.464.1003.196.12.1515",
        "2.16.840.1.113883.3.464.1003.196.12.1419",
        "2.16.840.1.113883.3.464.1003.196.12.1365",
        "2.16.840.1.113883.3.464.1003.196.12.1319",
        "2.16.840.1.113883.3.464.1003.196.12.1368",
        "2.16.840.1.113883.3.464.1003.196.12.1341",
        "2.16.840.1.113883.3.464.1003.196.12.1374",
        "2.16.840.1.113883.3.464.1003.196.12.1501",
        "2.16.840.1.113883.3.464.1003.196.12.1359",
        "2.16.840.1.113883.3.464.1003.196.12.1366",
        "2.16.840.1.113883.3.464.1003.196.12.1422",
        "2.16.840.1.113883.3.464.1003.196.12.1364",
        "2.16.840.1.113883.3.464.1003.196.12.1506",
        "2.16.840.1.113883.3.464.1003.196.12.1342",
        "2.16.840.1.113883.3.464.1003.196.12.1351",
        "2.16.840.1.113883.3.464.1003.196.12.1284",
        "2.16.840.1.113883.3.464.1003.196.12.1358",
        "2.16.840.1.113883.3.464.1003.196.12.1370",
        "2.16.840.1.113883.3.464.1003.196.12.1525",
        "2.16.840.1.113883.3.464.1003.196.12.1331",
        "2.16.840.1.113883.3.464.1003.196.12.1353",
        "2.16.840.1.113883.3.464.1003.196.12.1480",
        "2.16.840.1.113883.3.464.1003.196.12.1507",
        "2.16.840.1.113883.3.464.1003.196.12.1302",
        "2.16.840.1.113883.3.464.1003.196.12.1508",
        "2.16.840.1.113883.3.464.1003.196.12.1518",
        "2.16.840.1.113883.3.464.1003.196.12.1348",
        "2.16.840.1.113883.3.464.1003.196.12.1367",
        "2.16.840.1.113883.3.464.1003.196.12.1519",
        "2.16.840.1.113883.3.464.1003.196.12.1509",
        "2.16.840.1.113883.3.464.1003.196.12.1524",
        "2.16.840.1.113883.3.464.1003.196.12.1520",
        "2.16.840.1.113883.3.464.1003.196.12.1521",
        "2.16.840.1.113883.3.464.1003.196.12.1334",
        "2.16.840.1.113883.3.464.1003.196.12.1285",
        "2.16.840.1.113883.3.464.1003.196.12.1408"
      };

      /// <summary>
      /// Name is inherited from LogicEvaluator; this evaluator labels itself with the population
      /// name assigned below.
      /// </summary>
      public CMS156v10Numerator1Evaluator()
      {
        this.Name = "Population1";
      }

      public override void PatientPopulation(MeasureSubject subject,
                                             MeasureScoring calculation, 
                                             PatientRoot patient,
                                             MeasurementPeriod period,
                                             LogicResult result)
      {
        // The age test is handed to TemporalOps.StartsBeforeStart, comparing the birth time with
        // the period's low bound using a 65-year offset with the inclusive flag set.
        var A2CD_69Years_Old_or_Greater = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 65, true);
        // Any short-circuits on the first encounter that lies during the period and matches one of
        // eleven value sets or the single code; a patient with no encounters yields false.
        var A1_Outpatient_Visit = patient.EncountersPerformed.Any(e => TemporalOps.During(e, period) &&
                                                                          (e.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                           e.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility) ||
                                                                           e.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                                                                           e.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                                                                           e.ActivityCode.ValueSets.Contains(EnccounterPerformed_OphthalmologicOutpatientVisit) ||
                                                                           e.ActivityCode.ValueSets.Contains(EnccounterPerformed_HomeHealthcareServices) ||
                                                                           e.ActivityCode.ValueSets.Contains(EnccounterPerformed_AnnualWellnessVisit) ||
                                                                           e.ActivityCode.ValueSets.Contains(
                                                                               EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                                                                           e.ActivityCode.ValueSets.Contains(
                                                                               EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                                                                           e.ActivityCode.ValueSets.Contains(
                                                                               EncounterPerformed_OnlineAssessments) ||
                                                                           e.ActivityCode.ValueSets.Contains(
                                                                               EncounterPerformed_TelephoneVisits) ||
                                                                           e.ActivityCode.Code ==
                                                                               EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code));

        // Both tests must hold; if either fails, nothing is written, so the result keeps whatever
        // population value it already had.
        if (A2CD_69Years_Old_or_Greater && A1_Outpatient_Visit)
          result.SetPatientPopulation(1);
      }

      public override void DenominatorExclusion(MeasureSubject subject, 
                                                PatientRoot patient,
                                                MeasurementPeriod period, 
                                                LogicResult result)
      {
        // The palliative-care check runs only when the hospice check returns false, and either one
        // alone is enough to set the exclusion.
        if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
          result.SetDenominatorExclusion(1);
      }

      public override void Numerator(MeasureSubject subject,
                                     PatientRoot patient, 
                                     MeasurementPeriod period, 
                                     LogicResult result)
      {
        // All numerator logic lives in Numerator1, so derived evaluators can reuse the boolean
        // without touching the result.
        if (Numerator1(patient, period))
          result.SetNumerator(1);
      }


      /// <summary>
      /// Returns true as soon as one of its medication tests passes, so later and costlier tests
      /// run only when earlier ones fail. Returns false when the patient has no medication orders
      /// at all.
      /// </summary>
      protected bool Numerator1(PatientRoot patient, MeasurementPeriod period)
      {
        var G2_Two_Or_More_High_Risk_Medications = false;
        // Two orders from the single-concept high-risk list are matched when the second has the
        // same code and the first starts at least one day after it ends. The first must start
        // in the period, but the second must lie wholly within it.
        G2_Two_Or_More_High_Risk_Medications = patient.MedicationsOrdered.Any(mo => TemporalOps.StartsDuring(mo, period) &&
                                                                                    mo.ActivityCode.ValueSets.Contains(
                                                                                      MedicationOrder_ListofSingleRxNormCodeConceptsforHighRiskDrugsfortheElderly) &&
                                                                                    patient.MedicationsOrdered.Any(med => med.ActivityCode.Code == mo.ActivityCode.Code &&
                                                                                                                          TemporalOps
                                                                                                                             .StartsAfterEnd(
                                                                                                                               mo, med,
                                                                                                                               TemporalUnit.Day,
                                                                                                                               TemporalBound.Low,
                                                                                                                               1, true) &&
                                                                                                                          TemporalOps.During(
                                                                                                                            med, period) &&
                                                                                                                          med.ActivityCode.ValueSets.Contains(
                                                                                                                            MedicationOrder_ListofSingleRxNormCodeConceptsforHighRiskDrugsfortheElderly)));
        // Fallback that runs only when the single-concept pairing failed: for each listed value
        // set, it looks for two orders from that set starting in the period, one starting at least
        // 24 hours after the other ends. For example, an order ending at 08:00 on one day and
        // another starting at 09:00 the next day are 25 hours apart and match.
        if (!G2_Two_Or_More_High_Risk_Medications)
        {
          foreach (var medItem in HighRiskMeds)
          {
            // Both members of a pair come from this list, so, unlike the single-concept test, the
            // second order only needs to start during the period and not lie wholly inside it.
            List<MedicationRef> firstmeds = patient.MedicationsOrdered.Where(first => TemporalOps.StartsDuring(first, period) && first.ActivityCode.ValueSets.Contains(medItem)).ToList();
            foreach (MedicationRef first_med in firstmeds)
            {
              // Iterates over the same list as the outer loop, so every ordered pair is tried,
              // including an order paired with itself.
              foreach (MedicationRef second_med in firstmeds)
              {
                // The flag is overwritten on every comparison, so it stays true only because each
                // break fires straight after a true value; removing any break would let a later
                // failed pair reset it.
                G2_Two_Or_More_High_Risk_Medications = TemporalOps.StartsAfterEnd(first_med, second_med, TemporalUnit.Hour, TemporalBound.Low, 24, true);
                if (G2_Two_Or_More_High_Risk_Medications)
                  break;
              } 
              // Carries the inner match outward so the remaining orders of this value set are not
              // compared.
              if (G2_Two_Or_More_High_Risk_Medications)
                break;
            }

            // Stops scanning further value sets once one of them has produced a matching pair.
            if (G2_Two_Or_More_High_Risk_Medications)
              break;
          }
        }

        // Returning here skips both anti-infective tests whenever a high-risk pairing was found.
        if (G2_Two_Or_More_High_Risk_Medications)
          return true;

        // Keeps an anti-infective order lying during the period only if another such order in the
        // period ended at least one day before it starts. Under that reading the earliest order of
        // a chain is dropped: three back-to-back orders of 30, 40 and 50 days leave only the 40-
        // and 50-day orders.
        var G3_Medication_For_90_Days = patient.MedicationsOrdered.Where(m => TemporalOps.During(m, period) &&
                                                                              m.ActivityCode.ValueSets.Contains(MedicationOrder_AntiInfectivesOther) &&
                                                                              patient.MedicationsOrdered.Any(mo =>
                                                                                  TemporalOps.StartsAfterEnd(m, mo,
                                                                                      TemporalUnit.Day,
                                                                                      TemporalBound.Low, 1, true) &&
                                                                                  TemporalOps.During(mo, period) &&
                                                                                  mo.ActivityCode.ValueSets.Contains(
                                                                                      MedicationOrder_AntiInfectivesOther)));

        // Passes when the total that CumulativeMedicationDuration reports for the kept orders over
        // the period reaches 90.0; exactly 90.0 counts.
        if (G3_Medication_For_90_Days.CumulativeMedicationDuration(period) >= 90.0)
          return true;

        // Uses the same pairing filter as above but judges each kept order alone, passing when its
        // own Period.Period is at least 90.0. The object cast makes the null check a plain
        // reference comparison that ignores any == overload on the period type.
        var med_for_90_days = patient.MedicationsOrdered.Any(m => TemporalOps.During(m, period) &&
                                                                  m.ActivityCode.ValueSets.Contains(MedicationOrder_AntiInfectivesOther) &&
                                                                  patient.MedicationsOrdered.Any(mo =>
                                                                      TemporalOps.StartsAfterEnd(m, mo, TemporalUnit.Day,
                                                                          TemporalBound.Low, 1, true) &&
                                                                      TemporalOps.During(mo, period) &&
                                                                      mo.ActivityCode.ValueSets.Contains(
                                                                          MedicationOrder_AntiInfectivesOther)) &&
                                                                  (object)m.Period != null && m.Period.Period >= 90.0);

        // Reached only when the cumulative total fell short, so a single long order can still
        // satisfy the numerator.
        if (med_for_90_days)
          return true;

        // None of the four tests matched, so Numerator leaves the result unset.
        return false;
      }
    }
}
