/*
 * Decides, for one patient, whether they belong to a depression-measure population whose window
 * covers the first four months of the measurement period. PatientPopulation keeps office-visit
 * encounters that overlap a depression or dysthymia diagnosis, end inside both the period and that
 * window, and pass a 12-year birth check. It saves them in result.Encounters under a shared key
 * and sets strata. DenominatorExclusion depends on that saved list, so it must follow
 * PatientPopulation on the same result. Numerator checks for a coded assessment with a non-empty
 * result inside the window.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;
using System;

namespace Cqm.Measures.EP;

public class CMS160v7Population3Evaluator : LogicEvaluator
{
    /// <summary>
    /// Registers both stratum names that PatientPopulation may later set on the result.
    /// </summary>
    public CMS160v7Population3Evaluator()
    {
        Name = "Population3";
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
        // The window starts at the period's own Low and ends Low plus 4 months; a period beginning
        // 1 January gives 1 January to 1 May. DenominatorExclusion and Numerator build the
        // identical window, so edits must be mirrored there. The null-forgiving operator assumes
        // Low is always present.
        var JanuaryToAprilMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low,
                High = period.EffectiveTime.Low!.AddMonths(4)
            }
        };
        // ToList fixes this list once, so the encounter filter's Any scans it rather than
        // re-evaluating the diagnosis query for each encounter.
        var depression = patient.Diagnosis
            .Where(diag => diag.ActivityCode.ValueSets.Contains(Diagnosis_MajorDepressionIncludingRemission) || diag.ActivityCode.ValueSets.Contains(Diagnosis_Dysthymia))
            .ToList();
        // All conditions must hold: office-visit value set, overlap with at least one depression
        // diagnosis, the 12-year birth check, and an end inside both the full period and the
        // January-to-April window.
        var depressionEncounters = patient.EncountersPerformed
            .Where(enc => enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ContactorOfficeVisit) &&
            depression.Any(dep => enc.Overlaps(dep)) &&
            TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 12, true) &&
            enc.EndsDuring(period) && 
            enc.EndsDuring(JanuaryToAprilMeasurementPeriod)
            )
            .ToList();
        // Nothing is stored under DepressionEncounterJanuaryToApril, and the population is not
        // set, when no encounter qualified.
        if (depressionEncounters.Count > 0)
        {
            result.Encounters.Add(DepressionEncounterJanuaryToApril, depressionEncounters);
            result.SetPatientPopulation(1);
        }

        // The two stratum tests are separate ifs over all qualifying encounters, so both strata
        // may be set if different encounters pass each. Stratum 1 pairs the 12-year check with an
        // 18-year check at the high bound with the final flag false.
        if (depressionEncounters.Any(dep => TemporalOps.StartsBeforeStart(patient.Birth, dep, TemporalUnit.Year, TemporalBound.Low, 12, true) && TemporalOps.StartsBeforeStart(patient.Birth, dep, TemporalUnit.Year, TemporalBound.High, 18, false)))
        {
            result.SetStratum(CMS160v7Population3Evaluator.Stratum1);
        }

        if (depressionEncounters.Any(dep => TemporalOps.StartsBeforeStart(patient.Birth, dep, TemporalUnit.Year, TemporalBound.Low, 18, true)))
        {
            result.SetStratum(CMS160v7Population3Evaluator.Stratum2);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var JanuaryToAprilMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low,
                High = period.EffectiveTime.Low!.AddMonths(4)
            }
        };
        // The palliative-care order uses StartsBeforeEnd against the window, whereas the encounter
        // checks below need only overlap it.
        var hospiceIntervention = patient.InterventionOrders.Any(ip => ip.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.InterventionOrder_PalliativeCare) && ip.StartsBeforeEnd(JanuaryToAprilMeasurementPeriod, TemporalUnit.Minute, TemporalBound.Low, 0, false));
        var palliative = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.EncounterPerformed_Palliativecareencounter) && ip.Overlaps(JanuaryToAprilMeasurementPeriod));
        var lTC = patient.EncountersPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.EncounterPerformed_CareServicesinLongTermResidentialFacility) && ip.Overlaps(JanuaryToAprilMeasurementPeriod));
        // A death record excludes the patient only if it starts within the window.
        var expired = patient.PatientCharacteristicExpired.Any(pce => pce.StartsDuring(JanuaryToAprilMeasurementPeriod));
        // Depends on the list saved by PatientPopulation; that entry is present only when at least
        // one encounter qualified, so this method relies on being called after PatientPopulation.
        var depressionEncounter = result.Encounters[CMS160v7Population3Evaluator.DepressionEncounterJanuaryToApril];
        // Each of these diagnosis value sets excludes the patient only when the diagnosis overlaps
        // a stored qualifying encounter.
        var dementiaDiagnosis = patient.Diagnosis.Any(d => (d.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.Diagnosis_BipolarDisorder) ||
                            d.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.Diagnosis_PersonalityDisorder) ||
                            d.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.Diagnosis_SchizophreniaorPsychoticDisorder) ||
                            d.ActivityCode.ValueSets.Contains(CMS160v7Population3Evaluator.Diagnosis_PervasiveDevelopmentalDisorder)) &&
                           depressionEncounter.Any(enc => d.Overlaps(enc)));
        // Any single true flag sets the exclusion.
        if ((hospiceIntervention | palliative | lTC | expired | dementiaDiagnosis))
        {
            result.SetDenominatorExclusion(1);
        }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var JanuaryToAprilMeasurementPeriod = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period.EffectiveTime.Low,
                High = period.EffectiveTime.Low!.AddMonths(4)
            }
        };
        // Requires the exact assessment code, timing within the window, and a result whose Value
        // is neither null nor empty; an assessment without a recorded result does not satisfy the
        // numerator.
        var response = patient.AssessmentPerformed.Any(ap =>
            ap.ActivityCode.Code == CMS160v7Population3Evaluator.AssessmentPerformed_PatientHealthQuestionnaire9itemtotascoreReportedCode &&
            ap.During(JanuaryToAprilMeasurementPeriod) &&
            ap.Result != null && !string.IsNullOrEmpty(ap.Result!.Value));
        if (response)
        {
            result.SetNumerator(1);
        }
    }

    /// <summary>
    /// Value-set identifiers, checked against ActivityCode.ValueSets.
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
    /// Compared with ActivityCode.Code directly rather than through value sets.
    /// </summary>
    private const string AssessmentPerformed_PatientHealthQuestionnaire9itemtotascoreReportedCode = "44261-6";
    /// <summary>
    /// Key written by PatientPopulation and read by DenominatorExclusion.
    /// </summary>
    private const string DepressionEncounterJanuaryToApril = "Depression Encounter in January through April";

    /// <summary>
    /// Names registered by the constructor and set by PatientPopulation.
    /// </summary>
    public const string Stratum1 = "Stratum 1";
    public const string Stratum2 = "Stratum 2";
}
