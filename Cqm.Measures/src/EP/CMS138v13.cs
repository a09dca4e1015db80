/*
 * Scores the CMS138v13 measure as three proportion populations that share one initial population
 * and one hospice exclusion. CMS138v13Evaluator registers three evaluators derived from
 * CMS138v13Base. Each call to PatientPopulation builds a fresh CMS138v13Query for the patient and
 * stores it in the Query field, and the Denominator and Numerator overrides then read that same
 * object, so PatientPopulation must run first for each patient. Screening results come from the
 * measurement period itself, cessation interventions come from a window that starts six months
 * earlier, and the three populations combine these flags in different ways.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Core;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public abstract class CMS138v13Base : LogicEvaluator
    {
        /// <summary>
        /// Per-patient query state, replaced on each PatientPopulation call; it stays null until
        /// that first call, so Numerator and Denominator depend on PatientPopulation having already
        /// run for the same patient.
        /// </summary>
        protected CMS138v13Query Query;

        /// <summary>
        /// Constants holding dotted value-set style identifiers go in the first array passed to
        /// HasActivity or to a single-value HasActivity call; the short codes go in the second
        /// array or to HasActivityCode.
        /// </summary>
        protected const string AssessmentPerformed_TobaccoUseScreening = "2.16.840.1.113883.3.526.3.1278";
        protected const string Diagnosis_TobaccoAbuseCounselingCode = "Z71.6";
        protected const string EncounterPerformed_AnnualWellnessVisit = "2.16.840.1.113883.3.526.3.1240";
        protected const string EncounterPerformed_HealthBehavioralAssessmentInterventionIndividualCode = "96158";
        protected const string EncounterPerformed_HealthBehavioralAssessmentReassessmentCode = "96156";
        protected const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        protected const string EncounterPerformed_NutritionServices = "2.16.840.1.113883.3.464.1003.1006";
        protected const string EncounterPerformed_OccupationalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1011";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        protected const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        protected const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
        protected const string EncounterPerformed_PostoperativeFollowupVisitCode = "99024";
        protected const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        protected const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18up = "2.16.840.1.113883.3.464.1003.101.12.1025";
        protected const string EncounterPerformed_PreventiveCareServicesGroupCounseling = "2.16.840.1.113883.3.464.1003.101.12.1027";
        protected const string EncounterPerformed_PreventiveCareServicesIndividualCounseling = "2.16.840.1.113883.3.464.1003.101.12.1026";
        protected const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        protected const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        protected const string EncounterPerformed_PsychVisit_DiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
        protected const string EncounterPerformed_PsychVisit_Psychotherapy = "2.16.840.1.113883.3.526.3.1496";
        protected const string EncounterPerformed_Psychoanalysis = "2.16.840.1.113883.3.526.3.1141";
        protected const string EncounterPerformed_SpeechHearingEvaluation = "2.16.840.1.113883.3.526.3.1530";
        protected const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        protected const string EncounterPerformed_UnlistedPreventiveMedicineServiceCode = "99429";
        protected const string EncounterPerformed_VirtualEncounter = "2.16.840.1.113883.3.464.1003.101.12.1089";
        protected const string InterventionPerformed_TobaccoUseCessationCounseling = "2.16.840.1.113883.3.526.3.509";
        protected const string Medication_TobaccoUseCessationPharmacotherapy = "2.16.840.1.113883.3.526.3.1190";
        protected const string Result_TobaccoNonUser = "2.16.840.1.113883.3.526.3.1189";
        protected const string Result_TobaccoUser = "2.16.840.1.113883.3.526.3.1170";

        /// <summary>
        /// Excludes the patient when HasHospice reports hospice in the period; it reads no Query
        /// state, so it works whether or not PatientPopulation has run.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (patient.HasHospice(period))
                result.SetDenominatorExclusion(1);
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A new query per call keeps cached results such as the most recent screening from
            // carrying over from one patient to the next.
            Query = new CMS138v13Query(patient, period);
            // Age is taken at the period start, and the visit rule needs two qualifying visits or
            // one preventive visit: a 15-year-old with a single office visit and no preventive
            // visit is left out, while the same patient with two telephone visits, or with one
            // annual wellness visit, is included.
            if (patient.AgeAtStart(period) >= 12 && 
                (Query.QualifyingVisitDuringMeasurementPeriod.Count >= 2 || Query.PreventiveVisitDuringMeasurementPeriod.Count != 0))
                result.SetPatientPopulation(1);
        }

        /// <summary>
        /// Wraps one patient's records for one measurement period and exposes the criteria the
        /// three populations test; the encounter list getters rebuild their lists on every access,
        /// and only the most recent screening is cached.
        /// </summary>
        protected class CMS138v13Query : EncounterQuery
        {
            /// <summary>
            /// Cache for the screening lookup; because ??= assigns only while the field is null, a
            /// patient with no matching screening gets the search repeated on every access.
            /// </summary>
            private AssessmentPerformedRef _mostRecentTobaccoUseScreening;

            public CMS138v13Query(PatientRoot patient, MeasurementPeriod period) 
                : base(patient, period)
            {
                // The cessation window runs from six months before the period start to the period
                // end, so a period starting in January gives a window starting in July of the
                // prior year; screening lookups still use the plain period.
                MeasurementPeriodAndSixMonthsPrior = new DateRangeRef(period.EffectiveTime.Low.AddMonths(-6), period.EffectiveTime.High);
            }

            /// <summary>
            /// True when an active cessation medication overlaps the extended window: it must start
            /// on or before the window end and either have no end or end on or after the window
            /// start, so a medication that ended a month before the window start does not count.
            /// </summary>
            public bool HasActivePharmacotherapyForTobaccoCessation => _patient.MedicationsActive.Any(ma => ma.EffectiveTime.Low <= MeasurementPeriodAndSixMonthsPrior.High
                                                                        && (ma.EffectiveTime.High == null || ma.EffectiveTime.High >= MeasurementPeriodAndSixMonthsPrior.Low)
                                                                        && ma.HasActivity(Medication_TobaccoUseCessationPharmacotherapy));

            public DateRangeRef MeasurementPeriodAndSixMonthsPrior { get; }

            /// <summary>
            /// Picks the in-period screening with the latest start time; OrderByDescending is
            /// stable, so among equal start times the one listed first in AssessmentPerformed wins,
            /// and FirstOrDefault yields null when nothing matches.
            /// </summary>
            public AssessmentPerformedRef MostRecentTobaccoUseScreening => _mostRecentTobaccoUseScreening ??= _patient.AssessmentPerformed.Where(ap => ap.During(_period) && ap.HasActivity(AssessmentPerformed_TobaccoUseScreening)).OrderByDescending(ap => ap.EffectiveTime.Low).FirstOrDefault();

            /// <summary>
            /// The screening is dereferenced without a null check, so this relies on HasResultCode
            /// handling a null receiver when the patient has no screening in the period.
            /// </summary>
            public bool MostRecentTobaccoUseScreeningIndicatesTobaccoNonUser => MostRecentTobaccoUseScreening.HasResultCode(Result_TobaccoNonUser);

            /// <summary>
            /// Same lookup as the non-user flag but for the user result; a latest screening
            /// carrying neither result code makes both flags false.
            /// </summary>
            public bool MostRecentTobaccoUseScreeningIndicatesTobaccoUser => MostRecentTobaccoUseScreening.HasResultCode(Result_TobaccoUser);

            /// <summary>
            /// Collects in-period encounters that match any preventive value set in the first array
            /// or either single code in the second; PatientPopulation only checks that this list is
            /// non-empty.
            /// </summary>
            public List<EncounterRef> PreventiveVisitDuringMeasurementPeriod
            {
                get
                {
                    var ret = new List<EncounterRef>();
                    ret.AddRange(_encounters.Where(enc => 
                        enc.During(_period) && 
                        enc.HasActivity(
                            new string[] {
                                EncounterPerformed_AnnualWellnessVisit,
                                EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18up,
                                EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp,
                                EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17,
                                EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17,
                                EncounterPerformed_PreventiveCareServicesGroupCounseling,
                                EncounterPerformed_PreventiveCareServicesIndividualCounseling,
                                EncounterPerformed_NutritionServices
                            }, new string[] { EncounterPerformed_UnlistedPreventiveMedicineServiceCode, EncounterPerformed_PostoperativeFollowupVisitCode })));

                    return ret;
                }
            }

            /// <summary>
            /// Collects in-period encounters from the qualifying value sets or the two health
            /// behavioral assessment codes; this getter does no grouping by date, so two matching
            /// encounters on one day already reach the count of two that PatientPopulation
            /// requires.
            /// </summary>
            public List<EncounterRef> QualifyingVisitDuringMeasurementPeriod
            {
                get
                {
                    var ret = new List<EncounterRef>();
                    ret.AddRange(_encounters.Where(enc => 
                        enc.During(_period) && 
                        enc.HasActivity(
                            new string[] {
                                EncounterPerformed_HomeHealthcareServices,
                                EncounterPerformed_OccupationalTherapyEvaluation,
                                EncounterPerformed_OfficeVisit,
                                EncounterPerformed_OphthalmologicalServices,
                                EncounterPerformed_PhysicalTherapyEvaluation,
                                EncounterPerformed_PsychVisit_DiagnosticEvaluation,
                                EncounterPerformed_PsychVisit_Psychotherapy,
                                EncounterPerformed_Psychoanalysis,
                                EncounterPerformed_SpeechHearingEvaluation,
                                EncounterPerformed_TelephoneVisits,
                                EncounterPerformed_VirtualEncounter
                            },
                            new string[] 
                            { 
                                EncounterPerformed_HealthBehavioralAssessmentInterventionIndividualCode, 
                                EncounterPerformed_HealthBehavioralAssessmentReassessmentCode 
                            })));

                    return ret;
                }
            }

            /// <summary>
            /// Counseling counts when a counseling intervention lies within the extended window, or
            /// when a diagnosis with the counseling code passes StartsDuring for that window,
            /// rather than the During test used on the intervention side.
            /// </summary>
            public bool TobaccoCessationCounselingGiven => _patient.InterventionPerformed.Any(ip => ip.HasActivity(InterventionPerformed_TobaccoUseCessationCounseling)
                                                            && ip.During(MeasurementPeriodAndSixMonthsPrior))
                                || _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_TobaccoAbuseCounselingCode)
                                                            && d.StartsDuring(MeasurementPeriodAndSixMonthsPrior));

            /// <summary>
            /// An order counts by its author date falling within the extended window, independent
            /// of the medication's own effective time.
            /// </summary>
            public bool TobaccoCessationPharmacotherapyOrdered => _patient.MedicationsOrdered.Any(mo => mo.AuthorDate.During(MeasurementPeriodAndSixMonthsPrior)
                                                                  && mo.HasActivity(Medication_TobaccoUseCessationPharmacotherapy));
        }
    }

    /// <summary>
    /// Declares patient-based proportion scoring and registers three evaluators, each a separate
    /// instance that builds its own Query.
    /// </summary>
    public class CMS138v13Evaluator : MeasureEvaluator
    {
        public CMS138v13Evaluator()
        {
            MeasureId = "CMS138v13";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS138v13Population1Evaluator());
            AddLogic(new CMS138v13Population2Evaluator());
            AddLogic(new CMS138v13Population3Evaluator());
        }
    }

    /// <summary>
    /// Counts patients whose latest in-period screening records either a user or a non-user result.
    /// </summary>
    public class CMS138v13Population1Evaluator : CMS138v13Base
    {
        public CMS138v13Population1Evaluator() : base()
        {
            Name = "Population1";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Only the latest screening is tested, so an earlier screening with a result does not
            // help if the latest one carries neither code.
            if (Query.MostRecentTobaccoUseScreeningIndicatesTobaccoNonUser || Query.MostRecentTobaccoUseScreeningIndicatesTobaccoUser)
                result.SetNumerator(1);
        }
    }

    /// <summary>
    /// Narrows the denominator to patients whose latest screening found a tobacco user, and counts
    /// those who received counseling, had a medication ordered, or had an active medication in the
    /// extended window.
    /// </summary>
    public class CMS138v13Population2Evaluator : CMS138v13Base
    {
        public CMS138v13Population2Evaluator() : base()
        {
            Name = "Population2";
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (Query.MostRecentTobaccoUseScreeningIndicatesTobaccoUser)
                result.SetDenominator(1);
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Any one of the three interventions is enough; || evaluates them left to right and
            // stops at the first true one.
            if (Query.TobaccoCessationCounselingGiven
                || Query.TobaccoCessationPharmacotherapyOrdered
                || Query.HasActivePharmacotherapyForTobaccoCessation)
                result.SetNumerator(1);
        }
    }

    /// <summary>
    /// Combines the other two populations: a non-user result meets the numerator on its own, while
    /// a user result also needs one of the three interventions.
    /// </summary>
    public class CMS138v13Population3Evaluator : CMS138v13Base
    {
        public CMS138v13Population3Evaluator() : base()
        {
            Name = "Population3";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Example: a user result with only an active cessation medication overlapping the
            // window meets the numerator, while a user result with no intervention, or a latest
            // screening with neither result, does not.
            if (Query.MostRecentTobaccoUseScreeningIndicatesTobaccoNonUser
                || (Query.MostRecentTobaccoUseScreeningIndicatesTobaccoUser
                    && (Query.TobaccoCessationCounselingGiven
                        || Query.TobaccoCessationPharmacotherapyOrdered
                        || Query.HasActivePharmacotherapyForTobaccoCessation)))
                result.SetNumerator(1);
        }
    }
}
