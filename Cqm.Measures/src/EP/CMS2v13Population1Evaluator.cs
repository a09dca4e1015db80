/*
 * Evaluates the CMS2v13 population logic for one patient. PatientPopulation sets the initial
 * population from an age check plus a qualifying encounter during the period, and stores those
 * encounters in result.Encounters under one shared key. DenominatorExclusion, DenominatorException
 * and the three numerator helpers all read that stored list, so PatientPopulation must run first
 * for a patient who qualifies. The numerator passes when any of three age-banded checks finds that
 * the latest screening in the window is negative, or is positive with same-day follow-up.
 */
namespace Cqm.Measures.EP;

using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

/// <inheritdoc/>
public class CMS2v13Population1Evaluator : LogicEvaluator
{
    /// <summary>
    /// Constants written in dotted form are matched against an activity or reason code's ValueSets
    /// collection rather than against a single code.
    /// </summary>
    private const string Diagnosis_BipolarDisorder = "2.16.840.1.113883.3.67.1.101.1.128";
    private const string EncounterPerformed_DepressionScreeningEncounterCodes = "2.16.840.1.113883.3.600.1916";
    private const string EncounterPerformed_PhysicalTherapyEvaluation = "2.16.840.1.113883.3.526.3.1022";
    private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
    private const string InterventionOrder_ReferralForAdolescentDepression = "2.16.840.1.113883.3.526.3.1570";
    private const string InterventionOrder_ReferralForAdultDepression = "2.16.840.1.113883.3.526.3.1571";
    private const string InterventionPerformed_FollowUpAdolescentDepression = "2.16.840.1.113883.3.526.3.1569";
    private const string InterventionPerformed_FollowUpAdultDepression = "2.16.840.1.113883.3.526.3.1568";
    private const string MedicationOrder_AdolescentDepressionMedications = "2.16.840.1.113883.3.526.3.1567";
    private const string MedicationOrder_AdultDepressionMedications = "2.16.840.1.113883.3.526.3.1566";
    private const string Notdone_MedicalrReason = "2.16.840.1.113883.3.526.3.1007";
    /// <summary>
    /// The assessment, result and declined constants from here down are compared with one Code
    /// field by plain string equality.
    /// </summary>
    private const string AssessmentPerformed_AdolescentDepressionScreening = "73831-0";
    private const string AssessmentPerformed_AdultDepressionScreening = "73832-8";
    private const string Result_PositiveDepressionScreening_Code = "428181000124104";
    private const string Result_NegativeDepressionScreening_Code = "428171000124102";
    private const string DepressionScreeningDeclinedSituation_Code = "720834000";
    /// <summary>
    /// Not a code: only the key under which PatientPopulation stores the qualifying encounters and
    /// every other method reads them back.
    /// </summary>
    private const string QualifyingEncounterforDepressionScreening = "Qualifying Encounter for Depression Screening";
 
