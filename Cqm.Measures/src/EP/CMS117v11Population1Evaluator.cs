/*
 * Decides, for one patient and one measurement period, whether the patient is in the measure's
 * population, is excluded from the denominator, and meets the numerator for childhood immunization
 * status. Each entry point reads the patient's encounters, immunizations, procedures, diagnoses or
 * active problems, tests codes and value sets against them through TemporalOps, and writes only
 * its own flag of 1 on the LogicResult. When a test fails, the result is left untouched. The
 * numerator chains one private check per vaccine, and NUM003 also pulls in NUM002. The entry
 * points share no state beyond the code constants and the Name set in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Overrides three LogicEvaluator hooks. Each hook evaluates on its own, so calling them in a
    /// different order gives the same flags.
    /// </summary>
    public class CMS117v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// The nine diagnosis constants from here through
        /// Diagnosis_Streptomycinadversereactiondisorder are single codes and are always compared
        /// with ActivityCode.Code, not with ValueSets.
        /// </summary>
        private const string Diagnosis_AnaphylaxisdueHaemophilusinfluenzaetypebvaccinedisorder = "433621000124101";
        private const string Diagnosis_AnaphylaxisdueHepatitisBvaccinedisorder = "428321000124101";
        private const string Diagnosis_AnaphylaxisdueRotavirusvaccinedisorder = "428331000124103";
        private const string Diagnosis_Influenzavirusvaccineadversereactiondisorder = "420113004";
        private const string Diagnosis_Neomycinadversereactiondisorder = "292927007";
        private const string Diagnosis_Pneumococcalvaccineadversereactiondisorder = "293116002";
        private const string Diagnosis_Poliomyelitisvaccineadversereactiondisorder = "293117006";
        private const string Diagnosis_PolymyxinBadversereactiondisorder = "292992006";
        private const string Diagnosis_Streptomycinadversereactiondisorder = "292925004";
        /// <summary>
        /// From here on, constants are matched with ActivityCode.ValueSets.Contains. The two
        /// exceptions are EncounterPerformed_OfficeOtherOutpatient_Code and
        /// ImmunizationAdministered_rotaviruslivemonovalentvaccine, which are compared with
        /// ActivityCode.Code.
        /// </summary>
        private const string Diagnosis_AnaphylacticReactiontoDTaPVaccine = "2.16.840.1.113883.3.464.1003.199.12.1031";
        private const string Diagnosis_DisordersoftheImmuneSystem = "2.16.840.1.113883.3.464.1003.120.12.1001";
        private const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
        private const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.464.1003.110.12.1025";
        private const string Diagnosis_HIV = "2.16.840.1.113883.3.464.1003.120.12.1003";
        private const string Diagnosis_Intussusception = "2.16.840.1.113883.3.464.1003.199.12.1056";
        private const string Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue = "2.16.840.1.113883.3.464.1003.108.12.1009";
        private const string Diagnosis_Measles = "2.16.840.1.113883.3.464.1003.110.12.1053";
        private const string Diagnosis_Mumps = "2.16.840.1.113883.3.464.1003.110.12.1032";
        private const string Diagnosis_Rubella = "2.16.840.1.113883.3.464.1003.110.12.1037";
        private const string Diagnosis_SevereCombinedImmunodeficiency = "2.16.840.1.113883.3.464.1003.120.12.1007";
        private const string Diagnosis_VaricellaZoster = "2.16.840.1.113883.3.464.1003.110.12.1039";
        private const string Diagnosis_EncephalitisDuetoDiphtheriaTetanusPertussisVaccine = "2.16.840.1.113883.3.464.1003.1164";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OfficeOtherOutpatient_Code = "99211";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        private const string ImmunizationAdministered_DTaPVaccine = "2.16.840.1.113883.3.464.1003.196.12.1214";
        private const string ImmunizationAdministered_HepatitisAVaccine = "2.16.840.1.113883.3.464.1003.196.12.1215";
        private const string ImmunizationAdministered_HepatitisBVaccine = "2.16.840.1.113883.3.464.1003.196.12.1216";
        private const string ImmunizationAdministered_InactivatedPolioVaccineIPV = "2.16.840.1.113883.3.464.1003.196.12.1219";
        private const string ImmunizationAdministered_InfluenzaVaccine = "2.16.840.1.113883.3.464.1003.196.12.1218";
        private const string ImmunizationAdministered_MeaslesMumpsRubellaMMRVaccine = "2.16.840.1.113883.3.464.1003.196.12.1224";
        private const string ImmunizationAdministered_PneumococcalConjugateVaccine = "2.16.840.1.113883.3.464.1003.196.12.1221";
        private const string ImmunizationAdministered_RotavirusVaccine3doseschedule = "2.16.840.1.113883.3.464.1003.196.12.1223";
        private const string ImmunizationAdministered_VaricellaZosterVaccineVZV = "2.16.840.1.113883.3.464.1003.196.12.1170";
        private const string ImmunizationAdministered_HiBVaccine3 = "2.16.840.1.113883.3.464.1003.110.12.1083";
        private const string ImmunizationAdministered_HiBVaccine4 = "2.16.840.1.113883.3.464.1003.110.12.1085";
        private const string ImmunizationAdministered_rotaviruslivemonovalentvaccine = "119";
        private const string ImmunizationAdministered_InfluenzaVirusLAIVImmunization = "2.16.840.1.113883.3.464.1003.110.12.1087";
        private const string ProcedurePerformed_DTaPVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1022";
        private const string ProcedurePerformed_HepatitisAVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1041";
        private const string ProcedurePerformed_HepatitisBVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1042";
        private const string ProcedurePerformed_InactivatedPolioVaccineIPVAdministered = "2.16.840.1.113883.3.464.1003.110.12.1045";
        private const string ProcedurePerformed_InfluenzaVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1044";
        private const string ProcedurePerformed_MeaslesMumpsRubellaVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1031";
        private const string ProcedurePerformed_PneumococcalConjugateVaccineAdministered = "2.16.840.1.113883.3.464.1003.110.12.1046";
        private const string ProcedurePerformed_VaricellaZosterVaccineVZVAdministered = "2.16.840.1.113883.3.464.1003.110.12.1040";
        private const string ProcedurePerformed_HiBVaccine3 = "2.16.840.1.113883.3.464.1003.110.12.1084";
        private const string ProcedurePerformed_HiBVaccine4 = "2.16.840.1.113883.3.464.1003.110.12.1086";
        private const string ProcedurePerformed_RotavirusVaccine2dosescheduleAdministered = "2.16.840.1.113883.3.464.1003.110.12.1048";
        private const string ProcedurePerformed_RotavirusVaccine3dosescheduleAdministered = "2.16.840.1.113883.3.464.1003.110.12.1047";
        private const string ProcedurePerformed_InfluenzaVirusLAIVProcedure = "2.16.840.1.113883.3.464.1003.110.12.1088";
        /// <summary>
        /// Name is the only instance state set here, and none of the evaluation methods below read
        /// it.
        /// </summary>
        public CMS117v11Population1Evaluator() : base()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Puts the patient in the population only when both the birth-date test and the
        /// qualifying-encounter test pass. Otherwise result keeps whatever population value it
        /// already had.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Both TemporalOps calls compare the birth event with the period, using year units.
            // The first uses the period's start with the Low bound and 1. The second uses its end
            // with the High bound and 2. Both must be true.
            bool T8 = (TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 1, true) && TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 2, true));
            // Needs at least one encounter that falls During the period and either sits in one of
            // the six encounter value sets or carries the single outpatient code. A matching
            // encounter outside the period does not count.
            bool Within24MonthsOfTa3 = (patient.EncountersPerformed.Any(enc => ((enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) || enc.ActivityCode.Code == EncounterPerformed_OfficeOtherOutpatient_Code) && TemporalOps.During(enc, period))));
            // An empty encounter list makes Any false, so a patient with no encounters never
            // reaches SetPatientPopulation.
            if (T8 == true && Within24MonthsOfTa3 == true)
            {
                result.SetPatientPopulation((uint)1);
            }
        }

        /// <summary>
        /// Excludes the patient if hospice care is found for the period, or if a listed
        /// immune-related diagnosis starts within the first two years of life.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The window runs from PatientRef.BirthTime to the same instant two years later.
            // Several numerator checks build the same window.
            DateRangeRef DateOfBirthTo24MonthsOfAge = new DateRangeRef { Low = patient.PatientRef.BirthTime,         High = patient.PatientRef.BirthTime.AddYears(2) , };
            // Wraps the date range in an EventRef so TemporalOps.StartsDuring can treat the window
            // like any other event.
            EventRef DOBTo24MonthsOfAge = new EventRef { EffectiveTime = DateOfBirthTo24MonthsOfAge };
            // The diagnosis must both start inside the two-year window and belong to one of the
            // five value sets. A matching diagnosis that starts after the second birthday does not
            // exclude.
            bool ImmuneDeficiency = patient.Diagnosis.Any(d => TemporalOps.StartsDuring(d, DOBTo24MonthsOfAge) && (d.ActivityCode.ValueSets.Contains(Diagnosis_SevereCombinedImmunodeficiency) || d.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) || d.ActivityCode.ValueSets.Contains(Diagnosis_Intussusception) || d.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem) || d.ActivityCode.ValueSets.Contains(Diagnosis_HIV)));
            // Either condition alone is enough. HasHospice is called first, so the diagnosis
            // result is only used when hospice is false.
            if (patient.HasHospice(period) || ImmuneDeficiency)
            {
               result.SetDenominatorExclusion((uint)1);
            }
        }

        /// <summary>
        /// The numerator needs every vaccine check to pass. The &amp;&amp; chain short-circuits, so
        /// once one check returns false the later ones are not run. NUM002 is reached only through
        /// NUM003, and none of these checks write to result.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            if (NUM001(patient, period) == true &&
NUM003(patient, period) == true &&
NUM004(patient, period) == true &&
NUM005(patient, period) == true &&
NUM006(patient, period) == true &&
NUM007(patient, period) == true &&
NUM008(patient, period) == true &&
NUM009(patient, period) == true &&
NUM0010(patient, period) == true
)
{
   // Reached only when all nine listed checks return true. A single missing vaccine keeps the
   // numerator unset.
   result.SetNumerator((uint)1);
}
        }
        /// <summary>
        /// Influenza check. It passes on two qualifying doses, on a listed contraindicating
        /// condition, or on one qualifying dose plus a live attenuated dose recorded exactly on the
        /// second birthday.
        /// </summary>
        private bool NUM0010(PatientRoot patient, MeasurementPeriod period)
        {
            // Keeps only influenza immunizations that pass both age tests against birth: the High
            // bound with 180 days and the Low bound with 730 days.
            List<ResultActivityRef> influenzaVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVaccine) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 180, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList();
            // Procedures are merged into the same list, so a dose pair may be one immunization and
            // one procedure.
            influenzaVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVaccineAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 180, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList());
            // The first term needs two entries where one StartsAfterEnd the other by at least the
            // day-unit test. Active problems and diagnoses qualify when they pass the 730-day age
            // test or start together with birth. The last term needs at least one entry in
            // influenzaVaccine and a LAIV immunization or procedure whose start equals the birth
            // start plus two years truncated to its date. Because that is exact equality, a LAIV
            // entry whose start carries a time of day does not match.
            bool ImmunizationAdminAndProcPerf = influenzaVaccine.Any(iv => influenzaVaccine.Any(iv1 => TemporalOps.StartsAfterEnd(iv, iv1, TemporalUnit.Day, TemporalBound.Low, 1, true))) || patient.ProblemsActive.Any(pa => (TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true) || TemporalOps.StartsConcurrent(pa, patient.Birth)) && (pa.ActivityCode.Code == Diagnosis_Influenzavirusvaccineadversereactiondisorder || pa.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) || pa.ActivityCode.Code == Diagnosis_Neomycinadversereactiondisorder || pa.ActivityCode.ValueSets.Contains(Diagnosis_HIV) || pa.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem))) || patient.Diagnosis.Any(pa => (TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true) || TemporalOps.StartsConcurrent(pa, patient.Birth)) && (pa.ActivityCode.Code == Diagnosis_Influenzavirusvaccineadversereactiondisorder || pa.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) || pa.ActivityCode.Code == Diagnosis_Neomycinadversereactiondisorder || pa.ActivityCode.ValueSets.Contains(Diagnosis_HIV) || pa.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem))) || (influenzaVaccine.Any() && (patient.ImmunizationAdministered.Any(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVirusLAIVImmunization) && patient.Birth.EffectiveTime.Low.AddYears(2).Date == ia.EffectiveTime.Low) || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVirusLAIVProcedure) && patient.Birth.EffectiveTime.Low.AddYears(2).Date == pp.EffectiveTime.Low)));
            return ImmunizationAdminAndProcPerf;
        }
        /// <summary>
        /// Rotavirus check. It accepts two doses from the two-dose schedule, several mixed
        /// three-entry sequences, a three-dose sequence, or a qualifying diagnosis.
        /// </summary>
        private bool NUM009(PatientRoot patient, MeasurementPeriod period)
        {
            // Two-dose immunizations are matched on the single vaccine code, while two-dose
            // procedures below are matched by value set. Both must pass the 42-day High and
            // 730-day Low age tests.
            List<ResultActivityRef> rotavirusVaccine2Dose = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.Code == ImmunizationAdministered_rotaviruslivemonovalentvaccine && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList();
            rotavirusVaccine2Dose.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_RotavirusVaccine2dosescheduleAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList());

            // Three-dose schedule entries from immunizations and procedures, filtered by the same
            // two age tests as the two-dose list.
            List<ResultActivityRef> rotavirusVaccine3Dose = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_RotavirusVaccine3doseschedule) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList();
            rotavirusVaccine3Dose.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_RotavirusVaccine3dosescheduleAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList());

            // True when two entries from the two-dose list are linked by StartsAfterEnd with a
            // one-day unit. For example, entries A and B where B starts a day or more after A
            // ends.
            bool twoDoses = rotavirusVaccine2Dose.Any(dtp1 => rotavirusVaccine2Dose.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true)));
            // The rotavirus anaphylaxis code or either value set qualifies only when the diagnosis
            // also passes the 730-day Low age test.
            bool Diagnoses = patient.Diagnosis.Any(pa => ((pa.ActivityCode.Code == Diagnosis_AnaphylaxisdueRotavirusvaccinedisorder || pa.ActivityCode.ValueSets.Contains(Diagnosis_SevereCombinedImmunodeficiency) || pa.ActivityCode.ValueSets.Contains(Diagnosis_Intussusception)) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true)));
            // Three-entry sequences mixing the lists are tested in four orders, with each link
            // using the same StartsAfterEnd day test. This one is two-dose, three-dose,
            // three-dose.
            bool DoseProcDayPerf1 = rotavirusVaccine2Dose.Any(rv2d => rotavirusVaccine3Dose.Any(rv3d => TemporalOps.StartsAfterEnd(rv2d, rv3d, TemporalUnit.Day, TemporalBound.Low, 1, true) && rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv3d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1, true))));
            // Order three-dose, two-dose, three-dose.
            bool DoseProcDayPerf2 = rotavirusVaccine3Dose.Any(rv3d => rotavirusVaccine2Dose.Any(rv2d => TemporalOps.StartsAfterEnd(rv3d, rv2d, TemporalUnit.Day, TemporalBound.Low, 1, true) && rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv2d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1, true))));
            // Order three-dose, three-dose, two-dose.
            bool DoseProcDayPerf3 = rotavirusVaccine3Dose.Any(rv3d => rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv3d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1, true) && rotavirusVaccine2Dose.Any(rv2d => TemporalOps.StartsAfterEnd(rv3d1, rv2d, TemporalUnit.Day, TemporalBound.Low, 1, true))));
            // Three entries all from the three-dose list, each linked to the next.
            bool DoseProcDayPerf4 = rotavirusVaccine3Dose.Any(rv3d => rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv3d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1, true) && rotavirusVaccine3Dose.Any(rv3d2 => TemporalOps.StartsAfterEnd(rv3d1, rv3d2, TemporalUnit.Day, TemporalBound.Low, 1, true))));

            // Any single path is enough. An empty pair of lists with no matching diagnosis returns
            // false.
            return (twoDoses || Diagnoses || DoseProcDayPerf1 || DoseProcDayPerf2 || DoseProcDayPerf3 || DoseProcDayPerf4);
        }
        /// <summary>
        /// Hepatitis A check. Unlike the multi-dose vaccines, one qualifying dose is enough.
        /// </summary>
        private bool NUM008(PatientRoot patient, MeasurementPeriod period)
        {
            DateRangeRef DateOfBirthTo24MonthsOfAge = new DateRangeRef
             {
                 Low = patient.PatientRef.BirthTime,
                 High = patient.PatientRef.BirthTime.AddYears(2),
             };
            EventRef first2Years = new EventRef { EffectiveTime = DateOfBirthTo24MonthsOfAge };

            // A single hepatitis A immunization or procedure passing the 730-day Low age test
            // satisfies this. No earlier age limit is applied here.
            bool ImmunizationAdminAndProcPerf = (patient.ImmunizationAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HepatitisAVaccine) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ma, TemporalBound.Low, 730, true)) || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HepatitisAVaccineAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pp, TemporalBound.Low, 730, true)));
            // Alternatively, a hepatitis A diagnosis that starts inside the
            // birth-to-second-birthday window.
            bool Diagnoses = patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) && (pa.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA)));

            return (ImmunizationAdminAndProcPerf || Diagnoses);
        }
        /// <summary>
        /// Pneumococcal conjugate check. It needs a four-dose sequence or the adverse-reaction
        /// diagnosis.
        /// </summary>
        private bool NUM007(PatientRoot patient, MeasurementPeriod period)
        {
            // Immunizations and procedures both pass through the 42-day High and 730-day Low age
            // tests before being merged into one list.
            List<ResultActivityRef> pneumococcalConjugateVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_PneumococcalConjugateVaccine) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList();
            pneumococcalConjugateVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_PneumococcalConjugateVaccineAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList());

            // Searches for four entries A, B, C and D where each of A–B, B–C and C–D satisfies
            // StartsAfterEnd with a one-day unit. The search is nested four deep, so its work
            // grows with the fourth power of the list length.
            bool DoseProcDayPerf1 = pneumococcalConjugateVaccine.Any(dtp1 => pneumococcalConjugateVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true) && pneumococcalConjugateVaccine.Any(dtp3 => (TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1, true)) && pneumococcalConjugateVaccine.Any(dtp4 => (TemporalOps.StartsAfterEnd(dtp3, dtp4, TemporalUnit.Day, TemporalBound.Low, 1, true))))));
            // The adverse-reaction code counts only when StartsAfterStart holds against birth with
            // the High bound and 730 days.
            bool Diagnosis = patient.Diagnosis.Any(pa => (pa.ActivityCode.Code == Diagnosis_Pneumococcalvaccineadversereactiondisorder && TemporalOps.StartsAfterStart(pa, patient.Birth, TemporalUnit.Day, TemporalBound.High, 730, true)));

            return (DoseProcDayPerf1 || Diagnosis);
        }
        /// <summary>
        /// Varicella check. It passes on one dose between the first and second birthdays, or on a
        /// varicella zoster diagnosis in the first two years.
        /// </summary>
        private bool NUM006(PatientRoot patient, MeasurementPeriod period)
        {
            // The vaccine window opens at the first birthday and closes at the second, both
            // computed from PatientRef.BirthTime.
            DateRangeRef FirstBirthdayTo2ndBirthday = new DateRangeRef
             {
                 Low = patient.PatientRef.BirthTime.AddYears(1),
                 High = patient.PatientRef.BirthTime.AddYears(2),
             };
            // The diagnosis window starts at birth instead, so a diagnosis before the first
            // birthday still counts.
            DateRangeRef DateOfBirthTo24MonthsOfAge = new DateRangeRef
             {
                 Low = patient.PatientRef.BirthTime,
                 High = patient.PatientRef.BirthTime.AddYears(2),
             };
            EventRef DateofFirstBirthdaytoDateofSecondBirthday = new EventRef { EffectiveTime = FirstBirthdayTo2ndBirthday };
            EventRef first2Years = new EventRef { EffectiveTime = DateOfBirthTo24MonthsOfAge };
            // The vaccine test uses During against the birthday window, while the MMR test in
            // NUM003 uses StartsDuring on the same kind of window.
            bool Vaccine = (patient.ImmunizationAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(ImmunizationAdministered_VaricellaZosterVaccineVZV) && TemporalOps.During(ma, DateofFirstBirthdaytoDateofSecondBirthday)) || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_VaricellaZosterVaccineVZVAdministered) && TemporalOps.During(pp, DateofFirstBirthdaytoDateofSecondBirthday)));
            bool Diagnoses = (patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) && (pa.ActivityCode.ValueSets.Contains(Diagnosis_VaricellaZoster))));
            return Vaccine || Diagnoses;

        }

        /// <summary>
        /// Hepatitis B check. It passes on three sequenced doses in the first two years, on a
        /// birth-week dose followed by two more, or on a qualifying diagnosis.
        /// </summary>
        private bool NUM005(PatientRoot patient, MeasurementPeriod period)
        {
            DateRangeRef DateOfBirthTo24MonthsOfAge = new DateRangeRef
             {
                 Low = patient.PatientRef.BirthTime,
                 High = patient.PatientRef.BirthTime.AddYears(2),
             };
            EventRef first2Years = new EventRef { EffectiveTime = DateOfBirthTo24MonthsOfAge };
            // Only doses that start inside the birth-to-second-birthday window enter the list. No
            // 42-day lower bound is used, so doses given at birth are kept.
            List<ResultActivityRef> hepatitisBVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HepatitisBVaccine) && TemporalOps.StartsDuring(ia, first2Years)).ToList();
            hepatitisBVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_HepatitisBVaccineAdministered) && TemporalOps.StartsDuring(ia, first2Years)).ToList());

            // Three entries A, B and C must be chained so that A–B and B–C each satisfy
            // StartsAfterEnd with the day unit.
            bool DoseProcDayPerf = hepatitisBVaccine.Any(dtp1 => hepatitisBVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true) && hepatitisBVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1, true))));
            // A hepatitis B dose starting within the first seven days after birth counts only when
            // followed by two more doses, each on a later day. For example, a dose on day 3 with no
            // other doses does not pass.
            bool perfTime = hepatitisBVaccine.Any(dtp1 => TemporalOps.StartsDuring(dtp1, new EventRef { EffectiveTime = new DateRangeRef { Low = patient.PatientRef.BirthTime, High = patient.PatientRef.BirthTime.AddDays(7) } }) && hepatitisBVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp2, dtp1, TemporalUnit.Day, TemporalBound.Low, 1, true) && hepatitisBVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp3, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true))));
            // Either the single anaphylaxis code or the hepatitis B value set qualifies, as long
            // as the diagnosis starts in the first two years.
            bool Diagnoses = (patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) && (pa.ActivityCode.Code == Diagnosis_AnaphylaxisdueHepatitisBvaccinedisorder || pa.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB))));

            return (DoseProcDayPerf || perfTime || Diagnoses);
        }
        /// <summary>
        /// Hib check. It first requires at least one qualifying entry pair, then a dose count that
        /// depends on whether any four-dose-series entry is present.
        /// </summary>
        private bool NUM004(PatientRoot patient, MeasurementPeriod period)
        {
            // The window is built from patient.Birth rather than PatientRef.BirthTime. It runs
            // from 42 days after birth to the second birthday, and entries must fall During it.
            EventRef hibInterval = new EventRef { EffectiveTime = new DateRangeRef { Low = patient.Birth.EffectiveTime.Low.AddDays(42), High = patient.Birth.EffectiveTime.Low.AddYears(2), } };
            // Immunizations in either the three-dose or four-dose value set are kept. Procedures
            // in either procedure value set are merged in below.
            List<ResultActivityRef> hib3or4Vaccine = patient.ImmunizationAdministered.Where(ia => (ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HiBVaccine3) || ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HiBVaccine4)) && TemporalOps.During(ia, hibInterval)).ToList();
            hib3or4Vaccine.AddRange(patient.ProceduresPerformed.Where(ia => (ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_HiBVaccine3) || ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_HiBVaccine4)) && TemporalOps.During(ia, hibInterval)).ToList());

            // True when some two entries satisfy either StartsBeforeStart with the High bound or
            // StartsAfterStart with the Low bound, both using a one-day unit. It only gates the
            // count test that follows.
            bool ImmunizationAdminAndProcPerf = hib3or4Vaccine.Any(dtp1 => hib3or4Vaccine.Any(dtp2 => TemporalOps.StartsBeforeStart(dtp1, dtp2, TemporalUnit.Day, TemporalBound.High, 1, true) || TemporalOps.StartsAfterStart(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true)));

            if (ImmunizationAdminAndProcPerf)
            {
                // The flag is reset here, so passing the pair test alone never satisfies the
                // check. The count below decides.
                ImmunizationAdminAndProcPerf = false;
                // Every entry is tested against both four-dose constants, whichever source it came
                // from. One four-dose entry raises the requirement for the whole list.
                if (hib3or4Vaccine.Any(hib => hib.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HiBVaccine4) || hib.ActivityCode.ValueSets.Contains(ProcedurePerformed_HiBVaccine4)))
                {
                    // Count is taken over the merged list, so an immunization and a procedure each
                    // add one. For example, three entries with one from a four-dose set give 3,
                    // which fails. Adding a fourth entry makes it pass.
                    if (hib3or4Vaccine.Count >= 4)
                    {
                        ImmunizationAdminAndProcPerf = true;
                    }
                }
                else
                {
                    // With only three-dose entries, three are enough. For example, three entries
                    // from the three-dose sets give 3, which passes.
                    if (hib3or4Vaccine.Count >= 3)
                    {
                        ImmunizationAdminAndProcPerf = true;
                    }
                }
            }

            // The Hib anaphylaxis code qualifies when it passes the 730-day Low age test,
            // independent of any doses.
            bool Diagnoses = (patient.Diagnosis.Any(pa => (pa.ActivityCode.Code == Diagnosis_AnaphylaxisdueHaemophilusinfluenzaetypebvaccinedisorder && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true))));

            return (ImmunizationAdminAndProcPerf || Diagnoses);
        }
        /// <summary>
        /// MMR check. It also requires the polio check in NUM002, so both vaccines must be covered
        /// for this to return true.
        /// </summary>
        private bool NUM003(PatientRoot patient, MeasurementPeriod period)
        {
            // Window from first birthday to second birthday, taken from PatientRef.BirthTime.
            DateRangeRef FirstBirthdayTo2ndBirthday = new DateRangeRef
             {
                 Low = patient.PatientRef.BirthTime.AddYears(1),
                 High = patient.PatientRef.BirthTime.AddYears(2),
             };
            EventRef DateofFirstBirthdaytoDateofSecondBirthday = new EventRef { EffectiveTime = FirstBirthdayTo2ndBirthday };
            // One MMR immunization or procedure that starts inside the window is enough.
            bool MMRVaccine = (patient.ImmunizationAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(ImmunizationAdministered_MeaslesMumpsRubellaMMRVaccine) && TemporalOps.StartsDuring(ma, DateofFirstBirthdaytoDateofSecondBirthday)) || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_MeaslesMumpsRubellaVaccineAdministered) && TemporalOps.StartsDuring(pp, DateofFirstBirthdaytoDateofSecondBirthday)));

            // Needs three separate matches, one each for measles, mumps and rubella, and each must
            // pass the 730-day Low age test. For example, measles and mumps without rubella leave
            // this false.
            bool Diagnoses1 = (patient.Diagnosis.Any(pa => (pa.ActivityCode.ValueSets.Contains(Diagnosis_Measles) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true))) && patient.Diagnosis.Any(pa => (pa.ActivityCode.ValueSets.Contains(Diagnosis_Mumps) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true))) && patient.Diagnosis.Any(pa => (pa.ActivityCode.ValueSets.Contains(Diagnosis_Rubella) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true))));
            // A single diagnosis in any of the three immune-related value sets, or with the
            // neomycin code, is enough if it passes the 730-day Low age test.
            bool Diagnoses2 = (patient.Diagnosis.Any(pa => TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730, true) && ((pa.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem) || pa.ActivityCode.ValueSets.Contains(Diagnosis_HIV) || pa.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) || pa.ActivityCode.Code == Diagnosis_Neomycinadversereactiondisorder))));

            // NUM002 is evaluated first, and the MMR alternatives only matter when polio is
            // satisfied.
            return (NUM002(patient, period) && (MMRVaccine || Diagnoses1 || Diagnoses2));
        }
        /// <summary>
        /// Polio check, called only from NUM003. It needs three sequenced IPV doses or one of four
        /// adverse-reaction codes.
        /// </summary>
        private bool NUM002(PatientRoot patient, MeasurementPeriod period)
        {
            // IPV immunizations and procedures are filtered by the same 42-day High and 730-day
            // Low age tests and merged into one list.
            List<ResultActivityRef> IPVVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InactivatedPolioVaccineIPV) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList();
            IPVVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_InactivatedPolioVaccineIPVAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList());

            // Three entries A, B and C where A–B and B–C each satisfy StartsAfterEnd with the day
            // unit.
            bool ImmunizationAdminAndProcPerf = IPVVaccine.Any(dtp1 => IPVVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true) && IPVVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1, true))));
            // Any of the four codes qualifies when StartsAfterStart holds against birth with the
            // High bound and 730 days.
            bool Diagnoses = patient.Diagnosis.Any(pa => (pa.ActivityCode.Code == Diagnosis_Poliomyelitisvaccineadversereactiondisorder || pa.ActivityCode.Code == Diagnosis_Streptomycinadversereactiondisorder || pa.ActivityCode.Code == Diagnosis_PolymyxinBadversereactiondisorder || pa.ActivityCode.Code == Diagnosis_Neomycinadversereactiondisorder) && TemporalOps.StartsAfterStart(pa, patient.Birth, TemporalUnit.Day, TemporalBound.High, 730, true));

            return (ImmunizationAdminAndProcPerf || Diagnoses);
        }

        /// <summary>
        /// DTaP check. It needs four sequenced doses or a listed reaction diagnosis in the first
        /// two years.
        /// </summary>
        private bool NUM001(PatientRoot patient, MeasurementPeriod period)
        {
            DateRangeRef DateOfBirthTo24MonthsOfAge = new DateRangeRef
             {
                 Low = patient.PatientRef.BirthTime,
                 High = patient.PatientRef.BirthTime.AddYears(2),
             };
            EventRef first2Years = new EventRef { EffectiveTime = DateOfBirthTo24MonthsOfAge };

            // DTaP immunizations pass the 42-day High and 730-day Low age tests. Procedures from
            // the DTaP procedure value set are merged in under the same tests.
            List<ResultActivityRef> DTaPVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_DTaPVaccine) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList();
            DTaPVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_DTaPVaccineAdministered) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42, true) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730, true)).ToList());

            // Same four-deep chain search as the pneumococcal check: A–B, B–C and C–D must each
            // satisfy StartsAfterEnd with a one-day unit.
            bool DoseProcDayPerf = DTaPVaccine.Any(dtp1 => DTaPVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1, true) && DTaPVaccine.Any(dtp3 => (TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1, true)) && DTaPVaccine.Any(dtp4 => (TemporalOps.StartsAfterEnd(dtp3, dtp4, TemporalUnit.Day, TemporalBound.Low, 1, true))))));
            // Either reaction value set qualifies only when the diagnosis starts inside the
            // birth-to-second-birthday window.
            bool Diagnoses = patient.Diagnosis.Any(pa => (TemporalOps.StartsDuring(pa, first2Years) && (pa.ActivityCode.ValueSets.Contains(Diagnosis_AnaphylacticReactiontoDTaPVaccine) || pa.ActivityCode.ValueSets.Contains(Diagnosis_EncephalitisDuetoDiphtheriaTetanusPertussisVaccine))));

            return (DoseProcDayPerf || Diagnoses);
        }
    }
}
