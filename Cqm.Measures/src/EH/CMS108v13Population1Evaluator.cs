/*
 * Computes, for one patient, the encounter counts for the initial population, denominator
 * exclusions and numerator of this evaluator's Population1 logic. PatientPopulation builds a fresh
 * CMS108v13Query over the patient and period. That query takes inpatient encounters that end in
 * the period, belong to patients whose age at encounter start is 18 or more, and carry no
 * obstetrical or VTE diagnosis on the encounter. The resulting list is handed back to the query as
 * the initial population. DenominatorExclusion and Numerator then union several encounter sets
 * from that same query, each one a filter of the base list by dated records such as comfort
 * measures, prophylaxis given or declined, and low-risk indicators. Patient record lists are
 * gathered lazily and kept for the life of one query instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Cqm.Models.Core;
using Cqm.Models.Qrda;

using Cqm.Measures.Utils;
using Cqm.Measures;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// The three overrides share the Query field, and only PatientPopulation assigns it.
    /// PatientPopulation therefore has to run for a patient before DenominatorExclusion or
    /// Numerator reads Query. Otherwise Query is still null, or still holds the query built for the
    /// previous patient.
    /// </summary>
    public class CMS108v13Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers matched through HasActivity, HasResult, HasNegationReason,
        /// HasReason and RouteCode.ValueSets below.
        /// AssessmentPerformed_RiskForVenousThromboembolismCode is the one exception: it is matched
        /// as a single code through HasActivityCode.
        /// </summary>
        const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        const string Intervention_ComfortMeasures = "1.3.6.1.4.1.33895.1.3.0.45";
        const string IntensiveCareUnit = "2.16.840.1.113762.1.4.1029.206";
        const string AssessmentPerformed_RiskForVenousThromboembolismCode = "72136-5";
        const string ProcedurePerformed_ApplicationGraduatedCompressionStockings = "2.16.840.1.113762.1.4.1110.66";
        const string ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices = "2.16.840.1.113762.1.4.1110.65";
        const string ProcedurePerformed_ApplicationVenousFootPumps = "2.16.840.1.113762.1.4.1110.64";
        const string DeviceOrder_GraduatedCompressionStockings = "2.16.840.1.113883.3.117.1.7.1.256";
        const string DeviceOrder_IntermittentPneumaticCompressionDevices = "2.16.840.1.113883.3.117.1.7.1.214";
        const string DeviceOrder_VenousFootPumps = "2.16.840.1.113883.3.117.1.7.1.230";
        const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        const string Diagnosis_ObstetricalOrPregnancyRelatedConditions = "2.16.840.1.113883.3.117.1.7.1.263";
        const string Diagnosis_ObstetricsVTE = "2.16.840.1.113883.3.117.1.7.1.264";
        const string Diagnosis_VenousThromboembolism= "2.16.840.1.113883.3.117.1.7.1.279";
        const string Diagnosis_AtrialFibrillationFlutter = "2.16.840.1.113883.3.117.1.7.1.202";
        const string Diagnosis_MentalHealthDiagnoses= "2.16.840.1.113883.3.464.1003.105.12.1004";
        const string LaboratoryTestPerformed_INR = "2.16.840.1.113883.3.117.1.7.1.213";
        const string MedicationAdministered_DirectThrombinInhibitor = "2.16.840.1.113883.3.117.1.7.1.205";
        const string MedicationAdministered_GlycoproteinIIbIIIaInhibitors = "2.16.840.1.113762.1.4.1045.41";
        const string Medication_InjectableFactorXaInhibitorVTEProphylaxis = "2.16.840.1.113883.3.117.1.7.1.211";
        const string Medication_LowDoseUnfractionatedHeparinVTEProphylaxis = "2.16.840.1.113762.1.4.1045.39";
        const string MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis = "2.16.840.1.113883.3.117.1.7.1.219";
        const string MedicationAdministered_OralFactorXaInhibitorVTEProphylaxisVTETreatment = "2.16.840.1.113883.3.117.1.7.1.134";
        const string MedicationAdministered_UnfractionatedHeparin = "2.16.840.1.113883.3.117.1.7.1.218";
        const string Medication_Warfarin = "2.16.840.1.113883.3.117.1.7.1.232";
        const string Medication_RivaroxabanForVteProphylaxis = "2.16.840.1.113762.1.4.1110.50";
        const string ProcedurePerformed_GeneralNeuraxialAnesthesia = "2.16.840.1.113883.3.666.5.1743";
        const string ProcedurePerformed_GeneralSurgery = "2.16.840.1.113883.3.117.1.7.1.255";
        const string ProcedurePerformed_GynecologicalSurgery = "2.16.840.1.113883.3.117.1.7.1.257";
        const string ProcedurePerformed_HipFractureSurgery = "2.16.840.1.113883.3.117.1.7.1.258";
        const string ProcedurePerformed_HipReplacementSurgery = "2.16.840.1.113883.3.117.1.7.1.259";
        const string ProcedurePerformed_IntracranialNeurosurgery = "2.16.840.1.113883.3.117.1.7.1.260";
        const string ProcedurePerformed_KneeReplacementSurgery = "2.16.840.1.113883.3.117.1.7.1.261";
        const string ProcedurePerformed_UrologicalSurgery = "2.16.840.1.113883.3.117.1.7.1.272";
        const string Result_LowRisk = "2.16.840.1.113883.3.117.1.7.1.400";
        const string Route_IntravenousRoute = "2.16.840.1.113883.3.117.1.7.1.222";
        const string Route_SubcutaneousRoute = "2.16.840.1.113883.3.117.1.7.1.223";

        /// <summary>
        /// Per-patient query, replaced on every PatientPopulation call; replacing it also discards
        /// every lazily built list inside the old instance.
        /// </summary>
        private CMS108v13Query Query;

        public CMS108v13Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Counts encounters meeting any of six exclusion criteria. Union removes equal
        /// EncounterRef values, so with three base encounters, where one matches two criteria and
        /// another matches one, the count is 2. When no encounter qualifies, nothing is set on the
        /// result.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Combine results into Denominator Exclusion list
            var exclusionResultsIDs = Query.EncounterLessThan2Days
                .Union(Query.EncounterWithIcuLocationStay1DayOrMore)
                .Union(Query.EncounterWithPrincipalDiagnosisOfMentalDisorderOrStroke)
                .Union(Query.EncounterWithPrincipalProcedureOfScipVteSelectedSurgery)
                .Union(Query.EncounterWithInterventionComfortMeasuresFromDayOfStartOfHospitalizationToDayAfterAdmission)
                .Union(Query.EncounterWithInterventionComfortMeasuresOnDayOfOrDayAfterProcedure)
                .ToList();

            // Query.RemoveAll receives the excluded encounters. Numerator reads this same Query
            // instance, so if Numerator runs after this method it sees whatever RemoveAll changed.
            if (exclusionResultsIDs.Count > 0)
            {
                result.SetDenominatorExclusion(exclusionResultsIDs.Count);
                Query.RemoveAll(exclusionResultsIDs);
            }

           }
        
        /// <summary>
        /// Numerator branches: prophylaxis received in the admission or procedure window; an oral
        /// factor Xa inhibitor, but only for encounters that also have atrial fibrillation, prior
        /// VTE or hip/knee replacement (the Intersect binds only to that branch); a low-risk
        /// indicator or anticoagulant; prophylaxis declined for medical reason; or patient refusal.
        /// Example: an oral factor Xa inhibitor given the day after admission, with no such
        /// diagnosis or surgery, drops out at the Intersect and enters only if another branch
        /// matches.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Combine results into Numerator list
            var numeratorResultIDs = Query.EncounterWithVteProphylaxisReceivedFromDayOfStartOfHospitalizationToDayAfterAdmissionOrProcedure
                .Union(Query.EncounterWithMedicationOralFactorXaInhibitorAdministeredOnDayOfOrDayAfterAdmissionOrProcedure
                    .Intersect(Query.EncounterWithPriorOrPresentDiagnosisOfAtrialFibrillationOrPriorDiagnosisOfVte
                    .Union(Query.EncounterWithPriorOrPresentProcedureOfHipOrKneeReplacementSurgery)))
                .Union(Query.EncounterWithLowRiskForVteOrAnticoagulantAdministered)
                .Union(Query.EncounterWithnoVteProphylaxisDueToMedicalReason)
                .Union(Query.EncounterWithNoVteProphylaxisDueToPatientRefusal).ToList();

            // A count of zero leaves the result's numerator untouched rather than setting it to
            // zero.
            if (numeratorResultIDs.Count > 0)
            {
                result.SetNumerator(numeratorResultIDs.Count);
            }
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Creating the query here starts every lazy list empty, so nothing gathered for a
            // previous patient is reused.
            Query = new CMS108v13Query(patient, period);
            var Encounter_withAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions = Query.EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions;

            // This list is also the base that every exclusion and numerator property filters. When
            // it is empty, neither the population count nor the initial population is set.
            if (Encounter_withAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Count > 0)
            {
                result.SetPatientPopulation(Encounter_withAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Count);
                Query.SetInitialPopulation(Encounter_withAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions);
            }

        }

        /// <summary>
        /// Encounter filters built on EncounterQuery's _patient, _period and _encounters. Each
        /// private List field backs a lazy getter: the list is filled from the patient record on
        /// first read and the same instance is returned afterwards. The IEnumerable properties are
        /// deferred LINQ queries, re-run every time they are enumerated.
        /// </summary>
        private class CMS108v13Query : EncounterQuery
        {
            public CMS108v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
            }

            /// <summary>
            /// Deferred, so it is re-evaluated on each read. An encounter is dropped if any
            /// diagnosis attached to that encounter is in one of the three listed value sets;
            /// diagnoses held only on the patient are not checked here.
            /// </summary>
            private IEnumerable<EncounterRef> AdmissionWithoutVteOrObstetricConditions
            {
                get
                {
                    return InpatientEncounters.Where(enc => !enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_ObstetricalOrPregnancyRelatedConditions,
                                                                                  Diagnosis_VenousThromboembolism,Diagnosis_ObstetricsVTE)));
                }
            }
            /// <summary>
            /// All anesthesia procedures of the patient, not only those of one encounter. The
            /// procedure-window properties pair each of them with each encounter and use their own
            /// temporal tests to relate the two.
            /// </summary>
            private List<ProcedureRef> _anesthesiaProcedures;
            private List<ProcedureRef> AnesthesiaProcedures
            {
                get
                {
                    // The ?? with an assignment builds the list on the first read only; later
                    // reads return that same list.
                    return _anesthesiaProcedures ??
                        (_anesthesiaProcedures = new List<ProcedureRef>((from pp in _patient.ProceduresPerformed where pp.HasActivity(ProcedurePerformed_GeneralNeuraxialAnesthesia) select pp))
 );
                }
            }

            /// <summary>
            /// Inpatient value set encounters for which EndsDuring(_period) holds; their start is
            /// not tested against the period.
            /// </summary>
            private IEnumerable<EncounterRef> InpatientEncounters
            {
                get
                {
                    return _encounters.Where(enc => enc.HasActivity(EncounterPerformed_EncounterInpatient) && enc.EndsDuring(_period));
                }
            }

            List<ActivityRef> _interventionComfortMeasures;
            private List<ActivityRef> InterventionComfortMeasures
            {
                get
                {
                    // Comfort measures come from both intervention orders and interventions
                    // performed. Orders are added first, which makes no difference to the Any
                    // checks that read this list.
                    if (_interventionComfortMeasures == null)
                    {
                        _interventionComfortMeasures = new List<ActivityRef>();
                        _interventionComfortMeasures.AddRange(from io in _patient.InterventionOrders where io.HasActivity(Intervention_ComfortMeasures) select io);
                        _interventionComfortMeasures.AddRange(from ip in _patient.InterventionPerformed where ip.HasActivity(Intervention_ComfortMeasures) select ip);
                    }

                    return _interventionComfortMeasures;
                }
            }
            /// <summary>
            /// Holds dates, not records, of anything counted as a low-risk indicator or
            /// anticoagulant. Only the instant is kept, so the window tests below compare a single
            /// DateTime each.
            /// </summary>
            List<DateTime> _lowRiskIndicatorForVte;
            public List<DateTime> LowRiskIndicatorForVte
            {
                get
                {
                    if (_lowRiskIndicatorForVte == null)
                    {
                        _lowRiskIndicatorForVte = new List<DateTime>();
                        // A VTE risk assessment counts only with a result in the low-risk value
                        // set; its EffectiveTime.Low is stored.
                        _lowRiskIndicatorForVte.AddRange((from ap in _patient.AssessmentPerformed where ap.HasActivityCode(AssessmentPerformed_RiskForVenousThromboembolismCode) && ap.HasResult(Result_LowRisk) select ap.EffectiveTime.Low));
                        // The lifted comparison is false when Result or its Value is null, so such
                        // tests drop out. An INR of 3.0 is excluded and 3.1 is included, and a
                        // qualifying result also needs a ResultDateTime, which is the date stored.
                        _lowRiskIndicatorForVte.AddRange((from ltp in _patient.LaboratoryTestPerformed where ltp.HasActivity(LaboratoryTestPerformed_INR) && ltp.Result?.Value?.ToDouble() > 3 && ltp.Result.ResultDateTime.HasValue select ltp.Result.ResultDateTime.Value));
                        // Unfractionated heparin counts only with a route code in the intravenous
                        // value set, while the direct thrombin and glycoprotein inhibitor sets
                        // count on any route. The administration start (EffectiveTime.Low) is
                        // stored.
                        _lowRiskIndicatorForVte.AddRange((from ma in _patient.MedicationsAdministered where ( ma.HasActivity(MedicationAdministered_UnfractionatedHeparin) && ma.RouteCode != null && ma.RouteCode.ValueSets.Contains(Route_IntravenousRoute)) || ma.HasActivity(MedicationAdministered_DirectThrombinInhibitor,MedicationAdministered_GlycoproteinIIbIIIaInhibitors) select ma.EffectiveTime.Low));
                    }
                    return _lowRiskIndicatorForVte;
                }
            }
            /// <summary>
            /// Keeps encounters with a not-done mechanical prophylaxis record that carries the
            /// medical-reason negation reason. The record must start within the window that the
            /// patient extension VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission returns
            /// for that encounter.
            /// </summary>
            public IEnumerable<EncounterRef> NoMechanicalVteProphylaxisDueToMedicalReasonFromDayOfStartOfHospitalizationToDayAfterAdmission
            {
                get
                {
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Where(enc => NoMechanicalVteProphylaxisPerformedOrOrdered
                        .Any(np => np.HasNegationReason(Notdone_MedicalReason)
                        && np.StartsDuringDayOf(_patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(enc))));
                }
            }
            /// <summary>
            /// Cross-joins every base encounter with every anesthesia procedure and every not-done
            /// mechanical record. A pair is kept when the record has the medical reason (tested
            /// with HasReason) and starts on the day the procedure ends or the next day. Pairs are
            /// not tested here for how the procedure relates to the encounter. An encounter can
            /// appear once per matching pair; the Intersect that reads this property yields
            /// distinct values.
            /// </summary>
            public IEnumerable<EncounterRef> NoMechanicalVteProphylaxisDueToMedicalReasonOnDayOfOrDayAfterProcedure
            {
                get
                {
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                  .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                  .SelectMany(a => NoMechanicalVteProphylaxisPerformedOrOrdered, (a, noMech) => new { a, noMech })
                  .Where(a => a.noMech.HasReason(Notdone_MedicalReason)
                      && HospitalExtensions.StartsDuringDayOf(a.noMech, DayOfOrDayAfter(a.a.ap.EffectiveTime.High.Value)))
                  .Select(a => a.a.enc);
                }
            }

            /// <summary>
            /// Negated procedures and negated device orders for the three mechanical methods,
            /// gathered once; a record without Negation set is never included.
            /// </summary>
            List<ResultActivityRef> _noMechanicalVteProphylaxisPerformedOrOrdered;
            public List<ResultActivityRef> NoMechanicalVteProphylaxisPerformedOrOrdered
            {
                get
                {
                    if (_noMechanicalVteProphylaxisPerformedOrOrdered == null)
                    {
                        _noMechanicalVteProphylaxisPerformedOrOrdered = new List<ResultActivityRef>();
                        _noMechanicalVteProphylaxisPerformedOrOrdered.AddRange((from pp in _patient.ProceduresPerformed where pp.Negation && pp.HasActivity(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices, ProcedurePerformed_ApplicationVenousFootPumps, ProcedurePerformed_ApplicationGraduatedCompressionStockings) select pp));
                        _noMechanicalVteProphylaxisPerformedOrOrdered.AddRange((from d in _patient.DeviceOrderd where d.Negation && d.HasActivity(DeviceOrder_IntermittentPneumaticCompressionDevices, DeviceOrder_VenousFootPumps, DeviceOrder_GraduatedCompressionStockings) select d));
                    }
                    return _noMechanicalVteProphylaxisPerformedOrOrdered;
                }
            }

            /// <summary>
            /// Keeps encounters with any patient-refusal record, medication or mechanical, starting
            /// within the admission window.
            /// </summary>
            public IEnumerable<EncounterRef> NoVteProphylaxisDueToPatientRefusalFromDayOfStartOfHospitalizationToDayAfterAdmission
            {
                get
                {
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Where(enc => NoMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal
                        .Any(np => np.StartsDuringDayOf(_patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(enc))));
                }
            }
            /// <summary>
            /// Same pairing as the medical-reason procedure variant. In addition,
            /// HospitalExtensions.EndsAfterStart with a one-day high bound must hold between the
            /// procedure and the encounter, before the refusal is tested for starting on the day
            /// the procedure ends or the next day.
            /// </summary>
            public IEnumerable<EncounterRef> NoVteProphylaxisDueToPatientRefusalOnDayOfOrDayAfterProcedure
            {
                get
                {
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                  .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                  .SelectMany(a => NoMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal, (a, pr) => new { a, pr })
                  .Where(a => HospitalExtensions.EndsAfterStart(a.a.ap, a.a.enc, TemporalUnit.Day, TemporalBound.High, 1, true)
                      && TemporalOps.StartsDuring(a.pr, DayOfOrDayAfter(a.a.ap.EffectiveTime.High.Value)))
                  .Select(a => a.a.enc);
                }
            }

            List<ResultActivityRef> _noMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal;
            private List<ResultActivityRef> NoMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal
            {
                get
                {
                    if (_noMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal == null)
                    {
                        _noMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal = new List<ResultActivityRef>();
                        // Union of negated medication and negated mechanical records, kept only
                        // when they carry the patient-refusal negation reason. The medication list
                        // can join here because IEnumerable<T> is covariant; Union also drops a
                        // record present in both lists.
                        _noMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal.AddRange((from np in NoVteProphylaxisMedicationAdministeredOrOrdered.Union(NoMechanicalVteProphylaxisPerformedOrOrdered) where np.HasNegationReason(Notdone_PatientRefusal) select np));
                    }
                    return _noMechanicalOrPharmacologicalVteProphylaxisDueToPatientRefusal;
                }
            }

            List<MedicationRef> _noVteProphylaxisMedicationAdministeredOrOrdered;
            public List<MedicationRef> NoVteProphylaxisMedicationAdministeredOrOrdered
            {
                get
                {
                    if (_noVteProphylaxisMedicationAdministeredOrOrdered == null)
                    {
                        _noVteProphylaxisMedicationAdministeredOrOrdered = new List<MedicationRef>();
                        // Negated administrations and negated orders for the same five prophylaxis
                        // medication value sets both land here, so a drug not given and a drug not
                        // ordered are treated alike.
                        _noVteProphylaxisMedicationAdministeredOrOrdered.AddRange((from ma in _patient.MedicationsAdministered where ma.Negation && ma.HasActivity(Medication_LowDoseUnfractionatedHeparinVTEProphylaxis, MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis,
                            Medication_InjectableFactorXaInhibitorVTEProphylaxis, Medication_Warfarin, Medication_RivaroxabanForVteProphylaxis) select ma));
                        _noVteProphylaxisMedicationAdministeredOrOrdered.AddRange((from mo in _patient.MedicationsOrdered where mo.Negation && mo.HasActivity(Medication_LowDoseUnfractionatedHeparinVTEProphylaxis, MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis,
                            Medication_InjectableFactorXaInhibitorVTEProphylaxis, Medication_Warfarin, Medication_RivaroxabanForVteProphylaxis) select mo));
                    }
                    return _noVteProphylaxisMedicationAdministeredOrOrdered;
                }
            }
            public IEnumerable<EncounterRef> NoVteProphylaxisMedicationDueToMedicalReasonFromDayOfStartOfHospitalizationToDayAfterAdmission
            {
                get
                {
                    // Keeps encounters with a medication not-done record for medical reason that
                    // starts within the admission window.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Where(enc => NoVteProphylaxisMedicationAdministeredOrOrdered
                        .Any(nm => nm.HasNegationReason(Notdone_MedicalReason)
                        && nm.StartsDuringDayOf(_patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(enc))));
                }
            }
            public IEnumerable<EncounterRef> NoVteProphylaxisMedicationDueToMedicalReasonOnDayOfOrDayAfterProcedure
            {
                get
                {
                    // Procedure-window variant. Here the record's AuthorDate, not its start, must
                    // fall on the day the procedure ends or the next day. AuthorDate is read with
                    // .Value, which requires it to be set on every record that passes the reason
                    // and EndsAfterStart checks ahead of it.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                  .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                  .SelectMany(a => NoVteProphylaxisMedicationAdministeredOrOrdered, (a, noMeds) => new { a, noMeds })
                  .Where(a => a.noMeds.HasNegationReason(Notdone_MedicalReason) &&
                      HospitalExtensions.EndsAfterStart(a.a.ap,a.a.enc,TemporalUnit.Day,TemporalBound.High, 1,true) 
                      && HospitalExtensions.DuringDayOf(a.noMeds.AuthorDate.Value,DayOfOrDayAfter( a.a.ap.EffectiveTime.High.Value)))
                  .Select(a => a.a.enc);

                }
            }
            /// <summary>
            /// Prophylaxis actually given: low-dose unfractionated heparin only with a route in the
            /// subcutaneous value set, the other listed medications on any route, plus the three
            /// mechanical procedures. Cast turns the medication sequence into ResultActivityRef so
            /// it can be unioned with procedures, and Union keeps one of each equal record.
            /// </summary>
            List<ResultActivityRef> _pharmacologicalOrMechanicalVteProphylaxisReceived;
            public List<ResultActivityRef> PharmacologicalOrMechanicalVteProphylaxisReceived
            {
                get
                {
                    if (_pharmacologicalOrMechanicalVteProphylaxisReceived == null)
                    {
                        _pharmacologicalOrMechanicalVteProphylaxisReceived = new List<ResultActivityRef>();
                        _pharmacologicalOrMechanicalVteProphylaxisReceived.AddRange((from ma in _patient.MedicationsAdministered where (ma.HasActivity(Medication_LowDoseUnfractionatedHeparinVTEProphylaxis)
                                                                                            && ma.RouteCode != null && ma.RouteCode.ValueSets.ContainsAny(Route_SubcutaneousRoute))
                                                                                        || ma.HasActivity(MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis,
                                                                                            Medication_InjectableFactorXaInhibitorVTEProphylaxis,
                                                                                            Medication_Warfarin,Medication_RivaroxabanForVteProphylaxis) 
                                                                                select ma).Cast<ResultActivityRef>()
                            .Union(from pp in _patient.ProceduresPerformed where pp.HasActivity(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices,
                                                                                      ProcedurePerformed_ApplicationVenousFootPumps, ProcedurePerformed_ApplicationGraduatedCompressionStockings) select pp));
                    }
                    return _pharmacologicalOrMechanicalVteProphylaxisReceived;
                }
            }

            private List<ProcedureRef> _scipVteSelectedSurgery;
            private List<ProcedureRef> ScipVteSelectedSurgery
            {
                get
                {
                    if (_scipVteSelectedSurgery == null)
                    {
                        _scipVteSelectedSurgery = new List<ProcedureRef>();
                        // Procedures in the seven selected surgery value sets, of every rank; rank
                        // is tested by the caller.
                        _scipVteSelectedSurgery.AddRange((from pp in _patient.ProceduresPerformed where pp.HasActivity(ProcedurePerformed_GeneralSurgery, ProcedurePerformed_GynecologicalSurgery,
                            ProcedurePerformed_HipFractureSurgery, ProcedurePerformed_HipReplacementSurgery,
                            ProcedurePerformed_IntracranialNeurosurgery, ProcedurePerformed_KneeReplacementSurgery,
                            ProcedurePerformed_UrologicalSurgery) select pp));
                    }
                    return _scipVteSelectedSurgery;
                }
            }

            public IEnumerable<EncounterRef> EncounterLessThan2Days
            {
                get
                {
                    // LengthInDays below 2, so encounters with lengths 0 and 1 are excluded.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                        .Where(enc => enc.LengthInDays() < 2);
                }
            }

            public IEnumerable<EncounterRef> EncounterWithIcuLocationStay1DayOrMore
            {
                get
                {
                    // The encounter's single Location must be in the ICU value set and pass
                    // LengthOfStay(1, High, true). It must also start concurrent with or after the
                    // encounter start (minute test, offset 0), and within the day the encounter
                    // starts or the next. Example: an encounter starting 22:00 on day D with ICU
                    // entry at 01:00 on D+1 passes the start tests. A null Location short-circuits
                    // the test to false.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                        .Where(enc => enc.Location != null && enc.Location.HasActivity(IntensiveCareUnit) &&
                                       enc.Location.LengthOfStay(1,TemporalBound.High,true) &&
                                  (enc.Location.StartsConcurrent(enc) || enc.Location.StartsAfterStart(enc,TemporalUnit.Minute,TemporalBound.Low,0,false)) 
                              && enc.Location.StartsDuring(DayOfOrDayAfter(enc.EffectiveTime.Low)));
                }
            }

            public IEnumerable<EncounterRef> EncounterWithPrincipalDiagnosisOfMentalDisorderOrStroke
            {
                get
                {
                    // Principal means Rank 1 among the encounter's own diagnoses; a stroke or
                    // mental-health diagnosis at rank 2 does not exclude the encounter.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                        .Where(enc =>enc.Diagnosis.Any(d => d.Rank == 1 && d.HasActivity(Diagnosis_MentalHealthDiagnoses, Diagnosis_HemorrhagicStroke, Diagnosis_IschemicStroke)));
                }
            }

            public IEnumerable<EncounterRef> EncounterWithPrincipalProcedureOfScipVteSelectedSurgery
            {
                get
                {
                    // A selected surgery excludes the encounter only at Rank 1, and only when
                    // During(enc) places it within the encounter.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                        .Where(enc => ScipVteSelectedSurgery.Any(ss => ss.Rank == 1 && ss.During(enc)));
                }
            }

            public IEnumerable<EncounterRef> EncounterWithInterventionComfortMeasuresFromDayOfStartOfHospitalizationToDayAfterAdmission
            {
                get
                {
                    // The admission window is computed once per encounter in the projection, not
                    // once per comfort measure inside Any. A comfort measure qualifies when
                    // DuringDayOf places it inside that window.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Select(enc => new {
                         enc,
                         fromDayOfHospitalizationToDayAfterAdmission = _patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(enc)})
                         .Where(a => InterventionComfortMeasures.Any(
                             cm => cm.DuringDayOf(a.fromDayOfHospitalizationToDayAfterAdmission)))
                         .Select(a => a.enc);
                }
            }

            public IEnumerable<EncounterRef> EncounterWithInterventionComfortMeasuresOnDayOfOrDayAfterProcedure
            {
                get
                {
                    // HasValue guards the procedure end time before .Value, so anesthesia
                    // procedures without an end time never match. Because the guard sits inside
                    // Any, an empty comfort-measure list means no pair is tested at all.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                          .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                          .Where(a => InterventionComfortMeasures.Any(cm => a.ap.EffectiveTime.High.HasValue
                              && HospitalExtensions.EndsAfterStart(a.ap, a.enc, TemporalUnit.Day, TemporalBound.High, 1, true)
                              && cm.DuringDayOf(DayOfOrDayAfter(a.ap.EffectiveTime.High.Value))))
                          .Select(a => a.enc);
                }
            }

            public IEnumerable<EncounterRef> EncounterWithVteProphylaxisReceivedFromDayOfStartOfHospitalizationToDayAfterAdmissionOrProcedure
            {
                get
                {
                    // Two routes into the numerator. One is any prophylaxis record starting in the
                    // admission window. The other is a record starting on the day an anesthesia
                    // procedure ends or the next day, where the procedure passes EndsAfterStart
                    // against the encounter. Union leaves an encounter found by both routes once.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Where(enc => PharmacologicalOrMechanicalVteProphylaxisReceived
                        .Any(pr => pr.StartsDuringDayOf(_patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(enc))))
                        .Union(EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                          .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                          .SelectMany(a => PharmacologicalOrMechanicalVteProphylaxisReceived, (a, pr) => new { a, pr })
                          .Where(a => HospitalExtensions.EndsAfterStart(a.a.ap, a.a.enc, TemporalUnit.Day, TemporalBound.High, 1, true)
                              && HospitalExtensions.StartsDuringDayOf(a.pr, DayOfOrDayAfter(a.a.ap.EffectiveTime.High.Value)))
                          .Select(a => a.a.enc));
                }
            }

            public IEnumerable<EncounterRef> EncounterWithMedicationOralFactorXaInhibitorAdministeredOnDayOfOrDayAfterAdmissionOrProcedure
            {
                get
                {
                    // Materialized once per read, so the cross-join below does not rerun this
                    // filter for every encounter and procedure pair.
                    var oralFactorXaInhibitorMedAdministered = (from ma in _patient.MedicationsAdministered
                                                                where ma.HasActivity(MedicationAdministered_OralFactorXaInhibitorVTEProphylaxisVTETreatment)
                                                                select ma).ToList();

                    // The admission branch applies DayOfOrDayAfter to the encounter start
                    // (EffectiveTime.Low), not the hospitalization window that the other admission
                    // tests use.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Where(enc => oralFactorXaInhibitorMedAdministered
                        .Any(ma => ma.StartsDuring(DayOfOrDayAfter(enc.EffectiveTime.Low))))
                        .Union(EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                          .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                          .SelectMany(a => oralFactorXaInhibitorMedAdministered, (a, ma) => new { a, ma })
                          .Where(a => HospitalExtensions.EndsAfterStart(a.a.ap, a.a.enc, TemporalUnit.Day, TemporalBound.High, 1, true)
                              && TemporalOps.StartsDuring(a.ma, DayOfOrDayAfter(a.a.ap.EffectiveTime.High.Value)))
                          .Select(a => a.a.enc));
                }
            }

            public IEnumerable<EncounterRef> LowRiskForVteOrAnticoagulantAdministeredFromDayOfStartOfHospitalizationToDayAfterAdmission
            {
                get
                {
                    // Each stored low-risk date is tested with HospitalExtensions.DuringDayOf
                    // against the encounter's admission window.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions.Where(enc => LowRiskIndicatorForVte
                        .Any(lri => HospitalExtensions.DuringDayOf(lri, _patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(enc))));
                }
            }

            public IEnumerable<EncounterRef> LowRiskForVteOrAnticoagulantAdministeredOnDayOfOrDayAfterProcedure
            {
                get
                {
                    // Procedure window for low-risk dates: TemporalOps.During against the day the
                    // procedure ends and the next day, after the EndsAfterStart check on the
                    // procedure and encounter.
                    return EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                          .SelectMany(x => AnesthesiaProcedures, (enc, ap) => new { enc, ap })
                          .SelectMany(a=> LowRiskIndicatorForVte, (a,lri) => new {a, lri})
                          .Where(a => HospitalExtensions.EndsAfterStart(a.a.ap, a.a.enc, TemporalUnit.Day, TemporalBound.High, 1, true)
                              && TemporalOps.During(a.lri, DayOfOrDayAfter(a.a.ap.EffectiveTime.High.Value)))
                          .Select(a => a.a.enc);
                }
            }

            public IEnumerable<EncounterRef> EncounterWithLowRiskForVteOrAnticoagulantAdministered
            {
                get
                {
                    // An encounter qualifies through either window; Union leaves it once.
                    return LowRiskForVteOrAnticoagulantAdministeredFromDayOfStartOfHospitalizationToDayAfterAdmission
                        .Union(LowRiskForVteOrAnticoagulantAdministeredOnDayOfOrDayAfterProcedure);
                }
            }

            public IEnumerable<EncounterRef> EncounterWithnoVteProphylaxisDueToMedicalReason
            {
                get
                {
                    // Both kinds of prophylaxis must be declined for medical reason within the
                    // same window. Medication and mechanical sets are intersected per window, then
                    // the two windows are unioned. Example: medication declined in the admission
                    // window but mechanical only in the procedure window satisfies neither
                    // intersection, so the encounter is left out.
                    return NoVteProphylaxisMedicationDueToMedicalReasonFromDayOfStartOfHospitalizationToDayAfterAdmission.Intersect(NoMechanicalVteProphylaxisDueToMedicalReasonFromDayOfStartOfHospitalizationToDayAfterAdmission)
                        .Union(NoVteProphylaxisMedicationDueToMedicalReasonOnDayOfOrDayAfterProcedure.Intersect(NoMechanicalVteProphylaxisDueToMedicalReasonOnDayOfOrDayAfterProcedure));
                }
            }

            public IEnumerable<EncounterRef> EncounterWithNoVteProphylaxisDueToPatientRefusal
            {
                get
                {
                    // Unlike the medical-reason rule, one refusal of either kind in either window
                    // is enough.
                    return NoVteProphylaxisDueToPatientRefusalFromDayOfStartOfHospitalizationToDayAfterAdmission
                        .Union(NoVteProphylaxisDueToPatientRefusalOnDayOfOrDayAfterProcedure);
                }
            }

            public IEnumerable<EncounterRef> EncounterWithPriorOrPresentProcedureOfHipOrKneeReplacementSurgery
            {
                get
                {
                    // Deferred query over all of the patient's procedures; it is re-filtered for
                    // each encounter below.
                    var hipKneeProcedure =
                        from pp in _patient.ProceduresPerformed
                        where pp.HasActivity(ProcedurePerformed_HipReplacementSurgery, ProcedurePerformed_KneeReplacementSurgery)
                        select pp;

                    // A hip or knee replacement counts when it is concurrent with the encounter
                    // end or starts before it. Procedures from long before the encounter also
                    // satisfy this.
                    return
                        from enc in EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                        where hipKneeProcedure.Any(hkp => hkp.ConcurrentWithEnd(enc) || hkp.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false))
                        select enc;
                }
            }
            public IEnumerable<EncounterRef> EncounterWithPriorOrPresentDiagnosisOfAtrialFibrillationOrPriorDiagnosisOfVte
            {
                get
                {
                    // Three routes. The first is a patient-level atrial fibrillation or flutter
                    // diagnosis concurrent with or starting before the encounter end. The second
                    // is such a diagnosis attached to the encounter itself, whatever its timing.
                    // The third is a patient-level VTE diagnosis starting before the encounter
                    // start. Union yields each encounter once.
                    return
                        (from enc in EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                         where _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_AtrialFibrillationFlutter) 
                                                        && (d.ConcurrentWithEnd(enc) || d.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false)))
                         select enc).Union(from enc in EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                                    where enc.Diagnosis.Any(d => d.HasActivity(Diagnosis_AtrialFibrillationFlutter))
                                    select enc).Union(
                         from enc in EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
                         where _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_VenousThromboembolism) && d.StartsBeforeStart(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false))
                         select enc);
                }
            }

            public List<EncounterRef> EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions
            {
                get
                {
                    // Base list for every filter above, obtained through EncounterQuery.GetOrBuild
                    // with the builder method and this key name.
                    return GetOrBuild(_buildEncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions, "EncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions");
                }
            }

            private List<EncounterRef> _buildEncounterWithAgeRangeAndWithoutVteDiagnosisOrObstetricalConditions()
            {
                List<EncounterRef> result = new List<EncounterRef>();
                // Age test on the encounter start: AgeAtStart of 18 passes and 17 does not.
                result.AddRange((from enc in AdmissionWithoutVteOrObstetricConditions where _patient.AgeAtStart(enc) >= 18 select enc));
                return result;
            }

            /// <summary>
            /// Returns a range from midnight of dt's date to EndOfDay of the following day. For dt
            /// at 14:30 on day D it covers all of D and D+1, so the time of day within D does not
            /// change the range.
            /// </summary>
            private static DateRangeRef DayOfOrDayAfter(DateTime dt)
            {
                return new DateRangeRef(dt.Date, dt.AddDays(1).EndOfDay());
            }

        }
    }
}
