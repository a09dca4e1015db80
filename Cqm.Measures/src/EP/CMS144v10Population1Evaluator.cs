/*
 * Scores one patient against a heart failure measure: PatientPopulation, Denominator, Numerator
 * and DenominatorException each set a population value on the LogicResult when their rule holds.
 * Data moves between them through result.Encounters as shared state. PatientPopulation stores the
 * qualifying outpatient encounters under one key, and Denominator reads that list and stores a
 * narrowed list under a second key. Numerator and DenominatorException both read the second list,
 * so the methods must run in that order, each only after the earlier one has stored its key.
 * Clinical concepts are matched by value-set identifiers or single codes held in the private
 * constants.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using static Cqm.Measures.Utils.TemporalOps;
using static Cqm.Measures.Utils.EnumerableExtensions;
using static Cqm.Measures.Utils.PatientEvaluatorExtension;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Overrides four LogicEvaluator methods, each of which tests one patient and, on success, sets
    /// the matching population to 1 in the LogicResult.
    /// </summary>
    public class CMS144v10Population1Evaluator : LogicEvaluator
    {

        /// <summary>
        /// Value-set identifiers are matched against the ValueSets collection of a coded field; the
        /// two plain codes are compared with a Code property instead.
        /// </summary>
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient="2.16.840.1.113883.3.526.3.1493";

        /// <summary>
        /// Compared directly with ActivityCode.Code on AllergyIntolerance entries in
        /// DenominatorException, not looked up as a value set.
        /// </summary>
        private const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction="373254001";

        private const string DeviceApplied_CardiacPacer="2.16.840.1.113883.3.526.3.1193";

        private const string Diagnosis_AllergytoBetaBlockerTherapy="2.16.840.1.113883.3.526.3.1177";

        private const string Diagnosis_Arrhythmia="2.16.840.1.113883.3.526.3.366";

        private const string Diagnosis_Asthma="2.16.840.1.113883.3.526.3.362";

        private const string Diagnosis_AtrioventricularBlock="2.16.840.1.113883.3.526.3.367";

        private const string Diagnosis_Bradycardia="2.16.840.1.113883.3.526.3.412";

        private const string Diagnosis_CardiacPacerinSitu="2.16.840.1.113883.3.526.3.368";

        private const string Diagnosis_HeartFailure="2.16.840.1.113883.3.526.3.376";

        private const string Diagnosis_Hypotension="2.16.840.1.113883.3.526.3.370";

        private const string Diagnosis_IntolerancetoBetaBlockerTherapy="2.16.840.1.113883.3.526.3.1178";

        /// <summary>
        /// Compared directly with ActivityCode.Code in Denominator; severity is then checked
        /// separately through ModerateOrSevere.
        /// </summary>
        private const string Diagnosis_LeftVentricularSystolicDysfunction_Code="134401001";

        private const string Diagnosis_ModerateorSevereLVSD="2.16.840.1.113883.3.526.3.1090";

        private const string DiagnosticStudyPerformed_EjectionFraction="2.16.840.1.113883.3.526.3.1134";

        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility="2.16.840.1.113883.3.464.1003.101.12.1014";

        private const string EncounterPerformed_DischargeServicesHospitalInpatient="2.16.840.1.113883.3.464.1003.101.12.1007";

        private const string EncounterPerformed_HomeHealthcareServices="2.16.840.1.113883.3.464.1003.101.12.1016";

        private const string EncounterPerformed_NursingFacilityVisit="2.16.840.1.113883.3.464.1003.101.12.1012";

        private const string EncounterPerformed_OfficeVisit="2.16.840.1.113883.3.464.1003.101.12.1001";

        private const string EncounterPerformed_OutpatientConsultation="2.16.840.1.113883.3.464.1003.101.12.1008";

        private const string EncounterPerformed_PatientProviderInteraction="2.16.840.1.113883.3.526.3.1012";

        private const string Medication_BetaBlockerTherapyforLVSD="2.16.840.1.113883.3.526.3.1184";

        private const string PhysicalExamPerformed_Heartrate="2.16.840.1.113883.3.526.3.1176";

        /// <summary>
        /// The three reason sets are alternatives for a negated beta-blocker order in
        /// DenominatorException; a reason code in any one of them is enough.
        /// </summary>
        private const string PatientReason="2.16.840.1.113883.3.526.3.1008";

        private const string SystemReason="2.16.840.1.113883.3.526.3.1009";

        private const string MedicalReason="2.16.840.1.113883.3.526.3.1007";

        /// <summary>
        /// Checked against a diagnosis SeverityCode, not its ActivityCode, to grade the plain LVSD
        /// code.
        /// </summary>
        private const string ModerateOrSevere="2.16.840.1.113883.3.526.3.1092";

        /// <summary>
        /// Key under which PatientPopulation stores its encounter list for Denominator to read
        /// back.
        /// </summary>
        private const string HeartFailureOutpatientEncounter="Heart Failure Outpatient Encounter";

        /// <summary>
        /// Key for the narrowed encounter list written by Denominator and read by Numerator and
        /// DenominatorException.
        /// </summary>
        private const string ModerateOrSevereLVSDHFOutpatientEncounter="ModerateOrSevereLVSDHFOutpatientEncounter";

        /// <summary>
        /// Sets the evaluator's Name, the only state the constructor initialises.
        /// </summary>
        public CMS144v10Population1Evaluator()
        {
            Name = "Population1";
        }

        /// <summary>
        /// Sets the initial population when three tests pass: the age test, at least two visits of
        /// six kinds during the period, and at least one visit of five kinds during the period that
        /// overlaps a heart failure diagnosis. That last list is what the later methods work from.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            bool populationAgeRule;
            bool activeEncounterRule;
            List<EncounterRef> encounterRule;

            // Age is judged by StartsBeforeStart with an 18-year offset measured against the
            // period's start.
            populationAgeRule = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            // Counts visits instead of testing for any, so one qualifying visit is not enough; for
            // example one office visit plus one patient-provider interaction in the period gives a
            // count of 2 and passes.
            activeEncounterRule = patient.EncountersPerformed.Count(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction))) >= 2;
            // Unlike the count above, this filter leaves out the patient-provider interaction set.
            // Such a visit can help reach two but never becomes a heart failure encounter itself.
            // A visit is kept only if some heart failure diagnosis overlaps it.
            encounterRule = patient.EncountersPerformed.Where(enc=>enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation))).ToList().Where(ff=>patient.Diagnosis.Any(d=>(d.ActivityCode.ValueSets.Contains(Diagnosis_HeartFailure) && d.Overlaps(ff)))).ToList();
            // The non-short-circuit & changes nothing here because all three values are already
            // computed; an empty encounter list fails the rule.
            if (populationAgeRule & activeEncounterRule & encounterRule.Any())
            {
                // Nothing is written when the rule fails, so the result is left unchanged for
                // patients outside the population.
                result.SetPatientPopulation(1);
                // Stored only on success, so the key exists only for patients in the population;
                // Denominator indexes it directly.
                result.Encounters.Add(HeartFailureOutpatientEncounter, encounterRule);
            }
        }

        /// <summary>
        /// Narrows the population encounters to those preceded by evidence of moderate or severe
        /// left ventricular systolic dysfunction, reached by any of three routes.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list stored by PatientPopulation, so this method relies on that call
            // having succeeded first.
            var encounterResult_HeartFailureOutpatientEncounter = result.Encounters[HeartFailureOutpatientEncounter];

            bool denominatorRule;

            var denominator1=encounterResult_HeartFailureOutpatientEncounter.Where(hfe=>patient.DiagnosticStudyPerformed.Any(dsp=>( dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) && dsp.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0) && dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40.0))).ToList();
            // Route two is a diagnosis from the moderate-or-severe LVSD value set, timed against
            // the encounter's end the same way as route one.
            var denominator2=encounterResult_HeartFailureOutpatientEncounter.Where(hfe=>patient.Diagnosis.Any(dia=>( dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0)))).ToList();
            // Route three uses the single LVSD code instead of a value set. It qualifies only when
            // a severity code is present and falls in the moderate-or-severe set.
            var denominator3=encounterResult_HeartFailureOutpatientEncounter.Where(hfe=>patient.Diagnosis.Any(dia=>( dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code && dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere)))).ToList();
            // Any one non-empty route is enough; the encounter lists themselves are only needed
            // for the stored result.
            denominatorRule = denominator1.Count > 0 || denominator2.Count > 0 || denominator3.Count > 0;

            if (denominatorRule)
            {
                result.SetDenominator(1);
                // The three lists are concatenated, so an encounter meeting several routes appears
                // more than once. The later methods only call Any on this list, so repeats do not
                // change their outcome.
                denominator1.AddRange(denominator2);
                denominator1.AddRange(denominator3);
                result.Encounters.Add(ModerateOrSevereLVSDHFOutpatientEncounter,denominator1);
            }
        }

        /// <summary>
        /// Counts the patient in the numerator when any narrowed encounter has beta-blocker therapy
        /// for LVSD, either ordered or active.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter = result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter];

            bool numeratorRule;

            // An order counts only if it is not negated and starts during the encounter; negated
            // orders are examined instead by DenominatorException.
            var numerator1=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msot=>( patient.MedicationsOrdered.Any(med=>( !med.Negation && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.StartsDuring(msot)))));
            // Active medications have no negation check here and are matched with OverlapsAfter
            // instead of StartsDuring.
            var numerator2=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msot=>( patient.MedicationsActive.Any(med=>( med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.OverlapsAfter(msot)))));
            numeratorRule = numerator1 || numerator2;

            if (numeratorRule)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Sets the denominator exception when any one of eleven flags holds for the narrowed
        /// encounters; all flags are computed before being combined.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter = result.Encounters[ModerateOrSevereLVSDHFOutpatientEncounter];

            bool denominatorExceptionRule;

            // Picks the heart-rate exam with the latest EffectiveTime.Low across the patient's
            // whole record, not limited to the encounters or the period.
            var mostrecentHeartRate=EnumerableExtensions.MostRecent(patient.PhysicalExamsPerformed.Where(pep=>pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)),mr=>mr.EffectiveTime.Low);
            // The prior reading is the latest heart-rate exam that StartsBeforeStart places before
            // the most recent one.
            var mostrecentPriorHeartRate=EnumerableExtensions.MostRecent(patient.PhysicalExamsPerformed.Where(pep=>pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) && pep.StartsBeforeStart(mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low, 0)),mr=>mr.EffectiveTime.Low);
            bool denominatorException_DenominatorExceptionRule=false;
	    bool denominatorException_Denominator_2_DenominatorException=false;
            // Without a most recent reading this flag stays false and the property accesses below
            // are skipped.
            if(mostrecentHeartRate != null){
                // For example a reading of 48 taken during a narrowed encounter sets this flag;
                // 52, an empty value or an ST-typed result does not.
                denominatorException_DenominatorExceptionRule = encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>(mostrecentHeartRate.During(msd) && mostrecentHeartRate.Result != null && !mostrecentHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) && mostrecentHeartRate.Result.Value.ToDouble() < 50.0));
            }
            // Same guard for the prior reading; when it is missing, the combined heart-rate
            // condition cannot hold.
            if(mostrecentPriorHeartRate != null){
                // Applies the same below-50 test to the prior reading. Because the combined check
                // that follows uses &&, its During calls run only after both flags are true, so
                // both readings are non-null by then.
                denominatorException_Denominator_2_DenominatorException = encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>(mostrecentPriorHeartRate.During(msd) && mostrecentPriorHeartRate.Result != null && !mostrecentPriorHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) && mostrecentPriorHeartRate.Result.Value.ToDouble() < 50.0));
            }
            // The heart-rate exception needs both the latest and the prior reading to be below 50
            // and both to fall within the same qualifying encounter.
            bool denominatorException = denominatorException_DenominatorExceptionRule && denominatorException_Denominator_2_DenominatorException && encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>(mostrecentHeartRate.During(msd) && mostrecentPriorHeartRate.During(msd)));
            // A negated beta-blocker order that starts during an encounter counts only with a
            // reason code in the patient, system or medical reason set. Each link of the
            // NegationReason chain is null-checked first.
            bool denominatorException_2=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.MedicationsOrdered.Any(med=>( med.StartsDuring(msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.Negation && med.NegationReason != null && med.NegationReason.ReasonCode != null && (med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) || med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) || med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))))));
            // Each of these diagnosis flags needs a diagnosis from its own value set that overlaps
            // a narrowed encounter.
            bool denominatorException_2_2=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia)))));
            bool denominatorException_2_3=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension)))));
            bool denominatorException_2_4=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Asthma)))));
            bool denominatorException_2_5=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy)))));
            bool denominatorException_2_6=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy)))));
            bool denominatorException_2_7=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia)))));
            // Allergy evidence is sought in two collections. MedicationAllergies entries match
            // only by the ingredient value set, and AllergyIntolerance entries match by that set
            // or by the single substance code.
            bool denominatorException_2_8=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.MedicationAllergies.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient)))) || encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.AllergyIntolerance.Any(diag=>( diag.Overlaps(msd) && (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) || diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction))))));
            // Atrioventricular block counts only when the patient has no cardiac pacer in situ
            // diagnosis and no applied cardiac pacer device for that encounter.
            bool denominatorException_2_9=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock))) && !patient.Diagnosis.Any(pac=>( pac.Overlaps(msd) && pac.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu))) && !patient.DeviceApplied.Any(dev=>( dev.OverlapsAfter(msd) && dev.ActivityCode.ValueSets.Contains(DeviceApplied_CardiacPacer)))));
            // The pacer device is matched with OverlapsAfter while both the block and pacer
            // diagnoses use Overlaps.
            bool denominatorException_2_10=encounterResult_ModerateOrSevereLVSDHFOutpatientEncounter.Any(msd=>( patient.Diagnosis.Any(diag=>( diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock))) && !patient.DeviceApplied.Any(dev=>( dev.OverlapsAfter(msd) && dev.ActivityCode.ValueSets.Contains(DeviceApplied_CardiacPacer))) && !patient.Diagnosis.Any(pac=>( pac.Overlaps(msd) && pac.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)))));
            // One true flag is enough, and the flags are independent, so their order here does not
            // change the result.
            denominatorExceptionRule = denominatorException || denominatorException_2 || denominatorException_2_2 || denominatorException_2_3 || denominatorException_2_4 || denominatorException_2_5 || denominatorException_2_6 || denominatorException_2_7 || denominatorException_2_8 || denominatorException_2_9 || denominatorException_2_10;

            if (denominatorExceptionRule)
            {
                // The exception stays unset when no flag holds, as with the other populations.
                result.SetDenominatorException(1);
            }
        }

    }
}
