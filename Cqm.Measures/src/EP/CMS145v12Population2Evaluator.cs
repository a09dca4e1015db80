/*
 * Decides, for one patient, the four results of a coronary-artery-disease measure population:
 * initial population, denominator, numerator and denominator exception. PatientPopulation stores
 * qualifying encounters in result.Encounters under a text key. Denominator reads that key, drops
 * encounters with left ventricular systolic dysfunction evidence, and stores the ones with a prior
 * myocardial infarction under a second key. Numerator and DenominatorException read only that
 * second key. The methods must therefore run in that order against the same LogicResult. Each
 * stage signals membership by calling the matching Set method with 1 and leaves the result
 * unchanged otherwise.
 */
using System.Linq;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// Holds value-set identifiers and the text keys that pass encounter lists between stages, and
    /// overrides the four population hooks of LogicEvaluator with this population's logic.
    /// </summary>
    public class CMS145v12Population2Evaluator : LogicEvaluator
    {
        #region ValueSets
        /// <summary>
        /// Value-set identifiers are matched against ActivityCode.ValueSets, SeverityCode.ValueSets
        /// or NegationReason.ReasonCode.ValueSets.
        /// </summary>
        private const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";
        /// <summary>
        /// A single code rather than a value set, so it is compared with ActivityCode.Code and not
        /// looked up in ValueSets.
        /// </summary>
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
        /// <summary>
        /// A single code, matched by equality on ActivityCode.Code; it only counts together with a
        /// severity in the ModerateOrSevere set.
        /// </summary>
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
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="CMS145v12Population2Evaluator" /> class.
        /// </summary>
        public CMS145v12Population2Evaluator() : base()
        {
            // Name labels this evaluator's results as the second population of the measure.
            Name = "Population2";
        }

        // http://ecqi.healthit.gov/sites/default/files/ecqm/measures/CMS145v11.html#populations

        /// <summary>
        /// Patients in the initial patient population (IPP) are identified by evaluating all qualifying encounters.
        /// </summary>
        /// <param name="subject">Group or Patient instance.</param>
        /// <param name="calculation">Rate aggregator being used to calculate.</param>
        /// <param name="patient">Patient being evaluated.</param>
        /// <param name="period">Measurement period.</param>
        /// <param name="result">Logic result instance for building the results.</param>
        public override void PatientPopulation(Models.Core.MeasureSubject subject, Models.Core.MeasureScoring calculation, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // Compares the patient's birth with the start of the measurement period using an
            // 18-year offset, the adult-age condition for the population.
            bool ageGreaterthanOrEqual18 = patient.Birth.StartsBeforeStart(period, TemporalUnit.Year, TemporalBound.Low, 18, true);

            // Counts encounters inside the period whose code falls in any of six encounter value
            // sets; at least two are needed. For example, one office visit plus one home
            // healthcare visit gives a count of 2 and passes.
            bool atLeastTwoMedicationVisits = patient.EncountersPerformed.Count(enc => enc.During(period) &&
                (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_PatientProviderInteraction) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices))) >= 2;

            // The encounters that can carry the coronary disease link use five of those sets;
            // patient-provider interactions count toward the two-visit rule but are not in this
            // list.
            var qualifiedMedVisits = patient.EncountersPerformed.Where(enc => enc.During(period) &&
                (enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OfficeVisit) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_OutpatientConsultation) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_CareServicesinLongTermResidentialFacility) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_HomeHealthcareServices) ||
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_NursingFacilityVisit))).ToList();

            // An encounter qualifies through disease when any coronary artery disease diagnosis
            // overlaps it in time.
            var encountersWithCAD = qualifiedMedVisits.Where(ff => patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_CoronaryArteryDiseaseNoMI) && d.Overlaps(ff))).ToList();
            // An encounter also qualifies when any cardiac surgery starts before the encounter
            // ends, using minute precision and a zero offset.
            var encountersWithCardiacProcedure = qualifiedMedVisits.Where(ff => patient.ProceduresPerformed.Any
                (d => d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacSurgery) && d.StartsBeforeEnd(ff, TemporalUnit.Minute, TemporalBound.Low, 0, false))).ToList();

            // Ends the process of qualifying patients for IPP if any of these conditions come back false
            if (ageGreaterthanOrEqual18 && atLeastTwoMedicationVisits)
            {
                // Either route is enough, so a patient with only a prior cardiac surgery and no
                // disease diagnosis still enters the population.
                if (encountersWithCAD.Any() || encountersWithCardiacProcedure.Any())
                {
                    result.SetPatientPopulation(1);
                    // Union merges both lists and drops duplicates, so an encounter found by both
                    // routes is stored once. The default equality comparer applies; both lists
                    // hold items taken from qualifiedMedVisits.
                    result.Encounters.Add(QualifyingCADEncounters, encountersWithCAD.Union(encountersWithCardiacProcedure).ToList());
                }
            }
        }

        /// <summary>
        /// Keys in result.Encounters that carry encounter lists from one stage to the next.
        /// </summary>
        private const string QualifyingCADEncounters = "Qualifying CAD Encounter";
        private const string QualifyingCADEncounterPriorMI = "Qualifying CAD Encounter Prior MI";
        private const string QualifyingCADEncounterModerateSevereLVSD = "Qualifying CAD Encounter and Moderate or Severe LVSD";

        /// <summary>
        /// Exclude encounters without a prior MI.
        /// </summary>                         
        /// <param name="subject">Group or Patient instance.</param>
        /// <param name="patient">Patient being evaluated.</param>
        /// <param name="period">Measurement period.</param>
        /// <param name="result">Logic result instance for building the results.</param>
        public override void Denominator(Models.Core.MeasureSubject subject, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // Reads the list that PatientPopulation stored; Denominator must run after it.
            var qualifyingEncounters = result.Encounters[QualifyingCADEncounters];

            foreach (var ff in qualifyingEncounters.Where(hfe => patient.DiagnosticStudyPerformed.Any(dsp => dsp.ActivityCode.ValueSets.Contains(DiagnosticStudyPerformed_EjectionFraction) &&
                                                                                                     dsp.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
                                                                                                     dsp.Result != null && !dsp.Result.IsTypeST && !string.IsNullOrEmpty(dsp.Result.Value) && dsp.Result.Value.ToDouble() < 40) ||
                                   patient.Diagnosis.Any(dia => dia.ActivityCode.ValueSets.Contains(Diagnosis_ModerateorSevereLVSD) && dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false)) ||
                                    patient.Diagnosis.Any(dia => dia.ActivityCode.Code == Diagnosis_LeftVentricularSystolicDysfunction_Code
                                                         && dia.StartsBeforeEnd(hfe, TemporalUnit.Minute, TemporalBound.Low, 0, false) && dia.SeverityCode != null && dia.SeverityCode.ValueSets.Contains(ModerateOrSevere))).ToList())
            {
                // Removes each matched encounter from the collection read at the start of
                // Denominator.
                qualifyingEncounters.Remove(ff);
            }

            // Keeps encounters that have a myocardial infarction diagnosis. The diagnosis start is
            // tested against the encounter start with StartsBeforeStart, using a three-year high
            // bound and the inclusive flag set to true.
            var qualPriorMIEncounters = qualifyingEncounters.Where(enc => patient.Diagnosis.Any(d => d.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.High, 3, true)
                                                                                                   && d.ActivityCode.ValueSets.Contains(Diagnosis_MyocardialInfarction))).ToList();

            // The patient enters the denominator only if at least one encounter survives both
            // filters. The surviving list is stored for Numerator and DenominatorException.
            if (qualPriorMIEncounters.Count > 0)
            {
                result.SetDenominator(1);
                result.Encounters.Add(QualifyingCADEncounterPriorMI, qualPriorMIEncounters);
            }
        }


        /// <summary>
        /// Evaluates numerator.
        /// </summary>
        /// <param name="subject">Group or Patient instance.</param>
        /// <param name="patient">Patient being evaluated.</param>
        /// <param name="period">Measurement period.</param>
        /// <param name="result">Logic result instance for building the results.</param>
        public override void Numerator(Models.Core.MeasureSubject subject, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // Reads the prior-MI list written by Denominator; Numerator must run after it.
            var qualEnc = result.Encounters[QualifyingCADEncounterPriorMI];

            // One non-negated beta blocker order that starts during any qualifying encounter is
            // enough; no single encounter is chosen.
            bool mostRecentBetaODDPerformed = qualEnc.Any(msot => patient.MedicationsOrdered.Any(med => med.Negation == false && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy)
                                                                                           && med.StartsDuring(msot)));

            // An active beta blocker medication counts when OverlapsAfter holds against any
            // qualifying encounter.
            bool mostRecentBetaActive = qualEnc.Any(msot => patient.MedicationsActive.Any(med => med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy)
                                                                                      && med.OverlapsAfter(msot)));
            // Either an order or an active medication puts the patient in the numerator.
            if (mostRecentBetaODDPerformed || mostRecentBetaActive)
            {
                result.SetNumerator(1);
            }
        }


        /// <summary>
        // Exclude encounters with bradycardia, cardiac pacemaker with qualifying diagnosis,
        // heart rate < 50, allergy to beta blockers, intolerance to beta blockers,
        // had an episode of asthma (including exacerbation), arrhythmia, acute MI
        // (onset within 72 hours prior to diagnosis of chronic diagnoses), hypotension, refused beta blocker(urgent or situational exceptions)
        /// </summary>
        /// <param name="subject">Group or Patient instance.</param>
        /// <param name="patient">Patient being evaluated.</param>
        /// <param name="period">Measurement period.</param>
        /// <param name="result">Logic result instance for building the results.</param>
        public override void DenominatorException(Models.Core.MeasureSubject subject, Models.Core.PatientRoot patient, Models.Core.MeasurementPeriod period, Models.Core.LogicResult result)
        {
            // Uses the same prior-MI encounter list as Numerator, so it also depends on
            // Denominator having run.
            var qualEnc = result.Encounters[QualifyingCADEncounterPriorMI];
            // Ends the process of qualifying DEX for if any of these conditions come back true
            bool activePatient = qualEnc.Any(enc => patient.Diagnosis.Any(d => d.Overlaps(enc) &&
                             (d.ActivityCode.ValueSets.Contains(Diagnosis_Arrhythmia) || d.ActivityCode.ValueSets.Contains(Diagnosis_Asthma) || d.ActivityCode.ValueSets.Contains(Diagnosis_Hypotension) || d.ActivityCode.ValueSets.Contains(Diagnosis_Bradycardia))));

            // The two age-named flags below hold only the heart-rate tests; neither one reads the
            // patient's age.
            bool hrLessThan50 = false;
            bool ageGreaterThanOrEqual65HRLessThan50 = false;
            bool ageGreaterThanOrEqual50HRLessThan50 = false;

            // Picks the heart-rate exam with the latest EffectiveTime.Low, over all of the
            // patient's exams and not only those in qualifying encounters.
            var mostrecentHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)).MostRecent(mr => mr.EffectiveTime.Low);
            // Picks the latest heart-rate exam that starts before the most recent one, the reading
            // just before it.
            var mostrecentPriorHeartRate = patient.PhysicalExamsPerformed.Where(pep => pep.ActivityCode.ValueSets.Contains(PhysicalExamPerformed_Heartrate)
                                                                                                     && pep.StartsBeforeStart(mostrecentHeartRate, TemporalUnit.Minute, TemporalBound.Low, 0, false)).MostRecent(mr => mr.EffectiveTime.Low);

            // Tests whether the latest reading falls during a qualifying encounter and has a
            // numeric value below 50. ST-typed or empty results never count.
            if (mostrecentHeartRate != null)
            {
                ageGreaterThanOrEqual65HRLessThan50 = qualEnc.Any(msd => mostrecentHeartRate.During(msd) && mostrecentHeartRate.Result != null && !mostrecentHeartRate.Result.IsTypeST
                                                                                                             && !string.IsNullOrEmpty(mostrecentHeartRate.Result.Value) && mostrecentHeartRate.Result.Value.ToDouble() < 50);
            }
            // Runs the same test on the earlier reading.
            if (mostrecentPriorHeartRate != null)
            {
                ageGreaterThanOrEqual50HRLessThan50 = qualEnc.Any(msd => mostrecentPriorHeartRate.During(msd) && mostrecentPriorHeartRate.Result != null && !mostrecentPriorHeartRate.Result.IsTypeST
                                                                                            && !string.IsNullOrEmpty(mostrecentPriorHeartRate.Result.Value) && mostrecentPriorHeartRate.Result.Value.ToDouble() < 50);
            }
            // Both the most recent heart rate and the one just before it must be below 50 and fall
            // during the same qualifying encounter. One low reading alone does not set
            // hrLessThan50.
            hrLessThan50 = ageGreaterThanOrEqual65HRLessThan50 && ageGreaterThanOrEqual50HRLessThan50 && qualEnc.Any(msd => mostrecentHeartRate.During(msd) && mostrecentPriorHeartRate.During(msd));

            // Finds a beta blocker allergy or intolerance, by value set or by the single substance
            // code. It checks both MedicationAllergies and AllergyIntolerance, where OverlapsAfter
            // holds against any qualifying encounter.
            bool intolerancetoBetaOddDuring = qualEnc.Any(msd => patient.MedicationAllergies.Any
                                                                        (diag => diag.OverlapsAfter(msd) &&
                                                                        (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                                                                        diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)))
                                           ||
                                           qualEnc.Any(msd => patient.AllergyIntolerance.Any
                                                                        (diag => diag.OverlapsAfter(msd) &&
                                                                        (diag.ActivityCode.ValueSets.Contains(AllergyIntolerance_BetaBlockerTherapyIngredient) ||
                                                                        diag.ActivityCode.Code == AllergyIntolerance_SubstanceWithbetaadrenergicreceptorantagonistmechanismofaction_Code)));

            // Finds the same condition recorded as a diagnosis instead of an allergy entry.
            bool intolerancetoBetaOdd = qualEnc.Any(msd => patient.Diagnosis.Any(diag => diag.OverlapsAfter(msd) &&
                                                                          (diag.ActivityCode.ValueSets.Contains(Diagnosis_AllergytoBetaBlockerTherapy) ||
                                                                          diag.ActivityCode.ValueSets.Contains(Diagnosis_IntolerancetoBetaBlockerTherapy))));


            // Finds a negated beta blocker order that starts during a qualifying encounter. It
            // needs a non-null reason code in the system, patient or medical reason set; an order
            // with no reason does not count.
            bool medorderedNegationPatientReasonduring = qualEnc.Any(msd => patient.MedicationsOrdered.Any(med => med.Negation && med.StartsDuring(msd) && med.ActivityCode.ValueSets.Contains(Medication_BetaBlockerTherapy) &&
                                                                                                             med.NegationReason != null && med.NegationReason.ReasonCode != null && (med.NegationReason.ReasonCode.ValueSets.Contains(SystemReason) || med.NegationReason.ReasonCode.ValueSets.Contains(PatientReason) || med.NegationReason.ReasonCode.ValueSets.Contains(MedicalReason))));

            // Atrioventricular block overlapping a qualifying encounter only counts in combination
            // with the pacemaker checks below.
            bool atriovantricularDuring = qualEnc.Any(msd => patient.Diagnosis.Any(d => d.Overlaps(msd) && d.ActivityCode.ValueSets.Contains(Diagnosis_AtrioventricularBlock)));

            // A pacemaker-in-situ diagnosis for which OverlapsAfter holds against any qualifying
            // encounter.
            bool cardiacpacemakerDuring = qualEnc.Any(msd => patient.Diagnosis.Any(d => d.OverlapsAfter(msd) && d.ActivityCode.ValueSets.Contains(Diagnosis_CardiacPacerinSitu)));

            // A pacemaker procedure starting before the end of any qualifying encounter.
            bool cardiacpacemakerHistoryDuring = qualEnc.Any(msd => patient.ProceduresPerformed.Any(d => d.StartsBeforeEnd(msd, TemporalUnit.Minute, TemporalBound.Low, 0, false) &&
             d.ActivityCode.ValueSets.Contains(ProcedurePerformed_CardiacPacer)));
            // Any first-group flag grants the exception by itself. Atrioventricular block grants
            // it only with neither pacemaker flag, and these three flags may each come from
            // different qualifying encounters.
            if ((activePatient || hrLessThan50 || intolerancetoBetaOddDuring || intolerancetoBetaOdd || medorderedNegationPatientReasonduring)
              || (atriovantricularDuring && !cardiacpacemakerDuring && !cardiacpacemakerHistoryDuring))
            {
                result.SetDenominatorException(1);
            }
        }
    }
}
