/*
 * Decides, for one patient and one measurement period, whether the patient belongs to the initial
 * population, the denominator exclusion and the numerator, by overriding three LogicEvaluator
 * hooks that each write a 1 into the LogicResult they are given when their test holds. Every test
 * is a LINQ scan over the patient's encounters, diagnoses, active problems, immunizations and
 * procedures. Records are matched either by value-set membership or by a single code held in the
 * private constants, and are timed against the birth date through TemporalOps. The numerator is an
 * AND of private per-vaccine checks, each of which passes on enough spaced doses or on a
 * qualifying diagnosis; NUM003 also folds in NUM002. The hooks read only their parameters and the
 * constants, so none depends on another having run first.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Holds no mutable fields: every check rebuilds its date windows from the patient's birth time
    /// on each call, so one instance can evaluate many patients in turn.
    /// </summary>
    public class CMS117v12Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// These diagnosis constants, through the one at the next group's start, are compared with
        /// ActivityCode.Code, not looked up in ActivityCode.ValueSets, so only a record carrying
        /// exactly this code matches.
        /// </summary>
        private const string Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingHepatitisAvirusantigen = "471311000124103";
        private const string Diagnosis_Anaphylaxiscausedbyvaccineproductcontaininghumanpoliovirusantigen = "471321000124106";
        private const string Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingInfluenzavirusantigen = "471361000124100";
        private const string Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingMeaslesmorbillivirusandMumpsorthorubulavirusandRubellavirusantigens = "471331000124109";
        private const string Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingStreptococcuspneumoniaeantigen = "471141000124102";
        private const string Diagnosis_AnaphylaxisdueHaemophilusinfluenzaetypebvaccinedisorder = "433621000124101";
        private const string Diagnosis_AnaphylaxisdueHepatitisBvaccinedisorder = "428321000124101";
        private const string Diagnosis_AnaphylaxisdueRotavirusvaccinedisorder = "428331000124103";
        private const string Diagnosis_AnaphylaxiscausedbyvaccinecontainingHumanalphaherpesvirus3antigendisorder = "471341000124104";
        /// <summary>
        /// From here on, the dotted identifiers are tested for membership in
        /// ActivityCode.ValueSets; the few plain codes further down are compared with
        /// ActivityCode.Code instead.
        /// </summary>
        private const string Diagnosis_AnaphylacticReactiontoDTaPVaccine = "2.16.840.1.113883.3.464.1003.199.12.1031";
        private const string Diagnosis_DisordersoftheImmuneSystem = "2.16.840.1.113883.3.464.1003.120.12.1001";
        private const string Diagnosis_HepatitisA = "2.16.840.1.113883.3.464.1003.110.12.1024";
        private const string Diagnosis_HepatitisB = "2.16.840.1.113883.3.67.1.101.1.269";
        private const string Diagnosis_HIV = "2.16.840.1.113883.3.464.1003.120.12.1003";
        private const string Diagnosis_Intussusception = "2.16.840.1.113883.3.464.1003.199.12.1056";
        private const string Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue = "2.16.840.1.113883.3.464.1003.108.12.1009";
        private const string Diagnosis_Measles = "2.16.840.1.113883.3.464.1003.110.12.1053";
        private const string Diagnosis_Mumps = "2.16.840.1.113883.3.464.1003.110.12.1032";
        private const string Diagnosis_Rubella = "2.16.840.1.113883.3.464.1003.110.12.1037";
        private const string Diagnosis_SevereCombinedImmunodeficiency = "2.16.840.1.113883.3.464.1003.120.12.1007";
        private const string Diagnosis_VaricellaZoster = "2.16.840.1.113883.3.464.1003.110.12.1039";
        private const string Diagnosis_EncephalitisDuetoDiphtheriaTetanusPertussisVaccine = "2.16.840.1.113883.3.464.1003.1164";
        /// <summary>
        /// The encounter value sets are used only by PatientPopulation, where a match in any one of
        /// them qualifies an encounter.
        /// </summary>
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        /// <summary>
        /// Compared with ActivityCode.Code rather than with the value sets, so it adds one specific
        /// code alongside the six encounter value sets.
        /// </summary>
        private const string EncounterPerformed_OfficeOtherOutpatient_Code = "99211";
        private const string EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1022";
        private const string EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17 = "2.16.840.1.113883.3.464.1003.101.12.1024";
        private const string EncounterPerformed_OnlineAssessments = "2.16.840.1.113883.3.464.1003.101.12.1089";
        private const string EncounterPerformed_TelephoneVisits = "2.16.840.1.113883.3.464.1003.101.12.1080";
        /// <summary>
        /// The immunization value sets are each paired with a procedure value set further down. The
        /// numerator checks union the two record kinds into one list before testing dose spacing.
        /// </summary>
        private const string ImmunizationAdministered_DTaPVaccine = "2.16.840.1.113883.3.464.1003.196.12.1214";
        private const string ImmunizationAdministered_HepatitisAVaccine = "2.16.840.1.113883.3.464.1003.196.12.1215";
        private const string ImmunizationAdministered_HepatitisBVaccine = "2.16.840.1.113883.3.464.1003.196.12.1216";
        private const string ImmunizationAdministered_InactivatedPolioVaccineIPV = "2.16.840.1.113883.3.464.1003.196.12.1219";
        private const string ImmunizationAdministered_InfluenzaVaccine = "2.16.840.1.113883.3.464.1003.196.12.1218";
        private const string ImmunizationAdministered_MeaslesMumpsRubellaMMRVaccine = "2.16.840.1.113883.3.464.1003.196.12.1224";
        private const string ImmunizationAdministered_PneumococcalConjugateVaccine = "2.16.840.1.113883.3.464.1003.196.12.1221";
        private const string ImmunizationAdministered_RotavirusVaccine3doseschedule = "2.16.840.1.113883.3.464.1003.196.12.1223";
        private const string ImmunizationAdministered_VaricellaZosterVaccineVZV = "2.16.840.1.113883.3.464.1003.196.12.1170";
        /// <summary>
        /// NUM004 tells the 3 and 4 variants apart: any record in a 4 value set raises the required
        /// dose count from three to four.
        /// </summary>
        private const string ImmunizationAdministered_HiBVaccine3 = "2.16.840.1.113883.3.464.1003.110.12.1083";
        private const string ImmunizationAdministered_HiBVaccine4 = "2.16.840.1.113883.3.464.1003.110.12.1085";
        /// <summary>
        /// Matched against ActivityCode.Code in NUM009, and it is the only immunization-side match
        /// for the two-dose rotavirus list; the procedure side of that list uses a value set.
        /// </summary>
        private const string ImmunizationAdministered_rotaviruslivemonovalentvaccine = "119";
        private const string ImmunizationAdministered_InfluenzaVirusLAIVImmunization = "2.16.840.1.113883.3.464.1003.110.12.1087";
        /// <summary>
        /// The procedure counterparts of the immunization value sets above are appended to the same
        /// dose lists, so a dose recorded either way counts.
        /// </summary>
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
        /// <summary>
        /// The two rotavirus schedules feed separate lists in NUM009, whose chain tests mix them in
        /// set orders.
        /// </summary>
        private const string ProcedurePerformed_RotavirusVaccine2dosescheduleAdministered = "2.16.840.1.113883.3.464.1003.110.12.1048";
        private const string ProcedurePerformed_RotavirusVaccine3dosescheduleAdministered = "2.16.840.1.113883.3.464.1003.110.12.1047";
        /// <summary>
        /// Used only for the exact-second-birthday LAIV test in NUM0010.
        /// </summary>
        private const string ProcedurePerformed_InfluenzaVirusLAIVProcedure = "2.16.840.1.113883.3.464.1003.110.12.1088";

        /// <summary>
        /// Sets only Name. No codes or windows are cached, because each hook derives them per
        /// patient.
        /// </summary>
        public CMS117v12Population1Evaluator()
            : base()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Leaves result untouched unless both the birth-date test and the encounter test hold; it
        /// never sets the population to 0 explicitly.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Compares the birth event with both ends of the period: a one-year offset against the
            // Low bound via StartsBeforeStart, and a two-year offset against the High bound via
            // StartsBeforeEnd. The trailing true is passed through to TemporalOps on both calls.
            var comp1 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 1, true)  && 
                TemporalOps.StartsBeforeEnd(patient.Birth, period, TemporalUnit.Year, TemporalBound.High, 2, true);


           // One qualifying encounter is enough. The parentheses group all seven code
           // alternatives, including the bare code, so the TemporalOps.During period test applies
           // to each of them, not only to the last.
           var comp2 =  patient.EncountersPerformed.Any(enc => (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareEstablishedOfficeVisit0to17) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PreventiveCareServicesInitialOfficeVisit0to17) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OnlineAssessments) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_TelephoneVisits) ||
                enc.ActivityCode.Code == EncounterPerformed_OfficeOtherOutpatient_Code) && 
                 TemporalOps.During(enc, period)); 

            // Both operands are already-evaluated locals, so the non-short-circuit & gives the
            // same result as && here.
            if (comp1 & comp2)
                result.SetPatientPopulation(1);
        }

        /// <summary>
        /// The exclusion window starts at PatientRef.BirthTime and ends at its two-year AddYears
        /// anniversary. That span is 730 or 731 days depending on whether a leap day falls inside,
        /// and a leap-day birth ends on the last day of February.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // during the first 2 years of life
            var first2Years = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime,
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // Diagnosis.diagnoses starts during day of "First 2 Years of Life".low to day of "First 2 Years of Life".high ": [
            // ("Severe Combined Immunodeficiency" OR "Malignant Neoplasm of Lymphatic and Hematopoietic Tissue" OR
            // "Intussusception" OR "Disorders of the Immune System" OR "Human Immunodeficiency Virus")
            // ]
            var comp2 = patient.Diagnosis.Any(d =>
                TemporalOps.StartsDuring(d, first2Years) &&
                (d.ActivityCode.ValueSets.Contains(Diagnosis_SevereCombinedImmunodeficiency) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_Intussusception) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_HIV)));

            // The diagnosis scan has already run by this point, so it is evaluated even when
            // HasHospice is true. Either condition alone sets the exclusion, and this method never
            // clears it.
            if (patient.HasHospice(period) || comp2)
                result.SetDenominatorExclusion(1);
        }

        /// <summary>
        /// Sets the numerator to 1 only when every vaccine check passes. NUM002 is missing from
        /// this list because NUM003 calls it and ANDs in its result.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // && short-circuits, so checks after the first failing one never run. The checks only
            // build local lists from the patient, so the order changes the work done, not the
            // outcome.
            if (NUM001(patient, period) && NUM003(patient, period) && NUM004(patient, period) &&
                NUM005(patient, period) && NUM006(patient, period) && NUM007(patient, period) &&
                NUM008(patient, period) && NUM009(patient, period) && NUM0010(patient, period))
                result.SetNumerator(1);
        }

        #region NUMERATOR  

        /// <summary>
        /// Passes on two spaced influenza doses, on a qualifying problem or diagnosis starting near
        /// birth or by day 730, or on at least one influenza dose combined with a LAIV record dated
        /// exactly on the second birthday.
        /// </summary>
        private bool NUM0010(PatientRoot patient, MeasurementPeriod period)
        {
            // "Influenza Vaccine"
            var influenzaVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVaccine)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 180)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList();
            // Procedures are appended to the immunization list, so both kinds share one spacing
            // test. Each side applies the same 180-day High-bound and 730-day Low-bound age tests,
            // and duplicates across the two sources are not merged.
            influenzaVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVaccineAdministered)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 180)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList());

            // This is a nested pair search, so n doses cost n*n StartsAfterEnd calls, and every
            // ordered pair is tried, including a record against itself. For example, 5 doses give
            // 25 comparisons.
            bool influenza_vaccine_exists = influenzaVaccine.Any(iv => influenzaVaccine.Any(iv1 => TemporalOps.StartsAfterEnd(iv, iv1, TemporalUnit.Day, TemporalBound.Low, 1)));

            // ANY OF ("Anaphylaxis due Influenza Virus Vaccine (disorder)" 
            //     OR
            //     "Anaphylaxis caused by vaccine product containing Influenza virus antigen (disorder)"starts day of or before day 730 days after start of Patient.birthDatetime 
            var component1_m1 = patient.ProblemsActive.Any(pa => (TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730) ||
                TemporalOps.StartsConcurrent(pa, patient.Birth)) &&
            ((pa.ActivityCode.Code == Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingInfluenzavirusantigen ||
            pa.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_HIV) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem))));

            // This is the same rule as the active-problem scan just above, applied to diagnoses,
            // and a match in either list passes. Either the 730-day Low-bound age test or
            // StartsConcurrent with birth qualifies the timing.
            var component1_m2 = patient.Diagnosis.Any(pa => (TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730) ||
                TemporalOps.StartsConcurrent(pa, patient.Birth)) &&
                ((pa.ActivityCode.Code == Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingInfluenzavirusantigen ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_HIV) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem))));

            // ANY OF ("Influenza Virus LAIV Immunization" 
            //     OR
            //     "Influenza Virus LAIV procedure" on the day of Patient.birthDatetime + 2 years
            var component2_m1 = patient.ImmunizationAdministered.Any(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InfluenzaVirusLAIVImmunization) &&
                patient.Birth.EffectiveTime.Low.AddYears(2).Date == ia.EffectiveTime.Low.Date);

            // LAIV qualifies only when its start date equals the date of Birth.EffectiveTime.Low
            // plus two years. Comparing .Date on both sides ignores the time of day.
            var component2_m2 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_InfluenzaVirusLAIVProcedure) &&
                patient.Birth.EffectiveTime.Low.AddYears(2).Date == pp.EffectiveTime.Low.Date);

            // A LAIV record never passes alone: influenzaVaccine must be non-empty. The problem
            // and diagnosis matches pass on their own.
            return influenza_vaccine_exists || component1_m1 || component1_m2 ||
                (influenzaVaccine.Any() && (component2_m1 || component2_m2));
        }

        /// <summary>
        /// Passes on two spaced two-dose-schedule records, on three spaced records mixing the
        /// schedules, or on an anaphylaxis, immunodeficiency or intussusception diagnosis within
        /// the 730-day age test. All dose records must also pass the 42-day and 730-day age tests.
        /// </summary>
        private bool NUM009(PatientRoot patient, MeasurementPeriod period)
        {
            // ["Immunization, Administered": "Rotavirus Vaccine 2 dose schedule"]
            //  DateTimeInterval(start (Patient.birthDatetime + 42 days), 730 days)
            var rotavirusVaccine2Dose = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.Code == ImmunizationAdministered_rotaviruslivemonovalentvaccine &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42) &&
            TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList();
            // Immunizations match by the single code constant and procedures by value set, so the
            // two halves of this list are selected differently.
            rotavirusVaccine2Dose.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_RotavirusVaccine2dosescheduleAdministered) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList());

            // > 1 day apart: ["Immunization, Administered": "Rotavirus Vaccine 3 dose schedule"]
            //  start after end of ["Immunization, Administered": "Rotavirus Vaccine 3 dose schedule"]
            var rotavirusVaccine3Dose = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_RotavirusVaccine3doseschedule)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList();
            // The three-dose list uses the same 42-day High-bound and 730-day Low-bound age tests
            // as the two-dose list, and again unions immunizations with procedures.
            rotavirusVaccine3Dose.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_RotavirusVaccine3dosescheduleAdministered)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList());

            // Two two-dose-schedule records, one starting after the end of the other with the
            // one-day Low offset, are enough on their own.
            var vaccine_condition = rotavirusVaccine2Dose.Any(dtp1 => rotavirusVaccine2Dose.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1)));

            // ANY OF ("Anaphylaxis due Rotavirus Vaccine (disorder)" OR
            //     "Severe Combined Immunodeficiency" OR "Intussusception") starts before 730 days after start of Patient.birthDatetime 
            var component1 = patient.Diagnosis.Any(pa => (pa.ActivityCode.Code == Diagnosis_AnaphylaxisdueRotavirusvaccinedisorder ||
            pa.ActivityCode.ValueSets.Contains(Diagnosis_SevereCombinedImmunodeficiency) ||
            pa.ActivityCode.ValueSets.Contains(Diagnosis_Intussusception)) && TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730));

            // The chains below read newest first, and each link is StartsAfterEnd with a one-day
            // offset. Here a two-dose record follows a three-dose record, which follows another
            // three-dose record.
            bool condition_existing = rotavirusVaccine2Dose.Any(rv2d => rotavirusVaccine3Dose.Any(rv3d => TemporalOps.StartsAfterEnd(rv2d, rv3d, TemporalUnit.Day, TemporalBound.Low, 1) && rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv3d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1))));

            // Order: a three-dose record, then a two-dose record before it, then a three-dose
            // record before that.
            bool second_component = rotavirusVaccine3Dose.Any(rv3d => rotavirusVaccine2Dose.Any(rv2d => TemporalOps.StartsAfterEnd(rv3d, rv2d, TemporalUnit.Day, TemporalBound.Low, 1) && rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv2d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1))));

            // Order: two three-dose records, newest first, with a two-dose record before both.
            // Chains with two or more two-dose records are already covered by vaccine_condition,
            // so these four chains cover every order with at most one of them.
            bool third_component = rotavirusVaccine3Dose.Any(rv3d => rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv3d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1) && rotavirusVaccine2Dose.Any(rv2d => TemporalOps.StartsAfterEnd(rv3d1, rv2d, TemporalUnit.Day, TemporalBound.Low, 1))));

            // Three three-dose-schedule records, each starting after the end of the next older
            // one.
            bool forth_component = rotavirusVaccine3Dose.Any(rv3d => rotavirusVaccine3Dose.Any(rv3d1 => TemporalOps.StartsAfterEnd(rv3d, rv3d1, TemporalUnit.Day, TemporalBound.Low, 1) && rotavirusVaccine3Dose.Any(rv3d2 => TemporalOps.StartsAfterEnd(rv3d1, rv3d2, TemporalUnit.Day, TemporalBound.Low, 1))));

            // Any single alternative passes; the diagnosis is not tied to the dose lists.
            return vaccine_condition || component1 || condition_existing || second_component || third_component || forth_component;
        }

        /// <summary>
        /// Passes on one hepatitis A dose within the 730-day Low-bound age test, or on a qualifying
        /// diagnosis starting in the first two years. No dose spacing and no 42-day lower age bound
        /// are applied.
        /// </summary>
        private bool NUM008(PatientRoot patient, MeasurementPeriod period)
        {
            // during the first 2 years of life
            var first2Years = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime,
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // ANY of ( Immunization, Administered: "Hepatitis A Vaccine" OR Procedure Performed: "Hepatitis A Vaccine Administered")
            // with years between: day of Patient.birthDatetime and day of the vaccine < 2
            var component1 = patient.ImmunizationAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HepatitisAVaccine) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ma, TemporalBound.Low, 730));
            // The procedure side is tested separately rather than unioned, since one record of
            // either kind is enough.
            var component2 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HepatitisAVaccineAdministered) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, pp, TemporalBound.Low, 730));

            // ANY of (Diagnosis: "Hepatitis A" or "Anaphylaxis caused by vaccine product containing Hepatitis A virus antigen" starts during during the first 2 years of life)
            var component4 = patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) &&
                (pa.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisA) ||
                pa.ActivityCode.Code == Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingHepatitisAvirusantigen));

            // Any one of the three sources is enough.
            return component1 || component2 || component4;
        }

        /// <summary>
        /// Passes on a four-record chain of spaced pneumococcal doses within the 42-day and 730-day
        /// age tests, or on the single anaphylaxis code timed by StartsAfterStart against birth
        /// with a 730-day High-bound offset.
        /// </summary>
        private bool NUM007(PatientRoot patient, MeasurementPeriod period)
        {
            // > 1 day apart: ["Immunization, Administered": "Pneumococcal Conjugate Vaccine"]
            // start after end of ["Immunization, Administered": "Pneumococcal Conjugate Vaccine"])
            // DateTimeInterval(start (Patient.birthDatetime + 42 days), 730 days)
            var pneumococcalConjugateVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_PneumococcalConjugateVaccine)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList();

            // Procedures join the same list, so the chain may mix immunization and procedure
            // records in any order.
            pneumococcalConjugateVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_PneumococcalConjugateVaccineAdministered)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42)
                && TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList());

           // The chain names four records, dtp1 to dtp4, each linked to the next by StartsAfterEnd
           // with a one-day Low offset. The nesting costs up to n^4 calls, so 10 records give up
           // to 10,000.
           bool third_forth_fifth_component = pneumococcalConjugateVaccine.Any(dtp1 => pneumococcalConjugateVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1)
                && pneumococcalConjugateVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1)
                    && pneumococcalConjugateVaccine.Any(dtp4 => TemporalOps.StartsAfterEnd(dtp3, dtp4, TemporalUnit.Day, TemporalBound.Low, 1)))));

            // ANY OF ( "Anaphylaxis caused by vaccine product containing Streptococcus pneumoniae antigen" starts after day of 730 days after start of Patient.birthDatetime 
            var component1 = patient.Diagnosis.Any(pa => pa.ActivityCode.Code == Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingStreptococcuspneumoniaeantigen &&
                TemporalOps.StartsAfterStart(pa, patient.Birth, TemporalUnit.Day, TemporalBound.High, 730));

            // The diagnosis alternative is independent of the dose list.
            return third_forth_fifth_component || component1;
        }

        /// <summary>
        /// Passes on one varicella dose during the first-to-second-birthday window, or on a
        /// qualifying diagnosis starting in the first two years. Both windows are built from
        /// PatientRef.BirthTime with AddYears.
        /// </summary>
        private bool NUM006(PatientRoot patient, MeasurementPeriod period)
        {
            // DateTimeInterval(start (Patient.birthDatetime + 365 days), 730 days) 
            var DateofFirstBirthdaytoDateofSecondBirthday = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime.AddYears(1),
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // during the first 2 years of life
            var first2Years = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime,
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // ANY OF ( Immunization, Administered "Varicella Zoster Vaccine (VZV)" 
            //     OR
            //     Procedure Performed "Varicella Zoster Vaccine (VZV) Administered" ) 
            // During DateTimeInterval(start (Patient.birthDatetime + day of 365 days), day of (Patient.birthDatetime + 730 days))
            var component1 = patient.ImmunizationAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(ImmunizationAdministered_VaricellaZosterVaccineVZV)
                && TemporalOps.During(ma, DateofFirstBirthdaytoDateofSecondBirthday));
            // Uses During rather than StartsDuring, so the record's whole span is tested against
            // the window, not only its start.
            var component2 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_VaricellaZosterVaccineVZVAdministered)
                && TemporalOps.During(pp, DateofFirstBirthdaytoDateofSecondBirthday));

            // COMPONENT 4    
            // ANY of ( Anaphylaxis caused by vaccine containing Human alphaherpesvirus 3 antigen (disorder) OR Varicella Zoster) 
            // starts during the first 2 years of life
            var component4 = patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) &&
                    (pa.ActivityCode.ValueSets.Contains(Diagnosis_VaricellaZoster)
                        || pa.ActivityCode.Code == Diagnosis_AnaphylaxiscausedbyvaccinecontainingHumanalphaherpesvirus3antigendisorder));

            // Any single source is enough; no dose count applies here.
            return component1 || component2 || component4;
        }

        /// <summary>
        /// Passes on three spaced hepatitis B doses starting in the first two years, on the same
        /// with the earliest dose inside the first seven days, or on a qualifying diagnosis
        /// starting in the first two years.
        /// </summary>
        private bool NUM005(PatientRoot patient, MeasurementPeriod period)
        {
            // no earlier than 0 days after start of Patient.birthDatetime   
            var covering7days = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime,
                    High = patient.PatientRef.BirthTime.AddDays(7),
                }
            };

            // during the first 2 years of life
            var first2Years = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime,
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // All Immunization, Administered: "Hepatitis B Vaccine" Or All Procedure Performed: "Hepatitis B Vaccine Administered" "startDatetime" during "first 2 years of life"
            var hepatitisBVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HepatitisBVaccine) &&
                TemporalOps.StartsDuring(ia, first2Years)).ToList();
            // Both record kinds feed one list. Its only timing filter is StartsDuring the two-year
            // window, with no 42-day lower bound, so birth-week doses are kept for component2.
            hepatitisBVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_HepatitisBVaccineAdministered) &&
                TemporalOps.StartsDuring(ia, first2Years)).ToList());

            // > 1 day apart
            // (COUNT(Length ["Immunization, Administered": "Hepatitis B Vaccine"] union) >=3
            var component1 = hepatitisBVaccine.Any(dtp1 => hepatitisBVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1)
                    && hepatitisBVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1))));

            // starts during DateTimeInterval(start (Patient.birthDatetime + 0 days), 7 days)
            // followed by two later doses, each > 1 day apart
            var component2 = hepatitisBVaccine.Any(dtp1 => TemporalOps.StartsDuring(dtp1, covering7days)
                    && hepatitisBVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp2, dtp1, TemporalUnit.Day, TemporalBound.Low, 1)
                        && hepatitisBVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp3, dtp2, TemporalUnit.Day, TemporalBound.Low, 1))));

            // COMPONENT4 Diagnosis: "Hepatitis B" or "Anaphylaxis due to Hepatitis B vaccine disorder" starts during during the first 2 years of life
            var component4 = patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) && (
                            pa.ActivityCode.Code == Diagnosis_AnaphylaxisdueHepatitisBvaccinedisorder ||
                            pa.ActivityCode.ValueSets.Contains(Diagnosis_HepatitisB)
                    ));

            // Any one of the three alternatives passes.
            return component1 || component2 || component4;
        }

        /// <summary>
        /// The Hib window runs from Birth.EffectiveTime.Low plus 42 days to the same time plus two
        /// years, and records are kept only if they fall During it. Passes on enough spaced doses
        /// or on the anaphylaxis code within the 730-day age test.
        /// </summary>
        private bool NUM004(PatientRoot patient, MeasurementPeriod period)
        {
            // DateTimeInterval(start (Patient.birthDatetime + 42 days), 730 days)  
            var hibInterval = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.Birth.EffectiveTime.Low.AddDays(42),
                    High = patient.Birth.EffectiveTime.Low.AddYears(2),
                }
            };

            // ANY OF ( "HIB vaccine": "Immunization, Administered"
            //     OR
            //     "HIB vaccine administered ": Procedure Performed ) 
            // During DateTimeInterval(start (Patient.birthDatetime + 42 days), 730 days)  
            var hib3or4Vaccine = patient.ImmunizationAdministered.Where(ia => (ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HiBVaccine3) ||
                ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HiBVaccine4)) && TemporalOps.During(ia, hibInterval)).ToList();
            // Each side accepts either the 3 or the 4 value set, so one list holds both variants
            // for the count rule below.
            hib3or4Vaccine.AddRange(patient.ProceduresPerformed.Where(ia => (ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_HiBVaccine3) ||
                ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_HiBVaccine4)) && TemporalOps.During(ia, hibInterval)).ToList());

            // >= 1 day apart: ["HIB vaccine": "Immunization, Administered"] OR ["HIB vaccine administered": Procedure Performed]
            var component1CDD1 = hib3or4Vaccine.Any(dtp1 => hib3or4Vaccine.Any(dtp2 => TemporalOps.StartsBeforeStart(dtp1, dtp2, TemporalUnit.Day, TemporalBound.High, 1)
                   || TemporalOps.StartsAfterStart(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1)));

            // (4 OR more occurrences when any is ["HIB vaccine"] 4)
            //  otherwise (3 OR more occurrences of ["HIB vaccine"] 3)
            if (component1CDD1)
            {
                // Reset first: the spacing test only gates entry, and the dose count below alone
                // decides the result.
                component1CDD1 = false;

                // Every record is checked against both 4 value sets, the immunization one and the
                // procedure one. A single match anywhere raises the requirement to four.
                if (hib3or4Vaccine.Any(hib => hib.ActivityCode.ValueSets.Contains(ImmunizationAdministered_HiBVaccine4) ||
                hib.ActivityCode.ValueSets.Contains(ProcedurePerformed_HiBVaccine4)))
                {
                    // For example, three records with one in a 4 value set fail, while four pass.
                    if (hib3or4Vaccine.Count >= 4)
                        component1CDD1 = true;
                }
                else 
                {
                    // With no 4-variant record, three records pass. For example, three records all
                    // in 3 value sets pass; Count includes every immunization and procedure record
                    // kept by the window filter.
                    if (hib3or4Vaccine.Count >= 3)
                        component1CDD1 = true;
                }
            }

            // COMPONENT4
            // ANY of ( Diagnosis: "Anaphylaxis due to haemophilus influenzae type b vaccine disorder" starts before 730 days after start of Patient.birthDatetime)
            var component4 = patient.Diagnosis.Any(pa => pa.ActivityCode.Code == Diagnosis_AnaphylaxisdueHaemophilusinfluenzaetypebvaccinedisorder && 
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730));

            // The diagnosis alone can pass even when the dose rule fails.
            return component1CDD1 || component4;
        }

        /// <summary>
        /// Requires NUM002's IPV result and, on top of it, one MMR dose starting between the first
        /// and second birthdays or a qualifying diagnosis within the 730-day age test.
        /// </summary>
        private bool NUM003(PatientRoot patient, MeasurementPeriod period)
        {
            // DateTimeInterval(start (Patient.birthDatetime + 365 days), 730 days) 
            var DateofFirstBirthdaytoDateofSecondBirthday = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime.AddYears(1),
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // ANY OF ( Immunization, Administered "Measles-Mumps-Rubella (MMR) Vaccine" 
            //     OR
            //     Procedure Performed "Measles-Mumps-Rubella Vaccine Administered" ) 
            // starts During DateTimeInterval(start (Patient.birthDatetime + 365 days), 730 days)            
            var component1_m1 = patient.ImmunizationAdministered.Any(ma => ma.ActivityCode.ValueSets.Contains(ImmunizationAdministered_MeaslesMumpsRubellaMMRVaccine)
                && TemporalOps.StartsDuring(ma, DateofFirstBirthdaytoDateofSecondBirthday));
            // Procedures are tested separately; one MMR record of either kind starting in the
            // window is enough.
            var component1_m2 = patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_MeaslesMumpsRubellaVaccineAdministered)
                && TemporalOps.StartsDuring(pp, DateofFirstBirthdaytoDateofSecondBirthday));

            // Any OF "HIV", "Malignant Neoplasm of Lymphatic and Hematopoietic Tissue", "Disorders of the Immune System"
            // Anaphylaxis caused by vaccine product containing Measles morbillivirus and mumps orthorubulavirus and rubella virus antigens Starts 730 days or before start of ["Patient Characteristic Birthdate"]
            var component2_m1 = patient.Diagnosis.Any(pa => TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730) &&
                (pa.ActivityCode.ValueSets.Contains(Diagnosis_DisordersoftheImmuneSystem) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_HIV) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_MalignantNeoplasmofLymphaticandHematopoieticTissue) ||
                pa.ActivityCode.Code == Diagnosis_AnaphylaxiscausedbyvaccineproductcontainingMeaslesmorbillivirusandMumpsorthorubulavirusandRubellavirusantigens));

            // "Measles" and "Mumps" and "Rubella"	
            // starts 730 days or before start of ["Patient Characteristic Birthdate"]
            var component2_m2 = patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Measles) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730)) &&
                patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Mumps) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730)) &&
                patient.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Rubella) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, pa, TemporalBound.Low, 730));

            // NUM002 runs last but gates everything, so passing MMR alternatives still yield false
            // without the IPV result.
            return NUM002(patient, period) && ((component1_m1 || component1_m2) || component2_m1 || component2_m2);
        }

        /// <summary>
        /// Passes on three spaced IPV doses within the 42-day and 730-day age tests, or on the
        /// poliovirus anaphylaxis code. That code is timed by StartsAfterStart against birth with a
        /// 730-day High-bound offset.
        /// </summary>
        private bool NUM002(PatientRoot patient, MeasurementPeriod period)
        {
            // DateTimeInterval(start (Patient.birthDatetime + 42 days), 730 days)            
            var IPVVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_InactivatedPolioVaccineIPV) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList();
            // Immunization and procedure records share the list, so a chain may mix both kinds.
            IPVVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_InactivatedPolioVaccineIPVAdministered) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList());

            // > 1 day apart: ["Immunization, Administered": "Inactivated Polio Vaccine (IPV)"]
            // start after end of ["Immunization, Administered": "Inactivated Polio Vaccine (IPV)"]
            // and 1 day after end of ["Immunization, Administered": "Inactivated Polio Vaccine (IPV)"]
            var condition_existing = IPVVaccine.Any(dtp1 => IPVVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1)
                    && IPVVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1))));

            // ANY OF ( Diagnosis: "Anaphylaxis caused by vaccine product containing human poliovirus antigen (disorder)" ) 
            // started after 730 days of Patient.birthDatetime
            var component = patient.Diagnosis.Any(pa => TemporalOps.StartsAfterStart(pa, patient.Birth, TemporalUnit.Day, TemporalBound.High, 730) &&
                pa.ActivityCode.Code == Diagnosis_Anaphylaxiscausedbyvaccineproductcontaininghumanpoliovirusantigen);

            // The diagnosis alternative is independent of the dose chain.
            return condition_existing || component;
        }

        /// <summary>
        /// Passes on a four-record DTaP chain within the 42-day and 730-day age tests, or on either
        /// DTaP diagnosis value set starting in the first two years.
        /// </summary>
        private bool NUM001(PatientRoot patient, MeasurementPeriod period)
        {
            // during the first 2 years of life
            var first2Years = new EventRef
            {
                EffectiveTime = new DateRangeRef
                {
                    Low = patient.PatientRef.BirthTime,
                    High = patient.PatientRef.BirthTime.AddYears(2),
                }
            };

            // DateTimeInterval(start (Patient.birthDatetime + 42 days), 730 days)
            var DTaPVaccine = patient.ImmunizationAdministered.Where(ia => ia.ActivityCode.ValueSets.Contains(ImmunizationAdministered_DTaPVaccine) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList();
            // Procedures are appended with the same age tests, so the chain below may link records
            // of both kinds.
            DTaPVaccine.AddRange(patient.ProceduresPerformed.Where(ia => ia.ActivityCode.ValueSets.Contains(ProcedurePerformed_DTaPVaccineAdministered) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.High, 42) &&
                TemporalOps.CalendarAgeInDaysAt(patient.Birth, ia, TemporalBound.Low, 730)).ToList());

            // > 1 day apart: ["Immunization, Administered": "DTaP Vaccine"] and
            // ["Procedure, Performed": "DTaP Vaccine Administered"]
            var condition_existing = DTaPVaccine.Any(dtp1 => DTaPVaccine.Any(dtp2 => TemporalOps.StartsAfterEnd(dtp1, dtp2, TemporalUnit.Day, TemporalBound.Low, 1)
                    && DTaPVaccine.Any(dtp3 => TemporalOps.StartsAfterEnd(dtp2, dtp3, TemporalUnit.Day, TemporalBound.Low, 1)
                        && DTaPVaccine.Any(dtp4 => TemporalOps.StartsAfterEnd(dtp3, dtp4, TemporalUnit.Day, TemporalBound.Low, 1)))));

            // "Anaphylactic Reaction to DTaP Vaccine"
            // or
            // "Encephalitis Due to Diphtheria-Tetanus-Pertussis Vaccine" starts during the first 2 years of life
            var component1 = patient.Diagnosis.Any(pa => TemporalOps.StartsDuring(pa, first2Years) && (
                pa.ActivityCode.ValueSets.Contains(Diagnosis_AnaphylacticReactiontoDTaPVaccine) ||
                pa.ActivityCode.ValueSets.Contains(Diagnosis_EncephalitisDuetoDiphtheriaTetanusPertussisVaccine)));

            // Either the dose chain or the diagnosis alone satisfies this check.
            return condition_existing || component1;
        }

        #endregion
    }
}
