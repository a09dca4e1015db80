/*
 * Evaluates one patient over a measurement period. Population entry needs a diabetes-set diagnosis
 * overlapping the period, an age window and a qualifying encounter. The denominator exclusion
 * relies only on shared patient helpers. The numerator depends on an eye-exam record, and its
 * allowed time window is widened when no retinopathy diagnosis overlaps the period. Each override
 * sets its flag to 1 only when its condition holds and never clears it.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS131v10Population1Evaluator : LogicEvaluator
    {        
        const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        const string Diagnosis_DiabeticRetinopathy = "2.16.840.1.113883.3.526.3.327";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        const string PhysicalExam_RetinalorDilatedEyeExam = "2.16.840.1.113883.3.464.1003.115.12.1088";
        
        public CMS131v10Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Overlaps is used instead of During, so the diagnosis only has to share time with the
            // period, not lie wholly inside it.
            var IPPVar1 = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes) && pa.Overlaps(period));
            // The age test uses an 18-year offset from the period's low bound and a 75-year offset
            // from its high bound, and both checks must pass.
            var IPPVar2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false);
            // The qualifying encounter sets add ophthalmological services to the office,
            // preventive, home, wellness, online and telephone sets.
            var IPPVar3 = patient.EncountersPerformed.Any(enc => 
                                                          enc.During(period) 
                                                      && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                                                      || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));
            

            if (IPPVar1 && IPPVar2 && IPPVar3)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            
            // There is no measure-specific exclusion here, only hospice, the two frailty checks
            // and palliative care, evaluated left to right with short-circuiting.
            if(patient.HasHospice(period) || patient.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(period) || patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period)    || patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This only decides which exam window applies below; it cannot satisfy the numerator
            // on its own.
            var numerVar1 = patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_DiabeticRetinopathy) && d.Overlaps(period));
            var numerVar2 = patient.PhysicalExamsPerformed.Any(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExam_RetinalorDilatedEyeExam) && pep.During(period));
            // Builds a stand-alone event that starts one year before the period's low bound and
            // ends at its high bound, so a one-year period becomes a two-year window.
            // During(priorYear) then tests against this event rather than the period.
            EventRef priorYear = new EventRef { EffectiveTime = new DateRangeRef { Low = period.EffectiveTime.Low.AddYears(-1), High = period.EffectiveTime.High} };
            var numerVar3 = patient.PhysicalExamsPerformed.Any(pef => pef.ActivityCode.ValueSets.Contains(PhysicalExam_RetinalorDilatedEyeExam) && pef.During(priorYear));
            // Because && binds tighter than ||, a patient with retinopathy needs an exam within
            // the period itself, while a patient without it can use an exam anywhere in the
            // two-year window. A retinopathy patient whose only exam falls in the earlier year
            // does not qualify.
            if (numerVar1 && numerVar2 || !numerVar1 && numerVar3)
            {
                result.SetNumerator(1);
            }
        }
    }
}
