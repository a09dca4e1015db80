/*
 * Decides initial-population and numerator membership for one patient of CMS50v10 by matching
 * clinical records against the value-set identifiers held in the constants. PatientPopulation
 * admits the patient when a qualifying encounter falls within the measurement period and a
 * referral, performed or ordered, starts within it. Numerator takes the earliest such referral in
 * each of the two record lists and looks for a provider-to-provider communication tied to it. Both
 * methods report only through the LogicResult passed in, and the evaluator keeps no state between
 * calls.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Core = Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Each constant is a value-set identifier; a record matches when its ActivityCode.ValueSets
    /// contains it. The referral constant serves both performed and ordered interventions.
    /// </summary>
    public class CMS50v10Population1Evaluator : LogicEvaluator
    {
        const string Communication_FromProviderToProvider = "2.16.840.1.113883.3.464.1003.121.12.1006";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";
        const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";
        const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        const string InterventionPerformed_Referral = "2.16.840.1.113883.3.464.1003.101.12.1046";

        public CMS50v10Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// The encounter flag is computed before the referral check, and both must hold, so an
        /// encounter in the period with a referral that starts before the period leaves the patient
        /// out.
        /// </summary>
        public override void PatientPopulation(Core.MeasureSubject subject, Core.MeasureScoring calculation, Core.PatientRoot patient, Core.MeasurementPeriod period, Core.LogicResult result)
        {
            // EncounterPerformed: Office Visit || EncounterPerformed: Ophthalmological Services || EncounterPerformed: Preventive Care Services - Established Office Visit, 18 and Up || EncounterPerformed: Preventive Care Services-Established Office Visit, 0 to 17 || EncounterPerformed: Preventive Care Services-Initial Office Visit, 0 to 17 || EncounterPerformed: Preventive Care Services-Initial Office Visit, 18 and Up
            bool encounter = patient.EncountersPerformed.Any(enc => enc.During(period)
                && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp)
                    || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)));

            // Intervention, Performed: Referral || Intervention, Order: Referral
            if ((patient.InterventionPerformed.Any(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral))
                || patient.InterventionOrders.Any(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)))
                && encounter)
            {
                // When the conditions fail nothing is called on the result, so it keeps whatever
                // population state it already had.
                result.SetPatientPopulation();
            }
        }

        /// <summary>
        /// Performed and ordered referrals are checked independently, and a closed loop on either
        /// one is enough for the numerator.
        /// </summary>
        public override void Numerator(Core.MeasureSubject subject, Core.PatientRoot patient, Core.MeasurementPeriod period, Core.LogicResult result)
        {
            bool intervention = false;
            bool order = false;

            // lowest Intervention, Performed: Referral
            var InterventionPerformedReferalBeforeCPP = patient.InterventionPerformed.Where(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)).ToList();
            if (InterventionPerformedReferalBeforeCPP.Any())
            {
                // Only the earliest referral by EffectiveTime.Low is tested, so a later referral
                // in the period does not count even when its communication exists. Example:
                // referrals starting in March and June, with a communication only for June's,
                // leave intervention false.
                var firstReferral = InterventionPerformedReferalBeforeCPP.OrderBy(x => x.EffectiveTime.Low).First();
                // A communication qualifies when its code is in the provider-to-provider value
                // set, it starts after the referral starts, and its FullfilmentReferenceId equals
                // the referral's SourceId, which ties the reply to that specific referral.
                intervention = patient.CommunicationPerformed.Any(cpp => firstReferral != null
                    && cpp.ActivityCode.ValueSets.Contains(Communication_FromProviderToProvider)
                    && cpp.StartsAfterStart(firstReferral)
                    && cpp.FullfilmentReferenceId == firstReferral.SourceId);
            }

            // lowest Intervention, Order: Referral
            var InterventionOrderReferalBeforeCPP = patient.InterventionOrders.Where(ip => ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)).ToList();
            if (InterventionOrderReferalBeforeCPP.Any())
            {
                // The earliest-first rule used for performed referrals applies here to the order
                // list, with the same matching conditions for the communication.
                var firstReferralOrder = InterventionOrderReferalBeforeCPP.OrderBy(x => x.EffectiveTime.Low).First();
                order = patient.CommunicationPerformed.Any(cpp => firstReferralOrder != null
                    && cpp.ActivityCode.ValueSets.Contains(Communication_FromProviderToProvider)
                    && cpp.StartsAfterStart(firstReferralOrder)
                    && cpp.FullfilmentReferenceId == firstReferralOrder.SourceId);
            }

            if (intervention || order)
            {
                result.SetNumerator();
            }
        }
    }
}
