/*
 * Decides, for one patient and one measurement period, whether the patient enters the population,
 * is excluded from the denominator and meets the numerator, setting each one on the LogicResult
 * with the value 1. The population check needs a Birth test with a 65-year offset against the
 * period start and at least one in-period encounter from a listed value set or code. The
 * denominator exclusion comes from hospice or palliative care in the period. The numerator
 * combines three helpers: Numerator2 finds repeat antipsychotic or benzodiazepine orders,
 * NumeratorExclusion2 excuses those through diagnoses, and Numerator1 finds repeat orders within
 * the high-risk value sets or long anti-infective use. The helpers read the patient's lists and
 * the HighRiskMeds field and keep nothing between calls.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

public class CMS156v10Numerator3Evaluator : LogicEvaluator
{
    /// <summary>
    /// The methods below compare these same strings as inline literals rather than through the
    /// constants, so a changed OID must be edited in both places to stay in step.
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

    private const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";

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
    /// Each entry is a value-set OID that Numerator1 checks on its own, pairing only orders that
    /// belong to that one set. Adding an entry widens the search. The order of the entries does not
    /// change the boolean result.
    /// </summary>
    public List<string> HighRiskMeds = new List<string>
    {
        "2.16.840.1.113883.3.464.1003.196.12.1373", "2.16.840.1.113883.3.464.1003.196.12.1273", "2.16.840.1.113883.3.464.1003.196.12.1274", "2.16.840.1.113883.3.464.1003.196.12.1361", "2.16.840.1.113883.3.464.1003.196.12.1427", "2.16.840.1.113883.3.464.1003.196.12.1402", "2.16.840.1.113883.3.464.1003.196.12.1514", "2.16.840.1.113883.3.464.1003.196.12.1306", "2.16.840.1.113883.3.464.1003.196.12.1369", "2.16.840.1.113883.3.464.1003.196.12.1352",
        "2.16.840.1.113883.3.464.1003.196.12.1303", "2.16.840.1.113883.3.464.1003.196.12.1362", "2.16.840.1.113883.3.464.1003.196.12.1308", "2.16.840.1.113883.3.464.1003.196.12.1336", "2.16.840.1.113883.3.464.1003.196.12.1357", "2.16.840.1.113883.3.464.1003.196.12.1372", "2.16.840.1.113883.3.464.1003.196.12.1277", "2.16.840.1.113883.3.464.1003.196.12.1354", "2.16.840.1.113883.3.464.1003.196.12.1278", "2.16.840.1.113883.3.464.1003.196.12.1375",
        "2.16.840.1.113883.3.464.1003.196.12.1300", "2.16.840.1.113883.3.464.1003.196.12.1279", "2.16.840.1.113883.3.464.1003.196.12.1500", "2.16.840.1.113883.3.464.1003.196.12.1293", "2.16.840.1.113883.3.464.1003.196.12.1349", "2.16.840.1.113883.3.464.1003.196.12.1311", "2.16.840.1.113883.3.464.1003.196.12.1515", "2.16.840.1.113883.3.464.1003.196.12.1419", "2.16.840.1.113883.3.464.1003.196.12.1365", "2.16.840.1.113883.3.464.1003.196.12.1319",
        "2.16.840.1.113883.3.464.1003.196.12.1368", "2.16.840.1.113883.3.464.1003.196.12.1341", "2.16.840.1.113883.3.464.1003.196.12.1374", "2.16.840.1.113883.3.464.1003.196.12.1501", "2.16.840.1.113883.3.464.1003.196.12.1359", "2.16.840.1.113883.3.464.1003.196.12.1366", "2.16.840.1.113883.3.464.1003.196.12.1422", "2.16.840.1.113883.3.464.1003.196.12.1364", "2.16.840.1.113883.3.464.1003.196.12.1506", "2.16.840.1.113883.3.464.1003.196.12.1342",
        "2.16.840.1.113883.3.464.1003.196.12.1351", "2.16.840.1.113883.3.464.1003.196.12.1284", "2.16.840.1.113883.3.464.1003.196.12.1358", "2.16.840.1.113883.3.464.1003.196.12.1370", "2.16.840.1.113883.3.464.1003.196.12.1525", "2.16.840.1.113883.3.464.1003.196.12.1331", "2.16.840.1.113883.3.464.1003.196.12.1353", "2.16.840.1.113883.3.464.1003.196.12.1480", "2.16.840.1.113883.3.464.1003.196.12.1507", "2.16.840.1.113883.3.464.1003.196.12.1302",
        "2.16.840.1.113883.3.464.1003.196.12.1508", "2.16.840.1.113883.3.464.1003.196.12.1518", "2.16.840.1.113883.3.464.1003.196.12.1348", "2.16.840.1.113883.3.464.1003.196.12.1367", "2.16.840.1.113883.3.464.1003.196.12.1519", "2.16.840.1.113883.3.464.1003.196.12.1509", "2.16.840.1.113883.3.464.1003.196.12.1524", "2.16.840.1.113883.3.464.1003.196.12.1520", "2.16.840.1.113883.3.464.1003.196.12.1521", "2.16.840.1.113883.3.464.1003.196.12.1334",
        "2.16.840.1.113883.3.464.1003.196.12.1285", "2.16.840.1.113883.3.464.1003.196.12.1408"
    };

    public CMS156v10Numerator3Evaluator()
    {
        Name = "Population3";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Birth is tested against the period start with a 65-year offset and the low bound; how
        // the offset is applied is left to StartsBeforeStart.
        bool flag = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65);
        // An encounter qualifies when it falls during the period and its code is in any listed
        // value set, or its bare code is "99211". That code test ignores the code system.
        bool flag2 = patient.EncountersPerformed.Any((EncounterRef e) => e.During(period) && (e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1001") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1013") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1012") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1014") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.11.1206") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1016") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.526.3.1240") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1025") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1023") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1089") || e.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.101.12.1080") || e.ActivityCode.Code == "99211"));
        // When either test fails, nothing is written, so the result keeps whatever population
        // value it already held.
        if (flag && flag2)
        {
            result.SetPatientPopulation(1u);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Either hospice or palliative care in the period is enough on its own, and the check does
        // not depend on the population outcome.
        if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
        {
            result.SetDenominatorExclusion(1u);
        }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // The patient counts when a repeat antipsychotic or benzodiazepine order is not excused by
        // a qualifying diagnosis, or when the general high-risk rule holds, whether or not an
        // excused repeat order exists.
        if (Numerator2(patient, period) && !NumeratorExclusion2(patient, period) || Numerator1(patient, period))
        {
            result.SetNumerator(1u);
        }
    }

    protected bool NumeratorExclusion2(PatientRoot patient, MeasurementPeriod period)
    {
        // This window opens one year before the period start. Its High is set only when an
        // in-period antipsychotic order exists; otherwise it stays unset, and Overlaps decides
        // what an open end means.
        EventRef antipsychoticInterval = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period!.EffectiveTime.Low.AddYears(-1)
            }
        };
        // This picks the earliest-starting in-period antipsychotic order by EffectiveTime.Low, so
        // the diagnosis window ends where the first such order begins. FirstOrDefault gives null
        // when there is none.
        MedicationRef medicationRef = patient.MedicationsOrdered.Where((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1523")).OrderBy((MedicationRef x) => x.EffectiveTime.Low).FirstOrDefault();
        if (medicationRef != null)
        {
            antipsychoticInterval.EffectiveTime.High = medicationRef.EffectiveTime.Low;
        }
        // This is true when some in-period antipsychotic order starts after the end of another
        // antipsychotic order that lies within the period, using a one-day offset. Numerator2
        // makes the same pairing with a 24-hour offset.
        bool num = patient.MedicationsOrdered.Any((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1523") && patient.MedicationsOrdered.Any((MedicationRef med) => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1) && med.During(period) && med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1523")));
        EventRef benzodiazepineInterval = new EventRef
        {
            EffectiveTime = new DateRangeRef
            {
                Low = period!.EffectiveTime.Low.AddYears(-1)
            }
        };
        // This mirrors the antipsychotic step for benzodiazepine orders, giving the benzodiazepine
        // window its own High.
        MedicationRef medicationRef2 = patient.MedicationsOrdered.Where((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1522")).OrderBy((MedicationRef x) => x.EffectiveTime.Low).FirstOrDefault();
        if (medicationRef2 != null)
        {
            benzodiazepineInterval.EffectiveTime.High = medicationRef2.EffectiveTime.Low;
        }
        bool flag = patient.MedicationsOrdered.Any((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1522") && patient.MedicationsOrdered.Any((MedicationRef med) => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1) && med.During(period) && med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1522")));
        // This excuses a patient whose only repeat orders are antipsychotics, provided a diagnosis
        // from one of three value sets overlaps the antipsychotic window.
        bool flag2 = num && !flag && patient.Diagnosis.Any((DiagnosisRef d) => d.Overlaps(antipsychoticInterval) && (d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1205") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1157") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1204")));
        // This excuses a patient whose only repeat orders are benzodiazepines, provided a
        // diagnosis from one of five value sets overlaps the benzodiazepine window.
        bool flag3 = !num && flag && patient.Diagnosis.Any((DiagnosisRef d) => d.Overlaps(benzodiazepineInterval) && (d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1206") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1207") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1208") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1209") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1210")));
        // When both kinds repeat, a matching benzodiazepine diagnosis is needed here and a
        // matching antipsychotic diagnosis through flag5. For example, both repeats with only an
        // antipsychotic diagnosis leave flag2, flag3 and flag4 false, so nothing is excused.
        bool flag4 = num && flag && patient.Diagnosis.Any((DiagnosisRef d) => d.Overlaps(benzodiazepineInterval) && (d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1206") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1207") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1208") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1209") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1210")));
        // This is evaluated even when num is false, but it only matters in the combined case
        // through flag4.
        bool flag5 = patient.Diagnosis.Any((DiagnosisRef d) => d.Overlaps(antipsychoticInterval) && (d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1205") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1157") || d.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.105.12.1204")));
        if (flag2 || flag3 || (flag4 && flag5))
        {
            return true;
        }
        return false;
    }

    public bool Numerator2(PatientRoot patient, MeasurementPeriod period)
    {
        // For each drug class, an in-period order counts when it starts at least 24 hours, by the
        // low bound, after the end of another order of the same class that lies within the period.
        // The two classes are never paired with each other.
        bool flag = patient.MedicationsOrdered.Any((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1523") && patient.MedicationsOrdered.Any((MedicationRef med) => mo.StartsAfterEnd(med, TemporalUnit.Hour, TemporalBound.Low, 24) && med.During(period) && med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1523")));
        bool flag2 = patient.MedicationsOrdered.Any((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1522") && patient.MedicationsOrdered.Any((MedicationRef med) => mo.StartsAfterEnd(med, TemporalUnit.Hour, TemporalBound.Low, 24) && med.During(period) && med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1522")));
        if (flag || flag2)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The first match ends the search, in the order of the same-code single-code list, the
    /// per-value-set high-risk lists, cumulative anti-infective duration, and a single long
    /// anti-infective order.
    /// </summary>
    protected bool Numerator1(PatientRoot patient, MeasurementPeriod period)
    {
        bool flag = false;
        // Two orders from the single-code list qualify only when their codes match, so repeats of
        // one drug on different days are handled here.
        flag = patient.MedicationsOrdered.Any((MedicationRef mo) => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1272") && patient.MedicationsOrdered.Any((MedicationRef med) => mo.ActivityCode.Code == med.ActivityCode.Code && mo.StartsAfterEnd(med, TemporalUnit.Hour, TemporalBound.Low, 24) && med.During(period) && med.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1272")));
        if (!flag)
        {
            // This runs only when no same-code pair was found. Unlike that check, any two orders
            // in one value set can pair here even if their codes differ.
            foreach (string highRiskMed in HighRiskMeds)
            {
                // Only orders starting during the period are collected, so both members of a pair
                // must start in the period.
                List<MedicationRef> list = patient.MedicationsOrdered.Where((MedicationRef first) => first.StartsDuring(period) && first.ActivityCode.ValueSets.Contains(highRiskMed)).ToList();
                foreach (MedicationRef item in list)
                {
                    foreach (MedicationRef item2 in list)
                    {
                        // flag is overwritten on every comparison, so the three breaks are what
                        // keep a true result. Without them, a later false comparison would undo an
                        // earlier match.
                        flag = item2.StartsAfterEnd(item, TemporalUnit.Hour, TemporalBound.Low, 24);
                        if (flag)
                        {
                            break;
                        }
                    }
                    if (flag)
                    {
                        break;
                    }
                }
                if (flag)
                {
                    break;
                }
            }
        }
        if (flag)
        {
            return true;
        }
        // Only anti-infective orders that follow another in-period anti-infective order by 24
        // hours are summed. For example, two such orders adding up to 90 days reach the threshold,
        // while 89 days do not.
        if (patient.MedicationsOrdered.Where((MedicationRef m) => m.During(period) && m.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1481") && patient.MedicationsOrdered.Any((MedicationRef mo) => m.StartsAfterEnd(mo, TemporalUnit.Hour, TemporalBound.Low, 24) && mo.During(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1481"))).CumulativeMedicationDuration(period) >= 90.0)
        {
            return true;
        }
        // This is a fallback for a single qualifying anti-infective order whose own Period value
        // is 90 or more. The null check skips orders that have no Period.
        if (patient.MedicationsOrdered.Any((MedicationRef m) => m.During(period) && m.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1481") && patient.MedicationsOrdered.Any((MedicationRef mo) => m.StartsAfterEnd(mo, TemporalUnit.Hour, TemporalBound.Low, 24) && mo.During(period) && mo.ActivityCode.ValueSets.Contains("2.16.840.1.113883.3.464.1003.196.12.1481")) && m.Period != null && m.Period.Period >= 90.0))
        {
            return true;
        }
        return false;
    }
}
