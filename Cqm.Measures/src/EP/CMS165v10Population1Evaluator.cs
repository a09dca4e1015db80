/*
 * Decides, for one patient and measurement period, the initial population, denominator exclusion
 * and numerator of a hypertension measure by matching recorded diagnoses, encounters, procedures
 * and physical exams against the value-set identifiers and codes held in the constants. Each
 * override writes its outcome into the shared LogicResult by calling a Set method with 1, and
 * writes nothing when its criteria fail. The initial population combines two birth-date checks
 * against the period with 18 and 85 years, an essential hypertension diagnosis and a qualifying
 * visit in the period. The numerator takes the readings from the most recent blood pressure day
 * outside inpatient and emergency visits and requires both values to be under their limits.
 */
using System.Globalization;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP;

/// <summary>
/// Population logic for the measure; the three overrides each receive the same LogicResult and set
/// its counts independently.
/// </summary>
public class CMS165v10Population1Evaluator : LogicEvaluator
{
    // VSAC Value Sets
    const string DeviceApplied_FrailtyDevice = "2.16.840.1.113883.3.464.1003.118.12.1300";

    const string DeviceOrder_FrailtyDevice = "2.16.840.1.113883.3.464.1003.118.12.1300";

    const string Diagnosis_FrailtyDiagnosis = "2.16.840.1.113883.3.464.1003.113.12.1074";

    const string Diagnosis_AdvancedIllness = "2.16.840.1.113883.3.464.1003.110.12.1082";

    const string DiagnosisActive_ChronicKidneyDiseaseStage5 = "2.16.840.1.113883.3.526.3.1002";

    const string DiagnosisActive_EndStageRenalDisease = "2.16.840.1.113883.3.526.3.353";

    const string DiagnosisActive_EssentialHypertension = "2.16.840.1.113883.3.464.1003.104.12.1011";

    const string DiagnosisActive_Pregnancy = "2.16.840.1.113883.3.526.3.378";

    const string DiagnosisActive_KidneyTransplantRecipient = "2.16.840.1.113883.3.464.1003.109.12.1029";

    const string EncounterPerformed_AcuteInpatient = "2.16.840.1.113883.3.464.1003.101.12.1083";

    const string EncounterPerformed_CareServicesInLongTermResidentialFacility =
        "2.16.840.1.113883.3.464.1003.101.12.1014";

    const string EncounterPerformed_EmergencyDepartmentVisit =
        "2.16.840.1.113883.3.464.1003.101.12.1010";

    const string EncounterPerformed_FrailtyEncounter =
        "2.16.840.1.113883.3.464.1003.101.12.1088";

    const string EncounterPerformed_NonacuteInpatient =
        "2.16.840.1.113883.3.464.1003.101.12.1084";

    const string EncounterPerformed_NursingFacilityVisit =
        "2.16.840.1.113883.3.464.1003.101.12.1012";

    const string EncounterPerformed_Observation = "2.16.840.1.113883.3.464.1003.101.12.1086";

    const string EncounterPerformed_Outpatient = "2.16.840.1.113883.3.464.1003.101.12.1087";

    const string
        EncounterPerformed_AdultOutpatientVisit = "2.16.840.1.113883.3.464.1003.101.12.1065";

    const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";

    const string EncounterPerformed_ESRDMonthlyOutpatientServices =
        "2.16.840.1.113883.3.464.1003.109.12.1014";

    const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";

    const string EncounterPerformed_HomeHealthcareServices =
        "2.16.840.1.113883.3.464.1003.101.12.1016";

    const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";

    const string EncounterPerformed_OnlineAssessments =
        "2.16.840.1.113883.3.464.1003.101.12.1089";

    const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";

    const string EncounterPerformed_PreventiveCare_EstablishedOfficeVisit18up =
        "2.16.840.1.113883.3.464.1003.101.12.1025";

    const string EncounterPerformed_PreventiveCare_InitialOfficeVisit18up =
        "2.16.840.1.113883.3.464.1003.101.12.1023";

    /// <summary>
    /// The two blood pressure constants are matched against ActivityCode.Code directly, unlike the
    /// others, which are looked up in ActivityCode.ValueSets.
    /// </summary>
    const string PhysicalExamFinding_DiastolicBloodPressure = "8462-4";

    const string PhysicalExamFinding_SystolicBloodPressure = "8480-6";

    const string ProcedurePerformed_DialysisServices = "2.16.840.1.113883.3.464.1003.109.12.1013";

    const string ProcedurePerformed_KidneyTransplant = "2.16.840.1.113883.3.464.1003.109.12.1012";

    const string ProcedurePerformed_VascularAccessforDialysis =
        "2.16.840.1.113883.3.464.1003.109.12.1011";


    public CMS165v10Population1Evaluator()
    {
        Name = "Population1";
    }

