/*
 * Decides, for one patient and one measurement period, whether the patient enters the initial
 * population, is excluded, meets the numerator or has a denominator exception for depression
 * screening with follow-up. PatientPopulation runs the age and encounter checks and stores the
 * matching encounters in the result under one string key. DenominatorExclusion,
 * DenominatorException and the three numerator helpers read that list back, so PatientPopulation
 * must run first. Each numerator helper picks the most recent screening assessment tied to a
 * qualifying encounter. It then accepts a negative result outright, or a positive result only with
 * same-day follow-up. Each population is recorded by calling its setter on the result with 1.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Linq;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS2v11Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_BipolarDiagnosis = "2.16.840.1.113883.3.600.450";      //Bipolar Diagnosis
        private const string Diagnosis_DepressionDiagnosis = "2.16.840.1.113883.3.600.145";   //Depression Diagnosis
        private const string EncounterPerformed_DepressionScreeningEncounterCodes = "2.16.840.1.113883.3.600.1916"; //Depression Screening Encounter Codes
        private const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";    //Physical Therapy Evaluation
        private const string InterventionOrder_ReferralForAdolescentDepression = "2.16.840.1.113883.3.526.3.1570";    //Referral for Adolescent Depression, Ages 12 to 17
        private const string InterventionOrder_ReferralForAdultDepression = "2.16.840.1.113883.3.526.3.1571";    //Referral for Adult Depression, Ages 18 and Older
        private const string InterventionPerformed_FollowUpAdolescentDepression = "2.16.840.1.113883.3.526.3.1569";    //Follow-up for Adolescent Depression, Ages 12 to 17
        private const string InterventionPerformed_FollowUpAdultDepression = "2.16.840.1.113883.3.526.3.1568";    //Follow-up for Adult Depression, Ages 18 and Older
        private const string MedicationOrder_AdolescentDepressionMedications = "2.16.840.1.113883.3.526.3.1567";     //Adolescent Depression Medications
        private const string MedicationOrder_AdultDepressionMedications = "2.16.840.1.113883.3.526.3.1566";     //Adult Depression Medications
        private const string Notdone_MedicalrReason = "2.16.840.1.113883.3.526.3.1007"; //Medical Reason, Not Done
        private const string Notdone_PatientDeclined = "2.16.840.1.113883.3.526.3.1582";    //Patient Declined
        private const string AssessmentPerformed_AdolescentDepressionScreening = "73831-0"; //Adolescent Depression Screening
        private const string AssessmentPerformed_AdultDepressionScreening = "73832-8"; //Adult Depression Screening
        private const string Result_PositiveDepressionScreening_Code = "428181000124104";        //Positive Depression Screening result code
        private const string Result_NegativeDepressionScreening_Code = "428171000124102";        //Negative Depression Screening result code
        /// <summary>
        /// PatientPopulation writes the filtered encounter list under this key, and every other
        /// override and numerator helper reads it back under the same key, so the key must stay
        /// identical in all of them.
        /// </summary>
        private const string QualifyingEncounterforDepressionScreening = "Qualifying Encounter for Depression Screening";   //Key for the qualifying encounter list
        public CMS2v11Population1Evaluator()
        {
            Name = "Population1";
        }
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This is the age gate for the initial population: birth is compared with the period
            // start in years on the low bound, with offset 12 and flag true; the encounter test
            // below is separate, and both must hold.
            var birthLTPeriodStart12 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 12, true);
            // Keeps encounters coded in either encounter value set that fall during the period;
            // ToList materializes the list once, so the stored list is fixed rather than a query
            // re-run by later steps.
            var listOfEncounters = patient.EncountersPerformed
                .Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DepressionScreeningEncounterCodes)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation))
                    && TemporalOps.During(enc, period))
                .ToList();
            // An empty encounter list leaves the population unset and stores nothing, even for a
            // patient who passes the age test.
            if (birthLTPeriodStart12 && listOfEncounters.Count > 0)
            {
                result.SetPatientPopulation(1);
                // The stored list is the only link from later steps to encounters, so widening or
                // narrowing the filter above also changes the exclusion, exception and numerator
                // checks.
                result.Encounters.Add(QualifyingEncounterforDepressionScreening, listOfEncounters);
            }

        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Depends on PatientPopulation having stored the list under this key.
            var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
            // True when at least one diagnosis in either the depression or bipolar value set
            // starts before the start of some qualifying encounter. The test is in minutes on the
            // low bound, with offset 0 and flag false. One such diagnosis is enough, and further
            // ones change nothing.
            var excludedDepressionDiagnosis =  patient.Diagnosis.Any(d=> (d.ActivityCode.ValueSets.Contains(Diagnosis_DepressionDiagnosis) || d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDiagnosis)) &&  qualifyingEcounter.Any(ep => TemporalOps.StartsBeforeStart(d, ep, TemporalUnit.Minute, TemporalBound.Low, 0, false))); 
            if(excludedDepressionDiagnosis)
            {
                result.SetDenominatorExclusion(1);
            }
            
        }
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // All three helpers are called before the OR, so each runs even when an earlier one
            // already passed; none of them writes to the result, so their order does not change
            // the outcome.
            bool num001 = NUM001(patient, period, result);
            bool num002 = NUM002(patient, period, result);
            bool num003 = NUM003(patient, period, result);
            // Any single helper returning true sets the numerator; the adolescent and adult paths
            // share this one numerator.
            if (num001 || num002 || num003)
            {
                result.SetNumerator(1);
            }
        }
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)

        {
            // This is the same list PatientPopulation stored; exclusion and exception both read it
            // and neither changes it.
            var epList = result.Encounters[QualifyingEncounterforDepressionScreening];

            // Finds a not-done adolescent screening: an assessment with the adolescent code whose
            // negation reason code is in the medical-reason or patient-declined value set, and
            // which starts during a qualifying encounter. The null checks on NegationReason and
            // ReasonCode come first, so assessments without a negation are skipped by
            // short-circuit rather than dereferenced.
            bool expr009 = patient.AssessmentPerformed.Any(rka => rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening
                && rka.NegationReason != null
                && rka.NegationReason.ReasonCode != null
                && (rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalrReason)
                || rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientDeclined))
                && epList.Any(ep => TemporalOps.StartsDuring(rka, ep)));

            // Finds an adolescent screening that has a result and relates to a qualifying
            // encounter by the day-based StartsBeforeStart test, with offset 14 on the high bound;
            // unlike the numerator filters, there is no same-day alternative here.
            bool expr010 = patient.AssessmentPerformed.Any(rka => epList.Any(ep =>
                                                        TemporalOps.StartsBeforeStart(rka, ep, TemporalUnit.Day, TemporalBound.High, 14, true))
                                                        && rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening
                                                        && rka.Result != null);

            // Adult counterpart of expr009, using the same two reason value sets and the same
            // during-encounter test.
            bool expr011 = patient.AssessmentPerformed.Any(rka => rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening
                && rka.NegationReason != null
                && rka.NegationReason.ReasonCode != null
                && (rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalrReason)
                || rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientDeclined))
                && epList.Any(ep => TemporalOps.StartsDuring(rka, ep)));

            // Adult counterpart of expr010, with the same 14-day high-bound test.
            bool expr012 = patient.AssessmentPerformed.Any(rka => epList.Any(ep =>
                                                        TemporalOps.StartsBeforeStart(rka, ep, TemporalUnit.Day, TemporalBound.High, 14, true))
                                                        && rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening
                                                        && rka.Result != null);

            // && binds tighter than ||, so this reads as (expr009 && !expr010) || (expr011 &&
            // !expr012). Example: a declined adolescent screening with no resulted adolescent
            // screening makes the left side true and sets the exception whatever the adult values
            // are. If a resulted adolescent screening also exists, only the adult pair can set it.
            if (expr009 && !expr010|| expr011 && !expr012)
            {
                result.SetDenominatorException(1);
            }
        }

        // Numerator
        private bool NUM001(PatientRoot patient, MeasurementPeriod period, LogicResult result)

        { 
            var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
            
            // Candidates are adolescent-tool assessments with a non-null result code. Each must
            // either pass the day-based StartsBeforeStart test with offset 14 against some
            // qualifying encounter, or start on the same day as one. Only the candidate picked by
            // EffectiveTime.Low is used afterwards.
            var mostRecentAP = patient.AssessmentPerformed.Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening &&
                                    rka.Result != null && rka.Result.Code != null &&
                                    qualifyingEcounter.Any(ep => TemporalOps.StartsBeforeStart(rka, ep, TemporalUnit.Day, TemporalBound.High, 14, true) ||
                                    TemporalOps.StartsSameDay(rka, ep)))
                            .MostRecent(mr => mr.EffectiveTime.Low);

            // With no picked assessment, this path cannot meet the numerator.
            if (mostRecentAP is null)
            {
                return false;
            }
            // Age test on the high bound: the patient was born within 17 years before the start of
            // the period.
            var boolBirthDate17 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 17, true);
            // Only the negative and positive codes are recognized. Because only the most recent
            // assessment is examined, any other code on it leads to false even if an earlier
            // assessment had a recognized code.
            if (mostRecentAP.Result.Code.Code == Result_NegativeDepressionScreening_Code && boolBirthDate17)
            {
                return true;
            }
            else if (mostRecentAP.Result.Code.Code == Result_PositiveDepressionScreening_Code && boolBirthDate17)
            {
                // A positive result needs at least one same-day follow-up, matched to the picked
                // assessment by StartsSameDay: an adolescent follow-up intervention performed, an
                // adolescent referral order, or an adolescent medication order.
                return patient.InterventionPerformed.Any(ip => TemporalOps.StartsSameDay(ip, mostRecentAP)
                        && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdolescentDepression))
                        || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, mostRecentAP)
                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdolescentDepression))
                        || patient.MedicationsOrdered.Any(mo => TemporalOps.StartsSameDay(mo, mostRecentAP)
                            && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdolescentDepressionMedications));
            }
            // Reached when the age test fails, or the result code is neither the negative nor the
            // positive code.
            return false;
        }

        private bool NUM002(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
            // The adolescent and adult tools are picked separately with the same encounter filter,
            // so a patient may have one of each; this helper can accept either tool.
            var mostRecentAdolescent = patient.AssessmentPerformed
                    .Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening &&
                                    rka.Result != null && rka.Result.Code != null &&
                                    qualifyingEcounter.Any(ep => TemporalOps.StartsBeforeStart(rka, ep, TemporalUnit.Day, TemporalBound.High, 14, true) ||
                                    TemporalOps.StartsSameDay(rka, ep)))
                    .MostRecent(mr => mr.EffectiveTime.Low);

            var mostRecentAdult = patient.AssessmentPerformed
                    .Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening &&
                                    rka.Result != null && rka.Result.Code != null &&
                                    qualifyingEcounter.Any(ep => TemporalOps.StartsBeforeStart(rka, ep, TemporalUnit.Day, TemporalBound.High, 14, true) ||
                                    TemporalOps.StartsSameDay(rka, ep)))
                    .MostRecent(mr => mr.EffectiveTime.Low);
            // Returns early only when neither tool produced a candidate; one missing tool alone
            // does not end the check.
            if (mostRecentAdolescent is null && mostRecentAdult is null)
            {
                return false;
            }
            // Both age tests must hold: the low-bound test with offset 17 and flag true, and the
            // high-bound test with offset 18 and flag false. The same flag gates the adolescent
            // and the adult branches below.
            var boolBirthDate1217 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 17, true)
                && TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 18, false);

            // The adolescent tool is checked first; a positive adolescent result without
            // follow-up falls through to the adult tool.
            if (mostRecentAdolescent != null && mostRecentAdolescent.Result.Code.Code == Result_NegativeDepressionScreening_Code && boolBirthDate1217)
            {
                return true;
            }
            else if (mostRecentAdolescent != null && mostRecentAdolescent.Result.Code.Code == Result_PositiveDepressionScreening_Code && boolBirthDate1217)
            {
                // A positive adolescent screening counts only with adolescent-specific follow-up,
                // referral or medication on the same day; if none exists, nothing is returned here
                // and the adult tool is checked next.
                if (patient.InterventionPerformed.Any(ip => TemporalOps.StartsSameDay(ip, mostRecentAdolescent)
                                    && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdolescentDepression))
                                    || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, mostRecentAdolescent)
                                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdolescentDepression))
                                    || patient.MedicationsOrdered.Any(mo => TemporalOps.StartsSameDay(mo, mostRecentAdolescent)
                                            && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdolescentDepressionMedications)))
                {
                    return true;
                }
            }
            // Reached only when the adolescent screening is missing or did not meet the numerator.
            if (mostRecentAdult != null && mostRecentAdult.Result.Code.Code == Result_NegativeDepressionScreening_Code && boolBirthDate1217)
            {
                return true;
            }
            else if (mostRecentAdult != null && mostRecentAdult.Result.Code.Code == Result_PositiveDepressionScreening_Code && boolBirthDate1217)
            {
                // For the adult tool, the follow-up must come from the adult value sets even
                // though the same age flag is used, so an adult screening followed only by
                // adolescent follow-up does not count.
                return patient.InterventionPerformed.Any(ip => TemporalOps.StartsSameDay(ip, mostRecentAdult)
                                    && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdultDepression))
                                    || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, mostRecentAdult)
                                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdultDepression))
                                    || patient.MedicationsOrdered.Any(mo => TemporalOps.StartsSameDay(mo, mostRecentAdult)
                                            && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdultDepressionMedications));
            }

            // Reached when the age flag is false, or when neither picked assessment has an
            // accepted result with the needed follow-up.
            return false;
        }

        private bool NUM003(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
            // Uses the same encounter filter as NUM001, but for the adult screening code.
            var mostRecentAP = patient.AssessmentPerformed.Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening &&
                                    rka.Result != null && rka.Result.Code != null &&
                                    qualifyingEcounter.Any(ep => TemporalOps.StartsBeforeStart(rka, ep, TemporalUnit.Day, TemporalBound.High, 14, true) ||
                                    TemporalOps.StartsSameDay(rka, ep)))
                            .MostRecent(mr => mr.EffectiveTime.Low);

            if (mostRecentAP is null)
            {
                return false;
            }
            // Adult age gate: the low-bound test with offset 18 and flag true, unlike the
            // high-bound test with offset 17 in NUM001.
            var boolBirthDate18 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);

            if (mostRecentAP.Result.Code.Code == Result_NegativeDepressionScreening_Code && boolBirthDate18)
            {
                return true;
            }
            else if (mostRecentAP.Result.Code.Code == Result_PositiveDepressionScreening_Code && boolBirthDate18)
            {
                // A positive adult result counts only with a same-day adult follow-up
                // intervention, adult referral order or adult medication order.
                return patient.InterventionPerformed.Any(ip => TemporalOps.StartsSameDay(ip, mostRecentAP)
                                    && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdultDepression))
                                    || patient.InterventionOrders.Any(io => TemporalOps.StartsSameDay(io, mostRecentAP)
                                            && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdultDepression))
                                    || patient.MedicationsOrdered.Any(mo => TemporalOps.StartsSameDay(mo, mostRecentAP)
                                            && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdultDepressionMedications));
            }
            // Also reached for a result code other than the negative and positive codes.
            return false;
        }

    }
}
