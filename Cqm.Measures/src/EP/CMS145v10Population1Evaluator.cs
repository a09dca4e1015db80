/*
 * Evaluates one patient against the population, denominator, numerator and denominator-exception
 * criteria by matching the patient's encounters, diagnoses, procedures, studies, exams,
 * medications, allergies and devices against value-set identifiers and codes, with timing checks.
 * PatientPopulation selects qualifying encounters and stores them in result.Encounters under one
 * key. Denominator reads that list, picks the encounters with a low ejection fraction or a
 * dysfunction finding, removes them from it and stores them under a second key. Numerator and
 * DenominatorException both read the second key, so each step depends on the one before it having
 * run and matched. Each step sets its result flag to 1 only when its criteria hold.
 */
namespace Cqm.Measures.EP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Cqm.Models.Core;
    using Cqm.Models.Qrda;
    using Cqm.Measures;
    using Cqm.Measures.Utils;
    
    /// <summary>
    /// CMS145v10: Coronary Artery Disease (CAD): Beta-Blocker Therapy for Left Ventricular Systolic Dysfunction (LVEF &lt; 40%)
    /// </summary>
    public class CMS145v10Population1Evaluator : LogicEvaluator
    {
        #region Valuesets

        // ' Allergy to Beta Blocker Therapy
        // ' OID: 2.16.840.1.113883.3.526.3.1177
        private const string Diagnosis_AllergytoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1177";
        
        // ' Atrioventricular Block
        // ' OID: 2.16.840.1.113883.3.526.3.367
        private const string Diagnosis_AtrioventricularBlock = "2.16.840.1.113883.3.526.3.367";
        
        // ' Cardiac Pacer in Situ
        // ' OID: 2.16.840.1.113883.3.526.3.368
        private const string Diagnosis_CardiacPacerinSitu = "2.16.840.1.113883.3.526.3.368";
        
        // ' Cardiac Surgery
        // ' OID: 2.16.840.1.113883.3.526.3.371
        private const string ProcedurePerformed_CardiacSurgery = "2.16.840.1.113883.3.526.3.371";
        
        // ' Coronary Artery Disease No MI
        // ' OID: 2.16.840.1.113883.3.526.3.369
        private const string Diagnosis_CoronaryArteryDiseaseNoMI = "2.16.840.1.113883.3.526.3.369";
        
        // ' Intolerance to Beta Blocker Therapy
        // ' OID: 2.16.840.1.113883.3.526.3.1178
        private const string Diagnosis_IntolerancetoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1178";
        
        // ' Ejection Fraction
        // ' OID: 2.16.840.1.113883.3.526.3.1134
        private const string DiagnosticStudyPerformed_EjectionFraction = "2.16.840.1.113883.3.526.3.1134";
        
        // ' Moderate or Severe Left Ventricular Systolic Dysfunction
        // ' OID: 2.16.840.1.113883.3.526.3.1090
        private const string Diagnosis_ModerateorSevereLVSD = "2.16.840.1.113883.3.526.3.1090";
        
        // ' Myocardial Infarction
        // ' OID: 2.16.840.1.113883.3.526.3.403
        private const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
        
        // ' Office Visit
        // ' OID: 2.16.840.1.113883.3.464.1003.101.12.1001
        private const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        
        // ' Outpatient Consultation
        // ' OID: 2.16.840.1.113883.3.464.1003.101.12.1008
        private const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        
        // ' Patient Provider Interaction
        // ' OID: 2.16.840.1.113883.3.526.3.1012
        private const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";

        // ' Beta Blocker Therapy Ingredient
        // ' OID: 2.16.840.1.113883.3.526.3.1493
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";

        // ' Substance with beta adrenergic receptor antagonist mechanism of action
        private const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code = "373254001";

        // ' Cardiac Pacer
        // ' OID: 2.16.840.1.113883.3.526.3.1193
        private const string DeviceApplied_CardiacPacer = "2.16.840.1.113883.3.526.3.1193";

        // ' Arrhythmia
        // ' OID: 2.16.840.1.113883.3.526.3.366
        private const string Diagnosis_Arrhythmia = "2.16.840.1.113883.3.526.3.366";

        // ' Asthma
        // ' OID: 2.16.840.1.113883.3.526.3.362
        private const string Diagnosis_Asthma = "2.16.840.1.113883.3.526.3.362";

        // ' Bradycardia
        // ' OID: 2.16.840.1.113883.3.526.3.412
        private const string Diagnosis_Bradycardia = "2.16.840.1.113883.3.526.3.412";

        // ' Hypotension
        // ' OID: 2.16.840.1.113883.3.526.3.370
        private const string Diagnosis_Hypotension = "2.16.840.1.113883.3.526.3.370";

        // ' Left Ventricular Systolic Dysfunction
        private const string Diagnosis_LeftVentricularSystolicDysfunction_Code = "134401001";

        // ' Care Services in Long-Term Residential Facility
        // ' OID: 2.16.840.1.113883.3.464.1003.101.12.1014
        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";

        // ' Home Healthcare Services
        // ' OID: 2.16.840.1.113883.3.464.1003.101.12.1016
        private const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";

        // ' Nursing Facility Visit
        // ' OID: 2.16.840.1.113883.3.464.1003.101.12.1012
        private const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";

        // ' Beta Blocker Therapy
        // ' OID: 2.16.840.1.113883.3.526.3.1174
        private const string Medication_BetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1174";

        // ' Beta Blocker Therapy for LVSD
        // ' OID: 2.16.840.1.113883.3.526.3.1184
        private const string Medication_BetaBlockerTherapyforLVSD = "2.16.840.1.113883.3.526.3.1184";

        // ' Heart Rate
        // ' OID: 2.16.840.1.113883.3.526.3.1176
        private const string PhysicalExamPerformed_Heartrate = "2.16.840.1.113883.3.526.3.1176";

        // ' Patient Reason
        // ' OID: 2.16.840.1.113883.3.526.3.1008
        private const string PatientReason = "2.16.840.1.113883.3.526.3.1008";

        // ' System Reason
        // ' OID: 2.16.840.1.113883.3.526.3.1009
        private const string SystemReason = "2.16.840.1.113883.3.526.3.1009";

        // ' Medical Reason
        // ' OID: 2.16.840.1.113883.3.526.3.1007
        private const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";

        // ' Moderate or Severe
        // ' OID: 2.16.840.1.113883.3.526.3.1092
        private const string ModerateOrSevere = "2.16.840.1.113883.3.526.3.1092";

        /// <summary>
        /// Key under which PatientPopulation stores its matched encounters and from which
        /// Denominator reads and removes them.
        /// </summary>
        private const string QualifyingCADEncounters = "Qualifying CAD Encounter";

        /// <summary>
        /// Key under which Denominator stores the encounters with a low ejection fraction or
        /// dysfunction finding; Numerator and DenominatorException read only this list.
        /// </summary>
        private const string QualifyingCADEncounterModerateSevereLVSD = "Qualifying CAD Encounter and Moderate or Severe LVSD";

        #endregion

        #region Population Criteria

        public CMS145v10Population1Evaluator()
        {
            // Sets the inherited Name to the population label for this evaluator.
            this.Name = "Population1";
        }

        /// <summary>
        /// Counts and filters encounters in two separate passes: the count decides eligibility,
        /// while the filtered list decides which encounters are stored for later steps.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Compares the birth record with the low bound of the measurement period using an
            // 18-year offset; only the resulting boolean is kept.
            bool age18 = TemporalOps.StartsBeforeStart(patient.Birth, period, TemporalUnit.Year, TemporalBound.Low, 18, true);

            // Needs at least two encounters inside the period from any of these six encounter
            // value sets. For example, an office visit and a nursing facility visit give a count
            // of 2 and pass, while a single visit gives 1 and fails. Two encounters of the same
            // type also pass.
            bool qualifyingEncounter = patient.EncountersPerformed.Count(enc =>
                TemporalOps.During(enc, period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices))) >= 2;

            // ToList materializes the in-period encounters so the two filters and the Union below
            // enumerate one fixed list.
            var qualifyingEncounters =
                patient.EncountersPerformed.Where(enc => TemporalOps.During(enc, period) &&
                (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices))).ToList();

            // Keeps encounters overlapped by a coronary artery disease diagnosis; a single such
            // diagnosis is enough for an encounter to be kept.
            var qualifyingCAD = qualifyingEncounters.Where(ff => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_CoronaryArteryDiseaseNoMI) && TemporalOps.Overlaps(d, ff))).ToList();

            // Keeps encounters for which a cardiac surgery procedure starts before the encounter
            // ends, with a zero-minute offset.
            var qualifyingAMI = qualifyingEncounters.Where(ff => patient.ProceduresPerformed.Any(d => d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacSurgery) && TemporalOps.StartsBeforeEnd(d, ff, TemporalUnit.Minute, TemporalBound.Low, 0))).ToList();

            // All three conditions must hold. When both the CAD list and the surgery list are
            // empty, nothing is stored under QualifyingCADEncounters and the population flag stays
            // unset.
            if (age18 && qualifyingEncounter && (qualifyingCAD.Any() || qualifyingAMI.Any()))
            { 
                result.SetPatientPopulation(1);
                // Union drops encounters that appear in both lists, so each matched encounter is
                // stored once.
                result.Encounters.Add(QualifyingCADEncounters, qualifyingCAD.Union(qualifyingAMI).ToList());
            }
        }


        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list stored by PatientPopulation, so that step must have run and matched
            // first.
            var HFEncounters = result.Encounters[QualifyingCADEncounters];
            // A study counts only when it has a non-ST result whose value parses below 40. For
            // example, "35" qualifies, while "40" and an empty value do not. Any study that starts
            // before the encounter ends counts.
            var lowEj = HFEncounters.Where(hfe => patient.DiagnosticStudyPerformed.Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) && TemporalOps.StartsBeforeEnd(dsp, hfe, TemporalUnit.Minute, TemporalBound.Low, 0) && dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40)).ToList();
            // Keeps encounters for which a moderate or severe LVSD diagnosis starts before the
            // encounter ends.
            var ModSevEF = HFEncounters.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0))).ToList();
            // Matches the single LVSD code only when its severity is in the moderate-or-severe
            // value set; a diagnosis with no severity code is skipped.
            var HypertrophicCardiomyopathy = HFEncounters.Where(hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code && TemporalOps.StartsBeforeEnd(dia, hfe, TemporalUnit.Minute, TemporalBound.Low, 0) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere))).ToList();

            // Any one of the three lists being non-empty is enough to set the denominator.
            if (lowEj.Count > 0 || ModSevEF.Count > 0 || HypertrophicCardiomyopathy.Count > 0)
            {
                result.SetDenominator(1);
                // Concatenation keeps duplicates, so an encounter matched by two criteria appears
                // twice in lowEj.
                lowEj.AddRange(ModSevEF);
                lowEj.AddRange(HypertrophicCardiomyopathy);
                foreach(var enc in lowEj)
                {
                    // Removes each matched encounter from the list read under
                    // QualifyingCADEncounters. That list is left holding only encounters with none
                    // of the three findings.
                    HFEncounters.Remove(enc);
                }

                // Stores the merged list, duplicates included, as the encounters used by the
                // numerator and exception checks.
                result.Encounters.Add(QualifyingCADEncounterModerateSevereLVSD, lowEj);
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Depends on Denominator having run and stored this key.
            var lowEnc = result.Encounters[QualifyingCADEncounterModerateSevereLVSD];

            // Only non-negated orders count here; negated orders are tested in
            // DenominatorException instead.
            var medActive = lowEnc.Any(msot => patient.MedicationsOrdered.Any(med => !med.Negation && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && TemporalOps.StartsDuring(med, msot)));

            // An active medication counts when OverlapsAfter holds against any stored encounter;
            // no negation test applies to this source.
            var medActive2 = lowEnc.Any(msot => patient.MedicationsActive.Any(med => med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && OverlapsAfterExtensions.OverlapsAfter(med, msot)));

            // Either source alone sets the numerator.
            if (medActive || medActive2)
            {
                result.SetNumerator(1);
            }
        }

        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Holds the encounters stored by Denominator, not medications.
            var medstobeconsidered = result.Encounters[QualifyingCADEncounterModerateSevereLVSD];

            // True when a diagnosis from any of these four value sets overlaps a stored encounter,
            // so the match is not limited to asthma.
            var asthma = medstobeconsidered.Any(enc => patient.Diagnosis.Any(d =>
                TemporalOps.Overlaps(d, enc) &&
                (d.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_Asthma) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension) ||
                d.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia))));
            // These flags start false, so a missing heart rate reading leaves them false.
            bool lowRate = false;
            bool hrlow = false;
            bool nrlow = false;

            // Picks the latest heart rate exam by its start time across all of the patient's
            // records, not limited to the period or to stored encounters. The result is null when
            // no such exam exists.
            var mostrecentHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);
            // The reading before it: the latest exam among those that start before the latest one.
            var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) && TemporalOps.StartsBeforeStart(pep, mostrecentHeartRate)).MostRecent(mr => mr.EffectiveTime.Low);

            if (mostrecentHeartRate != null)
            {
                // hrlow needs the latest reading to fall within a stored encounter and to have a
                // non-ST value below 50, for example 48.
                hrlow = medstobeconsidered.Any(msd => TemporalOps.During(mostrecentHeartRate, msd) && mostrecentHeartRate.Result != null && !mostrecentHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) && mostrecentHeartRate.Result.Value.ToDouble() < 50);
            }
            if (mostrecentPriorHeartRate != null)
            {
                // Applies the same test to the prior reading; the two flags are then combined with
                // a same-encounter check.
                nrlow = medstobeconsidered.Any(msd => TemporalOps.During(mostrecentPriorHeartRate, msd) && mostrecentPriorHeartRate.Result != null && !mostrecentPriorHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) && mostrecentPriorHeartRate.Result.Value.ToDouble() < 50);
            }

            // Low heart rate needs both the latest reading and the reading just before it to fall
            // below 50 during the same qualifying encounter. For example, readings of 48 then 45
            // qualify, but 48 then 52 do not.
            lowRate = hrlow && nrlow && medstobeconsidered.Any(msd => TemporalOps.During(mostrecentHeartRate, msd) && TemporalOps.During(mostrecentPriorHeartRate, msd));

            // Any one of three sources is enough. These are a medication allergy or an
            // allergy/intolerance record matching the ingredient value set or the single code, or
            // a diagnosis of allergy or intolerance to the therapy. In each case the record must
            // satisfy OverlapsAfter against a stored encounter.
            var adverse =
                medstobeconsidered.Any(
                    msd =>
                        patient.MedicationAllergies.Any(
                            diag =>
                                OverlapsAfterExtensions.OverlapsAfter(diag, msd) &&
                                (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                                 diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code))) ||
                medstobeconsidered.Any(
                    msd =>
                        patient.AllergyIntolerance.Any(
                            diag =>
                                OverlapsAfterExtensions.OverlapsAfter(diag, msd) &&
                                (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                                 diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code))) ||
                medstobeconsidered.Any(
                    msd =>
                        patient.Diagnosis.Any(
                            diag =>
                                OverlapsAfterExtensions.OverlapsAfter(diag, msd) &&
                                (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy) ||
                                 diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy))));

            // A negated order needs a system, patient or medical reason to count. An order with
            // no recorded reason does not count.
            var medNeg =
                medstobeconsidered.Any(
                    msd =>
                        patient.MedicationsOrdered.Any(
                            med =>
                                med.Negation && TemporalOps.StartsDuring(med, msd) &&
                                med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) &&
                                med.NegationReason != null && med.NegationReason.ReasonCode != null &&
                                (med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) ||
                                 med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) ||
                                 med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));

            // Heart block counts only when no pacer in situ diagnosis overlaps the encounter and
            // no cardiac pacer device overlaps the same encounter.
            var pacer = medstobeconsidered.Any(msd => patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock))
                && !patient.Diagnosis.Any(diag => TemporalOps.Overlaps(diag, msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu))
                && !patient.DeviceApplied.Any(diag => OverlapsAfterExtensions.OverlapsAfter(diag, msd) && diag.ActivityCode.ValueSets.Contains(DeviceApplied_CardiacPacer)));

            // Any single flag is enough to set the denominator exception.
            if (asthma || lowRate || adverse || medNeg || pacer)
            {
                result.SetDenominatorException(1);
            }
        }

        #endregion
    }
}
