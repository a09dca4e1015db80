/*
 * Decides, for one patient and measurement period, whether the patient enters the population, is
 * excluded or excepted from the denominator, or meets the numerator of a BMI check with follow-up.
 * PatientPopulation collects the qualifying encounters and stores them in result.Encounters under
 * a public key. DenominatorExclusion, DenominatorException and Numerator read that list back by
 * the same key, so PatientPopulation must run first on the same LogicResult. Numerator tries
 * overweight follow-up, then underweight follow-up, then a normal most recent BMI, and stops at
 * the first match.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS69v11Population1Evaluator : LogicEvaluator
{
    public CMS69v11Population1Evaluator() => Name = "Population1";
    /// <summary>
    /// Value-set identifiers, tested with ValueSets.Contains on activity or reason codes. Several
    /// constants share an identifier: the HospiceCareAmbulatory, PalliativeOrHospiceCare,
    /// AboveNormalFollowup and BelowNormalFollowup order/performed pairs, and the Reason_ and
    /// Diagnosis_ weight sets. Either name of a pair selects the same set.
    /// </summary>
    private const string Diagnosis_PregnancyOrOtherRelatedDiagnoses = "2.16.840.1.113883.3.600.1.1623";
    private const string Diagnosis_OverweightOrObese = "2.16.840.1.113762.1.4.1047.502";
    private const string Diagnosis_Underweight = "2.16.840.1.113883.3.526.3.1563";
    private const string EncounterPerformed_EncounterToEvaluateBMI = "2.16.840.1.113883.3.600.1.1751";
    private const string EncounterPerformed_EncounterForPalliativeCare = "Z51.5";
    private const string InterventionOrder_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
    private const string InterventionOrder_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
    private const string InterventionOrder_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
    private const string InterventionOrder_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
    private const string InterventionOrder_ReferralsWeightAssessment = "2.16.840.1.113883.3.600.1.1527";
    private const string InterventionPerformed_HospiceCareAmbulatory = "2.16.840.1.113883.3.526.3.1584";
    private const string InterventionPerformed_PalliativeOrHospiceCare = "2.16.840.1.113883.3.600.1.1579";
    private const string InterventionPerformed_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
    private const string InterventionPerformed_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
    private const string MedicationOrder_AboveNormalMedications = "2.16.840.1.113883.3.526.3.1561";
    private const string MedicationOrder_BelowNormalMedications = "2.16.840.1.113883.3.526.3.1562";
    private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
    private const string PatientDeclined = "2.16.840.1.113883.3.526.3.1582";
    private const string Reason_Overweight = "2.16.840.1.113762.1.4.1047.502";
    private const string Reason_Underweight = "2.16.840.1.113883.3.526.3.1563";
    /// <summary>
    /// Compared with ActivityCode.Code directly rather than through ValueSets, so an exam only
    /// counts when its own code equals this string exactly.
    /// </summary>
    private const string PhysicalExamPerformed_BodyMassIndexRatio_Code = "39156-5";
    /// <summary>
    /// Dictionary key that links PatientPopulation, which writes the encounter list, to the later
    /// methods that read it. Because it is public, other code can look up the same list.
    /// </summary>
    public const string OccurrenceAofEncounterPerformedBMIEncounterCodeSet = "Occurrence A of Encounter, Performed: BMI Encounter Code Set";
    public override void PatientPopulation(
      MeasureSubject subject,
      MeasureScoring calculation,
      PatientRoot patient,
      MeasurementPeriod period,
      LogicResult result)
    {
      // An encounter qualifies when it is not virtual, lies during the period, carries a code in
      // the BMI encounter value set, and passes the birth-relative StartsBeforeStart check with an
      // 18-year offset. ToList runs the query once, so the stored list is fixed.
      var list = patient.EncountersPerformed.Where(enc => !enc.Virtual && TemporalOps.During(enc, period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterToEvaluateBMI) && TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, true)).ToList<EncounterRef>();
      // With no qualifying encounter, the patient is left outside the population and nothing is
      // stored under the key.
      if (!list.Any())
        return;
      result.Encounters.Add(OccurrenceAofEncounterPerformedBMIEncounterCodeSet, list);
      result.SetPatientPopulation(1U);
    }

    public override void DenominatorExclusion(
      MeasureSubject subject,
      PatientRoot patient,
      MeasurementPeriod period,
      LogicResult result)
    {
      List<EncounterRef> encounterRefList = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];
      // Excluded when hospice or palliative care falls in the period, or when any
      // pregnancy-related diagnosis overlaps the period. The non-short-circuit | means the
      // diagnosis scan runs even when the first operand is already true.
      if (((patient.HasHospice(period) || patient.PalliativeCareInPeriod(period)) | patient.Diagnosis.Any(enc => enc.ActivityCode.ValueSets.Contains(Diagnosis_PregnancyOrOtherRelatedDiagnoses) && TemporalOps.Overlaps(enc, period))))
        result.SetDenominatorExclusion(1U);
    }

    public override void DenominatorException(
      MeasureSubject subject,
      PatientRoot patient,
      MeasurementPeriod period,
      LogicResult result)
    {
      List<EncounterRef> occurrenceAofEncounterBmi = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];
      var flag1 = occurrenceAofEncounterBmi.Any(oeb =>
      {
        if (!patient.InterventionOrdersRefusals.Any(ior => TemporalOps.StartsSameDay(ior, oeb) && ior.Negation && (ior.NegationReason != null && ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason)) && (ior.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) || ior.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment) || ior.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup))) && !patient.InterventionPerformedRefusals.Any(ior => TemporalOps.StartsSameDay(ior, oeb) && ior.Negation && (ior.NegationReason != null && ior.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason)) && (ior.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) || ior.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup))))
          return patient.MedicationsOrdered.Any(ior => TemporalOps.StartsSameDay(ior, oeb) && ((ResultActivityRef) ior).Negation && (((ResultActivityRef) ior).NegationReason != null && ((ResultActivityRef) ior).NegationReason.ReasonCode.ValueSets.Contains(MedicalReason)) && (ior.ActivityCode.ValueSets.Contains(MedicationOrder_AboveNormalMedications) || ior.ActivityCode.ValueSets.Contains(MedicationOrder_BelowNormalMedications)));
        return true;
      });
      var flag2 = patient.PhysicalExamsPerformed.Any(pep =>
      {
        // A BMI exam counts here only if it is negated, has a reason code, that reason is in the
        // medical-reason or patient-declined set, and its code equals the BMI code. For example, a
        // negated BMI exam declined by the patient passes, while the same exam negated for any
        // other reason returns false.
        if (!((ResultActivityRef) pep).Negation || ((ResultActivityRef) pep).NegationReason == null || ((ResultActivityRef) pep).NegationReason.ReasonCode == null || ((((ResultActivityRef) pep).NegationReason.ReasonCode.ValueSets.Contains(MedicalReason) ? 0 : (!((ResultActivityRef) pep).NegationReason.ReasonCode.ValueSets.Contains(PatientDeclined) ? 1 : 0)) != 0 || pep.ActivityCode.Code != PhysicalExamPerformed_BodyMassIndexRatio_Code))
          return false;
        // The exam must also start on the same day as at least one population encounter.
        return occurrenceAofEncounterBmi.Any(oeb => TemporalOps.StartsSameDay(pep, oeb));
      });
      // Either flag alone is enough to mark the exception.
      if ((flag1 ? 1 : (flag2 ? 1 : 0)) == 0)
        return;
      result.SetDenominatorException(1U);
    }
    public override void Numerator(
      MeasureSubject subject,
      PatientRoot patient,
      MeasurementPeriod period,
      LogicResult result)
    {
      // Check if any physical exam shows overweight (BMI >= 25)
      var overweightDocumented = patient.PhysicalExamsPerformed.Any(pef =>
        pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
        TemporalOps.During(pef, period) &&
        ((ResultActivityRef)pef).Result != null &&
        !string.IsNullOrEmpty(((ResultActivityRef)pef).Result!.Value) &&
        ((ResultActivityRef)pef).Result!.Value.ToDouble() >= 25.0);

      // Overweight follow-up by a performed intervention. It must start during the period, be in
      // the above-normal follow-up set, and be tied to overweight either through its negation
      // reason or through an overweight diagnosis that starts before it (zero-minute offset) or on
      // the same day. For example, a BMI result of "27" (27 ≥ 25) plus a follow-up on the day of
      // the diagnosis sets the numerator.
      if (overweightDocumented && patient.InterventionPerformed.Any(io =>
            TemporalOps.StartsDuring(io, period) &&
            io.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) &&
            (io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Diagnosis_OverweightOrObese) ||
             patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_OverweightOrObese) &&
                 (TemporalOps.StartsBeforeStart(d, io, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                  TemporalOps.StartsSameDay(d, io))))))
      {
        result.SetNumerator(1u);
        return;
      }

      // Like the performed check above, orders and the medication check below require an
      // overweight BMI result.
      if (overweightDocumented && patient.InterventionOrders.Any(io =>
            TemporalOps.StartsDuring(io, period) &&
            (io.ActivityCode.ValueSets.Contains(InterventionOrder_AboveNormalFollowup) ||
             io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment)) &&
            (io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Diagnosis_OverweightOrObese) ||
             patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_OverweightOrObese) &&
                 (TemporalOps.StartsBeforeStart(d, io, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                  TemporalOps.StartsSameDay(d, io))))))
      {
        result.SetNumerator(1u);
        return;
      }

      // The medication order itself must not be negated and must be in the above-normal medication
      // set, with the same overweight link as the intervention checks.
      if (overweightDocumented && patient.MedicationsOrdered.Any(mo =>
            TemporalOps.StartsDuring(mo, period) &&
            !((ResultActivityRef)mo).Negation &&
            mo.ActivityCode.ValueSets.Contains(MedicationOrder_AboveNormalMedications) &&
            (((ResultActivityRef)mo).NegationReason != null && ((ResultActivityRef)mo).NegationReason!.ReasonCode.ValueSets.Contains(Diagnosis_OverweightOrObese) ||
             patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_OverweightOrObese) &&
                 (TemporalOps.StartsBeforeStart(d, mo, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                  TemporalOps.StartsSameDay(d, mo))))))
      {
        result.SetNumerator(1u);
        return;
      }

      // Now check for underweight
      var underweightDocumented = patient.PhysicalExamsPerformed.Any(pef =>
        pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
        TemporalOps.During(pef, period) &&
        ((ResultActivityRef)pef).Result != null &&
        !string.IsNullOrEmpty(((ResultActivityRef)pef).Result!.Value) &&
        ((ResultActivityRef)pef).Result!.Value.ToDouble() < 18.5);

      // Underweight uses BMI < 18.5 on any in-period BMI exam, so 17.9 qualifies and 18.5 does
      // not. The three checks mirror the overweight ones, using the below-normal sets and the
      // underweight diagnosis set. Both flags test any exam, so a patient with readings on both
      // sides reaches these checks once the overweight ones fail.
      if (underweightDocumented && patient.InterventionPerformed.Any(io =>
            TemporalOps.StartsDuring(io, period) &&
            io.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup) &&
            (io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Diagnosis_Underweight) ||
             patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_Underweight) &&
                 (TemporalOps.StartsBeforeStart(d, io, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                  TemporalOps.StartsSameDay(d, io))))))
      {
        result.SetNumerator(1u);
        return;
      }

      // Orders, unlike performed interventions, also accept the weight-assessment referral set.
      if (underweightDocumented && patient.InterventionOrders.Any(io =>
            TemporalOps.StartsDuring(io, period) &&
            (io.ActivityCode.ValueSets.Contains(InterventionOrder_BelowNormalFollowup) ||
             io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralsWeightAssessment)) &&
            (io.NegationReason != null && io.NegationReason.ReasonCode.ValueSets.Contains(Diagnosis_Underweight) ||
             patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_Underweight) &&
                 (TemporalOps.StartsBeforeStart(d, io, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                  TemporalOps.StartsSameDay(d, io))))))
      {
        result.SetNumerator(1u);
        return;
      }

      if (underweightDocumented && patient.MedicationsOrdered.Any(mo =>
            TemporalOps.StartsDuring(mo, period) &&
            !((ResultActivityRef)mo).Negation &&
            mo.ActivityCode.ValueSets.Contains(MedicationOrder_BelowNormalMedications) &&
            (((ResultActivityRef)mo).NegationReason != null && ((ResultActivityRef)mo).NegationReason!.ReasonCode.ValueSets.Contains(Diagnosis_Underweight) ||
             patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_Underweight) &&
                 (TemporalOps.StartsBeforeStart(d, mo, TemporalUnit.Minute, TemporalBound.Low, 0) ||
                  TemporalOps.StartsSameDay(d, mo))))))
      {
        result.SetNumerator(1u);
        return;
      }

      List<EncounterRef> encounterRefList = result.Encounters[OccurrenceAofEncounterPerformedBMIEncounterCodeSet];

      // Among in-period BMI exams with a non-empty result, only the one that MostRecent picks by
      // EffectiveTime.Low is judged. An earlier normal reading therefore cannot count in place of
      // a later abnormal one.
      var physicalExamPerformedRef = patient.PhysicalExamsPerformed
          .Where(pef => pef.ActivityCode.Code == PhysicalExamPerformed_BodyMassIndexRatio_Code &&
              TemporalOps.During(pef, period) &&
              ((ResultActivityRef)pef).Result != null &&
              !string.IsNullOrEmpty(((ResultActivityRef)pef).Result!.Value))
          .MostRecent(ob => ob.EffectiveTime.Low);

      // The value is trimmed and parsed with NumberStyles.Float and the invariant culture. Null or
      // text such as "22,4" makes TryParse false, and no numerator is set. The range is half-open:
      // " 22.0 " trims to 22.0 and passes, 18.5 passes, and 25.0 fails.
      if (physicalExamPerformedRef != null && double.TryParse(physicalExamPerformedRef.Result?.Value?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double result1) && result1 < 25.0 && result1 >= 18.5)
        result.SetNumerator(1U);
    }
}
