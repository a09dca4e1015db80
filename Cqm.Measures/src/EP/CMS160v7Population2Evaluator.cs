/*
 * Decides, for one patient, whether they belong to a depression-measure population whose window
 * runs from four to eight months after the measurement period starts. PatientPopulation picks
 * office-visit encounters that overlap a depression or dysthymia diagnosis, end inside both the
 * period and that window, and pass a 12-year birth check. It stores them in result.Encounters
 * under a shared key and assigns strata. DenominatorExclusion reads that stored list back, so it
 * must run after PatientPopulation on the same result. Numerator looks for a coded assessment with
 * a non-empty result inside the same window.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;
using System;

namespace Cqm.Measures.EP;

public class CMS160v7Population2Evaluator : LogicEvaluator
{
    /// <summary>
    /// Registers both stratum names that PatientPopulation may later set on the result.
    /// </summary>
    public CMS160v7Population2Evaluator()
    {
        Name = "Population2";
        AddStratum(Stratum1);
        AddStratum(Stratum2);
    }

    public override void PatientPopulation(
        MeasureSubject subject,
        MeasureScoring calculation,
        PatientRoot patient,
        MeasurementPeriod period,
        LogicResult result)
    {
        // The window is derived from the period start: for a period beginning 1 January it runs
        // from 1 May (Low plus 4 months) to 1 September (Low plus 8 months). The same construction
        // is repeated in DenominatorExclusion and Numerator, so all three must change together.
        // The null-forgiving operator assumes the period always has a Low date.
        var MayToAugustMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low!.AddMonths(4),
                High = period.EffectiveTime.Low!.AddMonths(8)
            }
        };
        // ToList fixes this list once, so the Any inside the encounter filter scans it rather than
        // re-running the diagnosis query for every encounter.
        var depression = patient.Diagnosis
            .Where(diag => diag.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressionIncludingRemission) || diag.ActivityCode.ValueSets.Contains(Diagnosis_Dysthymia))
            .ToList();
        // An encounter qualifies only if every condition holds: its code is in the office-visit
        // value set, it overlaps at least one depression diagnosis, the 12-year check against
        // birth passes, and it ends within both the full period and the May-to-August window.
        var depressionEncounters = patient.EncountersPerformed
            .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ContactorOfficeVisit) &&
            depression.Any(dep => enc.Overlaps(dep)) &&
            TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 12, true) &&
            enc.EndsDuring(period) && 
            enc.EndsDuring(MayToAugustMeasurementPeriod)
            )
            .ToList();
        // The list is stored and the population set only when at least one encounter qualified;
        // with none, no entry is added under DepressionEncounterMayToAugust.
        if (depressionEncounters.Count > 0)
        {
            result.Encounters.Add(DepressionEncounterMayToAugust, depressionEncounters);
            result.SetPatientPopulation(1);
        }

        // Strata are tested per encounter and independently rather than as else-if, so both may be
        // set if different encounters pass each test. Stratum 1 adds an 18-year check at the high
        // bound, with the final flag false, to the 12-year check.
        if (depressionEncounters.Any(dep => TemporalOps.StartsBeforeStart(patient.Birth, dep, TemporalUnit.Year, TemporalBound.Low, 12, true) && TemporalOps.StartsBeforeStart(patient.Birth, dep, TemporalUnit.Year, TemporalBound.High, 18, false)))
        {
            result.SetStratum(CMS160v7Population2Evaluator.Stratum1);
        }

        if (depressionEncounters.Any(dep => TemporalOps.StartsBeforeStart(patient.Birth, dep, TemporalUnit.Year, TemporalBound.Low, 18, true)))
        {
            result.SetStratum(CMS160v7Population2Evaluator.Stratum2);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var MayToAugustMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low!.AddMonths(4),
                High = period.EffectiveTime.Low!.AddMonths(8)
            }
        };
        // The palliative-care order is tested with StartsBeforeEnd against the window, while the
        // two encounter types below only need to overlap it.
        var hospiceIntervention = patient.InterventionOrders.Any(ip => ip.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.InterventionOrder_PalliativeCare) && ip.StartsBeforeEnd(MayToAugustMeasurementPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));
        var palliative = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.EncounterPerformed_Palliativecareencounter) && ip.Overlaps(MayToAugustMeasurementPeriod));
        var lTC = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.EncounterPerformed_CareServicesinLongTermResidentialFacility) && ip.Overlaps(MayToAugustMeasurementPeriod));
        // A death record counts only if it starts inside the window.
        var expired = patient.PatientCharacteristicExpired.Any(pce => pce.StartsDuring(MayToAugustMeasurementPeriod));
        // Reads back the list PatientPopulation stored; that entry exists only when at least one
        // encounter qualified, so this method relies on being called after PatientPopulation.
        var depressionEncounter = result.Encounters[CMS160v7Population2Evaluator.DepressionEncounterMayToAugust];
        // Any of these four diagnosis value sets excludes the patient only when the diagnosis
        // overlaps one of the stored qualifying encounters, not merely when it appears anywhere in
        // the record.
        var dementiaDiagnosis = patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.Diagnosis_BipolarDisorder) ||
                            d.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.Diagnosis_PersonalityDisorder) ||
                            d.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.Diagnosis_SchizophreniaorPsychoticDisorder) ||
                            d.ActivityCode.ValueSets.Contains(CMS160v7Population2Evaluator.Diagnosis_PervasiveDevelopmentalDisorder)) &&
                           depressionEncounter.Any(enc => d.Overlaps(enc)));
        // One true flag is enough to set the exclusion.
        if ((hospiceIntervention | palliative | lTC | expired | dementiaDiagnosis))
        {
            result.SetDenominatorExclusion(1);
        }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var MayToAugustMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low!.AddMonths(4),
                High = period.EffectiveTime.Low!.AddMonths(8)
            }
        };
        // The assessment is matched on its exact code rather than a value set, must fall within
        // the window, and must carry a result whose Value is neither null nor empty, so an
        // assessment recorded without a result does not count.
        var response = patient.AssessmentPerformed.Any(ap =>
            ap.ActivityCode.Code == CMS160v7Population2Evaluator.AssessmentPerformed_PatientHealthQuestionnaire9itemtotascoreReportedCode &&
            ap.During(MayToAugustMeasurementPeriod) &&
            ap.Result != null && !string.IsNullOrEmpty(ap.Result!.Value));
        if (response)
        {
            result.SetNumerator(1);
        }
    }

    /// <summary>
    /// Value-set identifiers, matched against ActivityCode.ValueSets in the filters above.
    /// </summary>
    private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
    private const string Diagnosis_Dysthymia = "2.16.840.1.113883.3.67.1.101.1.254";
    private const string Diagnosis_MajorDepressionIncludingRemission = "2.16.840.1.113883.3.67.1.101.3.2444";
    private const string Diagnosis_PersonalityDisorder = "2.16.840.1.113883.3.67.1.101.1.246";
    private const string Diagnosis_PervasiveDevelopmentalDisorder = "2.16.840.1.113883.3.464.1003.105.12.1152";
    private const string Diagnosis_SchizophreniaorPsychoticDisorder = "2.16.840.1.113883.3.464.1003.105.12.1104";
    private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
    private const string EncounterPerformed_ContactorOfficeVisit = "2.16.840.1.113762.1.4.1080.5";
    private const string EncounterPerformed_Palliativecareencounter = "2.16.840.1.113883.3.600.1.1575";
    private const string InterventionOrder_PalliativeCare = "2.16.840.1.113883.3.600.1.1579";
    /// <summary>
    /// Compared directly with ActivityCode.Code, unlike the value-set identifiers.
    /// </summary>
    private const string AssessmentPerformed_PatientHealthQuestionnaire9itemtotascoreReportedCode = "44261-6";
    /// <summary>
    /// Key shared by PatientPopulation, which writes the encounter list, and DenominatorExclusion,
    /// which reads it.
    /// </summary>
    private const string DepressionEncounterMayToAugust = "Depression Encounter in May through August";

    /// <summary>
    /// Names passed to AddStratum in the constructor and to SetStratum in PatientPopulation.
    /// </summary>
    public const string Stratum1 = "Stratum 1";
    public const string Stratum2 = "Stratum 2";
}
