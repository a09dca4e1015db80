/*
 * Evaluates one population of an inpatient measure for one patient. PatientPopulation builds a
 * fresh CMS1218v2Query and takes as its initial population the elective inpatient encounters that
 * meet four conditions: the patient is 18 or older at the start, there is no earlier emergency
 * visit and no obstetric diagnosis, and general or neuraxial anesthesia starts in the first three
 * days of the linked hospitalization. DenominatorExclusion and Numerator each union several
 * encounter filters of that same query and report the distinct count. Every filter starts from the
 * initial list and relates the patient's procedures, diagnoses and lab tests to each encounter's
 * hospitalization and its first anesthesia procedure.
 */
namespace Cqm.Measures.EH
{
    using System.Linq;
    using Cqm.Measures.Utils;
    using Cqm.Models.Core;
    using Cqm.Models.Qrda;
    
    /// <summary>
    /// Each of the three overrides calls its LogicResult setter only when its count is positive. A
    /// patient with no matching encounters therefore leaves that setter uncalled.
    /// </summary>
    public class CMS1218v2Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Codes that POA_YesOrUnableToDetermine accepts for a diagnosis's PresentOnAdmission
        /// value. Matching uses exact string equality through Contains, so a null or differently
        /// cased value never matches.
        /// </summary>
        protected static readonly string[] PresentOnAdmission_YesOrUnableToDetermine = new string[] {
                "W",
                "Y"};
        
        /// <summary>
        /// These identifiers are passed as given to HasActivity, HasDiagnosis, GetLocations or a
        /// value-set lookup. Several filters share the same constant, so editing one changes which
        /// records each of those filters picks up.
        /// </summary>
        private const string AssessmentPerformed_AmericanSocietyOfAnesthesiologistsMorbidityStateCode = "97816-3";
        
        private const string AssessmentPerformed_AsaPhysicalStatusClass = "2.16.840.1.113762.1.4.1248.217";
        
        private const string AssessmentPerformed_NonInvasiveOxygenTherapy = "2.16.840.1.113762.1.4.1248.213";
        
        private const string AssessmentPerformed_TobaccoSmokingStatusCode = "72166-2";
        
        private const string Diagnosis_AcuteRespiratoryFailure = "2.16.840.1.113762.1.4.1248.88";
        
        private const string Diagnosis_DegenerativeNeurologicalDisorder = "2.16.840.1.113762.1.4.1248.241";
        
        private const string Diagnosis_NeuromuscularDisorder = "2.16.840.1.113762.1.4.1248.239";
        
        private const string Diagnosis_ObstetricalOrPregnancyRelatedConditions = "2.16.840.1.113883.3.117.1.7.1.263";
        
        private const string Diagnosis_TracheostomyDiagnoses = "2.16.840.1.113762.1.4.1248.89";
        
        private const string EncounterPerformed_ElectiveInpatientEncounter = "2.16.840.1.113762.1.4.1248.85";
        
        private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
        
        private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
        
        private const string EncounterPerformed_OutpatientSurgeryService = "2.16.840.1.113762.1.4.1110.38";
        
        /// <summary>
        /// Compared directly with EncounterClass.Code in the age filter rather than through
        /// HasActivity, so it must equal that code string exactly.
        /// </summary>
        private const string EncounterType_ElectiveCode = "103390000";
        
        private const string HospitalLocations_ProceduralHospitalLocations = "2.16.840.1.113762.1.4.1248.216";
        
        private const string LaboratoryTestPerformed_AlbuminLabTest = "2.16.840.1.113762.1.4.1248.221";
        
        private const string LaboratoryTestPerformed_ArterialBloodPh = "2.16.840.1.113762.1.4.1248.96";
        
        private const string LaboratoryTestPerformed_AspartateTransaminaseLabTest = "2.16.840.1.113762.1.4.1248.224";
        
        private const string LaboratoryTestPerformed_BicarbonateLabTest = "2.16.840.1.113762.1.4.1045.139";
        
        private const string LaboratoryTestPerformed_BilirubinLabTest = "2.16.840.1.113762.1.4.1248.223";
        
        private const string LaboratoryTestPerformed_BloodUreaNitrogenLabTest = "2.16.840.1.113762.1.4.1248.218";
        
        private const string LaboratoryTestPerformed_CarbonDioxidePartialPressureInArterialBlood = "2.16.840.1.113762.1.4.1248.95";
        
        private const string LaboratoryTestPerformed_CreatinineLabTest = "2.16.840.1.113883.3.666.5.2363";
        
        private const string LaboratoryTestPerformed_HematocritLabTest = "2.16.840.1.113762.1.4.1045.114";
        
        private const string LaboratoryTestPerformed_HemoglobinLabTest = "2.16.840.1.113762.1.4.1248.219";
        
        private const string LaboratoryTestPerformed_LeukocyteCountLabTest = "2.16.840.1.113762.1.4.1248.222";
        
        private const string LaboratoryTestPerformed_OxygenPartialPressureInArterialBlood = "2.16.840.1.113762.1.4.1248.94";
        
        private const string LaboratoryTestPerformed_PlateletCountLabTest = "2.16.840.1.113762.1.4.1045.127";
        
        private const string LaboratoryTestPerformed_SodiumLabTest = "2.16.840.1.113762.1.4.1045.119";
        
        private const string LaboratoryTestPerformed_WhiteBloodCellsCountLabTest = "2.16.840.1.113762.1.4.1045.129";
        
        private const string PhysicalExamPerformed_BodyMassIndexCode = "39156-5";
        
