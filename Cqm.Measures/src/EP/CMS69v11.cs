/*
 * Decides whether a patient belongs to a proportion measure's population and numerator.
 * PatientPopulation needs a qualifying encounter during the measurement period plus a referral,
 * performed or ordered, that starts in the period. Numerator takes the earliest performed referral
 * and the earliest ordered referral separately, and looks for a provider-to-provider communication
 * that starts after that referral and points back to it. Both methods only ever set a result to 1
 * and never clear it. The top-level evaluator fixes the measure id, the patient subject and
 * proportion scoring, and registers one population logic object.
 */
using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Population1 logic.
    /// Patient population: qualifying encounter during the measurement period, and a referral performed or ordered during the measurement period.
    /// Numerator: provider-to-provider communication that starts after the first referral (performed or ordered) and fulfills it.
    /// </summary>
    public class CMS50v11Population1Evaluator : LogicEvaluator
    {
        public CMS50v11Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Value set identifiers. A code matches when its ActivityCode.ValueSets collection
        /// contains the identifier.
        /// </summary>
        private const string Communication_FromProviderToProvider = "2.16.840.1.113883.3.464.1003.121.12.1006";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        private const string InterventionPerformed_Referral = "2.16.840.1.113883.3.464.1003.101.12.1046";

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The encounter must lie wholly within the period (During) and belong to any one of
            // the six encounter value sets.
            var hasEncounter = patient.EncountersPerformed.Any(enc =>
                enc.During(period) &&
                    (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
                     enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)
                ));

            // A referral only has to start during the period, and one from either the performed
            // list or the order list is enough. If either condition fails, nothing is written to
            // the result.
            if ((
                patient.InterventionPerformed.Any(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)) ||
                patient.InterventionOrders.Any(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral))) &&
                hasEncounter)
            {
                result.SetPatientPopulation(1);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var communicationPerformed = false;
            var hasReferredCommunication = false;

            // ToList runs the filter once, so the Any check and the sort below do not repeat it.
            var interventionPerformedReferral = patient.InterventionPerformed.Where(ip =>
                ip.StartsDuring(period) &&
                ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)).ToList();

            if (interventionPerformedReferral.Any())
            {
                // The earliest referral is chosen by EffectiveTime.Low, and ties keep list order
                // because OrderBy is stable. For example, with referrals at 09:00 and 14:00, only
                // the 09:00 one is used, so a communication that fulfils only the 14:00 referral
                // does not count.
                var firstReferral = interventionPerformedReferral.OrderBy(x => x.EffectiveTime.Low).First();

                // Two conditions must both hold. The communication must start after the referral's
                // low bound, compared to the minute, and its FullfilmentReferenceId must equal the
                // referral's SourceId.
                hasReferredCommunication = patient.CommunicationPerformed.Any(cpp =>
                    firstReferral != null &&
                    cpp.ActivityCode.ValueSets.Contains(Communication_FromProviderToProvider) &&
                    cpp.StartsAfterStart(firstReferral, TemporalUnit.Minute, TemporalBound.Low) &&
                    cpp.FullfilmentReferenceId == firstReferral.SourceId
                );
            }

            // Orders are checked on their own terms, independently of any performed referral found
            // above.
            var interventionOrderReferral = patient.InterventionOrders.Where(ip =>
                ip.StartsDuring(period) &&
                ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)).ToList();

            if (interventionOrderReferral.Any())
            {
                var firstReferralOrder = interventionOrderReferral.OrderBy(x => x.EffectiveTime.Low).First();

                communicationPerformed = patient.CommunicationPerformed.Any(cpp =>
                    firstReferralOrder != null &&
                    cpp.ActivityCode.ValueSets.Contains(Communication_FromProviderToProvider) &&
                    cpp.StartsAfterStart(firstReferralOrder, TemporalUnit.Minute, TemporalBound.Low) &&
                    cpp.FullfilmentReferenceId == firstReferralOrder.SourceId
                );
            }
            
            // A fulfilling communication on either path, performed or ordered, is enough to place
            // the patient in the numerator.
            if (hasReferredCommunication || communicationPerformed)
            {
                result.SetNumerator(1);
            }
        }
    }
    
    /// <summary>
    /// Top level evaluator for measure CMS69v11.
    /// Scoring: proportion.
    /// </summary>
    public class CMS69v11Evaluator : MeasureEvaluator
    {
        public CMS69v11Evaluator()
        {
            MeasureId = "CMS69v11";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;
            // Registers the population logic that the measure evaluator runs.
            AddLogic(new CMS69v11Population1Evaluator());
        }
    }
}
