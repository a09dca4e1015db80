/*
 * Works out, for one patient, the initial population, denominator exclusion and numerator flags of
 * a measure from the clinical records held on PatientRoot. PatientPopulation picks the qualifying
 * inpatient encounters and stores them in result.Encounters under OccurrenceAofEncounterInpatient.
 * DenominatorExclusion and the five NUM helpers all index that key, so PatientPopulation must run
 * first and must have added it. DenominatorExclusion removes excluded encounters from the stored
 * list, so any later read of the list sees only the encounters left. Each NUM helper returns the
 * encounters backed by one kind of evidence, timed against the hospitalization window or the end
 * day of a neuraxial anesthesia procedure, and Numerator sets its flag when their union is
 * non-empty.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Cqm.Measures.EH  // Cms108
{
    /// <summary>
    /// Evaluator named "Population1" that overrides three LogicEvaluator steps and keeps all
    /// per-patient state in the LogicResult passed in, so the class holds no state of its own
    /// between calls.
    /// </summary>
    public class CMS108v11Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value set identifiers that are tested with ValueSets.Contains against each record's
        /// ActivityCode, RouteCode, Result code or NegationReason code.
        /// </summary>
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        private const string Notdone_MedicalReason = "2.16.840.1.113883.3.117.1.7.1.473";
        private const string Notdone_PatientRefusal = "2.16.840.1.113883.3.117.1.7.1.93";
        private const string ComfortMeasures_ValueSet = "1.3.6.1.4.1.33895.1.3.0.45";
        private const string IntensiveCareUnit = "2.16.840.1.113762.1.4.1029.206";
        /// <summary>
        /// Unlike the other constants, this one is compared with ActivityCode.Code by plain string
        /// equality, not looked up in a ValueSets collection.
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
        /// These MedicationOrder_ constants hold the same strings as the matching
        /// MedicationAdministered_ constants. NUM004 and NUM005 use them to filter administered
        /// records as well as ordered ones, so a change to one constant and not its twin makes
        /// NUM001 and the negation checks match different codes.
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
        /// Key for the shared encounter list in result.Encounters. PatientPopulation writes it,
        /// DenominatorExclusion shrinks it, and every NUM helper reads it.
        /// </summary>
        private const string OccurrenceAofEncounterInpatient = "Occurrence A of $EncounterInpatient";

        //define "VTEICU CalendarDayOfOrDayAfter":
        public EventRef VTEICU_CalendarDayOfOrDayAfter(DateTime dt)
        {
            // Builds an event window from the start of dt's calendar day to the end of the next
            // calendar day. Example: dt 3 Mar 08:00 gives Low 3 Mar 00:00 and High 4 Mar 23:59:59.9999999.
            return new EventRef { EffectiveTime = new DateRangeRef { Low = dt.Date, High = dt.Date.AddDays(2).AddTicks(-1) } };
        }

        /// <summary>
        /// Sets only the population name and no other state.
        /// </summary>
        public CMS108v11Population1Evaluator()
        {
            // Name that identifies this population to the caller.
            Name = "Population1";
        }

        //define "Initial Population":
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // var token: "Initial Population"
            // retrieve: "Inpatient Encounter"
            var orFunction = (patient.EncountersPerformed.Where(enc => enc.LengthOfStay(120, Cqm.Measures.Utils.TemporalBound.Low, true) && enc.EndsDuring(period) && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)).ToList()).Where(encInp => patient.Birth.StartsBeforeStart(encInp, Cqm.Measures.Utils.TemporalUnit.Year, Cqm.Measures.Utils.TemporalBound.Low, 18, true) && !((IEnumerable<EncounterDiagnosisRef>)encInp.Diagnosis).Any(pa => pa.ActivityCode.ValueSets.Contains(Diagnosis_Obstetrics) || pa.ActivityCode.ValueSets.Contains(Diagnosis_VenousThromboembolism) || pa.ActivityCode.ValueSets.Contains(Diagnosis_ObstetricsVTE))).ToList();
            // The filter above keeps inpatient encounters that pass LengthOfStay(120, Low, true)
            // and end in the period, whose patient birth passes StartsBeforeStart against the
            // encounter with 18 years, and whose own diagnosis list has no obstetrics, obstetrics
            // VTE or VTE code. When no encounter qualifies, nothing is stored and the population
            // flag stays unset.
            if (orFunction.Any())
            {
                // The same list object is stored, so removals made later in DenominatorExclusion
                // change what the NUM helpers see.
                result.Encounters.Add(OccurrenceAofEncounterInpatient, orFunction);

                // One qualifying encounter is enough. The flag is 1 whether one encounter or
                // several qualify.
                result.SetPatientPopulation(1);
            }
        }

        //define "Denominator Exclusions":
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // var token: "Denominator Exclusions"
            // union
            var orFunction = result.Encounters[OccurrenceAofEncounterInpatient].Where(encInp => encInp.LengthOfStay(2, Cqm.Measures.Utils.TemporalBound.Low, false)
                || (encInp.Location != null && encInp.Location.ActivityCode != null && encInp.Location.ActivityCode.ValueSets.Any() && encInp.Location.ActivityCode.ValueSets.Contains(IntensiveCareUnit) && !(((encInp.Location).EffectiveTime.High.HasValue && HospitalExtensions.HourDuration((encInp.Location).EffectiveTime.Low, (encInp.Location).EffectiveTime.High.Value) < 24) || !(encInp.Location).StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(encInp.EffectiveTime.Low))))
                || (encInp.PrincipalDiagnosis != null && (encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_MentalHealthDiagnoses) || encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_HemorrhagicStroke) || encInp.PrincipalDiagnosis.ActivityCode.ValueSets.Contains(Diagnosis_IschemicStroke)))
                || patient.ProceduresPerformed.Any(pp => pp.During(encInp) && pp.Rank == 1 && (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GynecologicalSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipFractureSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipReplacementSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_IntracranialNeurosurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KneeReplacementSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_UrologicalSurgery)))
                || patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && io.During(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp)))
                || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && ip.During(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp)))
                || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && (patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && io.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))) || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(ComfortMeasures_ValueSet) && ip.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))))).ToList();
            // orFunction holds every remaining encounter that meets any one of these:
            // LengthOfStay(2, Low, false); an intensive care location that is open-ended or lasts
            // at least 24 hours and starts on the encounter's start day or the next day; a
            // principal diagnosis in the mental health or either stroke set; a rank 1 surgical
            // procedure during the encounter; comfort measures ordered or performed during the
            // hospitalization window; or comfort measures starting on the end day of a neuraxial
            // anesthesia procedure, or the day after. Example for the ICU test: with the encounter
            // starting 3 Mar 22:00, an ICU stay from 4 Mar 10:00 to 5 Mar 12:00 lasts 26 hours and
            // counts, while one from 4 Mar 10:00 to 20:00 lasts 10 hours and does not.
            if (orFunction.Count > 0)
            {
                // The exclusion flag is set once for the patient, however many encounters are
                // excluded.
                result.SetDenominatorExclusion(1);
                // orFunction was built with ToList before this loop, so the removals below do not
                // change a sequence that is still being enumerated.
                foreach (var enc in orFunction)
                {
                    // Excluded encounters leave the shared list, so later reads of the key,
                    // including the NUM helpers, no longer consider them.
                    result.Encounters[OccurrenceAofEncounterInpatient].Remove(enc);
                }
            }
        }

        //define "Numerator":
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // var token: "Numerator"
            // union
            var distinctInput = NUM001(patient, period, result)
                                    .Concat(NUM002(patient, period, result))
                                    .Concat(NUM003(patient, period, result))
                                    .Concat(NUM004(patient, period, result))
                                    .Concat(NUM005(patient, period, result));

            // All five helpers run eagerly, because each returns a List and is called while the
            // Concat chain is built. One encounter can be returned by several helpers, and
            // Distinct counts it once. Only whether the union is empty matters to the flag.
            if (distinctInput.Distinct().Count() > 0)
            {
                // Any single encounter in the union sets the flag to 1.
                result.SetNumerator(1);
            }
        }


        //define "NUM001":
        private List<EncounterRef> NUM001(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Low-dose unfractionated heparin counts only when its route is in the subcutaneous
            // set. The other four medication sets count by any route, including when RouteCode is
            // null.
            var MedicationVTEProphylaxis = (patient.MedicationsAdministered).Where(ma => (ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowDoseUnfractionatedHeparinVTEProphylaxis) && ma.RouteCode != null && ma.RouteCode.ValueSets.Contains(Route_SubcutaneousRoute)) || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_InjectableFactorXaInhibitorVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_LowMolecularWeightHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_RivaroxabanBetrixabanVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_Warfarin)).ToList();

            // Administered compression stockings, pneumatic compression devices or venous foot
            // pumps, taken from performed procedures.
            var ProcedureVTEProphylaxis = (patient.ProceduresPerformed).Where(pp => (((pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationGraduatedCompressionStockings) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices)) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationVenousFootPumps)))).ToList();
            // An encounter qualifies if any prophylaxis medication or device procedure starts
            // during the hospitalization window from
            // VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission. It also qualifies if one
            // starts on the end day of a neuraxial anesthesia procedure, or the day after, where
            // that procedure passes EndsAfterStart against the encounter with 1 day. Example:
            // anesthesia ending 5 Mar 14:00 accepts a start from 5 Mar 00:00 to 6 Mar
            // 23:59:59.9999999.
            return (result.Encounters[OccurrenceAofEncounterInpatient]).Where(encInp => MedicationVTEProphylaxis.Any(mvp => mvp.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || ProcedureVTEProphylaxis.Any(mvp => mvp.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || MedicationVTEProphylaxis.Any(mvp => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && mvp.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value)))) || ProcedureVTEProphylaxis.Any(mvp => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && mvp.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))).ToList();
        }

        //define "NUM002":
        private List<EncounterRef> NUM002(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Two parts must both hold. First, an oral factor Xa medication must start on the
            // encounter's own start day or the next day, or in the day-of-or-after window of a
            // qualifying anesthesia end; this uses encInp.EffectiveTime.Low, not the
            // hospitalization window. Second, there must be a reason: an atrial fibrillation or
            // flutter diagnosis that starts before the encounter ends, is concurrent with its end,
            // or also appears on the encounter's own diagnosis list; a VTE diagnosis starting
            // before the encounter starts; or a hip or knee replacement starting before or
            // concurrent with the encounter end.
            return (result.Encounters[OccurrenceAofEncounterInpatient]).Where(encInp => patient.MedicationsAdministered.Any(mvp => mvp.ActivityCode.ValueSets.Contains(MedicationAdministered_OralFactorXaInhibitorVTEProphylaxisVTETreatment) && (mvp.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(encInp.EffectiveTime.Low)) || patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && mvp.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))) && (patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter) && (d.StartsBeforeEnd(encInp, Cqm.Measures.Utils.TemporalUnit.Minute, Cqm.Measures.Utils.TemporalBound.Low, 0, false) || d.ConcurrentWithEnd(encInp) || (encInp.Diagnosis != null && encInp.Diagnosis.Any(edg => edg.ActivityCode.ValueSets.Contains(Diagnosis_AtrialFibrillationFlutter))))) || patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_VenousThromboembolism) && d.StartsBeforeStart(encInp, Cqm.Measures.Utils.TemporalUnit.Minute, Cqm.Measures.Utils.TemporalBound.Low, 0, false)) || patient.ProceduresPerformed.Any(pp => (pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_HipReplacementSurgery) || pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_KneeReplacementSurgery)) && (pp.StartsBeforeEnd(encInp, Cqm.Measures.Utils.TemporalUnit.Minute, Cqm.Measures.Utils.TemporalBound.Low, 0, false) || pp.ConcurrentWithEnd(encInp))))).ToList();
        }

        //define "NUM003":
        //Patient had assessment for risk of venous thromboembolism that was low risk
        //Patient had INR that was >3
        //Patient was administered unfractionated heparin for IV use, a direct thrombin inhibitor or a glycoprotein IIb/IIIa inhibitor
        private List<EncounterRef> NUM003(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // This is the list already trimmed by DenominatorExclusion, if that step has run.
            var encounters = result.Encounters[OccurrenceAofEncounterInpatient];
            // An assessment counts only when its code equals the constant exactly and its result
            // code is in the low-risk set. A missing Result or Result.Code makes the inner test
            // false rather than throwing.
            var AssessmentPerformedRiskOfVTE=(patient.AssessmentPerformed).Where(ap => ((ap.ActivityCode.Code == AssessmentPerformed_RiskForVenousThromboembolism_Code) && ((((ap.Result?.Code != null) && ap.Result.Code.ValueSets.Contains(Result_LowRisk))) == true))).ToList();

            // The INR must be a non-empty, non-ST result that parses as a number greater than 3.
            // Example: "3.5" counts, while "3" and "abc" do not. The value is read with the invariant
            // culture, so the decimal separator is a point.
            var INRResults=(patient.LaboratoryTestPerformed).Where(ap => ((((ap.ActivityCode.ValueSets.Contains(LaboratoryTestPerformed_INR) && ap.Result != null) && !string.IsNullOrEmpty(ap.Result.Value)) && !ap.Result.IsTypeST) && (double.TryParse(ap.Result.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var inr) && inr > 3))).ToList();

            // Unfractionated heparin counts only with an intravenous route. Direct thrombin
            // inhibitors and glycoprotein IIb/IIIa inhibitors count by any route.
            var UnFractionHeparinRoute = (patient.MedicationsAdministered).Where(ma => (((((ma.ActivityCode.ValueSets.Contains(MedicationAdministered_UnfractionatedHeparin) && ma.RouteCode != null && ma.RouteCode.ValueSets.Contains(Route_IntravenousRoute))) || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_DirectThrombinInhibitor)) || ma.ActivityCode.ValueSets.Contains(MedicationAdministered_GlycoproteinIIbIIIaInhibitors)))).ToList();

            // The three record kinds go into one ResultActivityRef list so that a single timing
            // test covers them all. An encounter needs only one matching record of any kind.
            var activities = new List<ResultActivityRef>();
            activities.AddRange(AssessmentPerformedRiskOfVTE);
            activities.AddRange(INRResults);
            activities.AddRange(UnFractionHeparinRoute);

            // The same two timing tests as in NUM001: a start within the hospitalization window,
            // or a start on the end day of a qualifying neuraxial anesthesia procedure or the next
            // day.
            return encounters.Where(encInp => activities.Any(ap => ap.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || activities.Any(ap => patient.ProceduresPerformed.Any(pp => pp.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && pp.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ap.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(pp.EffectiveTime.High.Value))))).ToList();
        }


        //define "NUM004":
        private List<EncounterRef> NUM004(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Negated medications with a medical reason, gathered from administered records first
            // and then from ordered records appended below. NegationReason?.ReasonCode guards
            // records with no reason, so they are skipped rather than throwing.
            var NoMedicationVTEProphylaxisMedicalReason = (patient.MedicationsAdministered).Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))).ToList();
            // Ordered records are added to the same list, so both sources count equally in the
            // pairing check below.
            NoMedicationVTEProphylaxisMedicalReason.AddRange((patient.MedicationsOrdered).Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))).ToList());

            // Negated application of compression stockings, pneumatic compression devices or foot
            // pumps, taken from performed procedures, with a medical reason.
            var NoDeviceOrderedVTEProphylaxisMedicalReason = (patient.ProceduresPerformed).Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) && (da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationGraduatedCompressionStockings) || da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices) || da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationVenousFootPumps))).ToList();

            // Negated device orders with a medical reason. These pair with the medication list
            // like the device procedures.
            var NoDeviceAppliedVTEProphylaxisMedicalReason = (patient.DeviceOrderd).Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_MedicalReason) && (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices) || da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps) || da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))).ToList();

            // A medical reason counts only as a pair: a not-given medication plus a not-applied
            // device procedure or a not-done device order, each in the window. The neuraxial
            // anesthesia branch applies the same pairing, anchored on the procedure end.
            return (result.Encounters[OccurrenceAofEncounterInpatient]).Where(encInp => (NoMedicationVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) && (NoDeviceOrderedVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || NoDeviceAppliedVTEProphylaxisMedicalReason.Any(ma => ma.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))))) || (NoMedicationVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ma.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) && (NoDeviceOrderedVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ma.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) || NoDeviceAppliedVTEProphylaxisMedicalReason.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ma.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))))).ToList();
        }

        //define "NUM005":
        private List<EncounterRef> NUM005(PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Same gathering as NUM004, but with the patient refusal reason set and no pairing. A
            // single refused medication, device procedure or device order in a window qualifies
            // the encounter. Example: a refused medication alone qualifies here, while a medically
            // declined medication alone does not qualify in NUM004.
            var NoMedicationVTEProphylaxisPatientRefusal = (patient.MedicationsAdministered).Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))).ToList();
            NoMedicationVTEProphylaxisPatientRefusal.AddRange((patient.MedicationsOrdered).Where(ma => ma.Negation && ma.NegationReason?.ReasonCode != null && ma.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) && (ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowDoseUnfractionatedHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_InjectableFactorXaInhibitorVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_LowMoleculaWeightHeparinVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_RivaroxabanBetrixabanVTEProphylaxis) || ma.ActivityCode.ValueSets.Contains(MedicationOrder_Warfarin))).ToList());

            // Negated device application procedures with a patient refusal reason.
            var NoDeviceOrderedVTEProphylaxisPatientRefusal = (patient.ProceduresPerformed).Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) && (da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationGraduatedCompressionStockings) || da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationIntermittentPneumaticCompressionDevices) || da.ActivityCode.ValueSets.Contains(ProcedurePerformed_ApplicationVenousFootPumps))).ToList();

            // Negated device orders with a patient refusal reason, read from patient.DeviceOrderd.
            var NoDeviceAppliedVTEProphylaxisPatientRefusal = (patient.DeviceOrderd).Where(da => da.Negation && da.NegationReason?.ReasonCode != null && da.NegationReason.ReasonCode.ValueSets.Contains(Notdone_PatientRefusal) && (da.ActivityCode.ValueSets.Contains(DeviceOrder_IntermittentPneumaticCompressionDevices) || da.ActivityCode.ValueSets.Contains(DeviceOrder_VenousFootPumps) || da.ActivityCode.ValueSets.Contains(DeviceOrder_GraduatedCompressionStockings))).ToList();

            // Six alternatives joined by OR. Each of the three refusal lists is tested against the
            // hospitalization window and against the day-of-or-after window of a qualifying
            // neuraxial anesthesia end.
            return (result.Encounters[OccurrenceAofEncounterInpatient]).Where(encInp => NoMedicationVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || NoDeviceOrderedVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || NoDeviceAppliedVTEProphylaxisPatientRefusal.Any(ma => ma.StartsDuring(HospitalExtensions.VTEICU_FromDayOfStartOfHospitalizationToDayAfterAdmission(patient, encInp))) || NoMedicationVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ma.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) || NoDeviceOrderedVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ma.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value)))) || NoDeviceAppliedVTEProphylaxisPatientRefusal.Any(ma => patient.ProceduresPerformed.Any(ep => ep.ActivityCode.ValueSets.Contains(ProcedurePerformed_GeneralNeuraxialAnesthesia) && ep.EndsAfterStart(encInp, Cqm.Measures.Utils.TemporalUnit.Day, Cqm.Measures.Utils.TemporalBound.High, 1, true) && ma.StartsDuring(this.VTEICU_CalendarDayOfOrDayAfter(ep.EffectiveTime.High.Value))))).ToList();

        }
    }
}