        private const string PhysicalExamPerformed_BodyTemperatureCode = "8310-5";
        
        private const string PhysicalExamPerformed_HeartRateCode = "8867-4";
        
        private const string PhysicalExamPerformed_RespiratoryRateCode = "9279-1";
        
        private const string PhysicalExamPerformed_SystolicBloodPressureCode = "8480-6";
        
        private const string ProcedurePerformed_AnesthesiaRequiringMonitoredCare = "2.16.840.1.113762.1.4.1248.255";
        
        private const string ProcedurePerformed_GeneralAndNeuraxialAnesthesia = "2.16.840.1.113762.1.4.1248.208";
        
        private const string ProcedurePerformed_HeadNeckAndThoracicSurgeriesWithHighRiskAirwayCompromise = "2.16.840.1.113762.1.4.1248.251";
        
        private const string ProcedurePerformed_Intubation = "2.16.840.1.113762.1.4.1248.179";
        
        private const string ProcedurePerformed_MajorSurgicalProcedure = "2.16.840.1.113883.3.3157.4056";
        
        private const string ProcedurePerformed_MechanicalVentilation = "2.16.840.1.113762.1.4.1248.107";
        
        private const string ProcedurePerformed_NonInvasiveOxygenTherapyByNasalCannulaOrMask = "2.16.840.1.113762.1.4.1248.209";
        
        /// <summary>
        /// A single code rather than a value set, but it goes through the same HasActivity check.
        /// It is shared by the numerator's extubation filter and by both cached extubation lists.
        /// </summary>
        private const string ProcedurePerformed_RemovalOfEndotrachealTubeCode = "271280005";
        
        private const string ProcedurePerformed_TracheostomyProcedures = "2.16.840.1.113762.1.4.1248.181";

        /// <summary>
        /// Holds the filters for one patient and period. Lists that several filters reuse are built
        /// on first read and kept in the fields below, and each encounter's hospitalization is
        /// looked up once and memoized. Nothing here resets those caches, so each patient needs a
        /// new instance.
        /// </summary>
        private class CMS1218v2Query : EncounterQuery
        {
            
            /// <summary>
            /// Backing fields for the lazily built lists. Null means not built yet; an empty list
            /// counts as built and is returned without recomputing.
            /// </summary>
            private System.Collections.Generic.List<ResultActivityRef> _anesthesiaProcedureList;
            
            private System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> _encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy;

            private System.Collections.Generic.List<ResultActivityRef> _extubationDuringGeneralAnesthesia;

            private System.Collections.Generic.List<ResultActivityRef> _extubationWithPrecedingNoninvasiveOxygen;

            private System.Collections.Generic.List<ResultActivityRef> _generalAnesthesiaAndMACChronological;

            private System.Collections.Generic.List<ProcedureRef> _intubationDuringGeneralAnesthesiaAndMAC;

            private System.Collections.Generic.List<ResultActivityRef> _noninvasiveOxygenTherapy;

            /// <summary>
            /// Memo from encounter to its hospitalization event, filled by
            /// HospitalizationWithObservationAndOutpatientSurgeryService. Keys compare with
            /// EncounterRef's own equality.
            /// </summary>
            private System.Collections.Generic.Dictionary<Cqm.Models.Qrda.EncounterRef, EventRef> _hospitalizationWithObservationAndOutpatientSurgeryServiceLookup = new System.Collections.Generic.Dictionary<Cqm.Models.Qrda.EncounterRef, EventRef>();

            /// <summary>
            /// The base class keeps the patient and period and supplies the _patient, _period and
            /// _encounters members that the filters here read.
            /// </summary>
            public CMS1218v2Query(PatientRoot patient, MeasurementPeriod period) : 
                    base(patient, period)
            {
            }
            
