using System;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP;

/// <summary>
/// Evaluator for CMS50v12: Closing the Referral Loop — Documentation of Receipt of Consultation Report
/// EP version of the measure.
/// This measure is a referral quality measure that evaluates whether the referring
/// provider receives a Report of Consultation (ROC) after referring a patient to a specialist.
/// ECQI: https://ecqi.healthit.gov/ecqm/eh/2023/cms50v12
/// </summary>
public class CMS50v12Evaluator : MeasureEvaluator
{
    public CMS50v12Evaluator()
    {
        MeasureId = "CMS50v12";
        Subject = MeasureSubject.Patient;
        Scoring = MeasureScoring.Proportion;
        // This measure registers a single population. The numerator is evaluated by the same logic
        // object that sets the population.
        AddLogic(new CMS50v12Population1Evaluator());
    }
}

public class CMS50v12Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// Value set OID for: Communication, From Provider to Provider
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.121.12.1006
    /// </summary>
    private const string Communication_FromProviderToProvider = "2.16.840.1.113883.3.464.1003.121.12.1006";

    /// <summary>
    /// Value set OID for: Encounter, Performed: Office Visit
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.101.12.1001
    /// </summary>
    private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";

    /// <summary>
    /// Value set OID for: Encounter, Performed: Ophthalmological Services
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.526.3.1285
    /// </summary>
    private const string EncounterPerformed_OphthalmologicalServices = "2.16.840.1.113883.3.526.3.1285";

    /// <summary>
    /// Value set OID for: Encounter, Performed: Preventive Care Services - Established Office Visit - 18 and Up
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.101.12.1025
    /// </summary>
    private const string EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1025";

    /// <summary>
    /// Value set OID for: Encounter, Performed: Preventive Care Services-Initial Office Visit - 0 to 17
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.101.12.1022
    /// </summary>
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";

    /// <summary>
    /// Value set OID for: Encounter, Performed: Preventive Care Services - Initial Office Visit- 18 and Up
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.101.12.1023
    /// </summary>
    private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp = "2.16.840.1.113883.3.464.1003.101.12.1023";

    /// <summary>
    /// Value set OID for: Encounter, Performed: Preventive Care Services-Established Office Visit, 0 to 17
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.101.12.1024
    /// </summary>
    private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";

    /// <summary>
    /// Value set OID for: Intervention, Performed: Referral
    /// https://ecqi.healthit.gov/tgc/value-set-library/guid/2.16.840.1.113883.3.464.1003.101.12.1046
    /// </summary>
    private const string InterventionPerformed_Referral = "2.16.840.1.113883.3.464.1003.101.12.1046";

    public CMS50v12Population1Evaluator()
    {
        Name = "Population1";
    }

    /// <summary>
    /// 
    ///  define "Initial Population":
    ///    "Office Visit, Received"
    ///      where LOS occurs during "Measurement Period"
	///	  and (["Encounter, Performed": "Office Visit"] LOS
    ///      union ["Encounter, Performed": "Ophthalmological Services"] LOS
    ///      union ["Encounter, Performed": "Preventive Care Services - Established Office Visit, 0 to 17"] LOS 
    ///      union ["Encounter, Performed": "Preventive Care Services-Initial Office Visit, 0 to 17"] LOS 
    ///      union ["Encounter, Performed": "Preventive Care Services - Established Office Visit, 18 and Up"] LOS 
    ///      union ["Encounter, Performed": "Preventive Care Services - Initial Office Visit- 18 and Up"] LOS
    ///      ),
    ///      "Intervention, Performed: Referral" EnrollmentReferral
    ///      where (referral starts during "Measurement Period"
    ///      and EnrollmentReferral is not null),
    ///	  "Intervention, Order: Referral" OrderReferral
	///	  where OrderReferral starts during "Measurement Period"
    ///      and OrderReferral is not null
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject,
                                MeasureScoring calculation,
                                PatientRoot patient,
                                MeasurementPeriod period,
                                LogicResult result)
    {
        // Any one encounter in the six visit value sets that falls during the period is enough.
        // The encounter does not have to relate to the referral, and its order relative to the
        // referral does not matter.
        var hasOfficeVisit = patient.EncountersPerformed.Any(enc =>
            enc.During(period) &&
            (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OphthalmologicalServices) ||
             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) ||
             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesEstablishedOfficeVisit18andUp) ||
             enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit18andUp)));

        // Performed referrals and referral orders are both checked against the same referral value
        // set. Either one starting in the period qualifies the patient.
        var hasReferral =
            patient.InterventionPerformed.Any(ip =>
                ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)) ||
            patient.InterventionOrders.Any(ip =>
                ip.StartsDuring(period) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral));

        // Both a visit and a referral are required. Otherwise nothing is set on the result, and
        // the patient stays out of the population.
        if (hasReferral && hasOfficeVisit)
        {
            result.SetPatientPopulation(1);
        }
    }

    /// <summary>
    /// 
    ///  define Numerator:
    ///    let 
	///	First Referral Intervention: First({"Intervention, Performed: Referral" EnrollmentReferral
	///	 where (referral starts during "Measurement Period"
    ///      and EnrollmentReferral is not null)},
	///	First Referral Order: First({"Intervention, Order: Referral" OrderReferral
	///	 where (OrderReferral starts during "Measurement Period"
    ///      and EnrollmentReferral is not null)}
	///	CommComm Last 2: {[Communication: From Provider to Provider]}
	///
	///	   define: if
    ///	      "First Referral Intervention" is not null
    ///	         then "CommComm Last 2" OrderedReferralMatch
    ///	         where MatchedOutstandingOrders(OrderedReferralMatch,
    ///	            "First Referral Order",
    ///	            "First Referral Intervention",
    ///	            "Measurement Period")

    ///		define: if
    ///	    		"First Referral Order" is not null
    ///	        		then "CommComm Last 2" OrderedReferralMatch
    ///	        		where MatchedOutstandingOrders(OrderedReferralMatch,
    ///	        			"First Referral Order",
    ///	        			"First Referral Intervention",
    ///	        			"Measurement Period")
	///
	///	define "Numerator":
	///	  exists (("First Referral Intervention" FirstReferral
	///	      where exists ((MatchedOutstandingOrders(FirstReferral,
	///	        singleton from (
	///	          "CommComm Last 2" OrderedReferralMatch
	///	            where FirstReferral.id = OrderedReferralMatch.supportingInfo.reference"))))
	///	    union ("First Referral Order" FirstReferralOrder
	///	      where exists ((MatchedOutstandingOrders(FirstReferralOrder,
	///	        singleton from (
	///	          "CommComm Last 2" OrderedReferralMatch
	///	            where FirstReferralOrder.id = OrderedReferralMatch.supportingInfo.reference"))))
    /// </summary>
    public override void Numerator(MeasureSubject subject,
                                   PatientRoot patient,
                                   MeasurementPeriod period,
                                   LogicResult result)
    {
        // Each kind of referral is tracked in its own flag so that either one alone can satisfy
        // the numerator.
        bool hasReferralInterventionSatisfied = false, hasReferralOrderSatisfied = false;

        // The filter matches the population criterion exactly, so any patient with a referral here
        // also has one for the population check. Materializing the list keeps Any and the later
        // ordering to a single filtering pass.
        var referrals = patient.InterventionPerformed.Where(ip => ip.StartsDuring(period) &&
            ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)).ToList();
        // When there are no referrals, this branch is skipped and the flag stays false. This guard
        // is what makes First() below unable to throw on an empty list.
        if (referrals.Any())
        {
            // OrderBy is a stable sort, so when two referrals share the earliest
            // EffectiveTime.Low, the one that came first in InterventionPerformed is chosen. Only
            // that single earliest referral is checked, so a later referral with a matching
            // communication does not earn credit.
            var firstReferral = referrals.OrderBy(x => x.EffectiveTime.Low).First();
            // A communication counts only if it is in the provider-to-provider value set, starts
            // after the referral's low bound at minute precision, and has a FullfilmentReferenceId
            // equal to that referral's SourceId. Unlike the referral, the communication is not
            // required to fall inside the measurement period.
            hasReferralInterventionSatisfied = patient.CommunicationPerformed.Any(cpp =>
                        firstReferral != null &&
                        cpp.ActivityCode.ValueSets.Contains(Communication_FromProviderToProvider) &&
                        cpp.StartsAfterStart(firstReferral, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                        cpp.FullfilmentReferenceId == firstReferral.SourceId);
        }

        var referralOrders = patient.InterventionOrders.Where(ip => ip.StartsDuring(period) &&
            ip.ActivityCode.ValueSets.Contains(InterventionPerformed_Referral)).ToList();
        if (referralOrders.Any())
        {
            // This uses the same earliest-first rule as the performed referral, applied separately
            // to orders. An order and a performed referral are each judged against their own
            // earliest item.
            var firstReferralOrder = referralOrders.OrderBy(x => x.EffectiveTime.Low).First();
            // Orders are matched by SourceId in the same way. If both an order and a performed
            // referral exist, either one being satisfied is enough for the numerator.
            hasReferralOrderSatisfied = patient.CommunicationPerformed.Any(cpp =>
                        firstReferralOrder != null &&
                        cpp.ActivityCode.ValueSets.Contains(Communication_FromProviderToProvider) &&
                        cpp.StartsAfterStart(firstReferralOrder, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                        cpp.FullfilmentReferenceId == firstReferralOrder.SourceId);
        }

        // The numerator is set to 1 per patient at most, however many referrals match, which is
        // consistent with patient-subject proportion scoring.
        if (hasReferralInterventionSatisfied || hasReferralOrderSatisfied)
        {
            result.SetNumerator(1);
        }
    }
}
