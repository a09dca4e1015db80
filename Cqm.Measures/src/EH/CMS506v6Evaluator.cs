/*
 * Evaluates the CMS506v6 proportion measure per inpatient encounter, looking at opioid and
 * benzodiazepine discharge medications. PatientPopulation stores qualifying encounters in
 * result.Encounters under the OccurrenceAofInpatientEncounter key. DenominatorExclusion and
 * Numerator each read that same list and then remove the entries they matched, so
 * PatientPopulation must run first and the list shrinks with each step. Every step records a count
 * only when at least one encounter matched, and no Denominator step is defined here.
 */
using Cqm.Models.Core;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;
using System.Linq;

namespace Cqm.Measures.EH
{
    /// <summary>
    /// Machine Aligned: True
    /// </summary>
    public class CMS506v6Evaluator : MeasureEvaluator
    {
        public CMS506v6Evaluator()
        {
            MeasureId = "CMS506v6";
            Scoring = MeasureScoring.Proportion;
            Subject = MeasureSubject.Episode;
            AddLogic(new CMS506v6Population1Evaluator());
        }
    }

    /// <summary>
    /// Machine Aligned: True
    /// </summary>
    public class CMS506v6Population1Evaluator : LogicEvaluator
    {
        private const string Diagnosis_AllPrimarySecondaryCancer = "2.16.840.1.113762.1.4.1111.161"; // Malignant Neoplasms: All Primary and Secondary
        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307"; // Encounter Inpatient
        private const string InterventionOrder_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579"; // Palliative or Hospice Care
        /// <summary>
        /// Holds the same value set string as the intervention order constant, so orders and
        /// performed interventions are matched against one value set.
        /// </summary>
        private const string InterventionPerformed_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579"; // Palliative or Hospice Care
        private const string MedicationDischarge_ScheduleIIIIIOpioidMedications = "2.16.840.1.113762.1.4.1111.165"; // Opioid Medications
        private const string MedicationDischarge_ScheduleIVBenzodiazepines = "2.16.840.1.113762.1.4.1125.1"; // Schedule IV Benzodiazepines
        private const string PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309"; // Patient Expired
        private const string DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87"; // Discharge To Acute Care Facility
        private const string HospiceCareReferralAdmission = "2.16.840.1.113762.1.4.1116.365"; // Hospice Care Referral or Admission
        /// <summary>
        /// Key for the encounter list shared between the population steps.
        /// </summary>
        private const string OccurrenceAofInpatientEncounter = "Inpatient Encounter with Age Greater than or Equal to 18";

        public CMS506v6Population1Evaluator()
        {
            Name = "Population1";
        }


        /// <summary>
        /// An encounter qualifies when it passes the LengthOfStay check with 120 as an inclusive
        /// low bound, ends during the period and is coded as inpatient. The birth must also start
        /// before it by 18 years as an inclusive low bound. At least one discharge medication from
        /// the opioid or benzodiazepine value sets must start during it.
        /// </summary>
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var OccurrenceAofInpatientEncounterResult = patient.EncountersPerformed.Where(enc => enc.LengthOfStay(120, TemporalBound.Low, true)
                                 && enc.EndsDuring(period)
                                 && enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient))
                             .Where(enc => patient.Birth.StartsBeforeStart(enc, TemporalUnit.Year, TemporalBound.Low, 18, true))
                             .Where(enc => patient.MedicationsDischarge.Any(md => md.StartsDuring(enc)
                                && (md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIVBenzodiazepines)
                                 || md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIIIIIOpioidMedications))))
                             .ToList()
                             ;
            if (OccurrenceAofInpatientEncounterResult.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofInpatientEncounter, OccurrenceAofInpatientEncounterResult);

                result.SetPatientPopulation((uint)OccurrenceAofInpatientEncounterResult.Count);
            }
        }

        /// <summary>
        /// Any one of five conditions excludes an encounter: a patient-level cancer diagnosis that
        /// overlaps it, or a cancer diagnosis attached to it. A palliative or hospice order
        /// starting during it also counts, as does a palliative or hospice intervention overlapping
        /// it. The last is a discharge code in the acute care, hospice, or expired value sets. The
        /// DischargeCode null check keeps encounters without a discharge code out of that last
        /// test, though the other conditions can still exclude them.
        /// </summary>
        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var CMS506v6DenominatorException1 = result.Encounters[OccurrenceAofInpatientEncounter].Where(enc =>
                 (
                   patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AllPrimarySecondaryCancer) && d.Overlaps(enc))
                    || enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AllPrimarySecondaryCancer))
                    || patient.InterventionOrders.Any(io => io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeHospiceCare) && io.StartsDuring(enc))
                    || patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(InterventionPerformed_PalliativeHospiceCare) && ip.Overlaps(enc))
                       || (enc.DischargeCode != null && (enc.DischargeCode.ValueSets.Contains(DischargeToAcuteCareFacility)
                                || enc.DischargeCode.ValueSets.Contains(HospiceCareReferralAdmission) || enc.DischargeCode.ValueSets.Contains(PatientExpired))))
                 )
                 .ToList()
                 ;
            if (CMS506v6DenominatorException1.Count > 0)
            {
                result.SetDenominatorExclusion((uint)CMS506v6DenominatorException1.Count);
                // remove exclusion
                foreach (var lst in CMS506v6DenominatorException1)
                {
                    // Excluded encounters are removed so that Numerator, which reads the same key
                    // next, does not count them.
                    result.Encounters[OccurrenceAofInpatientEncounter].Remove(lst);
                }
            }
        }

        /// <summary>
        /// An encounter is in the numerator when at least two opioid discharge medications start
        /// during it, or when at least one opioid and at least one benzodiazepine do. For example,
        /// one opioid plus one benzodiazepine qualifies, while one opioid alone does not. Two
        /// benzodiazepines alone do not qualify either, because the count branch checks only the
        /// opioid value set.
        /// </summary>
        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Note, the order of results are stored in this list
            var CMS506v6Numerator = result.Encounters[OccurrenceAofInpatientEncounter].Where(enc => patient.MedicationsDischarge.Count(md => md.StartsDuring(enc)
                     && md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIIIIIOpioidMedications)) >= 2
                  || (patient.MedicationsDischarge.Any(md => md.StartsDuring(enc) && md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIIIIIOpioidMedications))
                     && patient.MedicationsDischarge.Any(md => md.StartsDuring(enc) && md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIVBenzodiazepines))))
                 .ToList()
                 ;
            if (CMS506v6Numerator.Count > 0)
            {
                // remove encounters with numerator results
                foreach (var lst in CMS506v6Numerator)
                {
                    // After this loop the stored list holds only population encounters that were
                    // neither excluded nor counted in the numerator. The count set below comes
                    // from the matched list, so the removals do not change it.
                    result.Encounters[OccurrenceAofInpatientEncounter].Remove(lst);
                }
                result.SetNumerator((uint)CMS506v6Numerator.Count);
            }
        }
    }
}
