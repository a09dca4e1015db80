/*
 * Scores one population of a patient-level measure in four stages that pass state through the
 * LogicResult. PatientPopulation picks in-period eligible encounters tied to a CAD diagnosis or
 * earlier cardiac surgery and stores them under a string key. Denominator reads that same list,
 * removes encounters with low ejection fraction or moderate-or-severe LVSD evidence, and stores
 * those with an earlier MI diagnosis under a second key. Numerator and DenominatorException read
 * only that second list, so they depend on Denominator having run and added it.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using System.Collections.Generic;
using System.Linq;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Patient is 18 Years of Age or older
    /// </summary>
    public class CMS145v10Population2Evaluator : LogicEvaluator
    {
        /// <summary>
        /// Dotted identifiers are matched against an item's ActivityCode.ValueSets. Constants
        /// ending in _Code are instead compared with ActivityCode.Code directly, or with a severity
        /// code.
        /// </summary>
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient =
            "2.16.840.1.113883.3.526.3.1493";

        private const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code =
            "373254001";

        private const string DeviceApplied_CardiacPacer =
            "2.16.840.1.113883.3.526.3.1193";

        private const string Diagnosis_AllergytoBetaBlockerTherapy =
            "2.16.840.1.113883.3.526.3.1177";

        private const string Diagnosis_Arrhythmia =
            "2.16.840.1.113883.3.526.3.366";

        private const string Diagnosis_Asthma =
            "2.16.840.1.113883.3.526.3.362";

        private const string Diagnosis_AtrioventricularBlock =
            "2.16.840.1.113883.3.526.3.367";

        private const string Diagnosis_Bradycardia =
            "2.16.840.1.113883.3.526.3.412";

        private const string Diagnosis_CardiacPacerinSitu =
            "2.16.840.1.113883.3.526.3.368";

        private const string Diagnosis_CoronaryArteryDiseaseNoMI =
            "2.16.840.1.113883.3.526.3.369";

        private const string Diagnosis_Hypotension =
            "2.16.840.1.113883.3.526.3.370";

        private const string Diagnosis_IntolerancetoBetaBlockerTherapy =
            "2.16.840.1.113883.3.526.3.1178";

        private const string Diagnosis_LeftVentricularSystolicDysfunction_Code =
            "134401001";

        private const string Diagnosis_ModerateorSevereLVSD =
            "2.16.840.1.113883.3.526.3.1090";

        private const string Diagnosis_MyocardialInfarction =
            "2.16.840.1.113883.3.526.3.403";

        private const string DiagnosticStudyPerformed_EjectionFraction =
            "2.16.840.1.113883.3.526.3.1134";

        private const string EncounterPerformed_CareServicesinLongTermResidentialFacility =
            "2.16.840.1.113883.3.464.1003.101.12.1014";

        private const string EncounterPerformed_HomeHealthcareServices =
            "2.16.840.1.113883.3.464.1003.101.12.1016";

        private const string EncounterPerformed_NursingFacilityVisit =
            "2.16.840.1.113883.3.464.1003.101.12.1012";

        private const string EncounterPerformed_OfficeVisit =
            "2.16.840.1.113883.3.464.1003.101.12.1001";

        private const string EncounterPerformed_OutpatientConsultation =
            "2.16.840.1.113883.3.464.1003.101.12.1008";

        private const string EncounterPerformed_PatientProviderInteraction =
            "2.16.840.1.113883.3.526.3.1012";

        private const string Medication_BetaBlockerTherapy =
            "2.16.840.1.113883.3.526.3.1174";

        private const string Medication_BetaBlockerTherapyforLVSD =
            "2.16.840.1.113883.3.526.3.1184";

        private const string PhysicalExamPerformed_Heartrate =
            "2.16.840.1.113883.3.526.3.1176";

        private const string ProcedurePerformed_CardiacSurgery =
            "2.16.840.1.113883.3.526.3.371";

        private const string PatientReason =
            "2.16.840.1.113883.3.526.3.1008";

        private const string SystemReason =
            "2.16.840.1.113883.3.526.3.1009";

        private const string MedicalReason =
            "2.16.840.1.113883.3.526.3.1007";

        private const string ModerateOrSevere =
            "2.16.840.1.113883.3.526.3.1092";

        /// <summary>
        /// These three strings are keys into result.Encounters; one stage writes a key and a later
        /// stage reads it, so the key strings must stay in step.
        /// </summary>
        private const string QualifyingCADEncounters =
            "Qualifying CAD Encounter";

        private const string QualifyingCADEncounterPriorMI =
            "Qualifying CAD Encounter Prior MI";

        private const string QualifyingCADEncounterModerateSevereLVSD =
            "Qualifying CAD Encounter and Moderate or Severe LVSD";

        public CMS145v10Population2Evaluator()
        {
            // Population label set for this logic step.
            Name = "Population2";
        }

        //Patient is 18 or older and has at least 2 Eligible Visits during the Measurement Period and
        //at least 1 Qualifying encounter during the Measurement Period with a diagnosis of CAD or PCI
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Age test against the measurement period, using an 18-year offset on the birth time.
            var pop1 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);
            // Counts in-period encounters from six encounter value sets; at least two are needed,
            // and duplicates are not merged.
            var pop3 = patient.EncountersPerformed.Where(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices))).Count() >= 2;

            // Candidate encounters use five of the six sets from the count above; encounters only
            // in the PatientProviderInteraction set count toward the two visits but cannot be
            // qualifying encounters.
            var eligibleEncounters = patient.EncountersPerformed.Where(enc => enc.During(period) && (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit))).ToList();

            // An encounter qualifies by diagnosis when any CAD-without-MI diagnosis overlaps it in
            // time.
            var diagnosedEncounters = eligibleEncounters.Where(ff => patient.Diagnosis.Any(d =>
                d.ActivityCode.ValueSets.Contains(Diagnosis_CoronaryArteryDiseaseNoMI) && d.Overlaps(ff))).ToList();
            // An encounter also qualifies when any cardiac surgery starts before the encounter
            // ends, with no lower limit; surgery from years earlier still counts.
            var proceduredEncounters = eligibleEncounters.Where(ff => patient.ProceduresPerformed.Any(d =>
                d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacSurgery) && d.StartsBeforeEnd(ff, TemporalUnit.Minute, TemporalBound.Low, 0, false))).ToList();

            // Both the age and visit-count tests must pass before any qualifying encounter is
            // looked at.
            if (pop1 && pop3)
            {
                if (diagnosedEncounters.Any() || proceduredEncounters.Any())
                {
                    result.SetPatientPopulation(1);
                    // Union merges both lists and drops any encounter found by both checks, as
                    // judged by EncounterRef equality.
                    result.Encounters.Add(QualifyingCADEncounters, diagnosedEncounters.Union(proceduredEncounters).ToList());
                }
            }
        }

        //Patient has a QCR during the measurement period and had an MI prior to the start of the qualifying CAD encounter
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Because List is a reference type, removals below change the list stored under this
            // key in result.Encounters as well.
            var qualifyingEncounters = result.Encounters[QualifyingCADEncounters];
            // ToList takes a snapshot first, so Remove can run inside the loop without changing
            // the sequence being enumerated. Any one of three tests removes an encounter: a
            // numeric ejection fraction study starting before the encounter ends, a
            // moderate-or-severe LVSD diagnosis, or an LVSD code whose severity is in the
            // moderate-or-severe set. For example, an ejection fraction value "35" removes the
            // encounter, while "40" or a string-typed result does not.
            foreach (var encounter in qualifyingEncounters.Where(hfe =>
                patient.DiagnosticStudyPerformed.Any(dsp =>
                    dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) && dsp.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value)
                        && dsp.Result.Value.ToDouble() < 40) ||
                    patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                    (patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code && dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere)))).ToList())
            {
                qualifyingEncounters.Remove(encounter);
            }
            // Of the remaining encounters, keeps those with an MI diagnosis that starts before the
            // encounter's start, checked with a three-year, high-bound offset.
            var priorMIencounters = qualifyingEncounters.Where(enc => patient.Diagnosis.Any(d =>
                d.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.High, 3, true) &&
                d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction))).ToList();
            // The prior-MI key is added only when at least one encounter matched, so later stages
            // find it only for patients in the denominator.
            if (priorMIencounters.Count > 0)
            {
                result.SetDenominator(1);
                result.Encounters.Add(QualifyingCADEncounterPriorMI, priorMIencounters);
            }
        }

        //At least one qualifying encounter with a beta-blocker ordered during it or active overlapping it
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Reads the list that Denominator stored.
            List<EncounterRef> priorMIencounters = result.Encounters[QualifyingCADEncounterPriorMI];
            // A non-negated beta-blocker order counts only if it starts during one of the prior-MI
            // encounters.
            var pop1particel1 =
                priorMIencounters.Any(msot =>
                    patient.MedicationsOrdered.Any(med => med.Negation == false && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) &&
                                                          med.StartsDuring(msot)));
            // An active beta-blocker counts when it OverlapsAfter one of the encounters; either
            // test alone is enough for the numerator.
            var pop1particel2 =
                priorMIencounters.Any(msot =>
                    patient.MedicationsActive.Any(med => med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) && med.OverlapsAfter(msot)));
            if (pop1particel1 || pop1particel2)
            {
                result.SetNumerator(1);
            }
        }

        /// <summary>
        /// Sets the denominator exception when any one of six independent tests matches any
        /// prior-MI encounter stored by Denominator.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var mostrecent = result.Encounters[QualifyingCADEncounterPriorMI];
            // First test: any diagnosis overlapping an encounter is in the arrhythmia, asthma,
            // hypotension or bradycardia set.
            var diagnosis = mostrecent.Any(enc => patient.Diagnosis.Any(d => d.Overlaps(enc) && (d.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia) || d.ActivityCode.ValueSets.Contains(Diagnosis_Asthma) || d.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension) || d.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia))));

            var pop2ElementBpart1 = false;
            var pop2ElementBpart2 = false;
            var pop2ElementBpart3 = false;
            // The latest heart-rate exam is chosen by EffectiveTime.Low, and the prior one is the
            // latest exam that starts before it; both can be null when the patient has too few
            // readings.
            var mostrecentHeartRate =
                patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);
            var mostrecentPriorHeartRate =
                patient.PhysicalExamsPerformed
                    .Where(
                        pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) &&
                               pep.StartsBeforeStart(mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low, 0, false))
                    .MostRecent(mr => mr.EffectiveTime.Low);

            // Both null checks guard the result tests. Bpart2 is later true only if both flags are
            // true, and because && short-circuits, the During calls in that expression run only
            // after both readings were found non-null. For example, readings of 48 and then 45
            // inside the same encounter set the exception, while 48 and 52 do not.
            if (mostrecentHeartRate != null)
            {
                pop2ElementBpart1 =
                    mostrecent.Any(
                        msd => mostrecentHeartRate.During(msd) && mostrecentHeartRate.Result != null 
	                        && !mostrecentHeartRate.Result.IsTypeST
	                        && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) 
                            && (mostrecentHeartRate.Result.Value.ToDouble() < 50));
            }
            if (mostrecentPriorHeartRate != null)
            {
                pop2ElementBpart3 =
                    mostrecent.Any(
                        msd =>
                        mostrecentPriorHeartRate.During(msd) && mostrecentPriorHeartRate.Result != null 
	                        && !mostrecentPriorHeartRate.Result.IsTypeST && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) 
                            && (mostrecentPriorHeartRate.Result.Value.ToDouble() < 50));
            }
            // The heart-rate exception needs both the latest and the prior reading below 50 during
            // the same qualifying encounter; one low reading is not enough.
            pop2ElementBpart2 = pop2ElementBpart1 && pop2ElementBpart3 && mostrecent.Any(msd => mostrecentHeartRate.During(msd) && mostrecentPriorHeartRate.During(msd));

            // Checks both allergy lists in the same way: an entry that OverlapsAfter an encounter
            // matches by the ingredient value set or by the single substance code.
            var pop2particel3 =
                mostrecent.Any(
                    msd =>
                    patient.MedicationAllergies.Any(
                        diag =>
                        diag.OverlapsAfter(msd) &&
                        (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                        diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)))
                ||
                mostrecent.Any(
                    msd =>
                    patient.AllergyIntolerance.Any(
                        diag =>
                        diag.OverlapsAfter(msd) &&
                        (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                         diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)));

            // Allergy or intolerance diagnoses to beta-blocker therapy that OverlapsAfter an
            // encounter.
            var pop2particel4_1 =
                mostrecent.Any(
                    msd => patient.Diagnosis.Any(diag => diag.OverlapsAfter(msd) && (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy) || diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy))));
            // A negated beta-blocker order starting during an encounter counts only with a
            // non-null reason code in the system, patient or medical reason set. The null checks
            // make orders with no reason fail the test instead of throwing an exception.
            var pop2particel4_2 =
                mostrecent.Any(msd => patient.MedicationsOrdered.Any(med => med.Negation && med.StartsDuring(msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) && med.NegationReason != null && med.NegationReason.ReasonCode != null && (med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) || med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) || med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));

            // AV block counts only when no cardiac pacer in situ diagnosis or cardiac pacer
            // device overlaps the encounter.
            var pop2particel5 =
                mostrecent.Any(
                    msd =>
                    patient.Diagnosis.Any(diag => diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock))
                    &&
                    !patient.Diagnosis.Any(diag => diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu))
                    &&
                    !patient.DeviceApplied.Any(diag => diag.OverlapsAfter(msd) && diag.ActivityCode.ValueSets.Contains(DeviceApplied_CardiacPacer)));

            // Any single true flag sets the exception; none of them affects the numerator result.
            if (diagnosis || pop2ElementBpart2 || pop2particel3 || pop2particel4_1 || pop2particel4_2 || pop2particel5)
            {
                result.SetDenominatorException(1);
            }
        }
    }
}
