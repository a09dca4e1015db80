/*
 * Evaluates one population of a patient-based proportion measure covering coronary artery disease,
 * moderate or severe left ventricular systolic dysfunction (LVSD) and beta-blocker therapy. The
 * stages pass encounter lists through result.Encounters under string keys. PatientPopulation
 * stores the CAD encounters. Denominator reads them and stores the LVSD subset, which Numerator
 * and DenominatorException both read. The stages must therefore run in that order on the same
 * LogicResult. Codes are matched by value-set membership, except the constants ending in _Code,
 * which are compared with ActivityCode.Code directly.
 */
using System.Linq;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EP
{
    public class CMS145v12Population1Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Value-set identifiers and single codes used by every stage; each name pairs the data
        /// category with the concept it selects.
        /// </summary>
        const string AllergyIntolerance_BetaBlockerTherapyIngredient =  "2.16.840.1.113883.3.526.3.1493";
        const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code =  "373254001";
        const string Diagnosis_AllergytoBetaBlockerTherapy =  "2.16.840.1.113883.3.526.3.1177";
        const string Diagnosis_Arrhythmia =  "2.16.840.1.113883.3.526.3.366";
        const string Diagnosis_Asthma =  "2.16.840.1.113883.3.526.3.362";
        const string Diagnosis_AtrioventricularBlock =  "2.16.840.1.113883.3.526.3.367";
        const string Diagnosis_Bradycardia =  "2.16.840.1.113883.3.526.3.412";
        const string Diagnosis_CardiacPacerinSitu =  "2.16.840.1.113883.3.526.3.368";
        const string Diagnosis_CoronaryArteryDiseaseNoMI =  "2.16.840.1.113883.3.526.3.369";
        const string Diagnosis_Hypotension =  "2.16.840.1.113883.3.526.3.370";
        const string Diagnosis_IntolerancetoBetaBlockerTherapy =  "2.16.840.1.113883.3.526.3.1178";
        const string Diagnosis_LeftVentricularSystolicDysfunction_Code =  "134401001";
        const string Diagnosis_ModerateorSevereLVSD =  "2.16.840.1.113883.3.526.3.1090";
        const string Diagnosis_MyocardialInfarction =  "2.16.840.1.113883.3.526.3.403";
        const string DiagnosticStudyPerformed_EjectionFraction =  "2.16.840.1.113883.3.526.3.1134";
        const string EncounterPerformed_CareServicesinLongTermResidentialFacility =  "2.16.840.1.113883.3.464.1003.101.12.1014";
        const string EncounterPerformed_HomeHealthcareServices =  "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_NursingFacilityVisit =  "2.16.840.1.113883.3.464.1003.101.12.1012";
        const string EncounterPerformed_OfficeVisit =  "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_OutpatientConsultation =  "2.16.840.1.113883.3.464.1003.101.12.1008";
        const string EncounterPerformed_PatientProviderInteraction =  "2.16.840.1.113883.3.526.3.1012";
        const string Medication_BetaBlockerTherapy =  "2.16.840.1.113883.3.526.3.1174";
        const string Medication_BetaBlockerTherapyforLVSD =  "2.16.840.1.113883.3.526.3.1184";
        const string PhysicalExamPerformed_Heartrate =  "2.16.840.1.113883.3.526.3.1176";
        const string ProcedurePerformed_CardiacSurgery =  "2.16.840.1.113883.3.526.3.371";
        const string ProcedurePerformed_CardiacPacer =  "2.16.840.1.113762.1.4.1178.53";
        const string PatientReason =  "2.16.840.1.113883.3.526.3.1008";
        const string SystemReason =  "2.16.840.1.113883.3.526.3.1009";
        const string MedicalReason =  "2.16.840.1.113883.3.526.3.1007";
        const string ModerateOrSevere =  "2.16.840.1.113883.3.526.3.1092";
        /// <summary>
        /// Keys under which encounter lists are handed from one stage to the next in
        /// result.Encounters.
        /// </summary>
        const string QualifyingCADEncounters = "Qualifying CAD Encounter";
        const string QualifyingCADEncounterModerateSevereLVSD = "Qualifying CAD Encounter and Moderate or Severe LVSD";

        public CMS145v12Population1Evaluator() 
        {
            Name = "Population1";
        }
        /// <summary>
        /// Puts the patient in the initial population when the age test and the two-encounter test
        /// pass and at least one qualifying encounter ties to CAD, then stores those encounters for
        /// Denominator.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                // Compares the birth with the start of the measurement period using an 18-year
                // offset; the bool argument is passed to StartsBeforeStart as given.
                var patientOlderThanAge18 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
                // Only a count above one passes, so one encounter in the period is not enough.
                // This count draws on six encounter value sets, including patient-provider
                // interaction.
                var twoqualifyingEncounters = patient.EncountersPerformed.Count(encounter => encounter.During(period) && (encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices)))>1;

                // The list kept for later stages draws on five value sets; patient-provider
                // interaction counts toward the two-encounter test but is not listed here.
                var qualifyingEncounters = patient.EncountersPerformed
                .Where(encounter => encounter.During(period) && (encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||encounter.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit)))
                .ToList();

                // Keeps encounters overlapped by any CAD diagnosis; the diagnosis may begin before
                // or outside the period as long as it overlaps the encounter.
                var coronaryArteryDiseaseQualifyingEncounters = qualifyingEncounters
                .Where(ff => (patient.Diagnosis.Any(d =>
                                d.ActivityCode.ValueSets.Contains(Diagnosis_CoronaryArteryDiseaseNoMI) && d.Overlaps(ff))))
                .ToList();
                // Keeps encounters for which a cardiac surgery starts before the encounter ends,
                // so earlier surgeries also count.
                var cadProcedurePeformedQualifyingEncounters = qualifyingEncounters
                .Where(ff => (patient.ProceduresPerformed.Any(d =>
                                d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacSurgery) && d.StartsBeforeEnd(ff))))
                .ToList();

                if (patientOlderThanAge18 && twoqualifyingEncounters)
                {
                    if (coronaryArteryDiseaseQualifyingEncounters.Any() || cadProcedurePeformedQualifyingEncounters.Any())
                    {
                        result.SetPatientPopulation(1);
                        // Union merges the two lists, so an encounter found by both the diagnosis
                        // test and the surgery test is stored once.
                        result.Encounters.Add(QualifyingCADEncounters, coronaryArteryDiseaseQualifyingEncounters.Union(cadProcedurePeformedQualifyingEncounters).ToList());
                    }
                }
        }

        /// <summary>
        /// Reads the CAD encounters stored by PatientPopulation and keeps those with LVSD evidence,
        /// by any of three routes, starting before the encounter ends.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                var qualifingCADEncounters = result.Encounters[QualifyingCADEncounters];
                // Ejection fraction route: the study result must exist, must not be of string type
                // and must parse below 40, so 35 qualifies while 40 and an empty value do not.
                var heartFailureWithDiagnosticStudyPerformedQualifyingEncounters = qualifingCADEncounters.Where(
                    hfe => patient.DiagnosticStudyPerformed.Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) && dsp.StartsBeforeEnd(hfe)
                    && dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40))
                    .ToList();

                // Diagnosis route: any diagnosis in the moderate or severe LVSD value set.
                var moderateOrSevereLVSDQualifyingEncounters = qualifingCADEncounters.Where(
                    hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && dia.StartsBeforeEnd(hfe)))
                                       .ToList();

                // Coded route: the single LVSD code counts only with a severity code in the
                // moderate-or-severe value set; a null severity is rejected before it is read.
                var severeLeftVentricularSystolicDysfunctionEncounters = qualifingCADEncounters.Where(
                    hfe => patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code && dia.StartsBeforeEnd(hfe) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere)))
                                       .ToList();

                if (heartFailureWithDiagnosticStudyPerformedQualifyingEncounters.Count > 0 ||
                    moderateOrSevereLVSDQualifyingEncounters.Count > 0 || severeLeftVentricularSystolicDysfunctionEncounters.Count > 0)
                {
                    result.SetDenominator(1);
                    // The three lists are joined without removing duplicates, so an encounter
                    // matched by several routes appears more than once in the stored list.
                    heartFailureWithDiagnosticStudyPerformedQualifyingEncounters.AddRange(moderateOrSevereLVSDQualifyingEncounters);
                    heartFailureWithDiagnosticStudyPerformedQualifyingEncounters.AddRange(severeLeftVentricularSystolicDysfunctionEncounters);
                    // Each LVSD encounter is removed from the list fetched under the CAD key.
                    foreach (var n in heartFailureWithDiagnosticStudyPerformedQualifyingEncounters)
                    {
                        qualifingCADEncounters.Remove(n);
                    }
                    // Stored only when the denominator is met; Numerator and DenominatorException
                    // both read this key.
                    result.Encounters.Add(QualifyingCADEncounterModerateSevereLVSD, heartFailureWithDiagnosticStudyPerformedQualifyingEncounters);
                }
        }

        /// <summary>
        /// Meets the numerator when any LVSD encounter has a non-negated beta-blocker order
        /// starting during it, or an active beta-blocker medication that overlaps after it.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                var qualifingCADLVSD = result.Encounters[QualifyingCADEncounterModerateSevereLVSD];
                var hasEncounterMedication = qualifingCADLVSD.Any(
                   enc => patient.MedicationsOrdered.Any(med => !med.Negation && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.StartsDuring(enc)));
                var hasActiveMedication = qualifingCADLVSD.Any(
                    enc => patient.MedicationsActive.Any(med => med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD)
                    && med.OverlapsAfter(enc)));
                // Either route alone is enough; the numerator is set to 1 and nothing else is
                // recorded.
                if (hasEncounterMedication || hasActiveMedication)
                {
                    result.SetNumerator(1);
                }
        }

        /// <summary>
        /// Sets the exception when any listed reason applies to at least one LVSD encounter; every
        /// test goes through that encounter list.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
                var qualifingCADLVSD = result.Encounters[QualifyingCADEncounterModerateSevereLVSD];
                // Medical exception: arrhythmia, asthma, hypotension or bradycardia overlapping an
                // LVSD encounter.
                var qualifyingMedicalException =
                qualifingCADLVSD.Any(enc => patient.Diagnosis.Any(d => d.Overlaps(enc) && (
                d.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia) || d.ActivityCode.ValueSets.Contains(Diagnosis_Asthma)
                || d.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension) || d.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia))));
                var qualifyingHeartRateException = false;
                var latestQualifyingHeartRateException = false;
                var earliereQualifyingHeartRateException = false;
                // Latest heart-rate exam by EffectiveTime.Low across the whole record, not limited
                // to the period.
                var heartRateMostRecent = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);
                // The reading before it is the latest exam that starts before the latest one, so
                // together they are the last two readings.
                var heartRateMostRecentBefore = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) && pep.StartsBeforeStart(heartRateMostRecent)).MostRecent(mr => mr.EffectiveTime.Low);

                // Each flag needs a non-null, non-string result below 50 during an LVSD encounter;
                // for example 48 counts and 52 does not.
                if (heartRateMostRecent != null)
                {
                    latestQualifyingHeartRateException = qualifingCADLVSD.Any(msd => heartRateMostRecent.During(msd) && heartRateMostRecent.Result != null && !heartRateMostRecent.Result.IsTypeST
                    && !string.IsNullOrEmpty(heartRateMostRecent.Result.Value) && heartRateMostRecent.Result.Value.ToDouble() < 50);
                }
                if (heartRateMostRecentBefore != null )
                {
                    earliereQualifyingHeartRateException = qualifingCADLVSD.Any(msd => heartRateMostRecentBefore.During(msd) && heartRateMostRecentBefore.Result != null && !heartRateMostRecentBefore.Result.IsTypeST
                    && !string.IsNullOrEmpty(heartRateMostRecentBefore.Result.Value) && heartRateMostRecentBefore.Result.Value.ToDouble() < 50);
                }
                // Low heart rate is an exception only when both of the last two readings are below
                // 50 during the same encounter. A single low reading is not enough.
                qualifyingHeartRateException = latestQualifyingHeartRateException && earliereQualifyingHeartRateException && qualifingCADLVSD.Any(msd => heartRateMostRecent.During(msd) && heartRateMostRecentBefore.During(msd));
                // Allergy or intolerance route: an entry in the beta-blocker ingredient value set,
                // or the single substance code, that overlaps after an LVSD encounter.
                var intoleranceOrAdverseEvenInteractionWithBetablocker =
                qualifingCADLVSD.Any(enc => patient.AllergyIntolerance.Any(diag => (diag.OverlapsAfter(enc) &&
                (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code))));

                // Same pattern for diagnoses coded as allergy or intolerance to beta-blocker
                // therapy.
                var diagnosisIntolerance =
                qualifingCADLVSD.Any(enc => patient.Diagnosis.Any(diag => (diag.OverlapsAfter(enc) &&
                (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy) ||
                diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy)))));

                // A negated order needs a system, patient or medical reason. NegationReason is
                // checked for null before it is read.
                var medicationNotOrdered =
                qualifingCADLVSD.Any(enc => patient.MedicationsOrdered.Any(med => med.Negation && med.StartsDuring(enc) &&
                med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapyforLVSD) && med.NegationReason != null && med.NegationReason.ReasonCode != null && (
                med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) ||
                med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) ||
                med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));

                // Atrioventricular block is checked here, but it only counts together with the two
                // pacer tests below.
                var qualifyingAtrioventricularBlockExceptions = qualifingCADLVSD.Any(enc => patient.Diagnosis.Any(diag => diag.Overlaps(enc) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)));

                // A cardiac pacer diagnosis overlapping after the encounter cancels the block
                // exception.
                var qualifyingPacerException = qualifingCADLVSD.Any(enc => patient.Diagnosis.Any(diag => diag.OverlapsAfter(enc) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));

                // A cardiac pacer procedure starting before the encounter ends also cancels the
                // block exception.
                var procedureException = qualifingCADLVSD.Any(enc => patient.ProceduresPerformed.Any(diag => diag.StartsBeforeEnd(enc) && diag.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacPacer)));
                // Any single reason sets the exception, except AV block, which applies only when
                // neither pacer test matched.
                if (qualifyingMedicalException || qualifyingHeartRateException || intoleranceOrAdverseEvenInteractionWithBetablocker ||
                diagnosisIntolerance || medicationNotOrdered ||
                (qualifyingAtrioventricularBlockExceptions && !qualifyingPacerException && !procedureException))
                {
                    result.SetDenominatorException(1);
                }
        }
    }
}
