/*
 * Decides a patient's membership in a measure population from coded clinical records. The record
 * lists are checked against value-set identifiers and against timing relations to the measurement
 * period. PatientPopulation finds the earliest qualifying substance-use diagnosis within a
 * qualifying encounter during the period. It admits the patient only if no related treatment
 * started in the window before that diagnosis, then assigns one or more age strata.
 * DenominatorExclusion checks hospice, and Numerator rebuilds the same diagnosis and encounter
 * selection to test five alternative follow-up treatment patterns. The three overridden methods
 * share no instance state; each recomputes its inputs from the patient record.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System;
using System.Linq;

namespace Cqm.Measures.EP;

/// <summary>
/// Evaluator for the "Population2" population. The base LogicEvaluator supplies Name, AddStratum
/// and the overridable population, exclusion and numerator hooks that write into a LogicResult.
/// </summary>
public class CMS137v11Population2Evaluator : LogicEvaluator
{
    /// <summary>
    /// Each constant is a value-set identifier. A record matches when its ActivityCode.ValueSets
    /// collection contains the identifier, so the strings must match exactly what the patient data
    /// carries.
    /// </summary>
    protected const String Diagnosis_SUD =
        "2.16.840.1.113883.3.464.1003.106.12.1001";
    protected const String EncounterPerformed_DetoxificationVisit =
        "2.16.840.1.113883.3.464.1003.101.12.1059";
    protected const String
        EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge =
            "2.16.840.1.113883.3.464.1003.101.12.1006";
    protected const String EncounterPerformed_DischargeServicesHospitalInpatient =
        "2.16.840.1.113883.3.464.1003.101.12.1007";
    protected const String
        EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit =
            "2.16.840.1.113883.3.464.1003.101.12.1010";
    protected const String EncounterPerformed_HospitalInpatientVisitInitial =
        "2.16.840.1.113883.3.464.1003.101.12.1004";
    protected const String EncounterPerformed_HospitalObservationCareInitial =
        "2.16.840.1.113883.3.464.1003.101.12.1002";
    protected const String EncounterPerformed_OfficeVisit =
        "2.16.840.1.113883.3.464.1003.101.12.1001";
    /// <summary>
    /// These two identifiers are private, unlike the rest, so derived evaluators cannot reference
    /// them directly.
    /// </summary>
    private const String EncounterPerformed_OnlineAssessments =
        "2.16.840.1.113883.3.464.1003.101.12.1089";
    private const String EncounterPerformed_TelephoneVisits =
        "2.16.840.1.113883.3.464.1003.101.12.1080";
    protected const String InterventionPerformed_SUDTreatment =
        "2.16.840.1.113883.3.464.1003.106.12.1005";
    protected const String InterventionPerformed_PsychVisitPsychotherapy =
        "2.16.840.1.113883.3.526.3.1496";
    protected const String MedicationOrder_SUDLongActingMedication =
        "2.16.840.1.113883.3.464.1003.1149";
    protected const String MedicationOrder_SUDShortActingMedication =
        "2.16.840.1.113883.3.464.1003.1150";
    protected const String ProcedurePerformed_SUDLongActingMedicationAdministration =
        "2.16.840.1.113883.3.464.1003.1156";
    protected const String ProcedurePerformed_SUDShortActingMedicationAdministration =
        "2.16.840.1.113883.3.464.1003.1157";
    /// <summary>
    /// Stratum labels are public so callers can look up results by the same strings that the
    /// constructor registers and SetStratum later uses.
    /// </summary>
    public const String Stratum1 = "Stratum 1";
    public const String Stratum2 = "Stratum 2";
    public const String Stratum3 = "Stratum 3";

    /// <summary>
    /// The strata must be registered here before any evaluation. PatientPopulation refers to them
    /// by the same constant strings.
    /// </summary>
    public CMS137v11Population2Evaluator()
    {
        Name = "Population2";
        AddStratum(Stratum1);
        AddStratum(Stratum2);
        AddStratum(Stratum3);
    }

    /// <summary>
    /// Sets the patient population to 1 only when three conditions hold: the age check passes, a
    /// qualifying first diagnosis exists, and no prior treatment is found. Strata are then set only
    /// for patients already in that population.
    /// </summary>
    public override void PatientPopulation(MeasureSubject subject,
        MeasureScoring calculation, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // Age gate: the birth is compared with the period start at a 13-year offset on the low
        // bound, with abutting allowed.
        var validAge1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year,
            TemporalBound.Low, 13, allowAbutting: true);
        // Qualifying encounters must lie within the period and carry any of nine encounter value
        // sets. ToList materializes them because the diagnosis query below enumerates them once
        // per diagnosis.
        var validEncounter = patient.EncountersPerformed.Where(enc =>
            enc.During(period)
            && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_DetoxificationVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_HospitalInpatientVisitInitial)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_HospitalObservationCareInitial)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_DischargeServicesHospitalInpatient)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
        // A diagnosis qualifies only if it carries the substance-use value set and starts during
        // some qualifying encounter. It must also start before the end of the period, offset by 47
        // days on the low bound. Among qualifying diagnoses, the earliest by EffectiveTime.Low is
        // kept, and the result is null when none qualify.
        var firstDiagnosis = patient.Diagnosis
            .Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)
                        && validEncounter.Any(ve =>
                            d.StartsDuring(ve)
                            && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low,
                                47, allowAbutting: true))).OrderBy(x => x.EffectiveTime.Low).FirstOrDefault();
        // hasSUDMH stays false when there is no first diagnosis. The population check still fails
        // in that case, because firstDiagnosis is null.
        var hasSUDMH = false;
        if (firstDiagnosis != null)
        {
            // Any one of four kinds of record makes hasSUDMH true if it starts within the 60-day
            // StartsBeforeStart window on the high bound relative to the first diagnosis. The four
            // kinds are a matching intervention, a medication administration procedure, a
            // medication order, and a listed encounter type whose own diagnoses include the
            // substance-use value set. The || chain stops at the first kind that matches.
            hasSUDMH = patient.InterventionPerformed.Any(d =>
                           (d.ActivityCode.ValueSets.Contains(
                                InterventionPerformed_PsychVisitPsychotherapy)
                            || d.ActivityCode.ValueSets.Contains(
                                InterventionPerformed_SUDTreatment))
                           && d.StartsBeforeStart(
                               firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60,
                               allowAbutting: true)) || patient.ProceduresPerformed.Any(d =>
                           (d.ActivityCode.ValueSets.Contains(
                                ProcedurePerformed_SUDLongActingMedicationAdministration)
                            || d.ActivityCode.ValueSets.Contains(
                                ProcedurePerformed_SUDShortActingMedicationAdministration))
                           && d.StartsBeforeStart(
                               firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60,
                               allowAbutting: true)) || patient.EncountersPerformed.Any(enc =>
                           enc.StartsBeforeStart(
                               firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60,
                               allowAbutting: true)
                           && (enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_OfficeVisit)
                               || enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_HospitalInpatientVisitInitial)
                               || enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_HospitalObservationCareInitial)
                               || enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
                               || enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_DischargeServicesHospitalInpatient)
                               || enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_OnlineAssessments)
                               || enc.ActivityCode.ValueSets.Contains(
                                   EncounterPerformed_TelephoneVisits))
                           && enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(
                               Diagnosis_SUD))) || patient.MedicationsOrdered.Any(d =>
                           (d.ActivityCode.ValueSets.Contains(
                                MedicationOrder_SUDLongActingMedication)
                            || d.ActivityCode.ValueSets.Contains(
                                MedicationOrder_SUDShortActingMedication))
                           && d.StartsBeforeStart(
                               firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 60,
                               allowAbutting: true));
        }

        // Such prior activity excludes the patient from the population.
        var initialPopulation = validAge1 && firstDiagnosis != null && !hasSUDMH;
        if (initialPopulation)
        {
            result.SetPatientPopulation(1U);
        }

        // The stratum 1 age band is the 13-year check combined with a 17-year high-bound check
        // that does not allow abutting. Stratum 2 uses 18 and 64 in the same way.
        var validAgeStratum1 =
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 13, allowAbutting: true) &&
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 17, allowAbutting: false);
        if (initialPopulation && validAgeStratum1)
        {
            result.SetStratum(Stratum1);
        }

        var validAgeStratum2 =
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, allowAbutting: true) &&
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.High, 64, allowAbutting: false);
        if (initialPopulation && validAgeStratum2)
        {
            result.SetStratum(Stratum2);
        }

        // Stratum 3 has only a lower bound at 65 years. Each stratum test is independent, so
        // SetStratum may be called for every band the birth satisfies.
        var validAgeStratum3 =
            patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 65, allowAbutting: true);
        if (initialPopulation && validAgeStratum3)
        {
            result.SetStratum(Stratum3);
        }
    }

    /// <summary>
    /// Marks the denominator exclusion when the patient has hospice care relative to the period, as
    /// decided by HasHospice. No other condition is checked.
    /// </summary>
    public override void DenominatorExclusion(MeasureSubject subject,
        PatientRoot patient, MeasurementPeriod period, LogicResult result)
    {
        if (patient.HasHospice(period))
        {
            result.SetDenominatorExclusion(1U);
        }
    }

    /// <summary>
    /// Sets the numerator to 1 when any of five independent treatment patterns is found. The checks
    /// are computed in a fixed order because dtiCList1 and dtiCList2 are reused for two different
    /// conditions.
    /// </summary>
    public override void Numerator(MeasureSubject subject, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // This filter is the same encounter filter as in PatientPopulation. It is rebuilt here
        // because the methods share no state, and it must stay in step with that copy to select
        // the same diagnosis.
        var validEncounter = patient.EncountersPerformed.Where(enc =>
            enc.During(period)
            && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_EmergencyDepartmentEvaluationAndManagementVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_DetoxificationVisit)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_HospitalInpatientVisitInitial)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_HospitalObservationCareInitial)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_DischargeServicesHospitalInpatientSameDayDischarge)
                || enc.ActivityCode.ValueSets.Contains(
                    EncounterPerformed_DischargeServicesHospitalInpatient)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))).ToList();
        // First throws InvalidOperationException when no diagnosis qualifies. This method
        // therefore expects a patient for whom PatientPopulation's identical filter found a first
        // diagnosis.
        var firstDiagnosis = patient.Diagnosis
            .Where(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)
                        && validEncounter.Any(ve =>
                            d.StartsDuring(ve)
                            && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low,
                                47, allowAbutting: true))).OrderBy(x => x.EffectiveTime.Low).First();
        // The valid encounters are sorted ascending by start. The first one containing a
        // qualifying diagnosis start is taken, which makes it the earliest such encounter, not the
        // most recent. It is null if none qualifies.
        var latest = validEncounter
            .OrderBy(x => x.EffectiveTime.Low)
            .FirstOrDefault(enc => patient.Diagnosis.Any(d =>
                d.ActivityCode.ValueSets.Contains(Diagnosis_SUD)
                && d.StartsDuring(enc)
                && d.StartsBeforeEnd(period, TemporalUnit.Day, TemporalBound.Low, 47, allowAbutting: true)));

        // The reference window starts at that encounter's start, or at the first diagnosis's start
        // when no encounter was found, and ends 14 days later. For example, an encounter starting
        // on day 10 of the period gives a window from day 10 to day 24.
        var psychosocialVisitInterval = new EventRef()
        {
            EffectiveTime = new DateRangeRef()
            {
                Low = latest?.EffectiveTime.Low ?? firstDiagnosis.EffectiveTime.Low,
                High = latest != null
                    ? latest.EffectiveTime.Low.AddDays(14)
                    : firstDiagnosis.EffectiveTime.Low.AddDays(14),
            },
        };

        // The first set of follow-up records is the interventions of either treatment value set
        // that start after the window's start, at a 34-day offset on the high bound.
        var dtiList1 = patient.InterventionPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)
                    || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy))
                && enc.StartsAfterStart(psychosocialVisitInterval, TemporalUnit.Day, TemporalBound.High, 34,
                    allowAbutting: true)).ToList();

        // The second set is online-assessment or telephone encounters whose attached diagnoses
        // include the substance-use value set, with the same 34-day relation to the window.
        var dtiList2 = patient.EncountersPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
            && enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_SUD))
            && enc.StartsAfterStart(psychosocialVisitInterval, TemporalUnit.Day, TemporalBound.High, 34,
                    allowAbutting: true)).ToList();
        // The follow-up condition needs at least two records in total across both lists. For
        // example, one intervention plus one telephone encounter gives 1 + 1 = 2, which is true,
        // while a single intervention alone is false.
        var dtiCondition = dtiList1.Count() + dtiList2.Count() >= 2;

        // dtiCList1 holds interventions that start after any record in either follow-up list, by
        // the 34-day relation. A record can relate to itself, depending on how StartsAfterStart
        // treats equal starts.
        var dtiCList1 = patient.InterventionPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment)
                    || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy))
                && (dtiList1.Any(d =>
                    enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true))
                    || dtiList2.Any(d =>
                    enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)
                    ))).ToList();

        var dtiCList2 = patient.EncountersPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                                                                  || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
                                                                 && (dtiList1.Any(d =>
                                                                     enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true))
                                                                     || dtiList2.Any(d =>
                                                                         enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)
                                                                     ))).ToList();
        // The condition needs two or more such later records across both lists.
        var dtiCCondition = dtiCList1.Count() + dtiCList2.Count() >= 2;

        // Medication orders of either value set that start during the period. This query has no
        // ToList, so it is re-enumerated each time Any runs over it below.
        var ctList = patient.MedicationsOrdered
            .Where(mo =>
                (mo.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication) ||
                 mo.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication)) &&
                mo.StartsDuring(period));
        var ctProcList = patient.ProceduresPerformed
            .Where(enc => (enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration)
                           || enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration))
                          && enc.StartsDuring(period)).ToList();
        // This condition is true when any in-period medication order or administration procedure
        // starts after a record in dtiCList1 or dtiCList2 by the 34-day relation. It must be
        // computed before those lists are reassigned below.
        var ctCondition = ctList.Any(ct =>
                              dtiCList1.Any(d =>
                                  ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)) ||
                              dtiCList2.Any(d =>
                                  ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)
                              ))
                          || ctProcList.Any(ct =>
                              dtiCList1.Any(d =>
                                  ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)) ||
                              dtiCList2.Any(d =>
                                  ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)
                              ));


        // Medication orders that start after the first diagnosis's start, by a 14-day offset on
        // the high bound. Like ctList, this is a deferred query.
        var timoList = patient.MedicationsOrdered
            .Where(enc => (enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDLongActingMedication)
                || enc.ActivityCode.ValueSets.Contains(MedicationOrder_SUDShortActingMedication))
                && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14, allowAbutting: true));

        // Administration procedures with the same 14-day relation to the first diagnosis.
        var procList = patient.ProceduresPerformed
            .Where(enc => (enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDLongActingMedicationAdministration)
                           || enc.ActivityCode.ValueSets.Contains(ProcedurePerformed_SUDShortActingMedicationAdministration))
                          && enc.StartsAfterStart(firstDiagnosis, TemporalUnit.Day, TemporalBound.High, 14,
                              allowAbutting: true)).ToList();

        // Both lists are overwritten here with records that follow a medication order from
        // timoList. dtiCCondition and ctCondition already hold their values, so moving this block
        // earlier would change those two results.
        dtiCList1 = patient.InterventionPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(InterventionPerformed_PsychVisitPsychotherapy)
                || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment))
            && timoList.Any(d =>
                enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true))).ToList();

        dtiCList2 = patient.EncountersPerformed.Where(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments)
                                 || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits))
             && timoList.Any(d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)))
            .ToList();
        // This condition needs at least two interventions or online or telephone encounters, each
        // following some such medication order.
        var dticcCondition = dtiCList1.Count() + dtiCList2.Count() >= 2;


        // This condition is true on any of three matches, each by the 34-day relation. An
        // intervention following an administration procedure counts. So does an in-period
        // medication order following an order from timoList, or an in-period procedure following
        // one from procList.
        var holder = patient.InterventionPerformed.Any(enc => (enc.ActivityCode.ValueSets
                             .Contains(InterventionPerformed_PsychVisitPsychotherapy)
                         || enc.ActivityCode.ValueSets.Contains(InterventionPerformed_SUDTreatment))
                         && procList.Any(
                             d => enc.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true))) ||
                     ctList.Any(ct => timoList.Any(d =>
                         ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)))
                     || ctProcList.Any(ct => procList.Any(d =>
                         ct.StartsAfterStart(d, TemporalUnit.Day, TemporalBound.High, 34, allowAbutting: true)));

        // Any single condition is enough, and the numerator is never cleared here, so a false
        // result leaves whatever was set before.
        if (dtiCondition || dtiCCondition || ctCondition || dticcCondition || holder)
        {
            result.SetNumerator(1U);
        }
    }
}
