/*
 * Computes one patient's initial population, denominator exclusion and numerator flags for an
 * inpatient encounter measure by filtering the patient's encounters, medications, procedures,
 * diagnoses, assessments, lab results and device orders against value-set identifiers.
 * PatientPopulation stores the qualifying encounters under one shared key in result.Encounters.
 * DenominatorExclusion removes matching encounters from that same list in place. Numerator then
 * runs five independent checks over whatever is left. Because of this shared list,
 * PatientPopulation has to run first, and running DenominatorExclusion before Numerator keeps
 * excluded encounters out of the numerator. Most checks use one of two windows: the
 * hospitalization-based window from the patient extension, or the two-calendar-day window built
 * here, often anchored at the end of a general or neuraxial anesthesia procedure.
 */
using Cqm.Measures.Utils;
using Cqm.Models.Core;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Evaluator for one population. Its three overrides communicate only through the encounter
    /// list held in the LogicResult passed to each of them.
    /// </summary>
    public class CMS108v12Population1Evaluator : LogicEvaluator
    {
        // Value set constants from CQL
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        /// <summary>
        /// Negation reason set read by NUM004, where a not-done medication counts only when paired
        /// with a not-done device record.
        /// </summary>
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        /// <summary>
        /// Negation reason set read by NUM005, where a single not-done record is enough.
        /// </summary>
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string IntensiveCareUnit = "2.16.840.1.113762.1.4.1029.206";
        /// <summary>
        /// Unlike the other constants, this is a single code rather than a value-set identifier, so
        /// NUM003 compares it against ActivityCode.Code and not against ActivityCode.ValueSets.
        /// </summary>
        private const string AssessmentPerformed_RiskForVenousThromboembolism_Code = "72136-5";
        private const string ProcedurePerformed_ApplicationGraduatedCompressionStockings = "2.16.840.1.113762.1.4.1110.66";
        private const string ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices = "2.16.840.1.113762.1.4.1110.65";
        private const string ProcedurePerformed_ApplicationVenousFootPumps = "2.16.840.1.113762.1.4.1110.64";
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
        /// The MedicationOrder constants hold the same identifiers as their MedicationAdministered
        /// counterparts, so ordered and administered records are filtered by identical sets in
        /// NUM004 and NUM005.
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

        // Population criteria ID constants
        private const string OccurrenceAofEncounterInpatient = "Occurrence A of $EncounterInpatient";

        /// <summary>
        /// Builds a window from the start of dt's calendar day through the end of the next calendar day.
        /// For example, 2024-03-05 10:00 gives 2024-03-05 00:00 through 2024-03-06 23:59:59.9999999. Whether
        /// either end is inclusive depends on StartsDuring.
        /// </summary>
        public Cqm.Models.Qrda.EventRef VTEICU_CalendarDayOfOrDayAfter(System.DateTime dt)
        {
            // Callers anchor this window either at an encounter's start or at the end time of an
            // anesthesia procedure. In both cases the anchor's time of day is discarded, so
            // anything starting on that calendar day or the next one can match.
            return new Cqm.Models.Qrda.EventRef
            {
                EffectiveTime = new Cqm.Models.Qrda.DateRangeRef
                {
                    Low = dt.Date,
                    High = dt.Date.AddDays(2).AddTicks(-1)
                }
            };
        }

        /// <summary>
        /// Sets Name to the population label. No other state is initialised, because every method
        /// receives the patient and result it works on.
        /// </summary>
        public CMS108v12Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// The first Where applies per-encounter tests: length of stay with 120 and the Low bound,
        /// an end inside the measurement period, and membership in the inpatient set. The second
        /// Where compares the birth record with the encounter start in years using 18, and drops
        /// any encounter that has a diagnosis in the obstetrics, VTE or obstetrics-VTE sets.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
            MeasurementPeriod period, LogicResult result)
        {
            List<Cqm.Models.Qrda.EncounterRef> InpatientEncounter = patient.EncountersPerformed.Where(enc => ((enc.LengthOfStay(120, TemporalBound.Low, true)) && enc.EndsDuring(period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient))).ToList().Where(enc => (patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true) && !enc.Diagnosis.Any(pa => (pa.ActivityCode.ValueSets.Contains(Diagnosis_Obstetrics) || pa.ActivityCode.ValueSets.Contains(Diagnosis_VenousThromboembolism) || pa.ActivityCode.ValueSets.Contains(Diagnosis_ObstetricsVTE))))).ToList();
            // The key is added to result.Encounters only when at least one encounter qualifies.
            // The later methods index that key directly, so they depend on this having happened.
            if (InpatientEncounter.Any())
            {
                result.Encounters.Add(OccurrenceAofEncounterInpatient, InpatientEncounter);
                // The population flag is per patient. Two qualifying encounters still give a value
                // of 1, although both are kept in the list.
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// An encounter is excluded if any branch holds. The branches are: the LengthOfStay check
        /// with 2; an ICU location stay; a principal diagnosis in the mental health or stroke sets;
        /// a rank-1 surgery of the listed kinds during the encounter; a comfort measures order or
        /// intervention in the hospitalization window; or a neuraxial/general anesthesia procedure
        /// followed by comfort measures starting on the calendar day of its end or the day after.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            // The ICU branch guards Location and its ActivityCode against null before reading
            // value sets. An ICU stay with no end time passes the 24-hour test outright. For
            // example, a stay from 10:00 to 09:00 the next day is 23 hours and fails, while 10:00
            // to 10:00 passes. The ICU stay must also start on the encounter's start day or the
            // day after. The || short-circuit means High.Value is read only when HasValue is true.
            List<Cqm.Models.Qrda.EncounterRef> denominatorExclusion = result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp =>
                (encInp.LengthOfStay(2, TemporalBound.Low, false) ||
                 (encInp.Location != null && encInp.Location.ActivityCode != null && encInp.Location.ActivityCode.ValueSets.Any() &&
                  (encInp.Location.ActivityCode.ValueSets.Contains(IntensiveCareUnit) &&
                   ((!encInp.Location.EffectiveTime.High.HasValue || HospitalExtensions.HourDuration(encInp.Location.EffectiveTime.Low, encInp.Location.EffectiveTime.High.Value) >= 24) &&
                    encInp.Location.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(encInp.EffectiveTime.Low))))) ||
                 (encInp.PrincipalDiagnosis != null &&
                  (encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_MentalHealthDiagnoses) ||
                   encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke) ||
                   encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke))) ||
                 patient.ProceduresPerformed.Any(pp => ((pp.During(encInp)) && pp.Rank == 1) &&
                     (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralSurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GynecologicalSurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipFractureSurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipReplacementSurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_IntracranialNeurosurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KneeReplacementSurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UrologicalSurgery))) ||
                 patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && io.During(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))) ||
                 patient.InterventionPerformed.Any(ip => (ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && ip.During(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp)))) ||
                 patient.ProceduresPerformed.Any(pp => (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     (patient.InterventionOrders.Any(io => (io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && io.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))) ||
                      patient.InterventionPerformed.Any(ip => (ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && ip.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))))))).ToList();
            // The flag is set once any encounter matches, even if other encounters for the same
            // patient remain in the list.
            if (denominatorExclusion.Count > 0)
            {
                result.SetDenominatorExclusion(1);

                // Exclude the encounter from the denominator
                foreach (var enc in denominatorExclusion)
                {
                    // The loop iterates over the separate list produced by ToList, so removing
                    // items from the stored list during the loop does not disturb the enumeration.
                    // After this, Numerator's checks no longer see the removed encounters.
                    result.Encounters[OccurrenceAofEncounterInpatient].Remove(enc);
                }
            }
        }

        /// <summary>
        /// Each NUMxxx helper returns the remaining encounters that satisfy its own rule. The
        /// results are pooled, so the same encounter may appear several times.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            List<Cqm.Models.Qrda.EncounterRef> NUM = new List<Cqm.Models.Qrda.EncounterRef>();

            NUM.AddRange(NUM001(patient, period, result));
            NUM.AddRange(NUM002(patient, period, result));
            NUM.AddRange(NUM003(patient, period, result));
            NUM.AddRange(NUM004(patient, period, result));
            NUM.AddRange(NUM005(patient, period, result));

            // Duplicates across helpers do not matter, because only non-emptiness is tested. The
            // numerator is 1 when any encounter passes any of the five rules, and it is left unset
            // otherwise.
            if (NUM.Distinct().Count() > 0)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Counts administered prophylactic medications and compression-device procedures. Each can
        /// be matched in two ways: by starting in the hospitalization window of the encounter, or
        /// by starting on the calendar day of, or the day after, the end of an anesthesia procedure
        /// that passes EndsAfterStart against the encounter.
        /// </summary>
        private List<Cqm.Models.Qrda.EncounterRef> NUM001(PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            // Operator precedence groups the route test with the low-dose heparin set only.
            // Low-dose heparin therefore counts only when its RouteCode is present and
            // subcutaneous, while the other four medication sets match regardless of route or a
            // null RouteCode.
            List<Cqm.Models.Qrda.MedicationRef> MedicationVTEProphylaxis = patient.MedicationsAdministered
                .Where(ma => (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowDoseUnfractionatedHeparinVTEProphylaxis) &&
                              ma.RouteCode != null &&
                              ma.RouteCode.ValueSets.Contains(Route_SubcutaneousRoute)) ||
                             ma.ActivityCode.ValueSets.Contains(MedicationAdministered_InjectableFactorXaInhibitorVTEProphylaxis) ||
                             ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis) ||
                             ma.ActivityCode.ValueSets.Contains(MedicationAdministered_RivaroxabanBetrixabanVTEProphylaxis) ||
                             ma.ActivityCode.ValueSets.Contains(MedicationAdministered_Warfarin)).ToList();

            List<Cqm.Models.Qrda.ProcedureRef> ProcedureVTEProphylaxis = patient.ProceduresPerformed
                .Where(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationGraduatedCompressionStockings) ||
                             pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices) ||
                             pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationVenousFootPumps)).ToList();

            // In each anesthesia branch, the code and EndsAfterStart tests come before the window
            // is built from pp.EffectiveTime.High.Value. Because && short-circuits, that value is
            // read only for procedures that already passed both tests.
            return result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp =>
                (MedicationVTEProphylaxis.Any(mvp => mvp.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                 ProcedureVTEProphylaxis.Any(mvp => mvp.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                 MedicationVTEProphylaxis.Any(mvp => patient.ProceduresPerformed.Any(pp =>
                     pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))) ||
                 ProcedureVTEProphylaxis.Any(mvp => patient.ProceduresPerformed.Any(pp =>
                     pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))))).ToList();
        }

        /// <summary>
        /// Requires two things together: an administered oral factor Xa medication, and a
        /// qualifying indication. The medication must start on the encounter's start day or the
        /// next day, or on the day of or the day after an anesthesia end. Note that this uses the
        /// encounter start, not the hospitalization window. The indication can be atrial
        /// fibrillation/flutter, a prior VTE diagnosis, or hip or knee replacement surgery.
        /// </summary>
        private List<Cqm.Models.Qrda.EncounterRef> NUM002(PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            return result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp =>
                patient.MedicationsAdministered.Any(mvp =>
                    mvp.ActivityCode.ValueSets.Contains(MedicationAdministered_OralFactorXaInhibitorVTEProphylaxisVTETreatment) &&
                    (mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(encInp.EffectiveTime.Low)) ||
                     patient.ProceduresPerformed.Any(pp =>
                         pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                         pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                         mvp.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))) &&
                (patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter) &&
                                            (d.StartsBeforeEnd(encInp, TemporalUnit.Minute, TemporalBound.Low, 0, false) ||
                                             d.ConcurrentWithEnd(encInp) ||
                                             (encInp.Diagnosis != null && encInp.Diagnosis.Any(edg => edg.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter))))) ||
                 patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_VenousThromboembolism) &&
                                            d.StartsBeforeStart(encInp, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                 patient.ProceduresPerformed.Any(pp =>
                     (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipReplacementSurgery) ||
                      pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KneeReplacementSurgery)) &&
                     (pp.StartsBeforeEnd(encInp, TemporalUnit.Minute, TemporalBound.Low, 0, false) ||
                      pp.ConcurrentWithEnd(encInp))))).ToList();
        }

        /// <summary>
        /// Pools three kinds of evidence into one ResultActivityRef list: a low-risk VTE
        /// assessment, an INR result above 3, and therapeutic anticoagulant administrations. An
        /// encounter passes when any of these starts in the hospitalization window or in the window
        /// after an anesthesia end. The local named denominatorExclusion is the same encounter list
        /// the other helpers read.
        /// </summary>
        private List<Cqm.Models.Qrda.EncounterRef> NUM003(PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            List<Cqm.Models.Qrda.EncounterRef> denominatorExclusion = result.Encounters[OccurrenceAofEncounterInpatient];
            List<Cqm.Models.Qrda.ResultActivityRef> activities = new List<Cqm.Models.Qrda.ResultActivityRef>();

            // Both the result and its Code may be null, so the ?. test guards the value-set
            // lookup. Assessments without a coded result never count.
            List<Cqm.Models.Qrda.AssessmentPerformedRef> RiskAssessment = patient.AssessmentPerformed.Where(ap =>
                ap.ActivityCode.Code == AssessmentPerformed_RiskForVenousThromboembolism_Code &&
                ap.Result?.Code != null &&
                ap.Result.Code.ValueSets.Contains(Result_LowRisk)).ToList();
            activities.AddRange(RiskAssessment);

            // INR values are trimmed and parsed with the invariant culture, so "3.5" passes and
            // "3" does not, because the comparison is strictly greater than. "3,5" does not parse
            // at all, so it is skipped, as are empty results, non-numeric text and results flagged
            // IsTypeST.
            List<Cqm.Models.Qrda.ResultActivityRef> Laboratory = patient.LaboratoryTestPerformed.Where(ap =>
                ap.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_INR) &&
                ap.Result != null &&
                !string.IsNullOrEmpty(ap.Result.Value) &&
                !ap.Result.IsTypeST &&
                double.TryParse(ap.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) &&
                value > 3).ToList();
            activities.AddRange(Laboratory);

            // Unfractionated heparin counts only when given by the intravenous route. Direct
            // thrombin inhibitors and glycoprotein IIb/IIIa inhibitors count on any route.
            List<Cqm.Models.Qrda.MedicationRef> MedicationsAdministered = patient.MedicationsAdministered.Where(ma =>
                (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_UnfractionatedHeparin) &&
                 ma.RouteCode != null &&
                 ma.RouteCode.ValueSets.Contains(Route_IntravenousRoute)) ||
                ma.ActivityCode.ValueSets.Contains(MedicationAdministered_DirectThrombinInhibitor) ||
                ma.ActivityCode.ValueSets.Contains(MedicationAdministered_GlycoproteinIIbIIIaInhibitors)).ToList();
            activities.AddRange(MedicationsAdministered);

            // A single matching activity of any of the three kinds is enough, because they are
            // pooled before the encounter test.
            return denominatorExclusion.Where(encInp =>
                (activities.Any(ap => ap.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                 activities.Any(ap => patient.ProceduresPerformed.Any(pp =>
                     pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     pp.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ap.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))
                )).ToList();
        }

        /// <summary>
        /// Collects medical-reason negations. Medications not administered or not ordered go into
        /// one list. The two device lists are built from ProceduresPerformed and DeviceOrderd,
        /// keeping the names as declared. Each filter requires Negation to be true and a non-null
        /// ReasonCode in the medical reason set.
        /// </summary>
        private List<Cqm.Models.Qrda.EncounterRef> NUM004(PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            List<Cqm.Models.Qrda.MedicationRef> NoMedicationVTEProphylaxisMedicalReason = patient.MedicationsAdministered
                .Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) &&
                             (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowDoseUnfractionatedHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_InjectableFactorXaInhibitorVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_RivaroxabanBetrixabanVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_Warfarin))).ToList();

            // Ordered medications are appended to the administered list, so an order negation and
            // an administration negation are interchangeable in the pairing below.
            NoMedicationVTEProphylaxisMedicalReason.AddRange(patient.MedicationsOrdered
                .Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) &&
                             (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))).ToList());

            List<Cqm.Models.Qrda.ProcedureRef> NoDeviceOrderedVTEProphylaxisMedicalReason = patient.ProceduresPerformed
                .Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) &&
                             (da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationGraduatedCompressionStockings) ||
                              da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices) ||
                              da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationVenousFootPumps))).ToList();

            List<Cqm.Models.Qrda.ResultActivityRef> NoDeviceAppliedVTEProphylaxisMedicalReason = patient.DeviceOrderd
                .Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) &&
                             (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices) ||
                              da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps) ||
                              da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))).ToList();

            // A not-done medication only qualifies together with a not-done device procedure or
            // device order in the same window.
            return result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp =>
                (NoMedicationVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) &&
                 (NoDeviceOrderedVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                  NoDeviceAppliedVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))))) ||
                ((NoMedicationVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep =>
                     ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) &&
                  (NoDeviceOrderedVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep =>
                     ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) ||
                 NoDeviceAppliedVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep =>
                     ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))))))).ToList();
        }

        /// <summary>
        /// Same negation lists as NUM004, but filtered on the patient refusal reason. Here any
        /// single refused medication, device procedure or device order starting in either window
        /// qualifies the encounter, with no pairing required.
        /// </summary>
        private List<Cqm.Models.Qrda.EncounterRef> NUM005(PatientRoot patient, MeasurementPeriod period,
            LogicResult result)
        {
            List<Cqm.Models.Qrda.MedicationRef> NoMedicationVTEProphylaxisPatientRefusal = patient.MedicationsAdministered
                .Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) &&
                             (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowDoseUnfractionatedHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_InjectableFactorXaInhibitorVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_RivaroxabanBetrixabanVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationAdministered_Warfarin))).ToList();

            NoMedicationVTEProphylaxisPatientRefusal.AddRange(patient.MedicationsOrdered
                .Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) &&
                             (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis) ||
                              ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))).ToList());

            List<Cqm.Models.Qrda.ProcedureRef> NoDeviceOrderedVTEProphylaxisPatientRefusal = patient.ProceduresPerformed
                .Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) &&
                             (da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationGraduatedCompressionStockings) ||
                              da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices) ||
                              da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationVenousFootPumps))).ToList();

            List<Cqm.Models.Qrda.ResultActivityRef> NoDeviceAppliedVTEProphylaxisPatientRefusal = patient.DeviceOrderd
                .Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) &&
                             (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices) ||
                              da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps) ||
                              da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))).ToList();

            // The six alternatives are independent. The first three use the hospitalization window
            // and the last three use the calendar day of, or after, a qualifying anesthesia end,
            // each reading High.Value only after the code and EndsAfterStart tests pass.
            return result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp =>
                NoMedicationVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                NoDeviceOrderedVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                NoDeviceAppliedVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(patient.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(encInp))) ||
                (NoMedicationVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep =>
                     ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) ||
                 NoDeviceOrderedVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep =>
                     ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) ||
                 NoDeviceAppliedVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep =>
                     ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) &&
                     ep.EndsAfterStart(encInp, TemporalUnit.Day, TemporalBound.High, 1, true) &&
                     ma.StartsDuring(VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))))).ToList();
        }
    }
}
