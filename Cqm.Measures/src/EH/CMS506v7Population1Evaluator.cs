/*
 * Counts a patient's inpatient encounters for a proportion measure in three steps that share one
 * query object. PatientPopulation creates the query from the patient and measurement period and
 * records the qualifying encounters as the initial population. DenominatorExclusion and Numerator
 * then filter that same cached encounter list. Because Query is only assigned in
 * PatientPopulation, calling either of the other two first throws a NullReferenceException.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using Cqm.Models.Core;

namespace Cqm.Measures.EH;

/// <summary>
/// CMS506v7 Population1 (Claim/Encounter) Logic Evaluator
/// Patients 18 and over with an active encounter for inpatient encounter discharged on opioid pain medication or benzodiazepine
/// </summary>
public class CMS506v7Population1Evaluator : LogicEvaluator
{
    public CMS506v7Population1Evaluator()
    {
        Name = "Population1"; //Claim/Encounter
    }

    #region Value Sets

    /// <summary>
    /// Value-set identifiers matched by HasActivity, HasDiagnosis and the discharge-code check
    /// below; the two palliative/hospice constants hold the same identifier.
    /// </summary>
    private const string Diagnosis_AllPrimarySecondaryCancer = "2.16.840.1.113762.1.4.1111.161";
    private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    private const string InterventionOrder_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579";
    private const string InterventionPerformed_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579";
    private const string MedicationDischarge_Schedule234OpioidMedications = "2.16.840.1.113762.1.4.1046.241";
    private const string MedicationDischarge_ScheduleIVBenzodiazepines = "2.16.840.1.113762.1.4.1125.1";
    private const string LeftAgainstMedicalAdvice = "2.16.840.1.113883.3.117.1.7.1.308";
    private const string PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";
    private const string DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";
    private const string HospiceCareReferralAdmission = "2.16.840.1.113762.1.4.1116.365";
    private const string Diagnosis_SickleCellWithAndWithoutCrisis = "2.16.840.1.113762.1.4.1111.175";
    private const string Diagnosis_CancerRelatedPain = "2.16.840.1.113762.1.4.1111.180";
    private const string Diagnosis_OpioidUseDisorder = "2.16.840.1.113762.1.4.1111.171";
    private const string Medication_ForOpioidUseDisorder = "2.16.840.1.113762.1.4.1046.269";
    private const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
    private const string InterventionPerformed_OpioidMedicationAssistedTreatment = "2.16.840.1.113762.1.4.1111.177";
    private const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";

    #endregion

    /// <summary>
    /// Rebuilt for each patient in PatientPopulation, so cached lists never carry over from one
    /// patient to the next.
    /// </summary>
    private CMS506v7Query Query;

    public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // An encounter is excluded when any one of the six checks holds; a single encounter that
        // meets several checks is still counted once.
        var exclusions = Query.InpatientEncountersWithOpiodOrBenzoAtDischarge
            .Where(enc => Query.HasCancerRelatedPain(enc) || Query.HasDiagnosisSickleCell(enc) ||
                          Query.HasDiagnosisOpioidUseDisorder(enc) || Query.HasTreatmentForOpioidUseDisorder(enc) ||
                          Query.HasPalliativeOrHospiceCare(enc) || Query.HasExcludingDischargeDisposition(enc)).ToList();

        if (exclusions.Count != 0)
        {
            result.SetDenominatorExclusion(exclusions.Count);

            // The count is recorded before the excluded encounters are handed to the query's
            // RemoveAll.
            Query.RemoveAll(exclusions);
        }
    }

    public override void Numerator(MeasureSubject subject, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // An encounter counts if two or more opioid discharge medications, or at least one opioid
        // and one benzodiazepine, start on its day. For example, one opioid plus one
        // benzodiazepine qualifies through the second branch, while two benzodiazepines or one
        // opioid alone do not.
        var num = Query.InpatientEncountersWithOpiodOrBenzoAtDischarge
            .Where(enc =>
                patient.MedicationsDischarge.Count(md =>
                    md.StartsDuringDayOf(enc) &&
                    md.HasActivity(MedicationDischarge_Schedule234OpioidMedications)) >= 2
                || (patient.MedicationsDischarge.Any(md =>
                        md.StartsDuringDayOf(enc) &&
                        md.HasActivity(MedicationDischarge_Schedule234OpioidMedications)) &&
                    patient.MedicationsDischarge.Any(md2 =>
                        md2.StartsDuringDayOf(enc) &&
                        md2.HasActivity(MedicationDischarge_ScheduleIVBenzodiazepines)))
            ).ToList();

        // An empty list leaves the numerator on the result untouched.
        if (num.Count != 0)
        {
            result.SetNumerator(num.Count);
        }
    }

    public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient,
        MeasurementPeriod period, LogicResult result)
    {
        // A new query replaces any previous one here, so this must run before DenominatorExclusion
        // and Numerator.
        Query = new CMS506v7Query(patient, period);
        var initPop = Query.InpatientEncountersWithOpiodOrBenzoAtDischarge;
        // The initial population is set on both the query and the result only when at least one
        // encounter qualifies.
        if (initPop.Count != 0)
        {
            Query.SetInitialPopulation(initPop);
            result.SetPatientPopulation(initPop.Count);
        }
    }

    /// <summary>
    /// Builds on EncounterQuery's _patient, _period, _encounters and GetOrBuild, and adds lazily
    /// cached lists for the exclusion checks.
    /// </summary>
    private class CMS506v7Query : EncounterQuery
    {
        /// <summary>
        /// Null until the matching property is first read, then kept for the life of the query.
        /// </summary>
        private List<ResultActivityRef> _interventionPalliativeOrHospiceCare;
        private List<ActivityRef> _treatmentForOpioidUseDisorders;

        public CMS506v7Query(PatientRoot patient, MeasurementPeriod period) : base(patient, period)
        {
        }

        public List<EncounterRef> InpatientEncountersWithOpiodOrBenzoAtDischarge
        {
            // Built from the age-filtered inpatient list through GetOrBuild with this key.
            get { return GetOrBuild(_buildInpatientEncountersWithOpiodOrBenzoAtDischarge, "InpatientEncountersWithOpiodOrBenzoAtDischarge"); }
        }

        public List<EncounterRef> InpatientEncounterWithAgeGte18
        {
            get { return GetOrBuild(_buildInpatientEncounterWithAgeGte18, "InpatientEncounterWithAgeGte18"); }
        }

        public List<ResultActivityRef> InterventionPalliativeOrHospiceCare
        {
            get
            {
                if (_interventionPalliativeOrHospiceCare == null)
                {
                    var list = new List<ResultActivityRef>();
                    // Orders and performed interventions are both matched against the same
                    // palliative/hospice identifier, and the results are appended into one list.
                    list.AddRange(_patient.InterventionOrders.Where(io => io.HasActivity(InterventionPerformed_PalliativeHospiceCare)));
                    list.AddRange(_patient.InterventionPerformed.Where(ip => ip.HasActivity(InterventionPerformed_PalliativeHospiceCare)));
                    _interventionPalliativeOrHospiceCare = list;
                }

                return _interventionPalliativeOrHospiceCare;
            }
        }

        public List<ActivityRef> TreatmentForOpioidUseDisorders
        {
            get
            {
                if (_treatmentForOpioidUseDisorders == null)
                {
                    var list = new List<ActivityRef>();
                    // Active and ordered medications for opioid use disorder are combined with
                    // Union, which drops duplicates under default equality. A medication is kept
                    // only if it starts on the day of some performed medication-assisted-treatment
                    // intervention and also starts within the measurement period.
                    list.AddRange(
                        _patient.MedicationsActive
                            .Where(ma =>
                                ma.HasActivity(Medication_ForOpioidUseDisorder))
                            .Union(
                                _patient.MedicationsOrdered.Where(mo =>
                                    mo.HasActivity(Medication_ForOpioidUseDisorder)))
                            .Where(MedicationTreatment =>
                                _patient.InterventionPerformed.Any(
                                    MAT => MAT.HasActivity(InterventionPerformed_OpioidMedicationAssistedTreatment) &&
                                           MedicationTreatment.StartsDuringDayOf(MAT)) &&
                                MedicationTreatment.StartsDuring(_period)));
                    _treatmentForOpioidUseDisorders = list;
                }

                return _treatmentForOpioidUseDisorders;
            }
        }

        public bool HasCancerRelatedPain(EncounterRef enc)
        {
            // Either a diagnosis recorded on the encounter itself or any patient diagnosis
            // overlapping the encounter's day is enough.
            return enc.HasDiagnosis(Diagnosis_CancerRelatedPain) ||
                   _patient.Diagnosis.Any(d =>
                       d.HasActivity(Diagnosis_CancerRelatedPain) &&
                       d.OverlapsDayOf(enc));
        }

        public bool HasDiagnosisOpioidUseDisorder(EncounterRef enc)
        {
            // Any opioid use disorder diagnosis that starts before the encounter ends counts,
            // however early it began.
            return _patient.Diagnosis.Any(d =>
                d.HasActivity(Diagnosis_OpioidUseDisorder) &&
                d.StartsBeforeEnd(enc, TemporalUnit.Minute, TemporalBound.Low, 0, false));
        }

        public bool HasDiagnosisSickleCell(EncounterRef enc)
        {
            // Unlike the cancer-pain check, this one tests overlap with the encounter itself
            // rather than with its day.
            return _patient.Diagnosis.Any(d =>
                d.HasActivity(Diagnosis_SickleCellWithAndWithoutCrisis) &&
                d.Overlaps(enc));
        }

        public bool HasExcludingDischargeDisposition(EncounterRef enc)
        {
            // The object cast makes this a reference null check that ignores any overloaded == on
            // the code type; an encounter without a discharge code is never excluded here.
            return (object)enc.DischargeCode != null && enc.DischargeCode.ValueSets.ContainsAny(DischargeToAcuteCareFacility,
                HospiceCareReferralAdmission, PatientExpired, LeftAgainstMedicalAdvice);
        }

        public bool HasPalliativeOrHospiceCare(EncounterRef enc)
        {
            // Uses the cached palliative/hospice list, which must start within the encounter.
            return InterventionPalliativeOrHospiceCare.Any(palliativeOrHospiceCare =>
                palliativeOrHospiceCare.StartsDuring(
                    enc)
            );
        }

        public bool HasTreatmentForOpioidUseDisorder(EncounterRef enc)
        {
            // The treatment only needs to start on the encounter's day, not inside the encounter.
            return TreatmentForOpioidUseDisorders.Any(treatment =>
                treatment.StartsDuringDayOf(enc)
            );
        }

        private List<EncounterRef> _buildInpatientEncountersWithOpiodOrBenzoAtDischarge()
        {
            var encs = new List<EncounterRef>();

            // Keeps adult inpatient encounters that have at least one discharge medication from
            // the opioid or benzodiazepine value sets starting on the encounter's day.
            encs.AddRange(InpatientEncounterWithAgeGte18.Where(enc =>
                _patient.MedicationsDischarge.Any(md =>
                    md.StartsDuringDayOf(enc) &&
                    md.HasActivity(MedicationDischarge_Schedule234OpioidMedications,
                        MedicationDischarge_ScheduleIVBenzodiazepines))
            ));

            return encs;
        }

        private List<EncounterRef> _buildInpatientEncounterWithAgeGte18()
        {
            var encs = new List<EncounterRef>();

            // Only inpatient stays of 120 days or less that end within the measurement period are
            // kept, for patients aged 18 or older at the start of the stay.
            encs.AddRange(_encounters.Where(enc =>
                enc.LengthOfStay(120, TemporalBound.Low, true) && enc.EndsDuring(_period) &&
                enc.HasActivity(EncounterPerformed_EncounterInpatient) &&
                _patient.AgeAtStart(enc) >= 18
            ));

            return encs;
        }
    }
}
