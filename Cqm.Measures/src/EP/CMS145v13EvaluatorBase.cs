/*
 * Computes the initial population shared by the two CMS145v13 population sets, and the per-patient
 * query their later steps read. PatientPopulation runs first for each patient, replaces the Query
 * field with a new CMS145v13Query and sets the population to 1 when the patient qualifies. The
 * query builds encounter lists lazily and caches each under its property name, so the CAD list is
 * built once and reused by the LVSD and prior-MI lists derived from it. Its boolean properties
 * test orders, active medications, negation reasons and contraindications against one of those two
 * derived lists.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EP
{
    /// <summary>
    /// The initial population and the per-patient query that the two CMS145v13 populations share:
    /// adults with two visits in the period and a coronary artery disease encounter.
    /// </summary>
    public abstract class CMS145v13EvaluatorBase : LogicEvaluator
    {
        /// <summary>
        /// Patient data is matched only through these constants, so changing one changes every list
        /// or check that names it. The entries named with a Code suffix hold single codes: one goes
        /// to HasActivityCode, and the other is passed to HasActivity together with a value set.
        /// </summary>
        protected const string AllergyIntolerance_BetaBlockerTherapyIngredient = "2.16.840.1.113883.3.526.3.1493";
        protected const string AllergyIntolerance_SubstanceWithBetaAdrenergicReceptorAntagonistMechanismOfActionCode = "373254001";
        protected const string Diagnosis_AllergyToBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1177";
        protected const string Diagnosis_Arrhythmia = "2.16.840.1.113883.3.526.3.366";
        protected const string Diagnosis_Asthma = "2.16.840.1.113883.3.526.3.362";
        protected const string Diagnosis_AtrioventricularBlock = "2.16.840.1.113883.3.526.3.367";
        protected const string Diagnosis_Bradycardia = "2.16.840.1.113883.3.526.3.412";
        protected const string Diagnosis_CardiacPacerInSitu = "2.16.840.1.113883.3.526.3.368";
        protected const string Diagnosis_CoronaryArteryDiseaseNoMI = "2.16.840.1.113883.3.526.3.369";
        protected const string Diagnosis_Hypotension = "2.16.840.1.113883.3.526.3.370";
        protected const string Diagnosis_IntoleranceToBetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1178";
        protected const string Diagnosis_LeftVentricularSystolicDysfunctionCode = "134401001";
        protected const string Diagnosis_ModerateOrSevereLVSD = "2.16.840.1.113883.3.526.3.1090";
        protected const string Diagnosis_MyocardialInfarction = "2.16.840.1.113883.3.526.3.403";
        protected const string DiagnosticStudyPerformed_EjectionFraction = "2.16.840.1.113883.3.526.3.1134";
        protected const string EncounterPerformed_CareServicesInLongTermResidentialFacility = "2.16.840.1.113883.3.464.1003.101.12.1014";
        protected const string EncounterPerformed_HomeHealthcareServices = "2.16.840.1.113883.3.464.1003.101.12.1016";
        protected const string EncounterPerformed_NursingFacilityVisit = "2.16.840.1.113883.3.464.1003.101.12.1012";
        protected const string EncounterPerformed_OfficeVisit = "2.16.840.1.113883.3.464.1003.101.12.1001";
        protected const string EncounterPerformed_OutpatientConsultation = "2.16.840.1.113883.3.464.1003.101.12.1008";
        protected const string EncounterPerformed_PatientProviderInteraction = "2.16.840.1.113883.3.526.3.1012";
        protected const string Medication_BetaBlockerTherapy = "2.16.840.1.113883.3.526.3.1174";
        protected const string Medication_BetaBlockerTherapyForLVSD = "2.16.840.1.113883.3.526.3.1184";
        protected const string PhysicalExamPerformed_HeartRate = "2.16.840.1.113883.3.526.3.1176";
        protected const string ProcedurePerformed_CardiacSurgery = "2.16.840.1.113883.3.526.3.371";
        protected const string ProcedurePerformed_CardiacPacer = "2.16.840.1.113762.1.4.1178.53";
        protected const string Reason_Medical = "2.16.840.1.113883.3.526.3.1007";
        protected const string Reason_Patient = "2.16.840.1.113883.3.526.3.1008";
        protected const string Severity_ModerateOrSevere = "2.16.840.1.113883.3.526.3.1092";

        /// <summary>
        /// Per-patient state for the steps of this population set. PatientPopulation replaces it
        /// for every patient before any test, so a later step for that patient reads that patient's
        /// cached lists. Read before PatientPopulation has run, it is null for the first patient
        /// and holds the previous patient's query afterwards.
        /// </summary>
        protected CMS145v13Query Query;

        /// <summary>
        /// Age is taken at the start of the period, so a patient who turns 18 during it is left
        /// out. The visit count includes patient-provider interactions, which are never CAD
        /// encounters. For example, one office visit with an overlapping CAD diagnosis plus one
        /// patient-provider interaction gives 2 visits and 1 CAD encounter, so the population is 1.
        /// The result is a patient-level 1 however many encounters qualify.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // A fresh query per patient; the other steps read it.
            Query = new CMS145v13Query(patient, period);
            // The && chain stops at the first failing test, so a patient under 18 builds neither
            // list. Lists that are built stay cached in Query for the later steps.
            if (patient.AgeAtStart(period) >= 18 && Query.VisitsDuringMeasurementPeriod.Count >= 2 && Query.QualifyingCadEncounter.Count > 0)
            {
                result.SetPatientPopulation(1);
            }
        }

        /// <summary>
        /// GetOrBuild keys its cache by the calling property's name, so each list is built on first
        /// read and the same List instance is returned afterwards. Because the cached lists are
        /// shared instances, SetInitialPopulation or RemoveAll on the base narrows every list
        /// already built. Lists built after such a call start from the narrowed _encounters.
        /// </summary>
        protected class CMS145v13Query : EncounterQuery
        {
            public CMS145v13Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
            {
            }

            /// <summary>
            /// Visits in the period that count toward the two-visit rule; patient-provider
            /// interactions count here but are never CAD encounters.
            /// </summary>
            public List<EncounterRef> VisitsDuringMeasurementPeriod => GetOrBuild(() => _encounters.Where(enc => enc.During(_period) &&
                enc.HasActivity(EncounterPerformed_OfficeVisit, EncounterPerformed_OutpatientConsultation, EncounterPerformed_NursingFacilityVisit,
                    EncounterPerformed_CareServicesInLongTermResidentialFacility, EncounterPerformed_HomeHealthcareServices, EncounterPerformed_PatientProviderInteraction)).ToList());

            /// <summary>
            /// Visits in the period with a CAD diagnosis overlapping them or a cardiac surgery
            /// starting before they end.
            /// </summary>
            public List<EncounterRef> QualifyingCadEncounter => GetOrBuild(() => _encounters.Where(enc => enc.During(_period) &&
                enc.HasActivity(EncounterPerformed_OfficeVisit, EncounterPerformed_OutpatientConsultation, EncounterPerformed_NursingFacilityVisit,
                    EncounterPerformed_CareServicesInLongTermResidentialFacility, EncounterPerformed_HomeHealthcareServices) &&
                (_patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_CoronaryArteryDiseaseNoMI) && d.Overlaps(enc)) ||
                 _patient.ProceduresPerformed.Any(p => p.HasActivity(ProcedurePerformed_CardiacSurgery) && p.StartsBeforeEnd(enc)))).ToList());

            /// <summary>
            /// CAD encounters with, starting before they end, an ejection fraction below 40, a
            /// moderate or severe LVSD diagnosis, or an LVSD diagnosis of moderate or severe severity.
            /// </summary>
            public List<EncounterRef> QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => GetOrBuild(() => QualifyingCadEncounter.Where(enc =>
                _patient.DiagnosticStudyPerformed.Any(ds => ds.HasActivity(DiagnosticStudyPerformed_EjectionFraction) && ds.StartsBeforeEnd(enc) && IsNumberBelow(ds, 40)) ||
                _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_ModerateOrSevereLVSD) && d.StartsBeforeEnd(enc)) ||
                _patient.Diagnosis.Any(d => d.HasActivityCode(Diagnosis_LeftVentricularSystolicDysfunctionCode) && d.StartsBeforeEnd(enc)
                    && d.SeverityCode != null && d.SeverityCode.ValueSets.Contains(Severity_ModerateOrSevere))).ToList());

            /// <summary>
            /// CAD encounters without LVSD evidence that have a myocardial infarction starting
            /// within the three years before them.
            /// </summary>
            public List<EncounterRef> QualifyingCadEncounterAndPriorMi => GetOrBuild(() => QualifyingCadEncounter
                .Where(enc => !QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd.Contains(enc) &&
                    _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_MyocardialInfarction) && d.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.High, 3, true))).ToList());

            /// <summary>
            /// The boolean properties are not cached. Each read walks the cached encounter list and
            /// the patient's medications again.
            /// </summary>
            public bool HasBetaBlockerTherapyForLvsdOrdered => HasOrder(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Medication_BetaBlockerTherapyForLVSD);

            /// <summary>
            /// Passes only when an active medication of the LVSD value set overlaps one of the LVSD
            /// encounters and continues after it.
            /// </summary>
            public bool IsCurrentlyTakingBetaBlockerTherapyForLvsd => IsTaking(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Medication_BetaBlockerTherapyForLVSD);

            /// <summary>
            /// The prior-MI list leaves out every encounter already in the LVSD list, so each
            /// encounter is tested against only one beta-blocker value set. An LVSD encounter with
            /// a plain beta-blocker order does not satisfy this check.
            /// </summary>
            public bool HasBetaBlockerTherapyOrdered => HasOrder(QualifyingCadEncounterAndPriorMi, Medication_BetaBlockerTherapy);

            public bool IsCurrentlyTakingBetaBlockerTherapy => IsTaking(QualifyingCadEncounterAndPriorMi, Medication_BetaBlockerTherapy);

            public bool HasArrhythmiaWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => HasDiagnosisOverlapping(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Diagnosis_Arrhythmia);

            public bool HasAsthmaWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => HasDiagnosisOverlapping(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Diagnosis_Asthma);

            public bool HasBradycardiaWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => HasDiagnosisOverlapping(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Diagnosis_Bradycardia);

            public bool HasHypotensionWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => HasDiagnosisOverlapping(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Diagnosis_Hypotension);

            public bool HasConsecutiveHeartRatesLessThan50WithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => HasConsecutiveHeartRatesLessThan50(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd);

            /// <summary>
            /// The allergy or intolerance may match either the ingredient value set or the
            /// substance code. It must overlap an LVSD encounter and go on after it.
            /// </summary>
            public bool HasAllergyOrIntoleranceToBetaBlockerTherapyIngredientWithQualifyingCadEncounterNadHistoryOfModerateOrSevereLvsd => HasAllergyOrIntolerance(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd);

            public bool HasDiagnosisOfAllergyOrIntoleranceToBetaBlockerTherrapyWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd => HasAllergyDiagnosis(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd);

            /// <summary>
            /// The negated order must name the LVSD beta-blocker value set, so a reason given for
            /// not ordering a plain beta-blocker does not excuse an LVSD encounter. Either a
            /// medical or a patient reason is enough.
            /// </summary>
            public bool HasMedicalOrPatientReasonForNotOrderingBetaBlockerForLvsd => HasReasonNotOrdered(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd, Medication_BetaBlockerTherapyForLVSD);

            /// <summary>
            /// Passes only when the encounter with the overlapping atrioventricular block also has
            /// no cardiac pacer in situ diagnosis going on after it and no pacer procedure starting
            /// before its end.
            /// </summary>
            public bool HasAtrioventricularBlockWithQualifyingCadEncounterAndHistoryOfModerateOrSevereLvsdWithoutCardiacPacer => HasAtrioventricularBlockWithoutCardiacPacer(QualifyingCadEncounterAndHistoryOfModerateOrSevereLvsd);

            /// <summary>
            /// The same checks now run against the prior-MI encounters, which never include an LVSD
            /// encounter. A contraindication found only on an LVSD encounter therefore does not
            /// count here.
            /// </summary>
            public bool HasArrhythmiaWithQualifyingCadEncounterAndPriorMi => HasDiagnosisOverlapping(QualifyingCadEncounterAndPriorMi, Diagnosis_Arrhythmia);

            public bool HasAsthmaWithQualifyingCadEncounterAndPriorMi => HasDiagnosisOverlapping(QualifyingCadEncounterAndPriorMi, Diagnosis_Asthma);

            public bool HasBradycardiaWithQualifyingCadEncounterAndPriodMi => HasDiagnosisOverlapping(QualifyingCadEncounterAndPriorMi, Diagnosis_Bradycardia);

            public bool HasHypotensionWithQualifyingCadEncounterAndPriorMi => HasDiagnosisOverlapping(QualifyingCadEncounterAndPriorMi, Diagnosis_Hypotension);

            public bool HasConsecutiveHeartRatesLessThan50WithQualifyingCadEncounterAndPriorMi => HasConsecutiveHeartRatesLessThan50(QualifyingCadEncounterAndPriorMi);

            public bool HasAllergyOrIntoleranceToBetaBlockerTherapyIngredientWithQualifyingCadEncounterAndPriorMi => HasAllergyOrIntolerance(QualifyingCadEncounterAndPriorMi);

            public bool HasDiagnosisOfAllergyOrIntoleranceToBetaBlockerTherapyWithQualifyingCadEncounterAndPriorMi => HasAllergyDiagnosis(QualifyingCadEncounterAndPriorMi);

            public bool HasMedicalOrPatientReasonForNotOrderingBetaBlockerTherapy => HasReasonNotOrdered(QualifyingCadEncounterAndPriorMi, Medication_BetaBlockerTherapy);

            public bool HasAtrioventricularBlockWithQualifyingCadEncounterAndPriorMiWihtoutCardiacPacer => HasAtrioventricularBlockWithoutCardiacPacer(QualifyingCadEncounterAndPriorMi);

            /// <summary>
            /// A beta-blocker order, not negated, starting during one of the encounters.
            /// </summary>
            private bool HasOrder(List<EncounterRef> encounters, string medication)
                => encounters.Any(enc => _patient.MedicationsOrdered.Any(m => !m.Negation && m.HasActivity(medication) && m.StartsDuring(enc)));

            /// <summary>
            /// An active beta-blocker that overlaps one of the encounters and goes on after it.
            /// </summary>
            private bool IsTaking(List<EncounterRef> encounters, string medication)
                => encounters.Any(enc => _patient.MedicationsActive.Any(m => m.HasActivity(medication) && m.OverlapsAfter(enc)));

            /// <summary>
            /// A negated beta-blocker order with a medical or patient reason, starting during one
            /// of the encounters.
            /// </summary>
            private bool HasReasonNotOrdered(List<EncounterRef> encounters, string medication)
                => encounters.Any(enc => _patient.MedicationsOrdered.Any(m => m.HasActivity(medication) && m.StartsDuring(enc) && m.HasNegationReason(Reason_Medical, Reason_Patient)));

            /// <summary>
            /// Used for the arrhythmia, asthma, bradycardia and hypotension checks. The diagnosis
            /// needs only to overlap the encounter, unlike the allergy checks, which also require
            /// it to go on after the encounter.
            /// </summary>
            private bool HasDiagnosisOverlapping(List<EncounterRef> encounters, string diagnosis)
                => encounters.Any(enc => _patient.Diagnosis.Any(d => d.HasActivity(diagnosis) && d.Overlaps(enc)));

            private bool HasAllergyOrIntolerance(List<EncounterRef> encounters)
                => encounters.Any(enc => _patient.AllergyIntolerance.Any(a => a.OverlapsAfter(enc) &&
                    a.HasActivity(AllergyIntolerance_BetaBlockerTherapyIngredient, AllergyIntolerance_SubstanceWithBetaAdrenergicReceptorAntagonistMechanismOfActionCode)));

            private bool HasAllergyDiagnosis(List<EncounterRef> encounters)
                => encounters.Any(enc => _patient.Diagnosis.Any(d => d.OverlapsAfter(enc) &&
                    d.HasActivity(Diagnosis_AllergyToBetaBlockerTherapy, Diagnosis_IntoleranceToBetaBlockerTherapy)));

            /// <summary>
            /// The last two heart rates taken during one encounter both read below 50.
            /// </summary>
            private bool HasConsecutiveHeartRatesLessThan50(List<EncounterRef> encounters)
                => encounters.Any(enc =>
                {
                    // Ordering by EffectiveTime.Low puts the readings in time order, so the last
                    // two are the latest ones taken during this encounter. Readings from different
                    // encounters are never paired.
                    List<PhysicalExamPerformedRef> rates = _patient.PhysicalExamsPerformed
                        .Where(p => p.HasActivity(PhysicalExamPerformed_HeartRate) && p.During(enc))
                        .OrderBy(p => p.EffectiveTime.Low).ToList();
                    // The Count >= 2 test guards Skip, which then keeps just the last two
                    // readings. For example, readings 48, 62, 45, 49 leave 45 and 49, both below
                    // 50, so the check passes. Readings 45 then 55 fail, and a single reading of
                    // 40 fails. A null, string-typed or empty result among the last two also
                    // fails.
                    return rates.Count >= 2 && rates.Skip(rates.Count - 2).All(p => IsNumberBelow(p, 50));
                });

            /// <summary>
            /// An atrioventricular block overlapping an encounter, with no cardiac pacer in situ
            /// going on after it and no cardiac pacer procedure before its end.
            /// </summary>
            private bool HasAtrioventricularBlockWithoutCardiacPacer(List<EncounterRef> encounters)
                => encounters.Any(enc => _patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_AtrioventricularBlock) && d.Overlaps(enc))
                    && !_patient.Diagnosis.Any(d => d.HasActivity(Diagnosis_CardiacPacerInSitu) && d.OverlapsAfter(enc))
                    && !_patient.ProceduresPerformed.Any(p => p.HasActivity(ProcedurePerformed_CardiacPacer) && p.StartsBeforeEnd(enc)));

            /// <summary>
            /// A numeric (not string-typed) result below the limit.
            /// </summary>
            private static bool IsNumberBelow(ResultActivityRef activity, double limit)
                => activity.Result != null && !activity.Result.IsTypeST && !string.IsNullOrEmpty(activity.Result.Value) && activity.Result.Value.ToDouble() < limit;
        }
    }
}
