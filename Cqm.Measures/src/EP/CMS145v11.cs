/*
 * Decides, for one patient and one measurement period, which populations of a proportion measure
 * the patient belongs to, and writes flags and encounter lists into a shared LogicResult.
 * PatientPopulation picks the qualifying encounters and stores them under a string key.
 * Denominator reads that list, narrows it to encounters with low ejection fraction or moderate or
 * severe LVSD evidence, and stores the narrowed list under a second key. Numerator and
 * DenominatorException read only that second list, so the hooks depend on being called in that
 * order on the same result object.
 */
using Cqm.Measures.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// This registers two population evaluators for the proportion measure. Each one fills
    /// its own LogicResult.
    /// </summary>
    public class CMS145v11Evaluator : MeasureEvaluator
    {
        public CMS145v11Evaluator()
        {
            MeasureId = "CMS145v11";
            Subject = MeasureSubject.Patient;
            Scoring = MeasureScoring.Proportion;

            AddLogic(new CMS145v11Population1Evaluator());
            AddLogic(new CMS145v11Population2Evaluator());
        }
    }

    /// <summary>
    /// Implements the LogicEvaluator hooks for the first population; the hooks share state only
    /// through result.Encounters and the population flags on result.
    /// </summary>
    public class CMS145v11Population1Evaluator : LogicEvaluator
    {

        /// <summary>
        /// Constants without a _Code suffix are compared against the ValueSets of a coded field.
        /// Constants ending in _Code are compared against a single ActivityCode.Code.
        /// </summary>
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";
        private const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code = "373254001";
        private const string Diagnosis_AllergytoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1177";
        private const string Diagnosis_Arrhythmia = "2.16.840.1.113883.3.526.3.366";
        private const string Diagnosis_Asthma = "2.16.840.1.113883.3.526.3.362";
        private const string Diagnosis_AtrioventricularBlock = "2.16.840.1.113883.3.526.3.367";
        private const string Diagnosis_Bradycardia = "2.16.840.1.113883.3.526.3.412";
        private const string Diagnosis_CardiacPacerinSitu = "2.16.840.1.113883.3.526.3.368";
        private const string Diagnosis_CoronaryArteryDiseaseNoMI = "2.16.840.1.113883.3.526.3.369";
        private const string Diagnosis_Hypotension = "2.16.840.1.113883.3.526.3.370";
        private const string Diagnosis_IntolerancetoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1178";
        private const string Diagnosis_LeftVentricularSystolicDysfunction_Code = "134401001";
        private const string Diagnosis_ModerateorSevereLVSD = "2.16.840.1.113883.3.526.3.1090";
        private const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
        private const string DiagnosticStudyPerformed_EjectionFraction = "2.16.840.1.113883.3.526.3.1134";
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        private const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
        private const string Medication_BetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1174";
        private const string Medication_BetaBlockerTherapyforLVSD = "2.16.840.1.113883.3.526.3.1184";
        private const string PhysicalExamPerformed_Heartrate = "2.16.840.1.113883.3.526.3.1176";
        private const string ProcedurePerformed_CardiacSurgery = "2.16.840.1.113883.3.526.3.371";
        private const string ProcedurePerformed_CardiacPacer = "2.16.840.1.113762.1.4.1178.53";
        private const string PatientReason = "2.16.840.1.113883.3.526.3.1008";
        private const string SystemReason = "2.16.840.1.113883.3.526.3.1009";
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        private const string ModerateOrSevere = "2.16.840.1.113883.3.526.3.1092";
        /// <summary>
        /// These two keys link the hooks: PatientPopulation adds the first, Denominator reads it
        /// and adds the second, and Numerator and DenominatorException read the second.
        /// </summary>
        private const string QualifyingCADEncounters = "Qualifying CAD Encounter";
        private const string QualifyingCADEncounterModerateSevereLVSD = "Qualifying CAD Encounter and Moderate or Severe LVSD";
        public CMS145v11Population1Evaluator()
        {
            Name = "Population1";
        }

        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age test that compares birth with the start of the period using an 18-year offset;
            // the exact bound rules are those of TemporalOps.
            bool trueVar2 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            // Needs at least two encounters during the period from six value sets. This set
            // includes patient-provider interactions, which qualifyingCAD leaves out, so one
            // office visit plus one patient-provider interaction passes this count, yet only the
            // office visit can become a qualifying encounter.
            bool trueVar9 = patient.EncountersPerformed.Count(enc => TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) )) >= 2;
            var qualifyingCAD = patient.EncountersPerformed.Where(enc => (TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) || enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit)))).ToList();
            // Keeps each qualifying encounter that overlaps a diagnosis in the
            // CoronaryArteryDiseaseNoMI value set.
            var diagnosisQualifyingCAD = qualifyingCAD.Where(ff => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_CoronaryArteryDiseaseNoMI) && TemporalOps.Overlaps(d, ff))).ToList();
            // Keeps each qualifying encounter where a cardiac surgery procedure starts before the
            // encounter ends, with a zero-minute offset, so surgery at any earlier time counts.
            var procedureQualifyingCAD = qualifyingCAD.Where(ff => patient.ProceduresPerformed.Any(d => d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacSurgery) && TemporalOps.StartsBeforeEnd(d, ff, TemporalUnit.Minute, TemporalBound.Low, 0, false))).ToList();
            // Both conditions must hold. Otherwise nothing is stored, the QualifyingCADEncounters
            // key is never added, and the later hooks have no list to read.
            if (trueVar2 && trueVar9)
            {
                if ((diagnosisQualifyingCAD.Any() || procedureQualifyingCAD.Any()))
                {
                    result.SetPatientPopulation(1);
                    // Both lists are drawn from the same qualifyingCAD list, so an encounter
                    // matched both by diagnosis and by surgery is the same object, and Union keeps
                    // it once.
                    result.Encounters.Add(QualifyingCADEncounters, diagnosisQualifyingCAD.Union(procedureQualifyingCAD).ToList());
                }
            }
        }

        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list that PatientPopulation stored; this hook relies on that key being
            // present.
            List<EncounterRef> qualifyingEncounters = result.Encounters[QualifyingCADEncounters];
            // An ejection-fraction study counts only if it starts before the encounter ends and
            // has a non-null, non-ST, non-empty result whose number is under 40: a value of 35
            // keeps the encounter, 40 does not.
            var denominatorHFEnot40 = qualifyingEncounters.Where(hfe => patient.DiagnosticStudyPerformed.Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) && TemporalOps.StartsBeforeEnd(dsp, hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40)).ToList();
            var denominatorHFEmodsev = qualifyingEncounters.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false))).ToList();
            // Unlike the value-set test above, this matches the single LVSD code and also needs a
            // severity whose value sets include ModerateOrSevere; a diagnosis with no SeverityCode
            // is skipped.
            var denominatorHFEmodsevCode = qualifyingEncounters.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere))).ToList();
            if ((denominatorHFEnot40.Count() > 0) || (denominatorHFEmodsev.Count() > 0) || (denominatorHFEmodsevCode.Count() > 0))
            {
                result.SetDenominator(1);
                // The three lists are merged into denominatorHFEnot40 without a duplicate check,
                // so an encounter that passes two of the tests is listed twice.
                denominatorHFEnot40.AddRange(denominatorHFEmodsev);
                denominatorHFEnot40.AddRange(denominatorHFEmodsevCode);
                // The loop walks the merged list rather than qualifyingEncounters, so removing
                // items does not disturb the enumeration. Each Remove drops one equal entry, so
                // for an encounter listed twice the second call finds nothing left to remove.
                foreach (var x in denominatorHFEnot40)
                {
                    qualifyingEncounters.Remove(x);
                }
                // The merged list, duplicates included, becomes the encounter set that Numerator
                // and DenominatorException read.
                result.Encounters.Add(QualifyingCADEncounterModerateSevereLVSD, denominatorHFEnot40);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list that Denominator stored; that key is added only when some encounter
            // passed a denominator test.
            List<EncounterRef> modOrSevereLVSDEncounters = result.Encounters[QualifyingCADEncounterModerateSevereLVSD];
            // First route: a beta-blocker order that is not negated, falls in the LVSD therapy
            // value set and starts during one of the encounters.
            bool numeratorBetaBlockertherapyMedActive = modOrSevereLVSDEncounters.Any(msot => patient.MedicationsOrdered.Any(med => (!med.Negation && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && TemporalOps.StartsDuring(med, msot))));
            // Second route: an active beta-blocker medication in the same value set that passes
            // the OverlapsAfter test against an encounter. Either route alone sets the numerator.
            bool numeratorBetaBlockerTherapyMedsActive = modOrSevereLVSDEncounters.Any(msot => patient.MedicationsActive.Any(med => (med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && OverlapsAfterExtensions.OverlapsAfter(med, msot))));
            if (numeratorBetaBlockertherapyMedActive || numeratorBetaBlockerTherapyMedsActive)
            {
                result.SetNumerator(1);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            List<EncounterRef> modOrSevereLVSDEncounters = result.Encounters[QualifyingCADEncounterModerateSevereLVSD];
            // Any diagnosis from the arrhythmia, asthma, hypotension or bradycardia value sets
            // that overlaps one of the encounters is enough.
            var denominatorExceptionDiagnosis = modOrSevereLVSDEncounters.Any(enc => patient.Diagnosis.Any(d => TemporalOps.Overlaps(d, enc) && (d.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia) || d.ActivityCode.ValueSets.Contains(Diagnosis_Asthma) || d.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension) || d.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia))));

            // These flags start false and stay false when the matching exam is missing. That lets
            // the combined test stop at the && chain before any During call receives a null exam.
            bool denominatorExceptionPhysicalExamPerformed = false;
            bool heartRateInfoAfter = false;
            bool heartRateInfoPrior = false;
            // Latest heart-rate exam by EffectiveTime.Low across the whole record, not limited to
            // the encounters or the period; the encounter check comes later.
            var mostrecentHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);
            // The latest heart-rate exam that starts before mostrecentHeartRate starts. Two exams
            // with the same start time cannot be each other's prior.
            var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) && TemporalOps.StartsBeforeStart(pep, mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low, 0, false)).MostRecent(mr => mr.EffectiveTime.Low);

            // Each flag needs its exam to fall during an encounter and to carry a numeric reading
            // below 50: 48 passes, 50 does not.
            if (mostrecentHeartRate != null)
            {
                heartRateInfoAfter = modOrSevereLVSDEncounters.Any(msd => TemporalOps.During(mostrecentHeartRate, msd) && mostrecentHeartRate.Result != null && !mostrecentHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) && mostrecentHeartRate.Result.Value.ToDouble() < 50);
            }
            // The prior flag is checked on its own and may match a different encounter than the
            // latest exam did, which is why the combined test also asks for one shared encounter.
            if (mostrecentPriorHeartRate != null)
            {
                heartRateInfoPrior = modOrSevereLVSDEncounters.Any(msd => TemporalOps.During(mostrecentPriorHeartRate, msd) && mostrecentPriorHeartRate.Result != null && !mostrecentPriorHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) && mostrecentPriorHeartRate.Result.Value.ToDouble() < 50);
            }
            // Both the latest heart-rate exam and the one just before it must fall during the same
            // qualifying encounter and read under 50. One low reading alone does not make an
            // exception.
            denominatorExceptionPhysicalExamPerformed = heartRateInfoAfter && heartRateInfoPrior && modOrSevereLVSDEncounters.Any(msd => TemporalOps.During(mostrecentHeartRate, msd) && TemporalOps.During(mostrecentPriorHeartRate, msd));

            // An allergy or intolerance counts if it is in the beta-blocker ingredient value set
            // or carries the single substance code, and passes OverlapsAfter against an encounter.
            var denominatorExceptionAllergyIntolerance = modOrSevereLVSDEncounters.Any(msd => patient.AllergyIntolerance.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) || diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)));
            // Same time test applied to diagnoses, using the value sets for allergy and
            // intolerance to beta-blocker therapy.
            var denominatorExceptionAllergyIntoleranceDiagnosis = modOrSevereLVSDEncounters.Any(msd => patient.Diagnosis.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy) || diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy))));
            // This only counts a beta-blocker order marked as not done during the encounter. The
            // negation reason must be a system, patient or medical reason; an order with no
            // recorded reason does not count.
            var denominatorExceptionBetaBlockerTherapyMedsNotOrdered = modOrSevereLVSDEncounters.Any(msd => patient.MedicationsOrdered.Any(med => med.Negation && TemporalOps.StartsDuring(med, msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.NegationReason != null && med.NegationReason.ReasonCode != null && (med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) || med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) || med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));
            // Atrioventricular block alone does not decide the exception; the final condition also
            // checks the two pacer flags below.
            var denominatorExceptionAtrioventricularBlock = modOrSevereLVSDEncounters.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)));
            // A cardiac-pacer-in-situ diagnosis is tested with OverlapsAfter, while the next line
            // accepts a pacer procedure starting any time before the encounter ends.
            var denominatorExceptionCardiacPacer = modOrSevereLVSDEncounters.Any(msd => patient.Diagnosis.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));
            var denominatorExceptionProcedure = modOrSevereLVSDEncounters.Any(msd => patient.ProceduresPerformed.Any(diag => TemporalOps.StartsBeforeEnd(diag, msd, TemporalUnit.Minute, TemporalBound.Low, 0, false) && diag.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacPacer)));
            // Any one of the first five flags sets the exception. Atrioventricular block counts
            // only when neither pacer flag is set, so a block with a pacer procedure before the
            // encounter ends gives no exception through this branch.
            if (denominatorExceptionDiagnosis || denominatorExceptionPhysicalExamPerformed || denominatorExceptionAllergyIntolerance || denominatorExceptionAllergyIntoleranceDiagnosis || denominatorExceptionBetaBlockerTherapyMedsNotOrdered || (denominatorExceptionAtrioventricularBlock && !denominatorExceptionCardiacPacer && !denominatorExceptionProcedure))
            {
                // Only the exception flag is set here; the denominator and numerator flags are
                // left as the other hooks set them.
                result.SetDenominatorException(1);
            }
        }
    }
}
