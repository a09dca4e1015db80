/*
 * Computes one population of a proportion measure in which every count it sets is 1 for a
 * qualifying patient. PatientPopulation checks the birth date against a 3-year and a 17-year bound
 * and requires at least one encounter in the period from the listed value sets. Strata are chosen
 * from the birth date alone. DenominatorExclusion and Numerator use only patient data and the
 * period, so the two subclasses reuse this class and override only Numerator.
 */
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

public class CMS155v12Numerator1Evaluator : LogicEvaluator
{
    public const string Diagnosis_Pregnancy = "2.16.840.1.113883.3.526.3.378";
    public const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
    public const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    public const string EncounterPerformed_EstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
    public const string EncounterPerformed_PreventiveCareServices_GroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
    public const string EncounterPerformed_PreventiveCareServices_IndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
    public const string EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
    public const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    public const string PhysicalExamFinding_BMIPercentile = "2.16.840.1.113883.3.464.1003.121.12.1012";
    public const string PhysicalExamFinding_Height = "2.16.840.1.113883.3.464.1003.121.12.1014";
    public const string PhysicalExamFinding_Weight = "2.16.840.1.113883.3.464.1003.121.12.1015";
    public const string InterventionPerformed_CounselingNutrition = "2.16.840.1.113883.3.464.1003.195.12.1003";
    public const string InterventionPerformed_CounselingPhysicalActivity = "2.16.840.1.113883.3.464.1003.118.12.1035";
    public const string Stratum1 = "Stratum 1";
    public const string Stratum2 = "Stratum 2";
    public const string OutpatientVisits = "OutpatientVisits";

    /// <summary>
    /// Names this logic Population1 and registers its two strata. Subclasses call this constructor
    /// and then set their own Name.
    /// </summary>
    public CMS155v12Numerator1Evaluator()
    {
        Name = "Population1";
        AddStratum(Stratum1);
        AddStratum(Stratum2);
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Initial population
        var initialPopulationEncounters = patient.EncountersPerformed
                .Where(enc =>
                        enc.During(period) &&
                        (
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_IndividualCounseling) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCare_InitialOfficeVisit0to17) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EstablishedOfficeVisit0to17) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_GroupCounseling) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                            enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                        )
                ).ToList();

        // Age is checked with StartsBeforeEnd against the period, using a 3-year Low bound and a
        // 17-year High bound. Encounters are not part of ipop1 here; they are checked separately
        // below.
        var ipop1 = patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 3, true) && patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 17, true);

        if (ipop1 && initialPopulationEncounters.Any())
        {
            result.Encounters.Add(OutpatientVisits, initialPopulationEncounters);
            // The count is 1 however many encounters matched.
            result.SetPatientPopulation(1);
        }

        // Calculate for stratum 1
        var stratum1 = patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 3, true) && patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 12, false);
        // Strata depend only on ipop1, which here is the birth check alone, so a patient in the
        // age range with no qualifying encounter still gets a stratum flag. The 12-year High check
        // passes false, while the 12-year Low check of stratum 2 passes true.
        if (ipop1 && stratum1)
        {
            result.SetStratum(Stratum1);
        }

        // Calculate for stratum 2 outpatient visits
        var stratum2 = patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.Low, 12, true) && patient.Birth.StartsBeforeEnd(period, TemporalUnit.Year, TemporalBound.High, 17, true);
        if (ipop1 && stratum2)
        {
            result.SetStratum(Stratum2);
        }
    }

    /// <summary>
    /// Excludes the whole patient when a pregnancy diagnosis overlaps the period or
    /// HasHospice(period) is true. It reads nothing that PatientPopulation stored.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var denominatorExceptions = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Pregnancy) && pa.Overlaps(period)) ||
        patient.HasHospice(period);

        if (denominatorExceptions)
        {
            result.SetDenominatorExclusion(1);
        }
    }

    /// <summary>
    /// Each of the three value sets is tested on its own, so the findings may come from different
    /// exams, as long as each one lies in the period. Height and weight with no BMI percentile
    /// leave the numerator unset.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // A BMI percentile, a height and a weight finding are each needed. A finding without a
        // coded or numeric result does not count, even if the exam itself was recorded.
        if (new[] { PhysicalExamFinding_BMIPercentile, PhysicalExamFinding_Height, PhysicalExamFinding_Weight }.All(finding =>
            patient.PhysicalExamsPerformed.Any(pef => pef.During(period) &&
                                 pef.ActivityCode.ValueSets.Contains(finding) &&
                                 (pef.Result != null && (pef.Result.Code != null || pef .Result.Value != null))))
        )
        {
            result.SetNumerator(1);
        }
    }
}
