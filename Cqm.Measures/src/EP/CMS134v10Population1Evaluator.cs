/*
 * Evaluates one patient over a measurement period. Population entry needs a diabetes-set diagnosis
 * overlapping the period, an 18-to-75 age window and a qualifying encounter. The exclusion uses
 * only shared patient helpers. The numerator accepts any of three kinds of evidence: an
 * overlapping ACE inhibitor or ARB medication, an overlapping kidney-related diagnosis, or a
 * procedure, intervention, encounter or lab test in the period checked by NUM001. Each override
 * sets its flag to 1 only on a match and leaves the result untouched otherwise.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS134v10Population1Evaluator : LogicEvaluator
    {        
        // VALUESETS:
        const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        const string Diagnosis_DiabeticNephropathy = "2.16.840.1.113883.3.464.1003.109.12.1004";
        const string Diagnosis_GlomerulonephritisAndNephroticSyndrome = "2.16.840.1.113883.3.464.1003.109.12.1018";
        const string Diagnosis_HypertensiveChronicKidneyDisease = "2.16.840.1.113883.3.464.1003.109.12.1017";
        const string Diagnosis_Proteinuria = "2.16.840.1.113883.3.526.3.1003";
        const string Diagnosis_KidneyFailure = "2.16.840.1.113883.3.464.1003.109.12.1028";
        const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_ESRDMonthlyOutpatientServices = "2.16.840.1.113883.3.464.1003.109.12.1014";
        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        const string InterventionPerformed_DialysisEducation = "2.16.840.1.113883.3.464.1003.109.12.1016";
        const string InterventionPerformed_OtherServicesRelatedtoDialysis = "2.16.840.1.113883.3.464.1003.109.12.1015";
        const string LaboratoryTest_UrineProteinTests = "2.16.840.1.113883.3.464.1003.109.12.1024";
        const string MedicationActive_ACEInhibitorARB = "2.16.840.1.113883.3.526.3.1139";
        const string ProcedurePerformed_DialysisServices = "2.16.840.1.113883.3.464.1003.109.12.1013";
        const string ProcedurePerformed_KidneyTransplant = "2.16.840.1.113883.3.464.1003.109.12.1012";

        public CMS134v10Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Overlaps lets a diagnosis that only partly shares time with the period count.
            bool IPPVar1 = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Diabetes) && pa.Overlaps(period));
            // Both age checks must hold: an 18-year offset from the low bound with the flag true,
            // and a 75-year offset from the high bound with the flag false.
            bool IPPVar2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 75, false);
            // The qualifying encounter sets are office, the two preventive sets, home, wellness
            // and telephone. The ESRD encounter set is not included here and is used only in the
            // numerator.
            bool IPPVar3 = patient.EncountersPerformed.Any(enc =>
                                                           enc.During(period)
                                                       && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                                                       || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up)
                                                       || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up)
                                                       || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)
                                                       || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_AnnualWellnessVisit)
                                                       || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)));

            if (IPPVar1 && IPPVar2 && IPPVar3)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            // The exclusion is made up only of the shared helpers, evaluated left to right with
            // short-circuiting.
            if (patient.HasHospice(period) || patient.FrailtyLTIAdvancedIllnessFrailtyExclusionNotIncludingOverAge80(period) || patient.FrailtyLTILongTermCarePeriodsLongerThan90ConsecutiveDays(period)    || patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The medication only has to overlap the period, not lie within it.
            bool numVar1 = patient.MedicationsActive.Any(ma => ma.ActivityCode.ValueSets.Contains(MedicationActive_ACEInhibitorARB) && ma.Overlaps(period));
            
            // One diagnosis from any of the five kidney-related sets that overlaps the period is
            // enough.
            bool numVar2 = patient.Diagnosis.Any(pa => (pa.ActivityCode.ValueSets.Contains(Diagnosis_HypertensiveChronicKidneyDisease)
                                                              || pa.ActivityCode.ValueSets.Contains(Diagnosis_GlomerulonephritisAndNephroticSyndrome)
                                                              || pa.ActivityCode.ValueSets.Contains(Diagnosis_DiabeticNephropathy)
                                                              || pa.ActivityCode.ValueSets.Contains(Diagnosis_Proteinuria)
                                                              || pa.ActivityCode.ValueSets.Contains(Diagnosis_KidneyFailure))
                                                              && pa.Overlaps(period));
            // The remaining evidence is grouped in NUM001, which takes the same patient and period
            // and has no other inputs.
            bool numVar3 = NUM001(patient, period);
            

            // Any single kind of evidence sets the numerator, but all three values are computed
            // before this test.
            if (numVar1 || numVar2 || numVar3)
            {
                result.SetNumerator(1);
            }
        }
        /// <summary>
        /// Returns true when any of four record lists has an item during the period: a transplant
        /// or dialysis procedure, a dialysis-related intervention, an ESRD monthly outpatient
        /// encounter, or a urine protein test with a usable result. The Any calls are joined with
        /// ||, so later lists are not scanned once one of them matches.
        /// </summary>
        public bool NUM001(PatientRoot patient, MeasurementPeriod period)
        {
            // A lab test counts only when its Result exists and holds a Value or a Code. Checking
            // Result for null first keeps the member reads from dereferencing null, and a result
            // with both members null is treated as no result.
            return patient.ProceduresPerformed.Any(pp => pp.During(period) 
                                                              && ((pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KidneyTransplant))
                                                              || (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_DialysisServices))))

                || patient.InterventionPerformed.Any(ip => ip.During(period) 
                                                                && ((ip.ActivityCode.ValueSets.Contains(InterventionPerformed_OtherServicesRelatedtoDialysis))
                                                                || (ip.ActivityCode.ValueSets.Contains(InterventionPerformed_DialysisEducation))))
            
                || patient.EncountersPerformed.Any(ep => ep.During(period) 
                                                                && ep.ActivityCode.ValueSets.Contains(EncounterPerformed_ESRDMonthlyOutpatientServices))
            
                || patient.LaboratoryTestPerformed.Any(ltr => ltr.During(period) 
                                                                  && ltr.ActivityCode.ValueSets.Contains(LaboratoryTest_UrineProteinTests) 
                                                                  && (ltr.Result != null && (ltr.Result.Value != null || ltr.Result.Code != null)));
        }
    }
}