            public System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> ElectiveInpatientEncounterWithORProcedureWithin3Days
            {
                get
                {
                    // Hands the builder method and a fixed key string to the base GetOrBuild.
                    // Every filter below starts from this list, so no filter can return an
                    // encounter outside the initial population.
                    return this.GetOrBuild(new QueryBuilder(this._buildElectiveInpatientEncounterWithORProcedureWithin3Days), "ElectiveInpatientEncounterWithORProcedureWithin3Days");
                }
            }

            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithDegenerativeNeurologicalDisorder
            {
                get
                {
                    // Any diagnosis on the encounter counts, with no present-on-admission check,
                    // unlike the acute respiratory failure and tracheostomy diagnosis filters.
                    return this.ElectiveInpatientEncounterWithORProcedureWithin3Days.Where(enc => enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_DegenerativeNeurologicalDisorder)));
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithDiagnosisOfAcuteRespiratoryFailurePresentOnAdmission
            {
                get
                {
                    // Both conditions must hold on the same diagnosis entry. A diagnosis in the
                    // value set whose PresentOnAdmission is outside the accepted codes does not
                    // qualify the encounter.
                    return this.ElectiveInpatientEncounterWithORProcedureWithin3Days.Where(enc => enc.Diagnosis.Any(d => (d.HasActivity(Diagnosis_AcuteRespiratoryFailure) && POA_YesOrUnableToDetermine(d))));
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithExtubationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureMoreThan48HoursAfterEndOfAnesthesia
            {
                get
                {
                    // An encounter qualifies when some patient procedure is an endotracheal tube
                    // removal that meets four conditions. It starts during the encounter's
                    // hospitalization. It starts after the end of the latest anesthesia that ended
                    // before it. It starts inside the 48-to-72-hour window after that anesthesia's
                    // end. No noninvasive oxygen therapy starts in that same window.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                            let hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                            let firstProcedure = this.FirstProcedure(enc)
                            let proceduralHospitalLocation = enc.GetLocations(HospitalLocations_ProceduralHospitalLocations)
                            where _patient.ProceduresPerformed.Any(extubation => 
                            {
                                ResultActivityRef latestGeneralAnestheia = LatestGeneralAnesthesiaOrMAC(extubation);
                                // A procedure with no anesthesia ended before it has no window.
                                if (latestGeneralAnestheia == null)
                                {
                                    return false;
                                }
                                // Example: anesthesia ending at 10:00 on day 1 gives a window from
                                // 10:00 on day 3 to 10:00 on day 4. An extubation at 14:00 on day
                                // 3 falls inside it; one at 11:00 on day 4 does not.
                                DateRangeRef oxygenSearchInterval = new DateRangeRef(latestGeneralAnestheia.EffectiveTime.High.Value.AddHours(48), latestGeneralAnestheia.EffectiveTime.High.Value.AddHours(72));
                                // The && chain short-circuits left to right. The
                                // NoninvasiveOxygenTherapy list is therefore read only for
                                // procedures that already pass the code, hospitalization and
                                // anesthesia checks.
                                return extubation.HasActivity(ProcedurePerformed_RemovalOfEndotrachealTubeCode) 
                                        && extubation.StartsDuring(hospitalization) 
                                        && extubation.StartsAfterEnd(latestGeneralAnestheia, TemporalUnit.Minute, TemporalBound.Low, 0, false)
                                        && !NoninvasiveOxygenTherapy.Any(oxygenSupport => oxygenSupport.StartsDuring(oxygenSearchInterval))
                                        && extubation.StartsDuring(oxygenSearchInterval);
                            })
                            select enc);
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithHighRiskToAirwayHeadNeckAndThoracicSurgery
            {
                get
                {
                    // Only the procedure's start is tested, against the encounter's
                    // hospitalization. The surgery need not be the anesthesia procedure or fall on
                    // any particular day.
                    return this.ElectiveInpatientEncounterWithORProcedureWithin3Days.Where(enc => _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_HeadNeckAndThoracicSurgeriesWithHighRiskAirwayCompromise)
                            && pp.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(enc))));
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithIntubationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedure
            {
                get
                {
                    // firstProcedure and hospitalization are computed once per encounter through
                    // the let clauses. Because hospitalization comes from the memo, the direct
                    // calls inside the lambda return the same object.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                            let firstProcedure = this.FirstProcedure(enc)
                            let hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                            let hospitalLocations = enc.GetLocations(HospitalLocations_ProceduralHospitalLocations)
                            where _patient.ProceduresPerformed.Any(intubation => 
                            {
                                // && binds tighter than ||, so the middle condition reads: starts
                                // after the hospitalization starts, or both starts after the
                                // encounter ends and starts before the end of the
                                // hospitalization's last day. After that, two more tests must
                                // hold: the start falls during the hospitalization, and it lies
                                // within the 30-day bound after the first procedure's end.
                                return 
                                    intubation.HasActivity(ProcedurePerformed_Intubation)
                                    && (intubation.StartsAfterStart(HospitalizationWithObservationAndOutpatientSurgeryService(enc), TemporalUnit.Minute, TemporalBound.Low, 0, false) || (intubation.StartsAfterEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false) 
                                            && intubation.StartsBeforeStart(hospitalization.EndOfDay(), TemporalUnit.Minute, TemporalBound.High, 0, false)))
                                    && intubation.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)) 
                                    && intubation.StartsAfterEnd(firstProcedure, TemporalUnit.Day, TemporalBound.High, 30, true);
                            })
                            select enc);
                }
            }
            
            /// <summary>
            /// Built once and cached because the 48-to-72-hour ventilation filter tests every
            /// encounter against this list, and Numerator reads it as well.
            /// </summary>
            public System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> EncounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy
            {
                get
                {
                    // Lazy cache pattern: read the field into a local, build and store the list
                    // only when the field is null, then return it. Each cached property below
                    // repeats this, so each list is built once per query instance.
                    System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> _encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy = this._encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy;
                    if ((_encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy == null))
                    {
                        System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef>();
                        // Includes an encounter when some mechanical ventilation procedure starts
                        // during its hospitalization and after the first procedure's end, within
                        // the 30-day bound.
                        local.AddRange(from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                                       let hospitalLocations = enc.GetLocations(HospitalLocations_ProceduralHospitalLocations)
                                       let hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                                       let firstProcedure = this.FirstProcedure(enc)
                                       where _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_MechanicalVentilation) 
                                               && pp.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)) 
                                               && pp.StartsAfterEnd(firstProcedure, TemporalUnit.Day, TemporalBound.High, 30, true))
                                       select enc);
                        System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy = local;
                        this._encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy = local;
                        _encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy = encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy;
                    }

                    return _encounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy;
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWIthMechanicalVentilationThatStartsMoreThanOneHourPriorToStartOfFirstORProcedure
            {
                get
                {
                    // Ventilation must start during the hospitalization and before the first
                    // procedure's start, using a one-hour bound. FirstProcedure runs inside the
                    // lambda, once per ventilation procedure checked. It returns null when no
                    // qualifying anesthesia starts during the hospitalization.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                        where _patient.ProceduresPerformed.Any(pp => pp.HasActivity(ProcedurePerformed_MechanicalVentilation) 
                                && pp.StartsBeforeStart(this.FirstProcedure(enc), TemporalUnit.Hour, TemporalBound.Low, 1, false) 
                                && pp.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)))
                        select enc);
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithMechanicalVentilationWithin30DaysOfEndOfFirstORProcedureAndBetween48And72HoursAfterEndOfORProcedureAndNotPrecededByNonInvasiveOxygenTherapyOrAnesthesia
            {
                get
                {
                    // This is an iterator, so nothing runs until the sequence is enumerated, and
                    // each enumeration repeats the whole scan. The Union in Numerator enumerates
                    // it once.
                    foreach (var encounter in this.ElectiveInpatientEncounterWithORProcedureWithin3Days)
                    {
                        // Skips encounters already in the cached ventilation list, so this
                        // sequence never overlaps that list. It also skips encounters whose own
                        // Location carries the procedural-location value set. A null Location
                        // makes the ?. chain null, which != true treats as not procedural.
                        if (!EncounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy.Contains(encounter) 
                            && encounter.Location?.ActivityCode.ValueSets.Contains(HospitalLocations_ProceduralHospitalLocations) != true)
                        {
                            ResultActivityRef firstProcedure = FirstProcedure(encounter);
                            // Without a first procedure there is no 30-day bound to test, so the
                            // encounter yields nothing.
                            if (firstProcedure != null)
                            {
                                EventRef hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(encounter);
                                foreach (var mechanicalVentilation in _patient.ProceduresPerformed.Where(x => x.HasActivity(ProcedurePerformed_MechanicalVentilation)))
                                {
                                    ResultActivityRef latestGeneralAnesthesia = LatestGeneralAnesthesiaOrMAC(mechanicalVentilation);
                                    // Ventilation with no earlier ended anesthesia, or whose
                                    // latest anesthesia has no end time, has no window and is
                                    // passed over.
                                    if (latestGeneralAnesthesia?.EffectiveTime.High != null)
                                    {
                                        // The window is measured from the end of the latest
                                        // anesthesia before this ventilation, which need not be
                                        // the first procedure. For example, anesthesia ending at
                                        // 09:00 on day 2 gives 09:00 on day 4 to 09:00 on day 5.
                                        var searchRange = new DateRangeRef(latestGeneralAnesthesia.EffectiveTime.High.Value.AddHours(48), latestGeneralAnesthesia.EffectiveTime.High.Value.AddHours(72));
                                        if (mechanicalVentilation.StartsDuring(searchRange) 
                                            && mechanicalVentilation.StartsAfterEnd(firstProcedure, TemporalUnit.Day, TemporalBound.High, 30, true) 
                                            && mechanicalVentilation.StartsDuring(hospitalization))
                                        {
                                            // yield then break, so each encounter is returned at
                                            // most once even when several ventilation procedures
                                            // match.
                                            yield return encounter;
                                            break; 
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithNeuromuscularDisorder
            {
                get
                {
                    // Any diagnosis in the value set on the encounter qualifies; the
                    // present-on-admission code is not consulted.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                        where enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_NeuromuscularDisorder))
                        select enc);
                }
            }
            
            /// <summary>
            /// The PaCO2 and pH tests are matched independently. Any PaCO2 result above 50 and any
            /// nonzero pH result below 7.3, each starting before the first procedure within the
            /// 48-hour bound, qualify the encounter even if they are separate draws. A pH recorded
            /// as 0 is ignored; a PaCO2 of 0 already fails the &gt; 50 test.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithPaCO2GreaterThan50AnArterialPhLessThan7_30Within48HoursPriorToStartOfFirstORProcedure
            {
                get
                {
                    // The anonymous type carries each encounter's first procedure, so
                    // FirstProcedure runs once per encounter. Encounters without one, or whose
                    // first procedure does not start during the hospitalization, drop out before
                    // any lab test is read.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                        select new
                        {
                            enc = enc,
                            firstProcedure = FirstProcedure(enc),
                        } into a
                        where a.firstProcedure != null 
                                    && a.firstProcedure.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(a.enc)) 
                                    && _patient.LaboratoryTestPerformed.Any(carbonDioxide => carbonDioxide.HasActivity(LaboratoryTestPerformed_CarbonDioxidePartialPressureInArterialBlood) 
                                                    && carbonDioxide.Result != null 
                                                    && carbonDioxide.Result.Value.ToDouble() > 50
                                                    && carbonDioxide.StartsBeforeStart(a.firstProcedure, TemporalUnit.Hour, TemporalBound.High, 48, true) 
                                                    && _patient.LaboratoryTestPerformed.Any(bloodpH => bloodpH.HasActivity(LaboratoryTestPerformed_ArterialBloodPh) 
                                                        && bloodpH.Result != null 
                                                        && bloodpH.Result.Value.ToDouble() != 0 
                                                        && bloodpH.Result.Value.ToDouble() < 7.3
                                                        && bloodpH.StartsBeforeStart(a.firstProcedure, TemporalUnit.Hour, TemporalBound.High, 48, true)))
                        select a.enc);
                }
            }
            
            /// <summary>
            /// Unlike the PaCO2 filter, negated tests are excluded here. The nonzero check matters
            /// because 0 would otherwise pass &lt; 50: a result of 0 is skipped, while 45
            /// qualifies.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWIthPaO2LessThan50Within48HoursPriorToStartOfFirstORProcedure
            {
                get
                {
                    // Uses the same per-encounter pairing with the first procedure and the same
                    // hospitalization check as the PaCO2 filter.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                        select new
                        {
                            enc = enc,
                            firstProcedure = FirstProcedure(enc),
                        } into a
                        where a.firstProcedure != null 
                                    && a.firstProcedure.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(a.enc)) 
                                    && _patient.LaboratoryTestPerformed.Any(ltp => !ltp.Negation 
                                            && ltp.HasActivity(LaboratoryTestPerformed_OxygenPartialPressureInArterialBlood) 
                                            && ltp.StartsBeforeStart(a.firstProcedure, TemporalUnit.Hour, TemporalBound.High, 48, true) 
                                            && ltp.Result != null 
                                            && ltp.Result.Value.ToDouble() != 0 
                                            && ltp.Result.Value.ToDouble() < 50)
                        select a.enc);
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithPrincipalDiagnosisOfAcuteRespiratoryFailure
            {
                get
                {
                    // Checks only the principal diagnosis. The null check keeps encounters without
                    // one from throwing and excludes them.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                        where ((enc.PrincipalDiagnosis != null) 
                                    && enc.PrincipalDiagnosis.HasActivity(Diagnosis_AcuteRespiratoryFailure))
                        select enc);
                }
            }
            
            /// <summary>
            /// A non-negated tracheostomy procedure starting before midnight of the first
            /// procedure's day qualifies. Its start is not limited to this hospitalization.
            /// </summary>
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithTracheostomyBeforeDayOfFirstORProcedure
            {
                get
                {
                    // firstProcedureDay runs from midnight of the first procedure's start date to
                    // the end of the day it ends, or of its start day when it has no end time. For
                    // example, a procedure from 14:00 to 16:00 on day 3 gives all of day 3.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                            let firstProcedure = FirstProcedure(enc)
                            where firstProcedure != null
                            let hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                            let firstProcedureDay = new DateRangeRef(firstProcedure.EffectiveTime.Low.Date, firstProcedure.EffectiveTime.High?.EndOfDay() ?? firstProcedure.EffectiveTime.Low.EndOfDay())
                            where firstProcedure.StartsDuring(hospitalization) 
                                    && _patient.ProceduresPerformed.Any(pp => !pp.Negation 
                                            && pp.HasActivity(ProcedurePerformed_TracheostomyProcedures) 
                                            && pp.StartsBeforeStart(firstProcedureDay, TemporalUnit.Minute, TemporalBound.Low, 0, false))
                            select enc);
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithTracheostomyPresentOnAdmission
            {
                get
                {
                    // The value set and an accepted present-on-admission code must both hold on
                    // the same diagnosis entry.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                        where enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_TracheostomyDiagnoses) && POA_YesOrUnableToDetermine(d))
                        select enc);
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithTracheostomyPriorToOrOnTheSameDayOfFirstORProcedure
            {
                get
                {
                    // Union drops encounters matched by both the earlier-day and same-day filters,
                    // so each appears once.
                    return EncounterWithTracheostomyBeforeDayOfFirstORProcedure.Union(EncounterWithTracheostomySameDayOfFirstORProcedure);
                }
            }
            
            public System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> EncounterWithTracheostomySameDayOfFirstORProcedure
            {
                get
                {
                    // Unlike the earlier-day filter, this one also requires the tracheostomy to
                    // start during the hospitalization. StartsDuringDayOf then ties it to the
                    // first procedure's calendar day.
                    return (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                            let firstProcedure = FirstProcedure(enc)
                            where firstProcedure != null
                            let hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                            where firstProcedure.StartsDuring(hospitalization) 
                                    && _patient.ProceduresPerformed.Any(pp => !pp.Negation 
                                            && pp.HasActivity(ProcedurePerformed_TracheostomyProcedures) 
                                            && pp.StartsDuring(hospitalization) 
                                            && pp.StartsDuringDayOf(firstProcedure))
                            select enc);
                }
            }
            
            public System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> ExtubationDuringGeneralAnesthesia
            {
                get
                {
                    System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> _extubationDuringGeneralAnesthesia = this._extubationDuringGeneralAnesthesia;
                    if ((_extubationDuringGeneralAnesthesia == null))
                    {
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef>();
                        // Pairs every initial-population encounter with every endotracheal tube
                        // removal in the patient's record. An extubation is therefore added once
                        // for each encounter in that population.
                        local.AddRange(from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                                       let hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                                       from extubation in _patient.ProceduresPerformed
                                       where extubation.HasActivity(ProcedurePerformed_RemovalOfEndotrachealTubeCode)
                                       select extubation);
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> extubationDuringGeneralAnesthesia = local;
                        this._extubationDuringGeneralAnesthesia = local;
                        _extubationDuringGeneralAnesthesia = extubationDuringGeneralAnesthesia;
                    }

                    return _extubationDuringGeneralAnesthesia;
                }
            }
            
            public System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> ExtubationWithPrecedingNoninvasiveOxygen
            {
                get
                {
                    System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> _extubationWithPrecedingNoninvasiveOxygen = this._extubationWithPrecedingNoninvasiveOxygen;
                    if ((_extubationWithPrecedingNoninvasiveOxygen == null))
                    {
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef>();
                        // Pairs each encounter with its hospitalization once, then keeps
                        // extubations that meet three conditions. Each starts during that
                        // hospitalization, follows the end of the latest anesthesia, and has
                        // noninvasive oxygen therapy starting between that anesthesia's end and
                        // the extubation's start. An extubation matching several encounters is
                        // added once per encounter.
                        local.AddRange((from a in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                                        select new { enc = a, hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(a) }
                                        into a
                                        from extubation in _patient.ProceduresPerformed
                                            .Where(extubation =>
                                            {
                                                // The code and hospitalization checks run first, so
                                                // the anesthesia lookup is done only for candidates
                                                // that pass them.
                                                if (!extubation.HasActivity(ProcedurePerformed_RemovalOfEndotrachealTubeCode) 
                                                    || !extubation.StartsDuring(a.hospitalization))
                                                {
                                                    return false;
                                                }
                                                ResultActivityRef latestGeneralAnesthesia = LatestGeneralAnesthesiaOrMAC(extubation);
                                                if (!extubation.StartsAfterEnd(latestGeneralAnesthesia, TemporalUnit.Minute, TemporalBound.Low, 0, false))
                                                {
                                                    return false;
                                                }
                                                // Example: anesthesia ending at 10:00 and an
                                                // extubation at 18:00 the same day give a search
                                                // range from 10:00 to 18:00. Oxygen therapy started
                                                // at 12:00 qualifies the extubation.
                                                DateRangeRef oxygenSearchInterval = new DateRangeRef(latestGeneralAnesthesia.EffectiveTime.High.Value, extubation.EffectiveTime.Low);
                                                return NoninvasiveOxygenTherapy.Any(oxygenSupport => oxygenSupport.StartsDuring(oxygenSearchInterval));
                                            })
                                        select extubation));
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> extubationWithPrecedingNoninvasiveOxygen = local;
                        this._extubationWithPrecedingNoninvasiveOxygen = local;
                        _extubationWithPrecedingNoninvasiveOxygen = extubationWithPrecedingNoninvasiveOxygen;
                    }

                    return _extubationWithPrecedingNoninvasiveOxygen;
                }
            }
            
            public System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> GeneralAnesthesiaAndMACChronological
            {
                get
                {
                    System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> _generalAnesthesiaAndMACChronological = this._generalAnesthesiaAndMACChronological;
                    if ((_generalAnesthesiaAndMACChronological == null))
                    {
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef>();
                        // Gathers both monitored anesthesia care and general or neuraxial
                        // anesthesia, negated or not and with no period limit. The list is sorted
                        // by start so LatestGeneralAnesthesiaOrMAC can take the last match.
                        local.AddRange(_patient.ProceduresPerformed.Where(pp => pp.HasActivity(ProcedurePerformed_AnesthesiaRequiringMonitoredCare) 
                                            || pp.HasActivity(ProcedurePerformed_GeneralAndNeuraxialAnesthesia))
                                            .OrderBy(pp => pp.EffectiveTime.Low));
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> generalAnesthesiaAndMACChronological = local;
                        this._generalAnesthesiaAndMACChronological = local;
                        _generalAnesthesiaAndMACChronological = generalAnesthesiaAndMACChronological;
                    }

                    return _generalAnesthesiaAndMACChronological;
                }
            }
            
            public System.Collections.Generic.List<Cqm.Models.Qrda.ProcedureRef> IntubationDuringGeneralAnesthesiaAndMAC
            {
                get
                {
                    System.Collections.Generic.List<Cqm.Models.Qrda.ProcedureRef> _intubationDuringGeneralAnesthesiaAndMAC = this._intubationDuringGeneralAnesthesiaAndMAC;
                    if ((_intubationDuringGeneralAnesthesiaAndMAC == null))
                    {
                        System.Collections.Generic.List<Cqm.Models.Qrda.ProcedureRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.ProcedureRef>();
                        // Forms every encounter-procedure pair and keeps intubations that share
                        // their SourceId with an anesthesia procedure starting during the
                        // encounter's hospitalization. In the inner test && binds tighter than ||,
                        // so the first group reads: starts during the hospitalization, or ends
                        // during the encounter and during the hospitalization's last day. A
                        // matching intubation is added once per encounter it satisfies.
                        local.AddRange((from a in (from enc in this.ElectiveInpatientEncounterWithORProcedureWithin3Days
                                                    select new { enc = enc, hospitalization = this.HospitalizationWithObservationAndOutpatientSurgeryService(enc) }
                                                    into a
                                                    from intubation in _patient.ProceduresPerformed
                                                    select new { a = a, intubation = intubation })
                                        where a.intubation.HasActivity(ProcedurePerformed_Intubation)
                                            && _patient.ProceduresPerformed.Any(pp => pp.SourceId == a.intubation.SourceId 
                                                && (pp.StartsDuring(HospitalizationWithObservationAndOutpatientSurgeryService(a.a.enc)) || pp.EndsDuring(a.a.enc) 
                                                    && pp.EndsDuring(a.a.hospitalization.EndOfDay()))
                                                && pp.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(a.a.enc)) 
                                                && (pp.HasActivity(ProcedurePerformed_AnesthesiaRequiringMonitoredCare) 
                                                        || pp.HasActivity(ProcedurePerformed_GeneralAndNeuraxialAnesthesia)))
                                        select a.intubation));
                        System.Collections.Generic.List<Cqm.Models.Qrda.ProcedureRef> intubationDuringGeneralAnesthesiaAndMAC = local;
                        this._intubationDuringGeneralAnesthesiaAndMAC = local;
                        _intubationDuringGeneralAnesthesiaAndMAC = intubationDuringGeneralAnesthesiaAndMAC;
                    }

                    return _intubationDuringGeneralAnesthesiaAndMAC;
                }
            }
            
            public System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> NoninvasiveOxygenTherapy
            {
                get
                {
                    System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> _noninvasiveOxygenTherapy = this._noninvasiveOxygenTherapy;
                    if ((_noninvasiveOxygenTherapy == null))
                    {
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef>();
                        // Merges noninvasive oxygen procedures with assessments carrying the
                        // oxygen-therapy value set. Union also removes duplicates under the
                        // element type's default equality.
                        local.AddRange(
                                _patient.ProceduresPerformed
                                .Where(pp => pp.HasActivity(ProcedurePerformed_NonInvasiveOxygenTherapyByNasalCannulaOrMask))
                                .Cast<Cqm.Models.Qrda.ResultActivityRef>() // Cast necessary because the ".Union" below requires an IEnumerable of Cqm.Models.Qrda.ResultActivityRef
                                .Union(_patient.AssessmentPerformed.Where(ap => ap.HasActivity(AssessmentPerformed_NonInvasiveOxygenTherapy))));
                        System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> noninvasiveOxygenTherapy = local;
                        this._noninvasiveOxygenTherapy = local;
                        _noninvasiveOxygenTherapy = noninvasiveOxygenTherapy;
                    }

                    return _noninvasiveOxygenTherapy;
                }
            }
            
            private System.Collections.Generic.List<ResultActivityRef> AnesthesiaProcedureList
            {
                get
                {
                    System.Collections.Generic.List<ResultActivityRef> _anesthesiaProcedureList = this._anesthesiaProcedureList;
                    if ((_anesthesiaProcedureList == null))
                    {
                        System.Collections.Generic.List<ResultActivityRef> local = new System.Collections.Generic.List<ResultActivityRef>();
                        // Holds only non-negated general or neuraxial anesthesia ending within the
                        // measurement period, sorted by start; FirstProcedure relies on this
                        // order. The initial population's anesthesia list has no period filter, so
                        // an encounter can be in that population while FirstProcedure returns null
                        // for it.
                        local.AddRange(_patient.ProceduresPerformed.Where(pp => !pp.Negation && pp.HasActivity(ProcedurePerformed_GeneralAndNeuraxialAnesthesia) && pp.EndsDuring(_period))
                                .OrderBy(pp => pp.EffectiveTime.Low));
                        System.Collections.Generic.List<ResultActivityRef> anesthesiaProcedureList = local;
                        this._anesthesiaProcedureList = local;
                        _anesthesiaProcedureList = anesthesiaProcedureList;
                    }

                    return _anesthesiaProcedureList;
                }
            }
            
            private System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> ElectiveInpatientEncounterWithAge18AndOlderWithoutEdVisit
            {
                get
                {
                    // Keeps encounters that meet five conditions: they have the elective inpatient
                    // value set, end in the period, and have an EncounterClass code equal to the
                    // elective code. The patient is 18 or older at encounter start, and no
                    // emergency department visit ends before the start within a one-hour bound. A
                    // 17-year-old's encounter is dropped, and so is one with no EncounterClass,
                    // since ?.Code yields null.
                    return (from enc in this._encounters
                        where (enc.HasActivity(EncounterPerformed_ElectiveInpatientEncounter) && enc.EndsDuring(_period)
                                    && ((enc.EncounterClass?.Code == EncounterType_ElectiveCode) 
                                    && (_patient.AgeAtStart(enc) >= 18) && !this._encounters.Any(ed => ed.HasActivity(EncounterPerformed_EmergencyDepartmentVisit) && ed.EndsBeforeStart(enc, TemporalUnit.Hour, TemporalBound.High, 1, true))))
                        select enc);
                }
            }
            
            private System.Collections.Generic.IEnumerable<Cqm.Models.Qrda.EncounterRef> ElectiveInpatientEncounterWithAgeAndWithoutObstetricalCondition
            {
                get
                {
                    // Drops encounters carrying any diagnosis in the obstetrical or pregnancy
                    // value set. This is the last filter before the three-day anesthesia test.
                    return this.ElectiveInpatientEncounterWithAge18AndOlderWithoutEdVisit.Where(enc => !enc.HasDiagnosis(Diagnosis_ObstetricalOrPregnancyRelatedConditions));
                }
            }
            
            public ResultActivityRef FirstProcedure(Cqm.Models.Qrda.EncounterRef enc)
            {
                // The list is sorted by start, so FirstOrDefault returns the earliest qualifying
                // anesthesia starting during the encounter's hospitalization, or null when none
                // does.
                return this.AnesthesiaProcedureList.FirstOrDefault(pp => pp.StartsDuring(this.HospitalizationWithObservationAndOutpatientSurgeryService(enc)));
            }
            
            public ResultActivityRef LatestGeneralAnesthesiaOrMAC(ActivityRef activity)
            {
                // Returns the anesthesia that ends before the activity starts and comes last in
                // start order, or null. The list is ordered by start, not end, so this may not be
                // the one that ended latest. For example, with A 08:00 to 10:00 and B 09:00 to
                // 09:30 before an 11:00 activity, B is returned.
                return this.GeneralAnesthesiaAndMACChronological.LastOrDefault(pp => pp.EndsBeforeStart(activity, TemporalUnit.Minute, TemporalBound.Low, 0, false));
            }
            
            public bool POA_YesOrUnableToDetermine(Cqm.Models.Qrda.EncounterDiagnosisRef diag)
            {
                // Membership test against the shared code array; a null PresentOnAdmission returns
                // false.
                return CMS1218v2Population1Evaluator.PresentOnAdmission_YesOrUnableToDetermine.Contains(diag.PresentOnAdmission);
            }
            
            private System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> _buildElectiveInpatientEncounterWithORProcedureWithin3Days()
            {
                System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> local = new System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef>();
                // Non-negated general or neuraxial anesthesia with no period filter, collected
                // once so each encounter's test scans a ready list.
                local.AddRange(_patient.ProceduresPerformed.Where(pp => !pp.Negation && pp.HasActivity(ProcedurePerformed_GeneralAndNeuraxialAnesthesia)));
                System.Collections.Generic.List<Cqm.Models.Qrda.ResultActivityRef> surgeryWithAnesthesia = local;
                System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef> local2 = new System.Collections.Generic.List<Cqm.Models.Qrda.EncounterRef>();
                // An encounter qualifies if such anesthesia starts within the first three days of
                // its hospitalization. A stay starting at 08:00 on day 1 gives a range ending at
                // 08:00 on day 4, so anesthesia on day 3 qualifies and anesthesia on day 5 does
                // not.
                local2.AddRange(from enc in ElectiveInpatientEncounterWithAgeAndWithoutObstetricalCondition
                                let hospitalization = HospitalizationWithObservationAndOutpatientSurgeryService(enc)
                                let first3DaysOfHospitalization = new DateRangeRef(hospitalization.EffectiveTime.Low, hospitalization.EffectiveTime.Low.AddDays(3))
                                where surgeryWithAnesthesia.Any(pp => pp.StartsDuring(first3DaysOfHospitalization))
                                select enc);
                return local2;
            }
            
            private EventRef HospitalizationWithObservationAndOutpatientSurgeryService(EncounterRef encounter)
            {
                // Memoized because many filters ask for each encounter's hospitalization, often
                // repeatedly. The first call stores the patient's answer, and later calls return
                // that same object.
                if (_hospitalizationWithObservationAndOutpatientSurgeryServiceLookup.TryGetValue(encounter, out var value))
                {
                    return value;
                }
                value = _patient.HospitalizationWithObservationAndOutpatientSurgeryService(encounter);
                _hospitalizationWithObservationAndOutpatientSurgeryServiceLookup[encounter] = value;
                return value;
            }

        }

        public CMS1218v2Population1Evaluator()
        {
            this.Name = "Population1";
        }
        
        /// <summary>
        /// Set only by PatientPopulation and read by DenominatorExclusion and Numerator. It stays
        /// null until PatientPopulation runs, so calling either of the others first throws a
        /// NullReferenceException.
        /// </summary>
        private CMS1218v2Population1Evaluator.CMS1218v2Query Query;
        
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Ten filters are unioned, so an encounter meeting several exclusion criteria counts
            // once. ToList forces every filter, including the deferred iterators, to run now
            // against the current query state.
            var denominatorExclusionEncounters = Query.EncounterWithDegenerativeNeurologicalDisorder
                .Union(Query.EncounterWithHighRiskToAirwayHeadNeckAndThoracicSurgery)
                .Union(Query.EncounterWIthMechanicalVentilationThatStartsMoreThanOneHourPriorToStartOfFirstORProcedure)
                .Union(Query.EncounterWithNeuromuscularDisorder)
                .Union(Query.EncounterWithPaCO2GreaterThan50AnArterialPhLessThan7_30Within48HoursPriorToStartOfFirstORProcedure)
                .Union(Query.EncounterWIthPaO2LessThan50Within48HoursPriorToStartOfFirstORProcedure)
                .Union(Query.EncounterWithPrincipalDiagnosisOfAcuteRespiratoryFailure)
                .Union(Query.EncounterWithDiagnosisOfAcuteRespiratoryFailurePresentOnAdmission)
                .Union(Query.EncounterWithTracheostomyPresentOnAdmission)
                .Union(Query.EncounterWithTracheostomyPriorToOrOnTheSameDayOfFirstORProcedure)
                .ToList();
            
            if (denominatorExclusionEncounters.Count > 0)
            {
                // The count is of distinct encounters. For example, three exclusion filters all
                // matching one encounter give 1.
                result.SetDenominatorExclusion(denominatorExclusionEncounters.Count);
                // RemoveAll receives the same distinct list whose count was just reported.
                Query.RemoveAll(denominatorExclusionEncounters);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Four filters are unioned and counted once per distinct encounter. The 48-to-72-hour
            // ventilation filter is already disjoint from the cached ventilation list, while
            // overlaps among the others are collapsed by Union.
            var numeratorEncounters = Query.EncounterWithIntubationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedure
                .Union(Query.EncounterWithMechanicalVentilationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureAndPrecededByNonInvasiveOxygenTherapy)
                .Union(Query.EncounterWithExtubationOutsideOfProceduralAreaWithin30DaysOfEndOfFirstORProcedureMoreThan48HoursAfterEndOfAnesthesia)
                .Union(Query.EncounterWithMechanicalVentilationWithin30DaysOfEndOfFirstORProcedureAndBetween48And72HoursAfterEndOfORProcedureAndNotPrecededByNonInvasiveOxygenTherapyOrAnesthesia)
                .ToList();
            
            if (numeratorEncounters.Count > 0)
            {
                result.SetNumerator(numeratorEncounters.Count);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A fresh query per call discards the lazy lists and hospitalization memo from any
            // earlier patient or period.
            this.Query = new CMS1218v2Population1Evaluator.CMS1218v2Query(patient, period);
            
            var initialPopulationEncounters = Query.ElectiveInpatientEncounterWithORProcedureWithin3Days;
            
            // Nothing is set for a patient with no qualifying encounter. Otherwise the count and
            // the list itself go to the result and to the query's initial population.
            if (initialPopulationEncounters.Count > 0) 
            {
                result.SetPatientPopulation(initialPopulationEncounters.Count);
                Query.SetInitialPopulation(initialPopulationEncounters);
            }
        }
    }
}