    public CMS2v13Population1Evaluator()
    {
        Name = "Population1";
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Age gate for the initial population. Birth is compared against the period with a 12-year
        // offset on the Low bound, using the same start/end convention that the NUM002 summary
        // describes for Low and High.
        var consider01 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 12, true);
        // Keeps encounters whose code belongs to any of the three encounter value sets and that
        // fall during the period. For example, three matching visits, one of them dated before the
        // period, leave a list of two.
        var qualifyingEcounterforDepressionScreening = patient.EncountersPerformed.Where(enc=>(enc.ActivityCode.ValueSets.Contains(EncounterPerformed_DepressionScreeningEncounterCodes)
                                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PhysicalTherapyEvaluation)
                                            || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits)) && enc.During(period)).ToList();

        // Both the age gate and at least one encounter are required; otherwise nothing is set and
        // no list is stored for this patient.
        if (consider01 && qualifyingEcounterforDepressionScreening.Count > 0)
        {
            result.SetPatientPopulation(1);
            // Every later method looks this list up by the same key, so it has to be added here
            // before those methods run.
            result.Encounters.Add(QualifyingEncounterforDepressionScreening, qualifyingEcounterforDepressionScreening);
        }
    }
    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Reads the list stored by PatientPopulation, which only patients in the initial
        // population have.
        var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
        // Excludes the patient when any bipolar disorder diagnosis starts before the start of at
        // least one qualifying encounter, with a zero-minute offset. A diagnosis that starts only
        // after every encounter does not count.
        var consider02 = patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_BipolarDisorder)
                                    && qualifyingEcounter.Any(ep => d.StartsBeforeStart(ep, TemporalUnit.Minute, TemporalBound.Low, 0, false)));
        if (consider02)
        {
            result.SetDenominatorExclusion(1);
        }
    }
   public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        // Each helper is assigned before the OR, so all three always run; each applies its own age
        // band and screening type, and a true from any of them sets the numerator to 1.
        var consider03 = NUM001(patient,period,result);
        var consider04 = NUM002(patient,period,result);
        var consider05 = NUM003(patient,period,result);
        if (consider03 || consider04 || consider05)
        {
            result.SetNumerator(1);
        }

    }
    public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        var epList = result.Encounters[QualifyingEncounterforDepressionScreening];
        // True when an adolescent screening was not done, its reason code is in the medical-reason
        // value set or equals the declined code, and it starts during a qualifying encounter. The
        // ?. check makes a missing NegationReason or ReasonCode simply fail to match, and it also
        // guards the plain accesses on the next line.
        var patientDeclinedOrNotLeftAdolescentDepression = patient.AssessmentPerformed.Any(rka => rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening
                                                           && rka.NegationReason?.ReasonCode != null
                                                           && (rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalrReason) || rka.NegationReason.ReasonCode.Code == DepressionScreeningDeclinedSituation_Code)
                                                           && epList.Any(ep => rka.StartsDuring(ep)));
        // True for any adolescent screening that has a result and starts within the 14-day window
        // tied to a qualifying encounter. Unlike the numerator helpers, no same-day alternative is
        // checked here.
        var hasAdolescentDepressionResult = patient.AssessmentPerformed.Any(rka=>epList.Any(ep => rka.StartsBeforeStart(ep,TemporalUnit.Day,TemporalBound.High,14,true))
                                              && rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening
                                              && rka.Result != null);
        
        // Same test as the adolescent one above, applied to the adult screening code.
        var patientDeclinedOrNotLeftAdultDepression = patient.AssessmentPerformed.Any(rka => rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening
                                                           && rka.NegationReason?.ReasonCode != null
                                                           && (rka.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalrReason) || rka.NegationReason.ReasonCode.Code == DepressionScreeningDeclinedSituation_Code)
                                                           && epList.Any(ep => rka.StartsDuring(ep)));
        var hasAdultDepressionResult =  patient.AssessmentPerformed.Any(rka=>epList.Any(ep => rka.StartsBeforeStart(ep,TemporalUnit.Day,TemporalBound.High,14,true))
                                              && rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening
                                              && rka.Result != null);
        // An exception needs a not-done screening of one type and no resulted screening of that
        // same type. For example, an adult screening declined during a visit, plus an adult
        // screening with a result in the window, makes the adult side false, so only the
        // adolescent side can still set the exception.
        if(( patientDeclinedOrNotLeftAdolescentDepression && !hasAdolescentDepressionResult)
           || (patientDeclinedOrNotLeftAdultDepression && !hasAdultDepressionResult))
        {
            result.SetDenominatorException(1);
        }
    }
    
    /// <summary>
    /// Adolescent path: takes the latest adolescent screening with a coded result, then checks age
    /// against the period end with a 17-year offset.
    /// </summary>
    private bool NUM001(PatientRoot patient, MeasurementPeriod period, LogicResult result){
        var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
        // A screening qualifies when it starts within the 14-day window before a qualifying
        // encounter or on the same day as one. MostRecent orders by EffectiveTime.Low, so only the
        // latest qualifying screening decides, and an earlier negative cannot make up for a later
        // positive that has no follow-up.
        var mostRecentAP = patient.AssessmentPerformed
            .Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening
                          && rka.Result != null
                          && rka.Result.Code != null 
                          && qualifyingEcounter.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true) || rka.StartsSameDay(ep)))
            .MostRecent(mr => mr.EffectiveTime.Low);

        // With no qualifying adolescent screening this path cannot pass.
        if (mostRecentAP is null)
        {
            return false;
        }
        var consider1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, true);
        
        // A negative result passes on its own when the age check holds. The & operator evaluates
        // both sides but gives the same truth value that && would.
        if (mostRecentAP.Result.Code.Code == Result_NegativeDepressionScreening_Code & consider1)
        {
            return true;
        }
        // A positive result passes only with a follow-up intervention, a referral order or a
        // medication order from the adolescent value sets that starts on the same day as that
        // screening. Any other result code returns false.
        return mostRecentAP.Result.Code.Code == Result_PositiveDepressionScreening_Code & consider1
               && (patient.InterventionPerformed.Any(ip => ip.StartsSameDay(mostRecentAP) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdolescentDepression))
                   || patient.InterventionOrders.Any(io => io.StartsSameDay(mostRecentAP) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdolescentDepression))
                   || patient.MedicationsOrdered.Any(mo => mo.StartsSameDay(mostRecentAP) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdolescentDepressionMedications)));
    }
    
    /// <summary>
    /// Patients aged 17 at the start and under 18 at the end of the period. Either screening type
    /// can qualify. The adolescent result is checked first; a positive adolescent screening
    /// without follow-up falls through to the adult screening.
    /// </summary>
    private bool NUM002(PatientRoot patient, MeasurementPeriod period, LogicResult result){
        var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
        // Both screening types are reduced to their latest qualifying instance, using the same
        // window filter as NUM001 and NUM003.
        var mostRecentAdolescent = patient.AssessmentPerformed
            .Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdolescentDepressionScreening
                          && rka.Result != null
                          && rka.Result.Code != null 
                          && qualifyingEcounter.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true) || rka.StartsSameDay(ep)))
            .MostRecent(mr => mr.EffectiveTime.Low);
        
        var mostRecentAdult = patient.AssessmentPerformed
            .Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening
                          && rka.Result != null
                          && rka.Result.Code != null 
                          && qualifyingEcounter.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true) || rka.StartsSameDay(ep)))
            .MostRecent(mr => mr.EffectiveTime.Low);

        // Returns early only when neither type qualifies; one of the two is enough to continue.
        if (mostRecentAdolescent is null && mostRecentAdult is null)
        {
            return false;
        }
        // Computed once and ANDed into every branch below, so outside the age band each branch
        // fails and the method returns false.
        var consider2 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 17, true) && patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 18, false);

        // Because & binds tighter than &&, this reads as not-null && (negative & consider2), so
        // the null check guards the code access on either side.
        if (mostRecentAdolescent != null && mostRecentAdolescent.Result.Code.Code == Result_NegativeDepressionScreening_Code & consider2)
        {
            return true;
        }

        if (mostRecentAdolescent != null && mostRecentAdolescent.Result.Code.Code == Result_PositiveDepressionScreening_Code & consider2)
        {
            // Adolescent follow-up uses the adolescent value sets and must start on the same day
            // as the adolescent screening.
            if (patient.InterventionPerformed.Any(ip => ip.StartsSameDay(mostRecentAdolescent) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdolescentDepression))
                   || patient.InterventionOrders.Any(io => io.StartsSameDay(mostRecentAdolescent) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdolescentDepression))
                   || patient.MedicationsOrdered.Any(mo => mo.StartsSameDay(mostRecentAdolescent) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdolescentDepressionMedications)))
            {
                return true;
            }
        }
        // Only reached when there is no adolescent screening, or its result is neither negative
        // nor positive, or a positive one has no follow-up, or the patient is outside the age band.
        if (mostRecentAdult != null && mostRecentAdult.Result.Code.Code == Result_NegativeDepressionScreening_Code & consider2)
        {
            return true;
        }
        // An adult positive follows the same rule as NUM003, with follow-up, referral or
        // medication taken from the adult value sets.
        return mostRecentAdult != null && mostRecentAdult.Result.Code.Code == Result_PositiveDepressionScreening_Code & consider2
                                       && (patient.InterventionPerformed.Any(ip => ip.StartsSameDay(mostRecentAdult) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdultDepression))
                                           || patient.InterventionOrders.Any(io => io.StartsSameDay(mostRecentAdult) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdultDepression))
                                           || patient.MedicationsOrdered.Any(mo => mo.StartsSameDay(mostRecentAdult) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdultDepressionMedications)));
    }
    /// <summary>
    /// Adult path: same shape as NUM001, but it uses the adult screening code and the adult
    /// follow-up value sets.
    /// </summary>
    private bool NUM003(PatientRoot patient, MeasurementPeriod period, LogicResult result){
        var qualifyingEcounter = result.Encounters[QualifyingEncounterforDepressionScreening];
        var mostRecentAP = patient.AssessmentPerformed
            .Where(rka => rka.ActivityCode.Code == AssessmentPerformed_AdultDepressionScreening
                          && rka.Result != null
                          && rka.Result.Code != null 
                          && qualifyingEcounter.Any(ep => rka.StartsBeforeStart(ep, TemporalUnit.Day, TemporalBound.High, 14, true) || rka.StartsSameDay(ep)))
            .MostRecent(mr => mr.EffectiveTime.Low);

        if (mostRecentAP is null)
        {
            return false;
        }
        // Age is checked against the period start with an 18-year offset, by the same Low/High
        // convention.
        var consider3 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
        
        if (mostRecentAP.Result.Code.Code == Result_NegativeDepressionScreening_Code & consider3)
        {
            return true;
        }
        // A positive result without a same-day adult follow-up, referral or medication returns
        // false, as does any result other than positive or negative.
        return mostRecentAP.Result.Code.Code == Result_PositiveDepressionScreening_Code & consider3
               && (patient.InterventionPerformed.Any(ip => ip.StartsSameDay(mostRecentAP) && ip.ActivityCode.ValueSets.Contains(InterventionPerformed_FollowUpAdultDepression))
                   || patient.InterventionOrders.Any(io => io.StartsSameDay(mostRecentAP) && io.ActivityCode.ValueSets.Contains(InterventionOrder_ReferralForAdultDepression))
                   || patient.MedicationsOrdered.Any(mo => mo.StartsSameDay(mostRecentAP) && mo.ActivityCode.ValueSets.Contains(MedicationOrder_AdultDepressionMedications)));
    }
}
