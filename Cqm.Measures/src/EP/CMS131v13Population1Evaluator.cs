/*
 * Decides, for one patient and one measurement period, whether the patient is in this measure's
 * population, numerator or denominator exclusion. Each decision is a separate override of
 * LogicEvaluator that writes 1 into the shared LogicResult when its conditions hold. Records are
 * matched by the identifier constants through HasActivity and dated against the period with During
 * or Overlaps. When a condition fails nothing is written, so the result keeps whatever value it
 * already held.
 */
using System;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    public class CMS131v13Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Identifier strings that HasActivity matches against diagnosis, encounter and exam
        /// records; each one is used in only one of the overrides below.
        /// </summary>
        private const string Diagnosis_Diabetes = "2.16.840.1.113883.3.464.1003.103.12.1001";
        private const string Diagnosis_DiabeticRetinopathy = "2.16.840.1.113883.3.526.3.327";
        private const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        private const string EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string PhysicalExam_RetinalorDilatedEyeExam = "2.16.840.1.113883.3.464.1003.115.12.1088";

        public CMS131v13Population1Evaluator() : base()
        {
            Name = "Population1";
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            bool inHospice = patient.HasHospice(period);
            bool inAIFrailLTCF = patient.AIFrailLTCFIsAge66OlderWithAdvancedIllnessAndFrailty(period);
            bool aIFrailLTCF = patient.AIFrailLTCFIsAge66OlderLivingLongTermNursingHome(period);
            bool hasPalliativeCare = patient.PalliativeCareInPeriod(period);
            // Any one of the four checks is enough to exclude the patient, but all four are
            // evaluated first because each is computed into a local before the OR.
            bool isExpired = (inHospice || inAIFrailLTCF || aIFrailLTCF || hasPalliativeCare);
            if(isExpired)
            {
                result.SetDenominatorExclusion(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A diagnosis counts if it overlaps the period at all, even when it started before the
            // period began.
            bool diagnosisDiabeticRetinopathy = patient.Diagnosis.Any(d => 
                d.HasActivity(Diagnosis_DiabeticRetinopathy) 
                && d.Overlaps(period)
            );
            
            bool physicalexamperformedretinaDilatedEyeExamCurrentPeriod = patient.PhysicalExamsPerformed.Any(pep =>
                pep.HasActivity(PhysicalExam_RetinalorDilatedEyeExam)
                && pep.During(period)
            );

            // The range starts one year before the period start and ends at the period end, so a
            // one-year period gives a two-year range that includes the current period itself.
            var priorYear = new DateRangeRef(period.EffectiveTime.Low.AddYears(-1), period.EffectiveTime.High);
            bool physicalexamperformedretinaDilatedEyeExamPriorYear = patient.PhysicalExamsPerformed.Any(pef =>
                pef.HasActivity(PhysicalExam_RetinalorDilatedEyeExam)
                && pef.During(priorYear)
            );
            // With retinopathy, only an exam during the current period counts; without it, an exam
            // anywhere in the wider range counts, including one in the current period.
            if ((diagnosisDiabeticRetinopathy && physicalexamperformedretinaDilatedEyeExamCurrentPeriod)
                || (!diagnosisDiabeticRetinopathy && physicalexamperformedretinaDilatedEyeExamPriorYear)
            )
            {
                result.SetNumerator(1);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // All three conditions below must hold: age at the period end from 18 to 75 as Between
            // defines it, a listed encounter during the period, and a diabetes diagnosis
            // overlapping the period.
            bool ageRange = patient.AgeAtEnd(period).Between(18, 75);
            // A single encounter of any one of the seven listed kinds satisfies this condition.
            bool encounterPerformed = patient.EncountersPerformed.Any(enc =>
                enc.During(period)
                && enc.HasActivity(EncounterPerformed_OfficeVisit, EncounterPerformed_AnnualWellnessVisit, EncounterPerformed_PreventiveCareServices_EstablishedOfficeVisit18up, EncounterPerformed_PreventiveCareServices_InitialOfficeVisit18up
                , EncounterPerformed_HomeHealthcareServices, EncounterPerformed_OphthalmologicalServices, EncounterPerformed_TelephoneVisits)
            );

            bool diagnosisDiabetes = patient.Diagnosis.Any(pa =>
                pa.HasActivity(Diagnosis_Diabetes)
                && pa.Overlaps(period)
            );
            if (ageRange && diagnosisDiabetes && encounterPerformed)
            {
                result.SetPatientPopulation(1);
            }
        }
    }
}
