/*
 * Decides the initial population, denominator exclusion and numerator flags of the Population1
 * logic for one patient and one period. The population needs a birth date within the 15-year and
 * 66-year bounds and a matching office or preventive-care encounter during the period. An HIV
 * diagnosis starting before the period start excludes the patient. An HIV lab test starting before
 * the period end meets the numerator when the same age bounds hold, measured against the test.
 * Each override writes its flag to the LogicResult only on a match.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP;

public class CMS349v5Population1Evaluator : LogicEvaluator
{
    // Constants
    private const string Diagnosis_HIV = "2.16.840.1.113883.3.464.1003.120.12.1003";
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
    private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
    private const string LaboratoryTestPerformed_HumanImmunodeficiencyVirusLaboratoryTestCodesAbAg = "2.16.840.1.113762.1.4.1056.50";
    /// <summary>
    /// Compared with ActivityCode.Code directly rather than with a value set, so only a lab test
    /// carrying exactly this code string matches.
    /// </summary>
    private const string LaboratoryTestPerformed_HIV1_2TestsMeaningfulUseLioncCode = "75622-1";

    public CMS349v5Population1Evaluator() : base()
    {
        Name = "Population1";
    }

    /// <summary>
    /// Flags the patient only when both birth bounds hold and at least one encounter from the five
    /// value sets falls during the period; otherwise nothing is written to the result.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var populationQualification = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 15, true) &&
                                      patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 66, false) &&
                                      patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                                                                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                                                                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp) ||
                                                                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                                                                              enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17)) &&
                                                                             enc.During(period));

        if (populationQualification)
        {
            result.SetPatientPopulation( (uint) 1);
        }
    }

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Only an HIV diagnosis that StartsBeforeStart reports as starting before the period start
        // excludes the patient.
        if (patient.Diagnosis.Any(ep =>
                ep.StartsBeforeStart(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                ep.ActivityCode.ValueSets.Contains(Diagnosis_HIV)))
        {
            result.SetDenominatorExclusion( (uint) 1);
        }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Age is checked against each lab test rather than against the period, using
        // StartsBeforeStart for the 15-year bound and StartsBeforeEnd for the 66-year bound. The
        // test itself only has to start before the period end, so tests from earlier years also
        // count. A test may match either the value set or the single code.
        if (patient.LaboratoryTestPerformed.Any(ltp => patient.Birth.StartsBeforeStart(ltp, TemporalUnit.Year, TemporalBound.Low, 15, true) &&
                                                       patient.Birth.StartsBeforeEnd(ltp, TemporalUnit.Year, TemporalBound.High, 66, false) &&
                                                       ltp.StartsBeforeEnd(period, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                                                       (ltp.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_HumanImmunodeficiencyVirusLaboratoryTestCodesAbAg) ||
                                                        ltp.ActivityCode.Code == LaboratoryTestPerformed_HIV1_2TestsMeaningfulUseLioncCode)))
        {
            result.SetNumerator( (uint) 1);
        }
    }
}
