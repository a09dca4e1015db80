/*
 * Decides whether a patient record meets one population of a quality measure. It tests coded
 * clinical events against value set identifiers and against their timing relative to the
 * measurement period and to encounters. PatientPopulation stores the qualifying encounters in
 * result.Encounters under a named key. Denominator reads that list, removes encounters linked to a
 * low ejection fraction or to moderate or severe LVSD, and stores the remaining encounters that
 * have a prior myocardial infarction under a second key. Numerator and DenominatorException both
 * read that second list, so the stages must run in that order.
 */
using Cqm.Models.Core;
using Cqm.Measures.Utils;
using Cqm.Models.Qrda;
using System.Linq;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Overrides the LogicEvaluator stages and keeps no instance state of its own. Data passes
    /// between stages only through result.Encounters, and each stage reports by setting a flag on
    /// the shared LogicResult.
    /// </summary>
    public class CMS145v11Population2Evaluator : LogicEvaluator
    {
        
        #region Define ValueSet Constants
        
        /// <summary>
        /// Value set identifiers, matched against an element's ActivityCode.ValueSets collection.
        /// Constants ending in _Code are compared with a single ActivityCode.Code instead.
        /// </summary>
        const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";
        /// <summary>
        /// Used in the allergy exception as a direct code match, as an alternative to the beta
        /// blocker ingredient value set.
        /// </summary>
        const string AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code = "373254001";
        const string Diagnosis_AllergytoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1177";
        const string Diagnosis_Arrhythmia = "2.16.840.1.113883.3.526.3.366";
        const string Diagnosis_Asthma = "2.16.840.1.113883.3.526.3.362";
        const string Diagnosis_AtrioventricularBlock = "2.16.840.1.113883.3.526.3.367";
        const string Diagnosis_Bradycardia = "2.16.840.1.113883.3.526.3.412";
        const string Diagnosis_CardiacPacerinSitu = "2.16.840.1.113883.3.526.3.368";
        const string Diagnosis_CoronaryArteryDiseaseNoMI = "2.16.840.1.113883.3.526.3.369";
        const string Diagnosis_Hypotension = "2.16.840.1.113883.3.526.3.370";
        const string Diagnosis_IntolerancetoBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1178";
        /// <summary>
        /// Matched as a single code in Denominator, and it counts only when the diagnosis also
        /// carries a SeverityCode in the ModerateOrSevere set.
        /// </summary>
        const string Diagnosis_LeftVentricularSystolicDysfunction_Code = "134401001";
        const string Diagnosis_ModerateorSevereLVSD = "2.16.840.1.113883.3.526.3.1090";
        const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
        const string DiagnosticStudyPerformed_EjectionFraction = "2.16.840.1.113883.3.526.3.1134";
        const string EncounterPerformed_CareServicesinLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
        const string Medication_BetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1174";
        const string Medication_BetaBlockerTherapyforLVSD = "2.16.840.1.113883.3.526.3.1184";
        const string PhysicalExamPerformed_Heartrate = "2.16.840.1.113883.3.526.3.1176";
        const string ProcedurePerformed_CardiacSurgery = "2.16.840.1.113883.3.526.3.371";
        const string ProcedurePerformed_CardiacPacer = "2.16.840.1.113762.1.4.1178.53";
        /// <summary>
        /// The three reason value sets accept a negated beta blocker order as an exception in
        /// DenominatorException.
        /// </summary>
        const string PatientReason = "2.16.840.1.113883.3.526.3.1008";
        const string SystemReason = "2.16.840.1.113883.3.526.3.1009";
        const string MedicalReason = "2.16.840.1.113883.3.526.3.1007";
        /// <summary>
        /// Checked only against a diagnosis SeverityCode, never against an ActivityCode.
        /// </summary>
        const string ModerateOrSevere = "2.16.840.1.113883.3.526.3.1092";
        
        #endregion
        
        #region Define Data Element Constants
        
        /// <summary>
        /// Keys into result.Encounters that carry encounter lists between stages. Denominator
        /// indexes the first key, which PatientPopulation adds. Numerator and DenominatorException
        /// index the second key, which Denominator adds.
        /// </summary>
        const string QualifyingCADEncounters = "Qualifying CAD Encounter";
        const string QualifyingCADEncounterPriorMI = "Qualifying CAD Encounter Prior MI";
        const string QualifyingCADEncounterModerateSevereLVSD = "Qualifying CAD Encounter and Moderate or Severe LVSD";
        
        #endregion

        public CMS145v11Population2Evaluator()
        {
            // Name is the inherited label that identifies this evaluator's population.
            this.Name = "Population2";
        }

        /// <summary>
        /// Marks the patient as in the population and records the qualifying encounters. It records
        /// them only when the age and visit-count test passes and at least one encounter has a CAD
        /// diagnosis or a prior cardiac surgery.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // The birth test compares the birth start with the period start using an 18-year
            // offset. The encounter test needs at least two encounters during the period from any
            // of six value sets. For example, one office visit plus one home healthcare visit
            // passes, but a single visit fails whatever the diagnoses.
            var ipp = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true) &&
                patient.EncountersPerformed.Count(enc => enc.During(period) && 
                    (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices))) >= 2;

            // Unlike the count above, this list leaves out PatientProviderInteraction. Such
            // encounters help reach the two-visit threshold but never become qualifying
            // encounters.
            var EncounterMatchingTheseConditions = patient.EncountersPerformed
                .Where(enc => enc.During(period) &&
                    (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                    enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit)))
                .ToList();

            // Keeps the encounters that a CAD-without-MI diagnosis overlaps in time.
            var QualifyingCADEncountersInpatientEncounter = EncounterMatchingTheseConditions
                .Where(ff => patient.Diagnosis.Any(d =>
                    d.ActivityCode.ValueSets.Contains(Diagnosis_CoronaryArteryDiseaseNoMI) &&
                    d.Overlaps(ff))).ToList();
            // Keeps the encounters that have a cardiac surgery starting before the encounter ends,
            // with a zero-minute offset.
            var QualifyingCADEncountersInpatientEncounterCardiacSurgery = EncounterMatchingTheseConditions
                .Where(ff => patient.ProceduresPerformed.Any(d =>
                    d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacSurgery) &&
                    d.StartsBeforeEnd(ff, TemporalUnit.Minute, TemporalBound.Low, 0, false))).ToList();
            if (ipp && (QualifyingCADEncountersInpatientEncounter.Any() || QualifyingCADEncountersInpatientEncounterCardiacSurgery.Any()))
            {
                result.SetPatientPopulation();
                // Union removes repeats by default equality, so an encounter matching both the
                // diagnosis and the surgery condition is listed once.
                result.Encounters.Add(QualifyingCADEncounters, QualifyingCADEncountersInpatientEncounter.Union(QualifyingCADEncountersInpatientEncounterCardiacSurgery).ToList());
            }
        }

        /// <summary>
        /// Narrows the stored qualifying encounters and sets the denominator when any remaining
        /// encounter has a prior myocardial infarction diagnosis.
        /// </summary>
        public override void Denominator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Removals below are made on the list this lookup returns.
            var QualifyingCADEncounters1 = result.Encounters[QualifyingCADEncounters];
            // Selects the encounters to drop. These are encounters preceded by an ejection
            // fraction study with a numeric result under 40, or by a moderate or severe LVSD
            // diagnosis, or by an LVSD code carrying a moderate or severe severity. A result of 35
            // matches, while 40 does not. Null or empty results, and results flagged IsTypeST,
            // never match.
            var QualifyingCADEncounterswithoutEF = result.Encounters[QualifyingCADEncounters]
                .Where(hfe => patient
                .DiagnosticStudyPerformed
                .Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) &&
                    dsp.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low) &&
                    dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) &&
                    dsp.Result.Value.ToDouble() < 40) ||
                    patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) &&
                    dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low)) ||
                    patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code &&
                    dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low) &&
                    dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere)))
                .ToList();

            // Removes each selected encounter from the list read from result.Encounters. The loop
            // enumerates a separate list, so removing items does not disturb the enumeration.
            foreach (var kept in QualifyingCADEncounterswithoutEF.ToList())
            {
                QualifyingCADEncounters1.Remove(kept);
            }

            // Keeps encounters that have a myocardial infarction diagnosis whose start is compared
            // with the encounter start using a three-year offset.
            var QualifyingCADEncounterswithPriorMI = QualifyingCADEncounters1
                .Where(enc => patient.Diagnosis.Any(d =>
                    d.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.High, 3, true) &&
                    d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction))).ToList();

            // With no encounter left, neither the flag nor the second key is set.
            if (QualifyingCADEncounterswithPriorMI.Count > 0)
            {
                result.SetDenominator();
                result.Encounters.Add(QualifyingCADEncounterPriorMI, QualifyingCADEncounterswithPriorMI);
            }
        }

        /// <summary>
        /// Sets the numerator if any encounter from Denominator has beta blocker therapy, either
        /// ordered or active.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var betablockertherapytargetpriorMIorLVSD = result.Encounters[QualifyingCADEncounterPriorMI];
            // The order must not be negated and must start during the encounter. Negated orders
            // are handled in DenominatorException instead.
            var activeMedicationBetaBlockerTherapy = betablockertherapytargetpriorMIorLVSD
                .Any(msot => patient.MedicationsOrdered.Any(med =>
                    !med.Negation && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) && med.StartsDuring(msot)));
            // Active medications need only overlap the encounter as OverlapsAfter defines it, with
            // no negation check.
            var historyofBMedicationTherapy = betablockertherapytargetpriorMIorLVSD
                .Any(msot => patient.MedicationsActive.Any(med =>
                    med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) &&
                    med.OverlapsAfter(msot)));
            if (activeMedicationBetaBlockerTherapy || historyofBMedicationTherapy)
            {
                result.SetNumerator();
            }
        }

        /// <summary>
        /// Sets the denominator exception when any of several clinical reasons against beta blocker
        /// therapy is found for the encounters stored by Denominator.
        /// </summary>
        public override void DenominatorException(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var betablockertherapytargetpriorMIorLVSD = result.Encounters[QualifyingCADEncounterPriorMI];
            // Covers arrhythmia, asthma, hypotension and bradycardia diagnoses that overlap any
            // stored encounter, despite the single name.
            var ExceptionAsthma = betablockertherapytargetpriorMIorLVSD
                .Any(enc => patient.Diagnosis
                    .Any(d => d.Overlaps(enc) &&
                        (d.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia) ||
                        d.ActivityCode.ValueSets.Contains(Diagnosis_Asthma) ||
                        d.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension) ||
                        d.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia))));
            bool Exceptionbradycardia = false;
            bool mostrecentHRodd = false;
            bool mostrecentpriorHRodd = false;
            // Picks the latest heart rate exam across the whole record by EffectiveTime.Low. Its
            // link to an encounter is tested later.
            var mostrecentHeartRate = patient.PhysicalExamsPerformed
                .Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate))
                .MostRecent(mr => mr.EffectiveTime.Low);
            // The latest heart rate exam that starts before the one picked above, so the two
            // together are the last two readings.
            var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed
                .Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate) &&
                    pep.StartsBeforeStart(mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low))
                .MostRecent(mr => mr.EffectiveTime.Low);
            // Without a heart rate reading the flag stays false, so bradycardia cannot apply.
            if (mostrecentHeartRate != null)
            {
                // A reading counts when it falls during a stored encounter and has a numeric value
                // under 50. A value of 48 counts, while 50 does not.
                mostrecentHRodd = betablockertherapytargetpriorMIorLVSD
                .Any(msd => mostrecentHeartRate.During(msd) &&
                        mostrecentHeartRate.Result != null && !mostrecentHeartRate.Result.IsTypeST
                        && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) &&
                        mostrecentHeartRate.Result.Value.ToDouble() < 50);

            }
            if (mostrecentPriorHeartRate != null)
            {
                mostrecentpriorHRodd = betablockertherapytargetpriorMIorLVSD
                    .Any(msd => mostrecentPriorHeartRate.During(msd) &&
                            mostrecentPriorHeartRate.Result != null && !mostrecentPriorHeartRate.Result.IsTypeST
                            && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) &&
                            mostrecentPriorHeartRate.Result.Value.ToDouble() < 50);
            }
            // Bradycardia excuses the patient only when both the latest and the one before it read
            // under 50 bpm and both fall during the same qualifying encounter. A single low
            // reading, such as 45 followed by 60, does not count.
            Exceptionbradycardia = mostrecentHRodd && mostrecentpriorHRodd && betablockertherapytargetpriorMIorLVSD.Any(msd => mostrecentHeartRate.During(msd) && mostrecentPriorHeartRate.During(msd));

            // Beta blocker allergy is searched in both MedicationAllergies and AllergyIntolerance.
            // A match in either collection is enough.
            var ExceptionMedicationAllergy = betablockertherapytargetpriorMIorLVSD
                .Any(msd => patient.MedicationAllergies.Any(diag =>
                    diag.OverlapsAfter(msd) &&
                        (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                        diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)))
                || betablockertherapytargetpriorMIorLVSD
                .Any(msd => patient.AllergyIntolerance.Any(diag =>
                    diag.OverlapsAfter(msd) &&
                        (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                        diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)));
            // A diagnosis of allergy or intolerance to beta blocker therapy also counts when it
            // overlaps an encounter as OverlapsAfter defines it.
            var ExceptionDiagnosisIntolerance = betablockertherapytargetpriorMIorLVSD.Any(msd => patient.Diagnosis.Any(diag =>
                diag.OverlapsAfter(msd) && (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy) ||
                    diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy))));
            // A negated beta-blocker order is an exception only when it starts during an encounter
            // and its reason is in the system, patient or medical reason value set. An order with
            // no recorded reason does not count.
            var ExceptionMedicationNegation = betablockertherapytargetpriorMIorLVSD.Any(msd => patient.MedicationsOrdered.Any(med => med.Negation && med.StartsDuring(msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) &&
            med.NegationReason != null && med.NegationReason.ReasonCode != null &&
            (med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) ||
            med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) ||
            med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));
            
            // Atrioventricular block overlapping an encounter is only a candidate reason, and it
            // is weighed against the pacer checks below.
            var ExceptionheartblockMedicalReason = betablockertherapytargetpriorMIorLVSD.Any(msd => patient.Diagnosis
                .Any(diag => diag.Overlaps(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)));

            // A cardiac pacer in situ diagnosis related to an encounter by OverlapsAfter.
            var ExceptionpacemakerMedicalReason = betablockertherapytargetpriorMIorLVSD.Any(msd => patient.Diagnosis
                .Any(diag => diag.OverlapsAfter(msd) && diag.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));

            // A cardiac pacer procedure starting before the end of any stored encounter.
            var ExceptionCardiacPacerMedicalReason = betablockertherapytargetpriorMIorLVSD.Any(msd => patient.ProceduresPerformed
                .Any(diag => diag.StartsBeforeEnd(msd, TemporalUnit.Minute, TemporalBound.Low) && diag.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacPacer)));
            
            // Heart block counts only when there is neither pacer diagnosis nor pacer procedure
            // evidence. For example, block plus a pacer procedure gives no exception unless
            // another reason holds.
            if (ExceptionAsthma || Exceptionbradycardia || ExceptionMedicationAllergy ||
                ExceptionDiagnosisIntolerance || ExceptionMedicationNegation ||
                (ExceptionheartblockMedicalReason && !ExceptionpacemakerMedicalReason && !ExceptionCardiacPacerMedicalReason))
            {
                result.SetDenominatorException();
            }
        }

    }
}
