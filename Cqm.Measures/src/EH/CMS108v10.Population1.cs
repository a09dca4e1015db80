/*
 * Evaluates one patient against a population of an inpatient measure in three stages that share a
 * single encounter list in result.Encounters. PatientPopulation picks the qualifying inpatient
 * encounters, stores them under the OccurrenceAofEncounterInpatient key and sets the population
 * flag. DenominatorExclusion removes from that same list every encounter that meets an exclusion
 * test and sets the exclusion flag. Numerator runs five criteria (NUM001 to NUM005) over whatever
 * encounters remain and sets the numerator flag if any encounter meets any of them.
 * PatientPopulation must run before the other two, and the criteria see only the encounters left
 * after exclusions. Most time tests use a window from
 * patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission or one from
 * VTEICU_CalendarDayOfOrDayAfter.
 */
using System.Globalization;
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// CMS108v10 Population 1 Evaluator
    /// </summary>
    public class CMS108v10Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers, tested with ValueSets.Contains against the codes on the patient's
        /// records; the one exception is the plain code on the assessment constant below.
        /// </summary>
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string IntensiveCareUnit = "2.16.840.1.113762.1.4.1029.206";
        /// <summary>
        /// Compared for exact equality with ActivityCode.Code in NUM003, not looked up in a value
        /// set.
        /// </summary>
        private const string AssessmentPerformed_RiskForVenousThromboembolism_Code = "72136-5";
        private const string DeviceApplied_GraduatedCompressionStockings = "2.16.840.1.113883.3.117.1.7.1.256";
        private const string DeviceApplied_IntermittentPneumaticCompressionDevices = "2.16.840.1.113883.3.117.1.7.1.214";
        private const string DeviceApplied_VenousFootPumps = "2.16.840.1.113883.3.117.1.7.1.230";
        /// <summary>
        /// These three DeviceOrder_ constants hold the same strings as the three DeviceApplied_
        /// constants above, so each list matches the same codes whichever name is used; changing
        /// one constant does not change its twin.
        /// </summary>
        private const string DeviceOrder_GraduatedCompressionStockings = "2.16.840.1.113883.3.117.1.7.1.256";
        private const string DeviceOrder_IntermittentPneumaticCompressionDevices = "2.16.840.1.113883.3.117.1.7.1.214";
        private const string DeviceOrder_VenousFootPumps = "2.16.840.1.113883.3.117.1.7.1.230";
        private const string Diagnosis_HemorrhagicStroke = "2.16.840.1.113883.3.117.1.7.1.212";
        private const string Diagnosis_IschemicStroke = "2.16.840.1.113883.3.117.1.7.1.247";
        private const string Diagnosis_Obstetrics = "2.16.840.1.113883.3.117.1.7.1.263";
        private const string Diagnosis_ObstetricsVTE = "2.16.840.1.113883.3.117.1.7.1.264";
        private const string Diagnosis_VenousThromboembolism = "2.16.840.1.113883.3.117.1.7.1.279";
        private const string Diagnosis_AtrialFibrillationFlutter = "2.16.840.1.113883.3.117.1.7.1.202";
        private const string Diagnosis_MentalHealthDiagnoses = "2.16.840.1.113883.3.464.1003.105.12.1004";
        private const string LaboratoryTestPerformed_INR = "2.16.840.1.113883.3.117.1.7.1.213";
        private const string MedicationAdministered_DirectThrombinInhibitor = "2.16.840.1.113883.3.117.1.7.1.205";
        private const string MedicationAdministered_GlycoproteinIIbIIIaInhibitors = "2.16.840.1.113762.1.4.1045.41";
        private const string MedicationAdministered_InjectableFactorXaInhibitorVTEProphylaxis = "2.16.840.1.113883.3.117.1.7.1.211";
        private const string MedicationAdministered_LowDoseUnfractionatedHeparinVTEProphylaxis = "2.16.840.1.113762.1.4.1045.39";
        private const string MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis = "2.16.840.1.113883.3.117.1.7.1.219";
        private const string MedicationAdministered_OralFactorXaInhibitorVTEProphylaxisVTETreatment = "2.16.840.1.113883.3.117.1.7.1.134";
        private const string MedicationAdministered_UnfractionatedHeparin = "2.16.840.1.113883.3.117.1.7.1.218";
        private const string MedicationAdministered_Warfarin = "2.16.840.1.113883.3.117.1.7.1.232";
        private const string MedicationAdministered_RivaroxabanBetrixabanVTEProphylaxis = "2.16.840.1.113762.1.4.1110.50";
        /// <summary>
        /// Each MedicationOrder_ constant holds the same string as the MedicationAdministered_
        /// constant of the same drug group. That is why NUM004 and NUM005 can test administered
        /// medications against these order constants and get the same matches.
        /// </summary>
        private const string MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis = "2.16.840.1.113883.3.117.1.7.1.211";
        private const string MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis = "2.16.840.1.113762.1.4.1045.39";
        private const string MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis = "2.16.840.1.113883.3.117.1.7.1.219";
        private const string MedicationOrder_Warfarin = "2.16.840.1.113883.3.117.1.7.1.232";
        private const string MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis = "2.16.840.1.113762.1.4.1110.50";
        private const string ProcedurePerformed_GeneralNeuraxialAnesthesia = "2.16.840.1.113883.3.666.5.1743";
        private const string ProcedurePerformed_GeneralSurgery = "2.16.840.1.113883.3.117.1.7.1.255";
        private const string ProcedurePerformed_GynecologicalSurgery = "2.16.840.1.113883.3.117.1.7.1.257";
        private const string ProcedurePerformed_HipFractureSurgery = "2.16.840.1.113883.3.117.1.7.1.258";
        private const string ProcedurePerformed_HipReplacementSurgery = "2.16.840.1.113883.3.117.1.7.1.259";
        private const string ProcedurePerformed_IntracranialNeurosurgery = "2.16.840.1.113883.3.117.1.7.1.260";
        private const string ProcedurePerformed_KneeReplacementSurgery = "2.16.840.1.113883.3.117.1.7.1.261";
        private const string ProcedurePerformed_UrologicalSurgery = "2.16.840.1.113883.3.117.1.7.1.272";
        private const string Result_LowRisk = "2.16.840.1.113883.3.117.1.7.1.400";
        private const string Route_IntravenousRoute = "2.16.840.1.113883.3.117.1.7.1.222";
        private const string Route_SubcutaneousRoute = "2.16.840.1.113883.3.117.1.7.1.223";

        /// <summary>
        /// Dictionary key under which PatientPopulation stores the encounter list.
        /// DenominatorExclusion and every NUM method read the list through this key, and
        /// DenominatorExclusion shrinks it in place.
        /// </summary>
        private const string OccurrenceAofEncounterInpatient = "Occurrence A of $EncounterInpatient";

        /// <summary>
        /// The window runs from the start of dt's calendar day to the end of the next calendar
        /// day, so for dt = day 1 10:00 it covers day 1 00:00 up to the end of day 2.
        /// </summary>
        public EventRef VTEICU_CalendarDayOfOrDayAfter(DateTime dt)
            => new EventRef {
                EffectiveTime = new DateRangeRef
                {
                    Low = dt.Date,
                    High = dt.Date.AddDays(2).AddTicks(-1)
                }
            };

        /// <summary>
        /// Sets the Name inherited from LogicEvaluator to "Population1".
        /// </summary>
        public CMS108v10Population1Evaluator() => Name = "Population1";

        /// <summary>
        /// Selects the patient's qualifying inpatient encounters. When at least one qualifies, it
        /// stores them for the later stages and sets the population flag. When none qualify,
        /// nothing is stored under the key.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The first pass keeps encounters that pass LengthOfStay(120, TemporalBound.Low,
            // true), end during the measurement period and carry the inpatient value set. The
            // second pass keeps those where patient.Birth passes StartsBeforeStart against the
            // encounter with the 18-year, TemporalBound.Low arguments, and drops any encounter
            // with a diagnosis in the Obstetrics, VenousThromboembolism or ObstetricsVTE value
            // sets.
            var InitialPopulation = patient.EncountersPerformed
                .Where(enc => enc.LengthOfStay(120, TemporalBound.Low, true) && enc.EndsDuring(period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient))
                .ToList()
                .Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true) && !enc.Diagnosis.Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Obstetrics) || pa.ActivityCode.ValueSets.Contains(Diagnosis_VenousThromboembolism) || pa.ActivityCode.ValueSets.Contains(Diagnosis_ObstetricsVTE)))
                .ToList();

            // An empty list adds no key and leaves the flag unset.
            if (InitialPopulation.Any())
            {
                // This list object is what DenominatorExclusion later removes items from and what
                // every NUM method reads.
                result.Encounters.Add(OccurrenceAofEncounterInpatient, InitialPopulation);
                // The flag is set to 1 however many encounters qualify, so three qualifying stays
                // still record 1.
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// Finds the stored encounters that meet any exclusion test. It removes them from the
        /// shared list and sets the exclusion flag when at least one is found.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter is excluded by any one of three tests: LengthOfStay(2); a grouped test;
            // or a neuraxial-anesthesia test. The grouped test is an ICU stay, a principal
            // diagnosis in the mental-health or stroke value sets, or a rank-1 surgery during the
            // stay. In C# && binds tighter than ||, so the two "no comfort measures" checks apply
            // only to the surgery alternative. They do not apply to the ICU or diagnosis
            // alternatives. The neuraxial test needs comfort measures, ordered or performed, that
            // start on the calendar day the anesthesia ends or the next day.
            var DenominatorExclusionsInitialPopulation = result.Encounters[OccurrenceAofEncounterInpatient]
                .Where(encInp => encInp.LengthOfStay(2)
                    || (
                        (encInp.Location?.ActivityCode != null && (encInp.Location?.ActivityCode?.ValueSets?.Any() ?? false) && encInp.Location.ActivityCode.ValueSets.Contains(IntensiveCareUnit)
                        && !(encInp.Location.EffectiveTime.High.HasValue
                        && HospitalExtensions.HourDuration(encInp.Location.EffectiveTime.Low, encInp.Location.EffectiveTime.High.Value) < 24)
                        && encInp.Location.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(encInp.EffectiveTime.Low)))

                        || (encInp.PrincipalDiagnosis != null && (encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_MentalHealthDiagnoses)
                        || encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke)
                        || encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)))

                        || patient.ProceduresPerformed.Any(pp => pp.During(encInp)
                        && pp.Rank == 1
                        && (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralSurgery) ||
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GynecologicalSurgery) ||
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipFractureSurgery) ||
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipReplacementSurgery) ||
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_IntracranialNeurosurgery) ||
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KneeReplacementSurgery) ||
                            pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UrologicalSurgery)))

                        && (!patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                        && io.During(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))))

                        && (!patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                        && ip.During(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))))
                    )

                    || (patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true)
                        && (patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                        && io.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))
                        || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet)
                        && ip.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))))
                )
                .ToList();

            // A single excluded encounter sets the patient-level flag, even when other encounters
            // remain in the list.
            if (DenominatorExclusionsInitialPopulation.Count > 0)
            {
                result.SetDenominatorExclusion(1);

                // The exclusions were built into a separate list by ToList, so removing items from
                // the stored list here does not disturb the list being looped over.
                foreach (EncounterRef item in DenominatorExclusionsInitialPopulation)
                {
                    // Remove's boolean result is discarded, and Remove takes out one matching
                    // entry per call.
                    _ = result.Encounters[OccurrenceAofEncounterInpatient].Remove(item);
                }
            }
        }

        /// <summary>
        /// Collects the encounters that meet any of the five numerator criteria and sets the
        /// numerator flag if there is at least one.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // An encounter that meets several criteria is added once for each of them.
            var Num = new List<EncounterRef>();

            // Each NUM method only reads the post-exclusion list and returns new lists, so the
            // order of these calls does not change the outcome.
            Num.AddRange(NUM001(patient, period, result));

            Num.AddRange(NUM002(patient, period, result));

            Num.AddRange(NUM003(patient, period, result));

            Num.AddRange(NUM004(patient, period, result));

            Num.AddRange(NUM005(patient, period, result));

            // Distinct drops the repeats from several criteria, but any non-empty result sets the
            // flag to 1.
            if (Num.Distinct().Count() > 0)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Returns the encounters for which a prophylaxis medication was administered or a device
        /// was applied in one of two windows. The first window comes from
        /// VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission. The second is the calendar
        /// day a neuraxial anesthesia procedure ends or the day after.
        /// </summary>
        private List<EncounterRef> NUM001(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Low-dose unfractionated heparin counts only with a non-null route in the
            // subcutaneous value set. The other four medication groups count on any route,
            // including no route at all.
            var MedicationVTEProphylaxis = patient.MedicationsAdministered.Where(ma =>
                    (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowDoseUnfractionatedHeparinVTEProphylaxis)
                        && ma.RouteCode != null
                        && ma.RouteCode.ValueSets.Contains(Route_SubcutaneousRoute))
                    || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_InjectableFactorXaInhibitorVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_RivaroxabanBetrixabanVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_Warfarin))
                .ToList();

            // Any applied device in the three compression or foot-pump value sets counts, and no
            // route or negation is checked.
            var DeviceVTEProphylaxis = patient.DeviceApplied.Where(da =>
                da.ActivityCode.ValueSets.Contains(DeviceApplied_IntermittentPneumaticCompressionDevices)
                || da.ActivityCode.ValueSets.Contains(DeviceApplied_VenousFootPumps)
                || da.ActivityCode.ValueSets.Contains(DeviceApplied_GraduatedCompressionStockings))
                .ToList();

            // Each medication or device re-scans all procedures for a neuraxial anesthesia that
            // passes EndsAfterStart against the encounter. Example: anesthesia ending on day 3 at
            // 22:00 gives a window from day 3 00:00 to the end of day 4. A dose starting on day 4
            // at 08:00 qualifies, and one starting on day 5 at 00:30 does not.
            var ListNUM001 = result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp =>
                MedicationVTEProphylaxis.Any(mvp => mvp.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                || DeviceVTEProphylaxis.Any(mvp => mvp.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                || MedicationVTEProphylaxis.Any(mvp => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))
                || DeviceVTEProphylaxis.Any(mvp => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))
            )
                .ToList();

            return ListNUM001;
        }

        /// <summary>
        /// Returns the encounters that have an oral factor Xa medication in a window and also one
        /// of three supporting records. The medication window here starts at the encounter's own
        /// EffectiveTime.Low through VTEICU_CalendarDayOfOrDayAfter, not at the hospitalization
        /// window used by NUM001.
        /// </summary>
        private List<EncounterRef> NUM002(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The medication test and the supporting-record test are joined by &&, so both are
            // required. Supporting records are an atrial fibrillation or flutter diagnosis, a
            // venous thromboembolism diagnosis that starts before the encounter starts, or a hip
            // or knee replacement that starts before or at the encounter's end. The encounter's
            // own fibrillation diagnosis counts only inside the Any over patient.Diagnosis. So it
            // takes effect only when the patient also has at least one such diagnosis in that
            // list.
            var ListNUM002 = result.Encounters[OccurrenceAofEncounterInpatient]
                .Where(encInp =>
                patient.MedicationsAdministered.Any(mvp =>
                        mvp.ActivityCode.ValueSets.Contains(MedicationAdministered_OralFactorXaInhibitorVTEProphylaxisVTETreatment)
                        && (mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(encInp.EffectiveTime.Low))
                        || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia)
                        && pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true)
                        && mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))))
                && (patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter)
                    && (d.StartsBeforeEnd(encInp) || d.ConcurrentWithEnd(encInp) || (encInp.Diagnosis != null && encInp.Diagnosis.Any(edg => edg.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter))))) // PA's associated with encounter diagnosis
                    || patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_VenousThromboembolism) && d.StartsBeforeStart(encInp))
                    || patient.ProceduresPerformed.Any(pp => (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipReplacementSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KneeReplacementSurgery)) && (pp.StartsBeforeEnd(encInp) || pp.ConcurrentWithEnd(encInp))))
                )
                .ToList();

            return ListNUM002;
        }

        private List<EncounterRef> NUM003(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Alias for the shared post-exclusion encounter list.
            var DenominatorInitialPopulation = result.Encounters[OccurrenceAofEncounterInpatient];

            // Keeps assessments whose code equals the risk-assessment code exactly and whose
            // result code, when present, falls in the low-risk value set. Assessments with no
            // result or no result code are skipped.
            var AssessmentRiskLevel = (from ap in patient.AssessmentPerformed
                                       where ap.ActivityCode.Code == AssessmentPerformed_RiskForVenousThromboembolism_Code
                                            && ap.Result?.Code != null
                                            && ap.Result.Code.ValueSets.Contains(Result_LowRisk)
                                       select ap)
                                       .ToList();

            // The INR must have a numeric result greater than 3, for example "3.4". Empty results,
            // results flagged as text and values that fail to parse are skipped. Parsing uses the
            // invariant culture.
            var ResultINR = patient.LaboratoryTestPerformed.Where(
                ap => ap.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_INR)
                    && ap.Result != null
                    && !string.IsNullOrEmpty(ap.Result.Value)
                    && !ap.Result.IsTypeST
                    && double.TryParse(ap.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    && value > 3
                )
            .ToList();

            // Unfractionated heparin counts only with a non-null route in the intravenous value
            // set. Direct thrombin inhibitors and glycoprotein IIb/IIIa inhibitors count on any
            // route.
            var ResultMedication = patient.MedicationsAdministered.Where(ma =>
                    (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_UnfractionatedHeparin)
                        && ma.RouteCode != null
                        && ma.RouteCode.ValueSets.Contains(Route_IntravenousRoute))
                    || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_DirectThrombinInhibitor)
                    || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_GlycoproteinIIbIIIaInhibitors))
                .ToList();

            // The three sources are merged into one list of their common base type, so the window
            // test below is written once for all of them.
            List<ResultActivityRef> Activities = new();

            Activities.AddRange(AssessmentRiskLevel);

            Activities.AddRange(ResultINR);

            Activities.AddRange(ResultMedication);

            // Uses the same two windows as NUM001: the hospitalization window, or the calendar day
            // a neuraxial anesthesia ends or the day after. Any one activity from the merged list
            // in either window qualifies the encounter.
            var ListNUM003 = DenominatorInitialPopulation
                .Where(encInp =>
                    Activities.Any(ap => ap.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                    || Activities.Any(ap => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ap.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))
                 )
                .ToList();

            return ListNUM003;
        }

        /// <summary>
        /// Returns the encounters with a documented medical reason for not giving medication
        /// prophylaxis and also for not using a device, both in the same kind of window. In the
        /// anesthesia branch the medication and the device are each matched against any qualifying
        /// neuraxial procedure, and these need not be the same procedure.
        /// </summary>
        private List<EncounterRef> NUM004(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Only records with Negation exactly true and a reason code in the medical-reason
            // value set are kept. A null Negation or a missing reason code excludes the record.
            var NoMedicationVTEProphylaxisMedicalReason = patient.MedicationsAdministered.Where(ma =>
                    ma.Negation == true
                    && ma.NegationReason?.ReasonCode != null
                    && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                    && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))
                )
                .ToList();

            // Negated medication orders are appended to the same list, so one list holds both
            // administered and ordered refusals for the tests below.
            NoMedicationVTEProphylaxisMedicalReason.AddRange(patient.MedicationsOrdered.Where(ma =>
                    ma.Negation == true
                    && ma.NegationReason?.ReasonCode != null
                    && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                    && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))
                )
                .ToList());

            // This list is drawn from patient.DeviceApplied, whatever its name says. The next list
            // is drawn from patient.DeviceOrderd. Both are tested the same way, so either source
            // satisfies the device half of the pair.
            var NoDeviceOrderedVTEProphylaxisMedicalReason = patient.DeviceApplied.Where(da =>
                da.Negation == true
                && da.NegationReason?.ReasonCode != null
                && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                && (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))
                ).ToList();

            // Same filter as the list above, applied to patient.DeviceOrderd.
            var NoDeviceAppliedVTEProphylaxisMedicalReason = patient.DeviceOrderd.Where(da =>
                da.Negation == true
                && da.NegationReason?.ReasonCode != null
                && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason)
                && (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))
                ).ToList();

            // Each medication test is paired with either device list on the two lines after it,
            // in the same window; a device test never qualifies on its own.
            var ListNUM004 = result.Encounters[OccurrenceAofEncounterInpatient]
                .Where(encInp =>
                    NoMedicationVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                    && (NoDeviceOrderedVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                    || NoDeviceAppliedVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))))
                    || NoMedicationVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))
                    && (NoDeviceOrderedVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))
                    || NoDeviceAppliedVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))))
                )
                .ToList();

            // Returns an empty list when no encounter has both a medication and a device record
            // with a medical reason.
            return ListNUM004;
        }

        /// <summary>
        /// Like NUM004, but the reason code must be in the patient-refusal set and any one refusal
        /// qualifies without a medication and device pair.
        /// </summary>
        private List<EncounterRef> NUM005(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Built like NUM004's medication list: negated administered records first, then
            // negated orders appended. Here the reason code must be in the patient-refusal value
            // set.
            var NoMedicationVTEProphylaxisPatientRefusal = patient.MedicationsAdministered.Where(ma =>
                    ma.Negation == true
                    && ma.NegationReason?.ReasonCode != null
                    && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)
                    && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))
                )
                .ToList();

            // The ordered refusals are appended to the administered ones, so later tests treat
            // both alike.
            NoMedicationVTEProphylaxisPatientRefusal.AddRange(patient.MedicationsOrdered.Where(ma =>
                    ma.Negation == true
                    && ma.NegationReason?.ReasonCode != null
                    && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)
                    && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis)
                    || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))
                )
                .ToList());

            // Drawn from patient.DeviceApplied despite its name. The next list is drawn from
            // patient.DeviceOrderd.
            var NoDeviceOrderedVTEProphylaxisPatientRefusal = patient.DeviceApplied.Where(da =>
                da.Negation == true
                && da.NegationReason?.ReasonCode != null
                && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)
                && (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))
                ).ToList();

            // Same negation and patient-refusal filter, applied to patient.DeviceOrderd.
            var NoDeviceAppliedVTEProphylaxisPatientRefusal = patient.DeviceOrderd.Where(da =>
                da.Negation == true
                && da.NegationReason?.ReasonCode != null
                && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal)
                && (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps)
                || da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))
                ).ToList();

            // Each line stands on its own as an alternative, so any one refusal in the window
            // qualifies the stay.
            var ListNUM005 = result.Encounters[OccurrenceAofEncounterInpatient]
                .Where(encInp =>
                    NoMedicationVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                    || NoDeviceOrderedVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                    || NoDeviceAppliedVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))
                    || NoMedicationVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))
                    || NoDeviceOrderedVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))
                    || NoDeviceAppliedVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) && ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))
                )
                .ToList();

            // Encounters appear once each here. Duplicates across criteria arise only when
            // Numerator combines the five lists.
            return ListNUM005;
        }
    }
}
