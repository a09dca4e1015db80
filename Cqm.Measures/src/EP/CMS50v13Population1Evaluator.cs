/*
 * Scores one patient for CMS50v13 on closing a referral loop. PatientPopulation builds a
 * per-patient query and stores it in Query. It admits the patient when a qualifying encounter or
 * intervention falls in the period and a referral was ordered or performed in the first ten
 * months. Numerator reuses the stored query, so it must run after PatientPopulation for the same
 * patient. It counts the patient when a consultant report answers one of those first referrals.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    public class CMS50v13Population1Evaluator : LogicEvaluator
    {
        private const string Communication_ConsultantReport = "2.16.840.1.113883.3.464.1003.121.12.1006";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        /// <summary>
        /// Same identifier as InterventionPerformed_Referral; this one is matched against orders
        /// and the other against performed interventions.
        /// </summary>
        private const string InterventionOrdered_Referral = "2.16.840.1.113883.3.464.1003.101.12.1046";
        private const string InterventionPerformed_BehavioralNeuropsychAssessment = "2.16.840.1.113883.3.526.3.1023";
        private const string InterventionPerformed_DevelopmentalTestAdministrationCode = "96112";
        private const string InterventionPerformed_HealthBehaviorAssessmentOrReassessmentCode = "96156";
        private const string InterventionPerformed_PsychologicalOrNeuropsychologicalTestAdministrationAndScoringByPhysicianCode = "96136";
        private const string InterventionPerformed_PsychologicalOrNeuropsychologicalTestAdministrationAndScoringByTechnicianCode = "96138";
        private const string InterventionPerformed_PsychotherapyForCrisisCode = "90839";
        private const string InterventionPerformed_PsychVisitDiagnosticEvaluation = "2.16.840.1.113883.3.526.3.1492";
        private const string InterventionPerformed_Referral = "2.16.840.1.113883.3.464.1003.101.12.1046";
        /// <summary>
        /// Set by PatientPopulation; Numerator dereferences it without a null check.
        /// </summary>
        private Cms50v13Query? Query;

        public CMS50v13Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void Numerator(MeasureSubject subject, PatientRoot? patient, MeasurementPeriod? period, LogicResult result)
        {
            if (Query!.ReferringClinicianReceivesConsultantReportToCloseReferralLoop)
            {
                result!.SetNumerator(1);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot? patient, MeasurementPeriod? period, LogicResult result)
        {
            Query = new Cms50v13Query(patient!, period!);
            // Reading the referral properties here fills their caches, which the numerator's
            // report check reuses when a referral was found.
            if ((Query!.HasEncounterDuringMeasurementPeriod || Query.HasInterventionDuringMeasurementPeriod) && (Query.FirstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod is not null || Query.FirstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod is not null))
            {
                result!.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// Passes the patient and period to EncounterQuery, which supplies the _patient, _period
        /// and _encounters members used below.
        /// </summary>
        private class Cms50v13Query(PatientRoot patient, MeasurementPeriod period) : EncounterQuery(patient, period)
        {
            /// <summary>
            /// Null means either not yet computed or nothing found, so a patient with no referral
            /// is rescanned on every read.
            /// </summary>
            private ReferralBrief? _firstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod;

            private ReferralBrief? _firstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod;

            public ReferralBrief? FirstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod
            {
                get
                {
                    if (_firstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod is null)
                    {
                        // The range runs from the period start to one second before 1 November of
                        // the start's year. A period starting on 1 January yields January through
                        // 31 October 23:59:59.
                        var scanRange = new DateRangeRef(_period!.EffectiveTime!.Low, new DateTime(_period.EffectiveTime.Low.Year, 11, 1).AddSeconds(-1));
                        // Orders must start inside the range; the earliest start wins, and its
                        // source id becomes the referral identification.
                        _firstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod = _patient!.InterventionOrders!
                            .Where(referralOrder =>
                                    referralOrder.HasActivity(InterventionOrdered_Referral)
                                    && referralOrder.StartsDuring(scanRange))
                            .Select(referralOrder => new ReferralBrief(referralOrder.SourceId!, referralOrder.EffectiveTime!.Low))
                            .OrderBy(x => x.DateIntervention)
                            .FirstOrDefault();
                    }

                    return _firstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod;
                }
            }

            public ReferralBrief? FirstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod
            {
                get
                {
                    if (_firstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod is null)
                    {
                        var scanRange = new DateRangeRef(_period!.EffectiveTime!.Low, new DateTime(_period.EffectiveTime.Low.Year, 11, 1).AddSeconds(-1));

                        // Performed referrals are matched and dated by their end time instead, so
                        // each match's date comes from High.
                        _firstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod = _patient!.InterventionPerformed!
                            .Where(referralPerform =>
                                    referralPerform.HasActivity(InterventionPerformed_Referral)
                                    && referralPerform.EndsDuring(scanRange))
                            .Select(referralPerform => new ReferralBrief(referralPerform.SourceId!, (DateTime)referralPerform.EffectiveTime!.High!))
                            .OrderBy(x => x.DateIntervention)
                            .FirstOrDefault();
                    }

                    return _firstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod;
                }
            }

            /// <summary>
            /// True for any encounter during the period in one of six office, ophthalmological or
            /// preventive-care value sets.
            /// </summary>
            public bool HasEncounterDuringMeasurementPeriod => _encounters!.Any(enc => enc.During(_period!) && enc.HasActivity(EncounterPerformed_OfficeVisit, EncounterPerformed_OphthalmologicalServices,
                    EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp, EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17,
                    EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp, EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17));

            /// <summary>
            /// HasActivity takes value-set identifiers and single codes as separate arrays: the
            /// first array holds the two value sets and the second holds the five codes.
            /// </summary>
            public bool HasInterventionDuringMeasurementPeriod => _patient!.InterventionPerformed!
                .Any(ip => ip.During(_period!) && ip.HasActivity([InterventionPerformed_BehavioralNeuropsychAssessment, InterventionPerformed_PsychVisitDiagnosticEvaluation],
                            [InterventionPerformed_HealthBehaviorAssessmentOrReassessmentCode, InterventionPerformed_PsychologicalOrNeuropsychologicalTestAdministrationAndScoringByPhysicianCode,
                             InterventionPerformed_PsychologicalOrNeuropsychologicalTestAdministrationAndScoringByTechnicianCode, InterventionPerformed_PsychotherapyForCrisisCode,
                             InterventionPerformed_DevelopmentalTestAdministrationCode]));

            public bool ReferringClinicianReceivesConsultantReportToCloseReferralLoop
            {
                get
                {
                    // Both referrals are read once into locals, so the lambda below does not
                    // re-enter the properties for each communication.
                    ReferralBrief? firstReferralOrdered = FirstReferralOrderedDuringFirst10MonthsOfMeasurementPeriod;
                    ReferralBrief? firstReferralPerformed = FirstReferralPerformedDuringFirst10MonthsOfMeasurementPeriod;

                    // A consultant report during the period counts only if its fulfillment
                    // reference equals a first referral's source id and it starts strictly after
                    // that referral's date. A report at the same instant, or one pointing to any
                    // other referral, does not count.
                    return _patient!.CommunicationPerformed!.Any(cp => cp.During(_period!) && cp.HasActivity(Communication_ConsultantReport) &&
                                cp.EffectiveTime is not null && ((firstReferralOrdered is not null && cp.FullfilmentReferenceId == firstReferralOrdered.Identification &&
                                cp.EffectiveTime!.Low > firstReferralOrdered!.DateIntervention) || (firstReferralPerformed is not null &&
                                cp.FullfilmentReferenceId == firstReferralPerformed.Identification
                                && cp.EffectiveTime!.Low > firstReferralPerformed!.DateIntervention)));
                }
            }

            /// <summary>
            /// Pairs a referral's source id with the time used for ordering and for the report
            /// comparison.
            /// </summary>
            public class ReferralBrief(string identification, DateTime dateIntervention)
            {
                public DateTime DateIntervention { get; } = dateIntervention;

                public string Identification { get; } = identification;
            }
        }
    }
}