    /// <summary>
    /// All three conditions are computed before the check, so each query runs even when an earlier
    /// one is already false.
    /// </summary>
    public override void PatientPopulation(
        MeasureSubject subject,
        MeasureScoring calculation,
        PatientRoot patient,
        MeasurementPeriod period,
        LogicResult result
    )
    {
        //Initial Population 1 = Patients with specific primary diagnoses of hypertension and defined demographics

        var hasProvidedAgeAfter18Before85 =
            patient.Birth.StartsBeforeStart(
                period,
                TemporalUnit.Year,
                TemporalBound.Low,
                18,
                true
            )
            && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 85, false);

        // The diagnosis must overlap a window from one year before the period start through the
        // period end, so a period starting on the first day of a year accepts a diagnosis that
        // ended after the first day of the year before.
        var hasActiveDiagnosisEssentialHypertension = patient.Diagnosis.Any(pro =>
            pro.ActivityCode.ValueSets.Contains(DiagnosisActive_EssentialHypertension)
            && pro.Overlaps(
                new EventRef
                {
                    EffectiveTime = new DateRangeRef
                    {
                        Low = period.EffectiveTime.Low.AddYears(-1),
                        High = period.EffectiveTime.High
                    }
                }
            )
        );

        // A single encounter within the period whose code belongs to any one of the seven value
        // sets is enough.
        var hasProvidedEncounterPerformedOfficeVisit = patient.EncountersPerformed.Any(enc =>
            enc.During(period)
            && (
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_PreventiveCare_EstablishedOfficeVisit18up
                )
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_PreventiveCare_InitialOfficeVisit18up
                )
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
            )
        );

        // The population is set to 1 only when the age, diagnosis and visit conditions all hold.
        if (
            hasProvidedAgeAfter18Before85
            && hasActiveDiagnosisEssentialHypertension
            && hasProvidedEncounterPerformedOfficeVisit
        )
        {
            result.SetPatientPopulation(1);
        }
    }

    /// <summary>
    /// Any one of seven conditions excludes the patient; hospice, frailty, advanced illness,
    /// long-term care and palliative care are decided by helper methods on the patient.
    /// </summary>
    public override void DenominatorExclusion(
        MeasureSubject subject,
        PatientRoot patient,
        MeasurementPeriod period,
        LogicResult result
    )
    {
        // Despite its name, this flag covers four diagnosis value sets, each of which must overlap
        // the period.
        var hasActiveDiagnosisPregnancy = patient.Diagnosis.Any(pro =>
            pro.Overlaps(period)
            && (
                pro.ActivityCode.ValueSets.Contains(DiagnosisActive_Pregnancy)
                || pro.ActivityCode.ValueSets.Contains(DiagnosisActive_EndStageRenalDisease)
                || pro.ActivityCode.ValueSets.Contains(DiagnosisActive_KidneyTransplantRecipient)
                || pro.ActivityCode.ValueSets.Contains(DiagnosisActive_ChronicKidneyDiseaseStage5)
            )
        );

        // Procedures only need to start before the period ends, so ones performed before the
        // period also count.
        var hasPerformedDialysisServices = patient.ProceduresPerformed.Any(pp =>
            pp.StartsBeforeEnd(period)
            && (
                pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_DialysisServices)
                || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KidneyTransplant)
                || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_VascularAccessforDialysis)
            )
        );

        // The same start-before-end rule applies to monthly outpatient encounters.
        var hasPerformedESRDMonthlyOutpatientServices = patient.EncountersPerformed.Any(enc =>
            enc.StartsBeforeEnd(period)
            && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_ESRDMonthlyOutpatientServices)
        );

        // The conditions short-circuit, so helper calls further down are skipped once one is true.
        if (
            patient.HasHospice(period)
            || hasActiveDiagnosisPregnancy
            || hasPerformedDialysisServices
            || hasPerformedESRDMonthlyOutpatientServices
            || patient.FrailtyLTIAdvancedIllnessandFrailtyExclusionIncludingOverAge80(period)
            || patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period)
            || patient.PalliativeCareInPeriod(period)
        )
        {
            result.SetDenominatorExclusion(1);
        }
    }

    public override void Numerator(
        MeasureSubject subject,
        PatientRoot patient,
        MeasurementPeriod period,
        LogicResult result
    )
    {
        // Materialised into a list because it is searched once for every physical exam in the next
        // query.
        var inpatientAndEdVisitEncounters = patient
            .EncountersPerformed.Where(enc =>
                enc.During(period)
                && (
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EmergencyDepartmentVisit)
                )
            )
            .ToList();

        // A reading is kept only if it has an author date outside every inpatient or emergency
        // encounter, a result with the unit string "mm[Hg]", a date within the period, and a
        // diastolic or systolic code; a reading with any other unit string is dropped.
        var bloodPressuresInPeriod = patient
            .PhysicalExamsPerformed.Where(p =>
                p.AuthorDate.HasValue
                && !inpatientAndEdVisitEncounters.Any(enc => p.AuthorDate.During(enc.EffectiveTime))
                && p.Result != null
                && p.Result.Unit == "mm[Hg]"
            )
            .Where(p =>
                p.AuthorDate.During(period.EffectiveTime)
                && (
                    p.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure
                    || p.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure
                )
                && p.AuthorDate.HasValue
            )
            .ToList();

        // With no kept readings the numerator is left unset.
        if (bloodPressuresInPeriod.Count() > 0)
        {
            // The lowest of each kind is taken among the readings on the day of the latest
            // reading of that kind.
            var lowestDbp = bloodPressuresInPeriod
                .Where(e => e.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure
                    && e.StartsSameDay(bloodPressuresInPeriod.Where(l => l.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure).OrderBy(o => o.AuthorDate).LastOrDefault()))
                .OrderBy(o => o.Result.Value.ToDouble())
                .FirstOrDefault();

            var lowestSbp = bloodPressuresInPeriod
                .Where(e => e.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure
                    && e.StartsSameDay(bloodPressuresInPeriod.Where(l => l.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure).OrderBy(o => o.AuthorDate).LastOrDefault()))
                .OrderBy(o => o.Result.Value.ToDouble())
                .FirstOrDefault();

            // Both kinds must be present, otherwise the numerator is not set.
            if (lowestDbp != null && lowestSbp != null)
            {
                // lowestDbp itself matches and lies on the last diastolic day, so the latest
                // matching reading also falls on that day; among equal values on that day, the
                // later one is chosen.
                var latestDbp = bloodPressuresInPeriod
                    .Where(e =>
                        e.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure
                        && e.Result.Value.ToDouble() == lowestDbp.Result.Value.ToDouble()
                    )
                    .OrderBy(o => o.AuthorDate)
                    .LastOrDefault();

                // The latest diastolic reading overall, used below to confirm that the chosen
                // reading shares its day.
                var lastDbp = bloodPressuresInPeriod
                    .Where(e =>
                        e.ActivityCode.Code == PhysicalExamFinding_DiastolicBloodPressure
                    )
                    .OrderBy(o => o.AuthorDate)
                    .LastOrDefault();

                // Same selection as for diastolic, applied to the lowest systolic value.
                var latestSbp = bloodPressuresInPeriod
                    .Where(e =>
                        e.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure
                        && e.Result.Value.ToDouble() == lowestSbp.Result.Value.ToDouble()
                    )
                    .OrderBy(o => o.AuthorDate)
                    .LastOrDefault();

                // The latest systolic reading overall, used for the same-day check below.
                var lastSbp = bloodPressuresInPeriod
                    .Where(e =>
                        e.ActivityCode.Code == PhysicalExamFinding_SystolicBloodPressure
                    )
                    .OrderBy(o => o.AuthorDate)
                    .LastOrDefault();

                // The chosen diastolic and systolic readings must start on the same day; a last
                // diastolic on one day and a last systolic on the next leaves the numerator unset.
                if (latestDbp.StartsSameDay(latestSbp))
                {
                    // Both flags start false, so an unparsable or missing value counts as not
                    // controlled.
                    bool? dbpBelow90 = false;

                    bool? sbpBelow140 = false;

                    // The value is parsed only when the chosen reading shares the day of the
                    // latest diastolic reading and has a non-empty result.
                    if (
                        latestDbp.StartsSameDay(lastDbp)
                        && latestDbp != null
                        && latestDbp.Result != null
                        && !string.IsNullOrEmpty(latestDbp.Result.Value)
                    )
                    {
                        // The trimmed value is parsed with the invariant culture, so "85.0" yields
                        // 85, while a decimal comma fails to parse and the flag stays false.
                        if (double.TryParse(latestDbp.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        {
                            // The comparison is strict: a diastolic of exactly 90 counts as not
                            // controlled.
                            dbpBelow90 = value < 90;
                        }
                    }

                    // Same guard for systolic, against the latest systolic reading.
                    if (
                        latestSbp.StartsSameDay(lastSbp)
                        && latestSbp != null
                        && latestSbp.Result != null
                        && !string.IsNullOrEmpty(latestSbp.Result.Value)
                    )
                    {
                        if (double.TryParse(latestSbp.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        {
                            // Strict as well: a systolic of 140 fails, while 139 passes.
                            sbpBelow140 = value < 140;
                        }
                    }

                    // Example: 139 over 89 sets the numerator; 139 over 90 does not.
                    if (dbpBelow90 == true && sbpBelow140 == true)
                    {
                        result.SetNumerator(1);
                    }
                }
            }
        }
    }
}
