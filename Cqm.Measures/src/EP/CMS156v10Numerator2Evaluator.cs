/*
 * Evaluates one population of a quality measure on repeated antipsychotic or benzodiazepine
 * orders, checking a patient record against a measurement period and setting 1 on the supplied
 * LogicResult for each criterion that is met. When a test fails, nothing is written. The initial
 * population combines a birth-date test with a qualifying encounter, and the denominator exclusion
 * uses hospice or palliative care. The numerator needs two orders from the same drug value set
 * inside the period. The numerator exclusion reuses that repeated-order test and adds diagnosis
 * requirements. The overrides share only constant value-set identifiers, and each recomputes its
 * tests from the patient record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{

    /// <summary>
    /// Criteria are matched mostly by exact string membership in each entry's
    /// ActivityCode.ValueSets.
    /// </summary>
    public class CMS156v10Numerator2Evaluator : LogicEvaluator
    {
        public CMS156v10Numerator2Evaluator() : base() 
        {
            Name = "Population2";
        }

        #region ValueSet OIDS
        /// <summary>
        /// These identifiers must match the value-set strings on the record exactly; a mismatch
        /// makes the related criterion never fire, with no error raised.
        /// </summary>
        const string EncounterPerformed_DischargeServicesNursingFacility = "2.16.840.1.113883.3.464.1003.101.12.1013";

        const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";

        const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";

        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        
        const string EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";

        const string EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";

        const string EnccounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";

        const string EnccounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";

        const string EnccounterPerformed_OphthalmologicOutpatientVisit = "2.16.840.1.113883.3.464.1003.101.11.1206";

        const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";

        const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        // 99211


        // Code const values

        const string EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code = "99211";


        //  Denominator

        protected const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";

        //  Denominator Exclusion

        protected const string MedicationOrder_AntiInfectivesOther = "2.16.840.1.113883.3.464.1003.196.12.1481";

        protected const string MedicationOrder_ListofSingleRxNormCodeConceptsforHighRiskDrugsfortheElderly = "2.16.840.1.113883.3.464.1003.196.12.1272";     

        //  Numerator Exclusion

        protected const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";

        /// <summary>
        /// In NumeratorExclusion2 the first three diagnosis sets in field order (alcohol
        /// withdrawal, benzodiazepine withdrawal, bipolar disorder) are not grouped together.
        /// Schizophrenia, BipolarDisorder and OtherBipolarDisorder go with the antipsychotic
        /// window, and the other five go with the benzodiazepine window.
        /// </summary>
        protected const string Diagnosis_AlcoholWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1209";

        protected const string Diagnosis_BenzodiazepineWithdrawal = "2.16.840.1.113883.3.464.1003.105.12.1208";

        protected const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1157";

        protected const string Diagnosis_GeneralizedAnxietyDisorder = "2.16.840.1.113883.3.464.1003.105.12.1210";

        protected const string Diagnosis_OtherBipolarDisorder = "2.16.840.1.113883.3.464.1003.105.12.1204";

        protected const string Diagnosis_REMSleepBehaviorDisorder = "2.16.840.1.113883.3.464.1003.105.12.1207";

        protected const string Diagnosis_Schizophrenia = "2.16.840.1.113883.3.464.1003.105.12.1205";

        protected const string Diagnosis_SeizureDisorder = "2.16.840.1.113883.3.464.1003.105.12.1206";
        #endregion        

        #region Denominator

        /// <summary>
        /// The age test is delegated to StartsBeforeStart on the birth event, with a 65-year offset
        /// and the low bound. The encounter test needs one encounter During the period that matches
        /// any of the eleven encounter value sets, or the literal code 99211.
        /// </summary>
        public override void PatientPopulation
            (MeasureSubject subject,
            MeasureScoring calculation,
            PatientRoot patient,
            MeasurementPeriod period,
            LogicResult result)
        {
            // The && short-circuits, so encounters are not scanned when the birth test fails. The
            // 99211 check compares only the Code field, so an encounter with that code counts
            // whatever its value sets are.
            var ipp = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65) &&
                patient.EncountersPerformed.Any(e => e.During(period) &&
                (e.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                ||
                e.ActivityCode.ValueSets.Contains(EncounterPerformed_DischargeServicesNursingFacility)
                ||
                e.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit)
                ||
                e.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility)
                ||
                e.ActivityCode.ValueSets.Contains(EnccounterPerformed_OphthalmologicOutpatientVisit)
                ||
                e.ActivityCode.ValueSets.Contains(EnccounterPerformed_HomeHealthcareServices)
                ||
                e.ActivityCode.ValueSets.Contains(EnccounterPerformed_AnnualWellnessVisit)
                ||
                e.ActivityCode.ValueSets.Contains(EnccounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
                ||
                e.ActivityCode.ValueSets.Contains(EnccounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
                ||
                e.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                ||
                e.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)
                ||
                e.ActivityCode.Code == EncounterPerformed_Officeorotheroutpatientvisitfortheevaluationandmanagementofanestablishedpatient_Code));  // ambulatory, hospital outpatient, home

            // Only the positive case writes to result, so any value already held there is left as
            // it is when the test fails.
            if (ipp)
                result.SetPatientPopulation(1);
        }
        #endregion

        #region Denominator Exclusion

        /// <summary>
        /// Either helper is enough. If HasHospice returns true, PalliativeCareInPeriod is not
        /// called.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.HasHospice(period) || patient.PalliativeCareInPeriod(period))
            {
                result.SetDenominatorExclusion(1);
            }
        }

        #endregion

        #region Numerator Exclusion
        /// <summary>
        /// The decision is made in NumeratorExclusion2, which returns a bool and writes nothing to
        /// result. Callers can reuse it that way.
        /// </summary>
        public override void NumeratorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (NumeratorExclusion2(patient, period))
            {
                result.SetNumeratorExclusion(1);
            }
        }
        /// <summary>
        /// Builds a diagnosis window for each drug class, tests each class for repeated in-period
        /// orders, and then excludes in one of three cases chosen by which classes repeat.
        /// </summary>
        protected bool NumeratorExclusion2(PatientRoot patient, MeasurementPeriod period)
        {
            //  The co-occurrence of two medications enumerated in the 'List of Benzodiazepine Medications' and the 
            //  'List of Antipsychotic Medications for Elderly' during the measurement period among patients with the following 
            //  diagnoses (Schizophrenia or Bipolar Disorder) 
            //  Exclusion Condition 1
            var antipsychoticInterval = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddYears(-1)
                }
            };
            // FirstOrDefault gives null when no antipsychotic order starts in the period, and High
            // then stays unset. That case cannot reach a diagnosis check, because
            // antipsychoticCondition needs such an order and the && chains below stop before
            // Overlaps is called. Example: the first in-period order starts 40 days after the
            // period begins, so the window runs from one year before the period start to that day
            // 40.
            var firstAntipsychotic = patient.MedicationsOrdered.Where(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)).OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
            if (firstAntipsychotic != null)
            {
                antipsychoticInterval.EffectiveTime.High = firstAntipsychotic.EffectiveTime.Low;
            }
            // The outer order must start in the period. The inner order must lie During the
            // period, and the outer order must start after the inner one ends, as StartsAfterEnd
            // judges it with a one-day, low-bound setting. The nested Any is quadratic in the
            // number of orders.
            var antipsychoticCondition = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)
                 && patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1)
                 && med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)));

            //  Exclusion Condition 2
            var benzodiazepineInterval = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = period.EffectiveTime.Low.AddYears(-1)
                }
            };
            // This mirrors the antipsychotic window. The earliest in-period benzodiazepine order
            // start becomes High, and the window is used only when benzodiazepineCondition is
            // true.
            var firstBenzodiazepine = patient.MedicationsOrdered.Where(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)).OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
            if (firstBenzodiazepine != null)
            {
                benzodiazepineInterval.EffectiveTime.High = firstBenzodiazepine.EffectiveTime.Low;
            }
            // This is the same repeated-order test as for antipsychotics, applied to the
            // benzodiazepine value set.
            var benzodiazepineCondition = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)
                 && patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1)
                 && med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)));

            //  The co-occurrence of an  'Antipsychotic Medications' order with any 'Diagnosis of...' 
            //       [Diagnosis: 'Diagnosis of Schizophrenia'] or 
            //       [Diagnosis: 'Diagnosis of Bipolar Disorder'] or 
            //       [Diagnosis: 'Other Bipolar Disorder']  

            //  The co-occurrence of a 'Benzodiazepine Medications' order with any of
            //     [Diagnosis: 'Seizure Disorder'] or 
            //     [Diagnosis: 'REM Sleep Behavior Disorder'] or 
            //     [Diagnosis: 'Benzodiazepine Withdrawal'] or 
            //     [Diagnosis: 'Alcohol Withdrawal'] or 
            //     [Diagnosis: 'Generalized Anxiety Disorder']  

            //with a prevalence period that Overlaps the medication order interval

            //antipsychotic medics not benzo
            var exclusionCondition1 = antipsychoticCondition && !benzodiazepineCondition
                && patient.Diagnosis.Any(d => d.Overlaps(antipsychoticInterval)
                 && (d.ActivityCode.ValueSets.Contains(Diagnosis_Schizophrenia)
                  || d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder)
                  || d.ActivityCode.ValueSets.Contains(Diagnosis_OtherBipolarDisorder)));

// benzo no antipsychotic
            var exclusionCondition2 = !antipsychoticCondition && benzodiazepineCondition
                && patient.Diagnosis.Any(d => d.Overlaps(benzodiazepineInterval)
                 && (d.ActivityCode.ValueSets.Contains(Diagnosis_SeizureDisorder)
                  || d.ActivityCode.ValueSets.Contains(Diagnosis_REMSleepBehaviorDisorder)
                  || d.ActivityCode.ValueSets.Contains(Diagnosis_BenzodiazepineWithdrawal)
                  || d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholWithdrawal)
                  || d.ActivityCode.ValueSets.Contains(Diagnosis_GeneralizedAnxietyDisorder)));

            //both exist

            var exclusionCondition3 = antipsychoticCondition && benzodiazepineCondition
                && (patient.Diagnosis.Any(d => d.Overlaps(benzodiazepineInterval)
                 && (d.ActivityCode.ValueSets.Contains(Diagnosis_SeizureDisorder)
                 || d.ActivityCode.ValueSets.Contains(Diagnosis_REMSleepBehaviorDisorder)
                 || d.ActivityCode.ValueSets.Contains(Diagnosis_BenzodiazepineWithdrawal)
                 || d.ActivityCode.ValueSets.Contains(Diagnosis_AlcoholWithdrawal)
                 || d.ActivityCode.ValueSets.Contains(Diagnosis_GeneralizedAnxietyDisorder))) &&
                 (patient.Diagnosis.Any(d => d.Overlaps(antipsychoticInterval)
                && (d.ActivityCode.ValueSets.Contains(Diagnosis_Schizophrenia)
                 || d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder)
                 || d.ActivityCode.ValueSets.Contains(Diagnosis_OtherBipolarDisorder)))));


            // The three conditions split on which classes repeat, so at most one of them can be
            // true. With repeated antipsychotics only, a schizophrenia or bipolar diagnosis must
            // overlap the antipsychotic window. With repeated benzodiazepines only, one of the
            // five benzodiazepine-group diagnoses must overlap the benzodiazepine window. With
            // both repeating, a diagnosis from each group is needed. Example: a patient with both
            // classes repeated but only a schizophrenia diagnosis is not excluded.
            if(exclusionCondition1 || exclusionCondition2 || exclusionCondition3)
            return true;

            return false;

        }
        #endregion

        #region Numerator
        /// <summary>
        /// Every exclusion case requires a repeated condition that Numerator2 also tests, so a
        /// patient flagged by NumeratorExclusion also satisfies Numerator2.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            if (Numerator2(patient, period))
            {
                result.SetNumerator(1);
            }
        }
        /// <summary>
        /// Public counterpart of the numerator decision. It returns the bool and leaves result
        /// untouched.
        /// </summary>
        public bool Numerator2(PatientRoot patient, MeasurementPeriod period)
        {
            //  Repeated 'Antipsychotic Medications' orders or repeated 'Benzodiazepine Medications' orders

            const string MedicationOrder_Antipsychotic = "2.16.840.1.113883.3.464.1003.196.12.1523";

            // These locals hide the class constants of the same names and repeat their values.
            // Editing only the class-level identifiers therefore changes NumeratorExclusion2 but
            // not this method.
            const string MedicationOrder_Benzodiazepine = "2.16.840.1.113883.3.464.1003.196.12.1522";


          // This is identical to the antipsychotic test in NumeratorExclusion2. Keep the two in
          // step, or a patient could be excluded without meeting the numerator.
          var antipsychoticCondition = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)
                 && patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1)
                 && med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Antipsychotic)));

          var benzodiazepineCondition = patient.MedicationsOrdered.Any(mo => mo.StartsDuring(period) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)
                 && patient.MedicationsOrdered.Any(med => mo.StartsAfterEnd(med, TemporalUnit.Day, TemporalBound.Low, 1)
                 && med.During(period) && med.ActivityCode.ValueSets.Contains(MedicationOrder_Benzodiazepine)));

          // Pairs must come from the same value set. Example: one antipsychotic order and one
          // benzodiazepine order in the period, with no second order of either class, returns
          // false.
          if (antipsychoticCondition || benzodiazepineCondition)
                return true;

            return false;
        }
        #endregion

    }
}
