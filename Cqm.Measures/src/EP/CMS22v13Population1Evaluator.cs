/*
 * Scores blood pressure screening per encounter for one population of a measure. PatientPopulation
 * builds a per-patient query object and keeps non-virtual screening encounters in the measurement
 * period for patients aged 18 or older, and the exclusion, numerator and exception methods then
 * read that same object. Encounters are grouped by the latest systolic and diastolic readings on
 * the encounter's day into normal, elevated, first-hypertensive and second-hypertensive groups;
 * the second depends on an elevated reading before the encounter. An abnormal group counts toward
 * the numerator only when the required orders or a hypertension referral start on the encounter's
 * day. Patient refusals of those orders, or of the measurement itself, feed the denominator
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// One instance serves many patients in turn. Query is assigned only in PatientPopulation, so
    /// the other three methods rely on it having run first for the same patient and period; before
    /// that, Query is null. Every count passed to result is a number of encounters, not patients.
    /// </summary>
    public class CMS22v13Population1Evaluator : LogicEvaluator
    {
        // Diagnosis: Diagnosis of Hypertension
        private const string Diagnosis_DiagnosisofHypertension = "2.16.840.1.113883.3.600.263";

        // Diagnostic Study, Order: EKG 12 Channel Panel
        private const string DiagnosticStudyOrder_EKG12ChannelPanelCode = "34534-8";

        // Diagnostic Study, Order: EKG study
        private const string DiagnosticStudyOrder_EKGstudyCode = "11524-6";

        // Encounter, Performed: Encounter to Screen for Blood Pressure
        private const string EncounterPerformed_EncountertoScreenforBloodPressure = "2.16.840.1.113883.3.600.1920";

        // Intervention, Order: Dietary Recommendations
        private const string InterventionOrder_DietaryRecommendations = "2.16.840.1.113883.3.600.1515";

        // Intervention, Order: Follow up within 4 weeks
        private const string InterventionOrder_FollowUpWithin4Weeks = "2.16.840.1.113883.3.526.3.1578";
        /// <summary>
        /// Six-month follow-up order set, matched with HasActivity. It feeds the rescreen list used
        /// by the elevated and 130 to 139 groups, and it also appears in their refusal checks.
        /// </summary>
        private const string InterventionOrder_FollowUpWithin6Months = "2.16.840.1.113762.1.4.1108.125";

        // Intervention, Order: Lifestyle Recommendation
        private const string InterventionOrder_LifestyleRecommendation = "2.16.840.1.113883.3.526.3.1581";

        // Intervention, Order: Recommendation to increase Physical Activity
        private const string InterventionOrder_RecommendationtoIncreasePhysicalActivity = "2.16.840.1.113883.3.600.1518";

        // Intervention, Order: Referral or Counseling for Alcohol Consumption
        private const string InterventionOrder_ReferralOrCounselingforAlcoholConsumption = "2.16.840.1.113883.3.526.3.1583";

        // Intervention, Order: Referral to PCP or alternate provider
        private const string InterventionOrder_ReferraltoPrimaryCareOrAlternateProvider = "2.16.840.1.113883.3.526.3.1580";

        // Intervention, Order: Weight Reduction recommended
        private const string InterventionOrder_WeightReductionRecommended = "2.16.840.1.113883.3.600.1510";

        // Laboratory Test, Order: Laboratory Tests for Hypertension
        private const string LaboratoryTestOrder_LaboratoryTestsHypertension = "2.16.840.1.113883.3.600.1482";

        // Medication, Order: Pharmacologic Therapy for Hypertension
        private const string MedicationOrder_PharmacologicTherapyforHypertension = "2.16.840.1.113883.3.526.1577";

        // Reason: Finding of elevated blood pressure or Hypertension
        private const string Reason_FindingofElevatedBloodPressureOrHypertension = "2.16.840.1.113762.1.4.1047.514";

        // Reason: Medical Reason
        private const string Reason_MedicalReason = "2.16.840.1.113883.3.526.3.1007";

        // Reason: Patient Declined
        private const string Reason_PatientDeclined = "2.16.840.1.113883.3.526.3.1582";

        // Physical Exam, Performed: Diastolic BP
        private const string PhysicalExamPerformed_DiastolicBPCode = "8462-4";

        // Physical Exam, Performed: Systolic BP
        private const string PhysicalExamPerformed_SystolicBPCode = "8480-6";

        /// <summary>
        /// The five lifestyle order sets, grouped so that HasActivity can test them together. The
        /// refusal checks spread this array into larger arrays that add follow-up or referral sets,
        /// so editing it changes what counts as done and what counts as declined.
        /// </summary>
        private static readonly string[] NonPharmacologicalInterventionValueSets = new string[]
        {
            InterventionOrder_LifestyleRecommendation,
            InterventionOrder_WeightReductionRecommended,
            InterventionOrder_DietaryRecommendations,
            InterventionOrder_RecommendationtoIncreasePhysicalActivity,
            InterventionOrder_ReferralOrCounselingforAlcoholConsumption
        };

        /// <summary>
        /// Per-patient query state, replaced for each patient in PatientPopulation. The exclusion
        /// and numerator methods pass their matched encounters back to it through RemoveAll.
        /// </summary>
        private CMS22v13Query Query;

        public CMS22v13Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Counts encounters where a BP measurement was not taken for a medical reason or a
        /// refusal, plus encounters in any reading group where the patient declined a required
        /// order. Union keeps each encounter once, as judged by EncounterRef equality. Unlike the
        /// exclusion and numerator methods, this one calls no RemoveAll. The subject, patient and
        /// period arguments go unused; all data come from Query.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var denEx =
                Query.EncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement
                .Union(Query.EncounterWithOrderForHypertensionFollowUpDeclinedByPatient)
                .ToList();
            if (denEx.Count > 0) result.SetDenominatorException(denEx.Count);
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The diagnosis must start before the encounter starts, compared to the minute, and
            // must also overlap the encounter. For example, a hypertension diagnosis starting at
            // 10:00 fails StartsBeforeStart for an encounter that began at 09:30 that day, while a
            // diagnosis begun months earlier and still overlapping the encounter excludes it.
            var denEx =
                Query.QualifyingEncounterDuringMeasurementPeriod
                    .Where(enc => patient.Diagnosis.Any(d =>
                        d.HasActivity(Diagnosis_DiagnosisofHypertension)
                        && d.StartsBeforeStart(enc, TemporalUnit.Minute)
                        && d.Overlaps(enc)))
                .ToList();
            if (denEx.Count > 0)
            {
                // The count comes from the materialized list before that list is handed to
                // Query.RemoveAll, so whatever RemoveAll does to Query's state cannot change the
                // recorded number.
                result.SetDenominatorExclusion(denEx.Count);
                Query.RemoveAll(denEx);
            }
        }

        /// <summary>
        /// An encounter enters the numerator through any of five groups: a normal reading, or one
        /// of four abnormal-reading groups that also have the required orders or a referral on the
        /// encounter day. Because the groups are joined with Union, an encounter matching two
        /// groups adds one to the count, not two.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var num =
                Query.EncounterWithNormalBloodPressureReading
                .Union(Query.EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80AndInterventions)
                .Union(Query.EncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80AndInterventions)
                .Union(Query.EncounterWithSecondHypertensiveReadingSbp130To139OrDbp80To89AndInterventions)
                .Union(Query.EncounterWithSecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualto90AndInterventions)
                .ToList();
            // The count and RemoveAll both use this one list, built by ToList above, so they agree
            // even if RemoveAll changes what Query hands out later.
            if (num.Count > 0)
            {
                result.SetNumerator(num.Count);
                Query.RemoveAll(num);
            }
        }

        /// <summary>
        /// Keeps qualifying encounters where AgeAtStart is at least 18, testing each encounter
        /// separately. For example, a patient who is 17 at one encounter and 18 at a later one
        /// contributes only the later encounter, giving a count of 1.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            // This is the only place Query is assigned. Because the query stores this patient's
            // lists after first use, building a new one per patient keeps one patient's lists from
            // carrying into the next.
            Query = new CMS22v13Query(patient, period);
            var pp =
                Query.QualifyingEncounterDuringMeasurementPeriod
                    .Where(enc => patient.AgeAtStart(enc) >= 18)
                    .ToList();
            // When no encounter qualifies, neither the result's patient population nor the query's
            // initial population is set.
            if (pp.Count > 0)
            {
                result.SetPatientPopulation(pp.Count);
                Query.SetInitialPopulation(pp);
            }
        }

        /// <summary>
        /// Holds one patient's data and the measurement period, which are passed to the base class.
        /// It derives every encounter group from QualifyingEncounterDuringMeasurementPeriod. Lists
        /// come in three styles: fields filled on first read through ??=, lists fetched through
        /// GetOrBuild with a builder and the property name, and properties that recompute on every
        /// read.
        /// </summary>
        private class CMS22v13Query : EncounterQuery
        {
            private List<EncounterRef> _encounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80;
            public List<EncounterRef> EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80
            {
                // The switch on this always takes its one non-null arm, so the getter runs the
                // builder on first read and returns the stored list after that. Every ??= property
                // below follows the same pattern.
                get => _encounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80 ??= this switch
                {
                    { } q => GetEncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80()
                };
            }

            /// <summary>
            /// Recomputed on every read, but it filters the cached elevated list, so it sees the
            /// readings as they were when that list was first built.
            /// </summary>
            public IEnumerable<EncounterRef> EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80AndInterventions
            {
                get => GetEncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80AndInterventions();
            }
            /// <summary>
            /// Uses the same filter as the cached elevated property but builds a new list on every
            /// read. The refusal check for elevated readings reads this property.
            /// </summary>
            public List<EncounterRef> EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80
            {
                get
                {
                    var EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80 = new List<EncounterRef>();
                    // The low diastolic bound of 1 sits above the 0 that LastDiastolicBP returns
                    // for a day without a reading. For example, 125/78 enters this group, while
                    // systolic 125 with no diastolic reading does not.
                    EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80.AddRange(
                        from enc in QualifyingEncounterDuringMeasurementPeriod
                        let sysBP = LastSystolicBP(enc)
                        let diasBP = LastDiastolicBP(enc)
                        where sysBP.Between(120, 129, true, true)
                        && diasBP.Between(1, 80, true, false)
                        select enc
                    );
                    return EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80;
                }
            }

            /// <summary>
            /// Backed by the Get method that filters with Except. This property feeds the numerator
            /// branch, while the GetOrBuild property below feeds the refusal check.
            /// </summary>
            public IEnumerable<EncounterRef> EncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80
            {
                get => GetEncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80();
            }

            /// <summary>
            /// Built by the _build method, which tests the prior-reading list before reading the
            /// day's values. The follow-up refusal check reads this property.
            /// </summary>
            public List<EncounterRef> EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80
            {
                get => GetOrBuild(
                new QueryBuilder(_buildEncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80),
                nameof(EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80));
            }

            public IEnumerable<EncounterRef> EncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80AndInterventions
            {
                get => GetEncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80AndInterventions();
            }

            private List<ActivityRef> _firstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional;
            /// <summary>
            /// Cached set of four-week follow-up orders plus hypertension referrals. It is used to
            /// decide whether a first hypertensive reading was acted on.
            /// </summary>
            public List<ActivityRef> FirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional
            {
                get => _firstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional ??= this switch
                {
                    { } q => GetFirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional()
                };
            }

            /// <summary>
            /// Encounters that have an earlier elevated reading. Encounters in this list count as
            /// second readings and are kept out of the first-reading group.
            /// </summary>
            public List<EncounterRef> EncounterWithHypertensiveReadingWithinYearPrior
            {
                get => GetOrBuild(
                new QueryBuilder(_buildEncounterWithHypertensiveReadingWithinYearPrior),
                nameof(EncounterWithHypertensiveReadingWithinYearPrior));
            }

            /// <summary>
            /// Recomputed on each read; DenominatorException is its only reader.
            /// </summary>
            public List<EncounterRef> EncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement
            {
                get => GetEncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement();
            }

            public IEnumerable<EncounterRef> EncounterWithNormalBloodPressureReading
            {
                get => GetEncounterWithNormalBloodPressureReading();
            }

            /// <summary>
            /// Recomputed on each read. It joins four refusal checks, one for each abnormal-reading
            /// group.
            /// </summary>
            public IEnumerable<EncounterRef> EncounterWithOrderForHypertensionFollowUpDeclinedByPatient
            {
                get => GetEncounterWithOrderForHypertensionFollowUpDeclinedByPatient();
            }

            /// <summary>
            /// Passes the Get method, not a _build method, to QueryBuilder. Both return
            /// List&lt;EncounterRef&gt;, so either can back GetOrBuild.
            /// </summary>
            public List<EncounterRef> EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89
            {
                get => GetOrBuild(
                new QueryBuilder(GetEncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89),
                nameof(EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89));
            }

            public IEnumerable<EncounterRef> EncounterWithSecondHypertensiveReadingSbp130To139OrDbp80To89AndInterventions
            {
                get => GetEncounterWithSecondHypertensiveReadingSbp130To139OrDbp80To89AndInterventions();
            }

            /// <summary>
            /// Encounters in the prior-reading list where either reading reaches 140/90. The 130 to
            /// 139 group requires systolic below 140 and diastolic below 90, so no encounter can be
            /// in both groups.
            /// </summary>
            public List<EncounterRef> EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90
            {
                get => GetOrBuild(
                new QueryBuilder(_buildEncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90),
                nameof(EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90));
            }

            public IEnumerable<EncounterRef> EncounterWithSecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualto90AndInterventions
            {
                get => GetEncounterWithSecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualto90AndInterventions();
            }

            /// <summary>
            /// The root list that every group is filtered from. A change to its builder shifts
            /// every population, exclusion and numerator count.
            /// </summary>
            public List<EncounterRef> QualifyingEncounterDuringMeasurementPeriod
            {
                get => GetOrBuild(
                new QueryBuilder(_buildQualifyingEncounterDuringMeasurementPeriod),
                nameof(QualifyingEncounterDuringMeasurementPeriod));
            }

            private List<ActivityRef> _secondHypertensiveReadingSbp130To139OrDbp80To89Interventions;
            public List<ActivityRef> SecondHypertensiveReadingSbp130To139OrDbp80To89Interventions
            {
                get => _secondHypertensiveReadingSbp130To139OrDbp80To89Interventions ??= this switch
                {
                    { } q => GetSecondHypertensiveReadingSbp130To139OrDbp80To89Interventions()
                };
            }

            private List<ActivityRef> _secondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined;
            public List<ActivityRef> SecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined
            {
                get => _secondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined ??= this switch
                {
                    { } q => GetSecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined()
                };
            }

            private List<ActivityRef> _secondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions;
            public List<ActivityRef> SecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions
            {
                get => _secondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions ??= this switch
                {
                    { } q => GetSecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions()
                };
            }

            /// <summary>
            /// Unlike the cached 130 to 139 declined list, this is rebuilt on every read. It is
            /// read inside a per-encounter Any, so its unions run again for each encounter tested.
            /// </summary>
            public IEnumerable<ActivityRef> SecondHypertensiveReadingSBPGreaterThanOrEqualTo140OrDBPGreaterThanOrEqualTo90InterventionsDeclined
            {
                get => GetSecondHypertensiveReadingSBPGreaterThanOrEqualTo140OrDBPGreaterThanOrEqualTo90InterventionsDeclined();
            }

            /// <summary>
            /// Only forwards to the base. The ??= lists are filled on first read, so constructing
            /// the query does no filtering itself.
            /// </summary>
            public CMS22v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period) { }

            private List<PhysicalExamPerformedRef> _diastolicBpReadings;
            /// <summary>
            /// The private source lists below pull raw readings and orders from the patient with no
            /// date filter. Date tests happen where these lists are used.
            /// </summary>
            private List<PhysicalExamPerformedRef> DiastolicBpReadings
            {
                get => _diastolicBpReadings ??= this switch
                {
                    { } q => GetDiastolicBpReadings()
                };
            }

            private List<ResultActivityRef> _followUpWithRescreenWithin6Months;
            private List<ResultActivityRef> FollowUpWithRescreenWithin6Months
            {
                get => _followUpWithRescreenWithin6Months ??= this switch
                {
                    { } q => GetFollowUpWithRescreenWithin6Months()
                };
            }

            private List<ActivityRef> _laboratoryTestOrEcgForHypertension;
            public List<ActivityRef> LaboratoryTestOrEcgForHypertension
            {
                get => _laboratoryTestOrEcgForHypertension ??= this switch
                {
                    { } q => GetLaboratoryTestOrEcgForHypertension()
                };
            }

            private List<OrderActivityRef> _laboratoryTestOrEcgForHypertensionNotOrdered;
            public List<OrderActivityRef> LaboratoryTestOrEcgForHypertensionNotOrdered
            {
                get => _laboratoryTestOrEcgForHypertensionNotOrdered ??= this switch
                {
                    { } q => GetLaboratoryTestOrEcgForHypertensionNotOrdered()
                };
            }

            private List<ActivityRef> _nonPharmacologicalInterventions;
            private List<ActivityRef> NonPharmacologicalInterventions
            {
                get => _nonPharmacologicalInterventions ??= this switch
                {
                    { } q => GetNonPharmacologicalInterventions()
                };
            }

            private List<ResultActivityRef> _nonPharmacologicalInterventionNotOrdered;
            public List<ResultActivityRef> NonPharmacologicalInterventionNotOrdered
            {
                get => _nonPharmacologicalInterventionNotOrdered ??= this switch
                {
                    { } q => GetNonPharmacologicalInterventionNotOrdered()
                };
            }

            private List<ResultActivityRef> _referralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading;
            private List<ResultActivityRef> ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading
            {
                get => _referralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading ??= this switch
                {
                    { } q => GetReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading()
                };
            }

            private List<PhysicalExamPerformedRef> _systolicBpReadings;
            private List<PhysicalExamPerformedRef> SystolicBpReadings
            {
                get => _systolicBpReadings ??= this switch
                {
                    { } q => GetSystolicBpReadings()
                };
            }

            private List<EncounterRef> GetEncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80()
            {
                var EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80 = new List<EncounterRef>();
                EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80
                    .AddRange(QualifyingEncounterDuringMeasurementPeriod
                    .Where(enc => LastSystolicBP(enc).Between(120, 129, true, true) && LastDiastolicBP(enc).Between(1, 80, true, false)));
                return EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80;
            }

            /// <summary>
            /// An elevated encounter passes in two ways: a six-month follow-up order and a
            /// lifestyle order both start during its day, or a hypertension-reason referral starts
            /// that day. For example, a follow-up order with no lifestyle order fails the first
            /// branch and passes only if a referral is also present.
            /// </summary>
            private IEnumerable<EncounterRef> GetEncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80AndInterventions()
            {
                return EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80
                    .Where(enc => FollowUpWithRescreenWithin6Months.Any(fu => fu.StartsDuringDayOf(enc)) &&
                                  NonPharmacologicalInterventions.Any(io =>
                                      io.StartsDuringDayOf(enc)))
                    .Union(EncounterWithElevatedBloodPressureReadingSbp120To129AndDbpLessThan80
                        .Where(enc => ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading.Any(r =>
                            r.StartsDuringDayOf(enc))));
            }

            private IEnumerable<EncounterRef> GetEncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80()
            {
                // Keeps encounters where both readings are present and systolic reaches 130 or
                // diastolic reaches 80, then drops those in the prior-reading list. For example,
                // 128/82 qualifies on diastolic, while 128 with no diastolic reading (returned as
                // 0) does not. Except also drops repeats, as judged by EncounterRef equality.
                return (from enc in QualifyingEncounterDuringMeasurementPeriod
                        let sysBP = LastSystolicBP(enc)
                        let diasBP = LastDiastolicBP(enc)
                        where sysBP != 0 && diasBP != 0 && (sysBP >= 130 || diasBP >= 80)
                        select enc).Except(EncounterWithHypertensiveReadingWithinYearPrior);
            }

            private IEnumerable<EncounterRef> GetEncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80AndInterventions()
            {
                // The encounter passes when a first-reading intervention and a lifestyle order
                // both start on its day, or when a hypertension referral does. The intervention
                // list already holds those referrals, but in the first branch they still need a
                // lifestyle order; the second branch is what lets a referral stand alone.
                return EncounterWithFirstHypertensiveReadingSbpGreaterThanOrEqualTo130OrDbpGreaterThanOrEqualTo80
                    .Where(enc => (FirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional
                        .Any(io => io.StartsDuringDayOf(enc)) &&
                        NonPharmacologicalInterventions.Any(npi => npi.StartsDuringDayOf(enc))) ||
                        ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading
                            .Any(r => r.StartsDuringDayOf(enc)));
            }

            /// <summary>
            /// Finds BP exams recorded as not done for a medical reason or a patient refusal. It
            /// then keeps qualifying encounters whose day contains such an exam's AuthorDate; the
            /// exam's effective time is not consulted.
            /// </summary>
            private List<EncounterRef> GetEncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement()
            {
                // Reads PhysicalExamsPerformed directly instead of the cached reading lists,
                // because those lists keep only exams with a non-null Result.
                var bpExamsNotDone = _patient
                        .PhysicalExamsPerformed
                        .Where(pep => pep.HasNegationReason(Reason_MedicalReason, Reason_PatientDeclined)
                                      && pep.HasActivityCode(
                                          PhysicalExamPerformed_SystolicBPCode,
                                          PhysicalExamPerformed_DiastolicBPCode))
                        .ToList();

                var EncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement = new List<EncounterRef>();
                EncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement
                    .AddRange(QualifyingEncounterDuringMeasurementPeriod.Where(enc => bpExamsNotDone
                        .Any(nd => nd.AuthorDate.During(enc.DayOf()))));
                return EncounterWithMedicalReasonForNotObtainingOrPatientDeclinedBloodPressureMeasurement;
            }

            /// <summary>
            /// A reading is normal when systolic lies between 1 and 119 and diastolic is tested
            /// against bounds 1 and 80. The low bounds of 1 exclude the 0 returned for a missing
            /// reading. For example, 118/76 is normal, while 118 with no diastolic reading is not.
            /// </summary>
            private IEnumerable<EncounterRef> GetEncounterWithNormalBloodPressureReading()
            {
                return QualifyingEncounterDuringMeasurementPeriod
                    .Where(enc => LastSystolicBP(enc).Between(1, 119, true, true) && LastDiastolicBP(enc).Between(1, 80, true, false));
            }

            private IEnumerable<EncounterRef> GetEncounterWithOrderForHypertensionFollowUpDeclinedByPatient()
            {
                // Each reading group has its own set of orders the patient can decline. For
                // elevated readings that set is any lifestyle order, a referral or the six-month
                // follow-up. The collection expression spreads the five lifestyle sets and adds
                // two more, giving HasActivity seven value sets; the array is rebuilt for each
                // refusal checked.
                var elevatedReadingDeclined = EncounterWithElevatedBPReadingSBP120to129AndDBPlessthan80
                    .Where(enc => _patient.InterventionOrdersRefusals.Any(io =>
                        io.HasActivity([
                            .. NonPharmacologicalInterventionValueSets,
                            InterventionOrder_ReferraltoPrimaryCareOrAlternateProvider,
                            InterventionOrder_FollowUpWithin6Months]) &&
                        io.HasNegationReason(Reason_PatientDeclined) &&
                        io.StartsDuringDayOf(enc)))
                    .ToList();

                // First hypertensive readings use the four-week follow-up instead of the six-month
                // one. The encounters come from the GetOrBuild property, not the Except-based one
                // used by the numerator.
                var firstHypertensiveReadingDeclined = EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80
                    .Where(enc => _patient.InterventionOrdersRefusals.Any(io =>
                        io.HasNegationReason(Reason_PatientDeclined) &&
                        io.StartsDuringDayOf(enc) &&
                        io.HasActivity([
                            .. NonPharmacologicalInterventionValueSets,
                            InterventionOrder_FollowUpWithin4Weeks,
                            InterventionOrder_ReferraltoPrimaryCareOrAlternateProvider])))
                    .ToList();

                // The two second-reading groups reuse prebuilt declined lists. A single declined
                // item starting on the encounter's day is enough.
                var secondHypertensiveReading130To139Declined = EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89
                    .Where(enc => SecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined
                        .Any(interventionDeclined => interventionDeclined.StartsDuringDayOf(enc)))
                    .ToList();

                var secondHypertensiveReading140Declined = EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90
                    .Where(enc => SecondHypertensiveReadingSBPGreaterThanOrEqualTo140OrDBPGreaterThanOrEqualTo90InterventionsDeclined
                        .Any(interventionDeclined => interventionDeclined.StartsDuringDayOf(enc)))
                    .ToList();

                // Union drops any encounter repeated across the four lists. A first-reading
                // encounter cannot appear in either second-reading list, because one requires
                // absence from the prior-reading list and the others require presence.
                return elevatedReadingDeclined
                    .Union(firstHypertensiveReadingDeclined)
                    .Union(secondHypertensiveReading130To139Declined)
                    .Union(secondHypertensiveReading140Declined);
            }

            private List<EncounterRef> GetEncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89()
            {
                var EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89 = new List<EncounterRef>();
                // Both readings must be present and below 140/90, with systolic 130 to 139 or
                // diastolic 80 to 89, and the encounter must be in the prior-reading list. For
                // example, 135/85 qualifies, 125/85 qualifies through diastolic, and 135/92 fails
                // the diastolic cap and falls to the 140/90 group.
                EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89
                    .AddRange(
                        from enc in QualifyingEncounterDuringMeasurementPeriod
                        let sysBP = LastSystolicBP(enc)
                        let diasBP = LastDiastolicBP(enc)
                        where (sysBP.Between(130, 139, true, true) || diasBP.Between(80, 89, true, true))
                              && sysBP > 0 && diasBP > 0 && sysBP < 140 && diasBP < 90
                              && EncounterWithHypertensiveReadingWithinYearPrior.Contains(enc)
                        select enc
                    );
                return EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89;
            }

            private IEnumerable<EncounterRef> GetEncounterWithSecondHypertensiveReadingSbp130To139OrDbp80To89AndInterventions()
            {
                // Passes when an item from the six-month follow-up interventions list, a lab or
                // ECG order and a lifestyle order all start on the encounter's day, or when a
                // hypertension referral does.
                return EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89
                    .Where(enc => SecondHypertensiveReadingSbp130To139OrDbp80To89Interventions
                        .Any(intervention => intervention.StartsDuringDayOf(enc)) &&
                        LaboratoryTestOrEcgForHypertension.Any(lto => lto.StartsDuringDayOf(enc)) &&
                        NonPharmacologicalInterventions.Any(npi => npi.StartsDuringDayOf(enc)))
                    .Union(EncounterwithSecondHypertensiveReadingSBP130to139OrDBP80to89
                        .Where(enc => ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading
                            .Any(io => io.StartsDuringDayOf(enc))));
            }

            private IEnumerable<EncounterRef> GetEncounterWithSecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualto90AndInterventions()
            {
                // Beyond the day-matched follow-up, lab or ECG and lifestyle orders, the 140/90
                // group also needs a non-negated pharmacologic therapy order on the encounter's
                // day. The referral branch again stands alone.
                return EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90
                    .Where(enc => SecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions
                        .Any(io => io.StartsDuringDayOf(enc)) &&
                        LaboratoryTestOrEcgForHypertension.Any(lto => lto.StartsDuringDayOf(enc)) &&
                        NonPharmacologicalInterventions.Any(npi => npi.StartsDuringDayOf(enc)) &&
                        _patient.MedicationsOrdered.Any(mo => !mo.Negation &&
                            mo.HasActivity(MedicationOrder_PharmacologicTherapyforHypertension) &&
                            mo.StartsDuringDayOf(enc)))
                    .Union(EncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90
                        .Where(enc => ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading
                            .Any(r => r.StartsDuringDayOf(enc))));
            }

            private List<EncounterRef> _buildEncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80()
            {
                var EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80 = new List<EncounterRef>();
                // The prior-reading list is tested first, so Contains runs before the readings are
                // looked up. For example, 132/70 qualifies when the encounter has no earlier
                // elevated reading.
                EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80
                    .AddRange(
                        from enc in QualifyingEncounterDuringMeasurementPeriod
                        where !EncounterWithHypertensiveReadingWithinYearPrior.Contains(enc)
                        let sysBP = LastSystolicBP(enc)
                        let diasBP = LastDiastolicBP(enc)
                        where sysBP > 0 && diasBP > 0 && (sysBP >= 130 || diasBP >= 80)
                        select enc
                    );
                return EncounterWithFirstHypertensiveReadingSBPGreaterthanorEqualto130OrDBPGreaterthanorEqualto80;
            }

            private List<EncounterRef> _buildEncounterWithHypertensiveReadingWithinYearPrior()
            {
                var EncounterWithHypertensiveReadingWithinYearPrior = new List<EncounterRef>();
                // For each encounter, takes the latest systolic reading and the latest diastolic
                // reading that StartsBeforeStart accepts against the encounter's day with a
                // one-year argument; the two may come from different dates. The systolic side also
                // requires ActivityCode.Code to equal the systolic code, while the diastolic side
                // relies on its source list alone. An earlier 134 systolic with 76 diastolic
                // places the encounter here.
                EncounterWithHypertensiveReadingWithinYearPrior
                    .AddRange(
                        from enc in QualifyingEncounterDuringMeasurementPeriod
                        let sysBPs = SystolicBpReadings
                            .Where(pep => pep.StartsBeforeStart(enc.DayOf(), TemporalUnit.Year, TemporalBound.High, 1, true) &&
                                          pep.ActivityCode.Code == PhysicalExamPerformed_SystolicBPCode)
                            .OrderBy(pep => pep.EffectiveTime.Low)
                            .LastOrDefault()
                        let diasBPs = DiastolicBpReadings
                            .Where(pep => pep.StartsBeforeStart(enc.DayOf(), TemporalUnit.Year, TemporalBound.High, 1, true))
                            .OrderBy(pep => pep.EffectiveTime.Low)
                            .LastOrDefault()
                        let systolicReading = sysBPs?.Result?.Value.ToDouble()
                        let diastolicReading = diasBPs?.Result?.Value.ToDouble()
                        where (systolicReading > 0 && diastolicReading > 0) && ( systolicReading >= 130 || diastolicReading >= 80 )
                        select enc
                    );
                return EncounterWithHypertensiveReadingWithinYearPrior;
            }

            private List<EncounterRef> _buildEncounterwithSecondHypertensiveReadingSBPGreaterthanorEqualto140ORDBPGreaterthanorEqualto90()
            {
                var encounters = new List<EncounterRef>();
                // Both readings must be present and systolic at least 140 or diastolic at least
                // 90. Intersect then keeps only encounters also in the prior-reading list and
                // removes repeats. For example, 142/88 qualifies when the encounter has an earlier
                // 136/84.
                encounters.AddRange((
                        from enc in QualifyingEncounterDuringMeasurementPeriod
                        let sysBP = LastSystolicBP(enc)
                        let diasBP = LastDiastolicBP(enc)
                        where sysBP > 0 && diasBP > 0 && (sysBP >= 140 || diasBP >= 90)
                        select enc
                    ).Intersect(EncounterWithHypertensiveReadingWithinYearPrior));
                return encounters;
            }

            private List<EncounterRef> _buildQualifyingEncounterDuringMeasurementPeriod()
            {
                var QualifyingEncounterDuringMeasurementPeriod = new List<EncounterRef>();
                // Keeps encounters from the BP-screening encounter set that fall during the
                // measurement period and are not flagged Virtual.
                QualifyingEncounterDuringMeasurementPeriod.AddRange(
                    _encounters.Where(enc => enc.HasActivity(EncounterPerformed_EncountertoScreenforBloodPressure) &&
                                             enc.During(_period) && !enc.Virtual));
                return QualifyingEncounterDuringMeasurementPeriod;
            }

            /// <summary>
            /// This returns the latest diastolic reading on the day of the encounter, because the
            /// readings are sorted ascending and LastOrDefault takes the tail. It returns 0 when
            /// that day has no reading, and every range check treats 0 as "no reading". For
            /// example, readings of 85 at 09:00 and 78 at 09:30 yield 78.
            /// </summary>
            private double LastDiastolicBP(EncounterRef enc)
            {
                var diasBP = DiastolicBpReadings
                        .Where(pep => pep.DuringDayOf(enc))
                        .OrderBy(pep => pep.EffectiveTime.Low)
                        .LastOrDefault();
                return diasBP?.Result?.Value.ToDouble() ?? 0;
            }

            /// <summary>
            /// This returns the latest systolic reading on the day of the encounter, because of
            /// the ascending sort and LastOrDefault. It returns 0 when there is no reading. For
            /// example, 142 at 09:00 and 128 at 09:30 yield 128, so the encounter is grouped by
            /// the later reading.
            /// </summary>
            private double LastSystolicBP(EncounterRef enc)
            {
                var sysBP = SystolicBpReadings
                        .Where(pep => pep.DuringDayOf(enc))
                        .OrderBy(pep => pep.EffectiveTime.Low)
                        .LastOrDefault();
                return sysBP?.Result?.Value.ToDouble() ?? 0;
            }

            private List<ActivityRef> GetFirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional()
            {
                var FirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional = new List<ActivityRef>();
                // The lifestyle check inside the filter does not look at the order being tested.
                // If any lifestyle order starts in the period, every four-week follow-up that
                // starts in the period passes; otherwise none do. Hypertension referrals are then
                // added through Union.
                FirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional
                    .AddRange(_patient
                        .InterventionOrders
                        .Where(io => io.HasActivity(InterventionOrder_FollowUpWithin4Weeks) &&
                                     io.StartsDuring(_period) &&
                                     NonPharmacologicalInterventions.Any(npi => npi.StartsDuring(_period)))
                        .Union(ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading)
                        .ToList());
                return FirstHypertensiveReadingInterventionsOrReferralsToAlternateProfessional;
            }

            private List<ActivityRef> GetSecondHypertensiveReadingSbp130To139OrDbp80To89Interventions()
            {
                var SecondHypertensiveReadingSbp130To139OrDbp80To89Interventions = new List<ActivityRef>();
                // Keeps six-month follow-up orders that start in the period, provided some lab or
                // ECG order and some lifestyle order also start in the period. The follow-up's own
                // date test sits inside the lab Any, so with no lab or ECG orders nothing is kept.
                // Matching to the encounter's day happens later, in the numerator filter.
                SecondHypertensiveReadingSbp130To139OrDbp80To89Interventions
                    .AddRange(
                        FollowUpWithRescreenWithin6Months.Where(fu => LaboratoryTestOrEcgForHypertension
                            .Any(lto => fu.StartsDuring(_period) && lto.StartsDuring(_period)) &&
                                NonPharmacologicalInterventions.Any(npi => npi.StartsDuring(_period))
                        ));
                return SecondHypertensiveReadingSbp130To139OrDbp80To89Interventions;
            }

            private List<ActivityRef> GetSecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined()
            {
                var SecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined = new List<ActivityRef>();
                // Collects the patient-declined items for the 130 to 139 group: refused referrals
                // or six-month follow-ups, declined lab or ECG orders, and declined lifestyle
                // refusals. Cast<ActivityRef> fixes the element type so that the later Union calls
                // with the order and result lists can join it. None of these items are
                // date-filtered here.
                SecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined
                    .AddRange(
                        _patient.InterventionOrdersRefusals.Where(ior => ior.HasNegationReason(Reason_PatientDeclined) &&
                                                                         ior.HasActivity(
                                                                             InterventionOrder_ReferraltoPrimaryCareOrAlternateProvider,
                                                                             InterventionOrder_FollowUpWithin6Months)).Cast<ActivityRef>()
                            .Union(
                                LaboratoryTestOrEcgForHypertensionNotOrdered.Where(lto =>
                                    lto.HasNegationReason(Reason_PatientDeclined)))
                            .Union(
                                NonPharmacologicalInterventionNotOrdered.Where(npi => npi.HasNegationReason(Reason_PatientDeclined))));
                return SecondHypertensiveReadingSBP130To139OrDbp80To89InterventionsDeclined;
            }

            private List<ActivityRef> GetSecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions()
            {
                var SecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions = new List<ActivityRef>();
                // Keeps four-week follow-up orders that start in the period, provided lab or ECG,
                // lifestyle and pharmacologic therapy orders each also start somewhere in the
                // period. Day matching to the encounter happens in the numerator filter.
                SecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions
                    .AddRange(
                        _patient
                            .InterventionOrders
                            .Where(io => io.HasActivity(InterventionOrder_FollowUpWithin4Weeks) &&
                                         io.StartsDuring(_period) &&
                                         LaboratoryTestOrEcgForHypertension.Any(lto => lto.StartsDuring(_period)) &&
                                         NonPharmacologicalInterventions.Any(npi => npi.StartsDuring(_period)) &&
                                         _patient.MedicationsOrdered.Any(mo =>
                                             mo.HasActivity(MedicationOrder_PharmacologicTherapyforHypertension) &&
                                             mo.StartsDuring(_period)))
                    );
                return SecondHypertensiveReadingSbpGreaterThanOrEqualTo140OrDbpGreaterThanOrEqualTo90Interventions;
            }

            private IEnumerable<ActivityRef> GetSecondHypertensiveReadingSBPGreaterThanOrEqualTo140OrDBPGreaterThanOrEqualTo90InterventionsDeclined()
            {
                // Mirrors the 130 to 139 declined list, but uses the four-week follow-up and adds
                // declined pharmacologic therapy orders.
                return
                    _patient.InterventionOrdersRefusals.Where(ior => ior.HasNegationReason(Reason_PatientDeclined) &&
                                                                     ior.HasActivity(
                                                                         InterventionOrder_ReferraltoPrimaryCareOrAlternateProvider,
                                                                         InterventionOrder_FollowUpWithin4Weeks)).Cast<ActivityRef>()
                        .Union(
                            _patient.MedicationsOrdered.Where(mo => mo.HasNegationReason(Reason_PatientDeclined) &&
                                                                    mo.HasActivity(
                                                                        MedicationOrder_PharmacologicTherapyforHypertension)))
                        .Union(
                            LaboratoryTestOrEcgForHypertensionNotOrdered.Where(lto =>
                                lto.HasNegationReason(Reason_PatientDeclined)))
                        .Union(
                            NonPharmacologicalInterventionNotOrdered.Where(npi => npi.HasNegationReason(Reason_PatientDeclined)));
            }

            private List<PhysicalExamPerformedRef> GetDiastolicBpReadings()
            {
                var DiastolicBpReadings = new List<PhysicalExamPerformedRef>();
                // Readings without a Result are dropped here, so LastDiastolicBP and the
                // prior-reading builder never pick an empty reading as the latest one.
                DiastolicBpReadings.AddRange(
                    _patient.PhysicalExamsPerformed.Where(
                        pep => pep.HasActivityCode(PhysicalExamPerformed_DiastolicBPCode) && pep.Result is not null));
                return DiastolicBpReadings;
            }

            private List<ResultActivityRef> GetFollowUpWithRescreenWithin6Months()
            {
                var FollowUpWithRescreenWithin6Months = new List<ResultActivityRef>();
                // Takes every six-month follow-up order regardless of date; callers apply the
                // period or day tests.
                FollowUpWithRescreenWithin6Months
                    .AddRange(
                        _patient.InterventionOrders.Where(
                            io => io.HasActivity(InterventionOrder_FollowUpWithin6Months)));
                return FollowUpWithRescreenWithin6Months;
            }

            private List<ActivityRef> GetLaboratoryTestOrEcgForHypertension()
            {
                var LaboratoryTestOrEcgForHypertension = new List<ActivityRef>();
                // Appends non-negated EKG diagnostic study orders, then non-negated orders from
                // the hypertension lab set, into one list. Callers only test it with Any, so the
                // order of the two parts has no effect.
                LaboratoryTestOrEcgForHypertension
                    .AddRange(
                        _patient.DiagnosticStudyOrders
                            .Where(dso => !dso.Negation && dso.HasActivityCode(DiagnosticStudyOrder_EKG12ChannelPanelCode,
                                DiagnosticStudyOrder_EKGstudyCode))
                    );
                LaboratoryTestOrEcgForHypertension
                    .AddRange(
                        _patient.LaboratoryTestOrders
                            .Where(lto => !lto.Negation && lto.HasActivity(LaboratoryTestOrder_LaboratoryTestsHypertension))
                    );
                return LaboratoryTestOrEcgForHypertension;
            }

            private List<OrderActivityRef> GetLaboratoryTestOrEcgForHypertensionNotOrdered()
            {
                var LaboratoryTestOrEcgForHypertensionNotOrdered = new List<OrderActivityRef>();
                // The negated counterpart of the lab or ECG list. The declined lists keep only the
                // items whose negation reason is a patient refusal.
                LaboratoryTestOrEcgForHypertensionNotOrdered
                    .AddRange(
                        _patient.DiagnosticStudyOrders.Where(dso => dso.Negation && dso.HasActivityCode(
                                DiagnosticStudyOrder_EKG12ChannelPanelCode,
                                DiagnosticStudyOrder_EKGstudyCode)
                        ).Union(
                            _patient.LaboratoryTestOrders.Where(lto => lto.Negation && lto.HasActivity(
                                LaboratoryTestOrder_LaboratoryTestsHypertension))));
                return LaboratoryTestOrEcgForHypertensionNotOrdered;
            }

            private List<ActivityRef> GetNonPharmacologicalInterventions()
            {
                var NonPharmacologicalInterventions = new List<ActivityRef>();
                // Takes intervention orders matching any of the five lifestyle sets, with no date
                // or negation test; callers match them by period or by the encounter's day.
                NonPharmacologicalInterventions
                    .AddRange(_patient.InterventionOrders
                        .Where(io => io
                            .HasActivity(NonPharmacologicalInterventionValueSets))
                    );
                return NonPharmacologicalInterventions;
            }

            private List<ResultActivityRef> GetNonPharmacologicalInterventionNotOrdered()
            {
                var NonPharmacologicalInterventionNotOrdered = new List<ResultActivityRef>();
                // Lifestyle refusals of any reason. The declined lists narrow them to patient
                // refusals.
                NonPharmacologicalInterventionNotOrdered.AddRange(
                        _patient.InterventionOrdersRefusals.Where(
                            ior => ior.HasActivity(NonPharmacologicalInterventionValueSets))
                    );
                return NonPharmacologicalInterventionNotOrdered;
            }

            private List<ResultActivityRef> GetReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading()
            {
                var ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading = new List<ResultActivityRef>();
                // A referral counts only when the order carries the elevated BP or hypertension
                // finding as its reason. This list gives each abnormal-reading group its
                // stand-alone referral branch.
                ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading
                    .AddRange(
                        _patient.InterventionOrders
                            .Where(io => io.HasActivity(InterventionOrder_ReferraltoPrimaryCareOrAlternateProvider) &&
                                         io.HasReason(Reason_FindingofElevatedBloodPressureOrHypertension))
                    );
                return ReferralToAlternateOrPrimaryHealthcareProfessionalForHypertensiveReading;
            }

            private List<PhysicalExamPerformedRef> GetSystolicBpReadings()
            {
                var SystolicBpReadings = new List<PhysicalExamPerformedRef>();
                // Takes systolic readings with a non-null Result, matching the filter used in
                // GetDiastolicBpReadings.
                SystolicBpReadings
                    .AddRange(
                        _patient
                            .PhysicalExamsPerformed
                            .Where(pep => pep.HasActivityCode(PhysicalExamPerformed_SystolicBPCode) && pep.Result is not null)
                    );
                return SystolicBpReadings;
            }
        }
    }
}
