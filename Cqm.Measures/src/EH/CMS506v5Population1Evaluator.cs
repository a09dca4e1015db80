/*
 * Computes the episode-based populations for an inpatient discharge-medication measure from one
 * encounter list per patient. PatientPopulation stores the qualifying encounters in
 * result.Encounters under the OccurrenceAofInpatientEncounter key. DenominatorExclusion and
 * Numerator both fetch that same list and remove the encounters they count from it. Because of
 * this, PatientPopulation must run first, and the numerator only sees encounters that were not
 * excluded.
 */
using Cqm.Models.Core;
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Measures.Utils;

namespace Cqm.Measures.EH
{
    public class CMS506v5Population1Evaluator : LogicEvaluator
    {
        #region LibraryId
        
        /// <summary>
        /// Identifiers compared against the ValueSets of codes; the palliative order and performed
        /// constants share one identifier.
        /// </summary>
        private const string Diagnosis_AllPrimarySecondaryCancer = "2.16.840.1.113762.1.4.1111.161";

        private const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
        
        private const string InterventionOrder_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579";

        private const string InterventionPerformed_PalliativeHospiceCare = "2.16.840.1.113883.3.600.1.1579";

        private const string MedicationDischarge_ScheduleIIIIIOpioidMedications = "2.16.840.1.113762.1.4.1111.165";

        private const string MedicationDischarge_ScheduleIVBenzodiazepines = "2.16.840.1.113762.1.4.1125.1";

        private const string PatientExpired = "2.16.840.1.113883.3.117.1.7.1.309";

        private const string DischargeToAcuteCareFacility = "2.16.840.1.113883.3.117.1.7.1.87";

        private const string HospiceCareReferralAdmission = "2.16.840.1.113762.1.4.1116.365";

        /// <summary>
        /// Dictionary key for the shared encounter list, not a value set.
        /// </summary>
        private const string OccurrenceAofInpatientEncounter = "Inpatient Encounter with Age Greater than or Equal to 18";

        #endregion
        public CMS506v5Population1Evaluator()
        {
            Name = "Population1";
        }
        
        public override void PatientPopulation(MeasureSubject subject, MeasureScoring calculation, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            // Encounters must pass LengthOfStay with 120 as an inclusive low bound, end during the
            // period, be in the inpatient value set, and pass the 18-year birth check. They must
            // also have at least one discharge medication from the benzodiazepine or opioid set
            // that starts during the encounter.
            var OccurrenceAofInpatientEncounter1 = new List<EncounterRef>(new List<EncounterRef>(new List<EncounterRef>(
                patient.EncountersPerformed.Where(enc => 
                LengthOfStayExtensions.LengthOfStay(enc, 120, TemporalBound.Low, inclusive: true) && 
                TemporalOps.EndsDuring(enc, period) && 
                enc.ActivityCode.ValueSets.Contains(EncounterPerformed_EncounterInpatient)))
                .Where(enc => TemporalOps.StartsBeforeStart(patient.Birth, enc, TemporalUnit.Year, TemporalBound.Low, 18, allowAbutting: true)))
                .Where(enc => patient.MedicationsDischarge.Any(md => TemporalOps.StartsDuring(md, enc) &&
                (md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIVBenzodiazepines) ||
                 md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIIIIIOpioidMedications)))));

            // When the list is empty, nothing is stored and the population count stays unset.
            if (OccurrenceAofInpatientEncounter1.Count > 0)
            {
                result.Encounters.Add(OccurrenceAofInpatientEncounter, OccurrenceAofInpatientEncounter1);
                result.SetPatientPopulation((uint)OccurrenceAofInpatientEncounter1.Count);
            }
        }

        public override void DenominatorExclusion(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {

            var OccurrenceAofInpatientEncounter1 = result.Encounters[OccurrenceAofInpatientEncounter];
            // An encounter is excluded in two cases. First, when a cancer diagnosis overlaps it,
            // or it carries a cancer diagnosis, or a palliative or hospice order starts during it,
            // or an intervention overlaps it. Second, when none of those hold, the discharge code
            // decides.
            var DenominatorExclusion = new List<EncounterRef>(OccurrenceAofInpatientEncounter1.Where(enc =>
            {
                if (!patient.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AllPrimarySecondaryCancer) && TemporalOps.Overlaps(d, enc)))
                {
                    
                    if (!enc.Diagnosis.Any(d => d.ActivityCode.ValueSets.Contains(Diagnosis_AllPrimarySecondaryCancer)) &&
                        !patient.InterventionOrders.Any(
                            io => io.ActivityCode.ValueSets.Contains(InterventionOrder_PalliativeHospiceCare) && TemporalOps.StartsDuring(io, enc)) &&
                        !patient.InterventionPerformed.Any(ip => ip.ActivityCode.ValueSets.Contains(InterventionPerformed_PalliativeHospiceCare) && TemporalOps.Overlaps(ip, enc)))
                        {
                        // A missing discharge code keeps the encounter in. Otherwise, a code in
                        // the acute care, hospice or expired set excludes it.
                        return enc.DischargeCode != null && (enc.DischargeCode.ValueSets.Contains(DischargeToAcuteCareFacility) ||
                            enc.DischargeCode.ValueSets.Contains(HospiceCareReferralAdmission) ||
                            enc.DischargeCode.ValueSets.Contains(PatientExpired));
                    }
                }
                return true;
            }));

            if (DenominatorExclusion.Count > 0)
            {
                result.SetDenominatorExclusion((uint)DenominatorExclusion.Count);
                foreach (var item in DenominatorExclusion)
                {
                    // Removal works directly on the stored list, so the numerator never sees
                    // excluded encounters.
                    OccurrenceAofInpatientEncounter1.Remove(item);
                }
            }
        }

        public override void Numerator(MeasureSubject subject, PatientRoot patient, MeasurementPeriod period, LogicResult result)
        {
            var ACrossTheSilosSummitINITIALPATIENTPOPULATION3 = result.Encounters[OccurrenceAofInpatientEncounter];
            // An encounter counts when at least two opioid discharge medications start during it,
            // or one opioid and one benzodiazepine do. For example, one opioid with no
            // benzodiazepine does not count.
            var Numerator = new List<EncounterRef>(ACrossTheSilosSummitINITIALPATIENTPOPULATION3.Where(enc =>
                (patient.MedicationsDischarge.Count(md => TemporalOps.StartsDuring(md, enc) && md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIIIIIOpioidMedications)) >=2 ||
                (patient.MedicationsDischarge.Any(md => TemporalOps.StartsDuring(md, enc) && md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIIIIIOpioidMedications)) &&
                 patient.MedicationsDischarge.Any(md => TemporalOps.StartsDuring(md, enc) && md.ActivityCode.ValueSets.Contains(MedicationDischarge_ScheduleIVBenzodiazepines))))));

            if (Numerator.Count > 0)
            {
                foreach (var item in Numerator)
                {
                    // Counted encounters are taken out of the stored list, leaving it with only
                    // the encounters that are not in the numerator.
                    ACrossTheSilosSummitINITIALPATIENTPOPULATION3.Remove(item);
                }
                result.SetNumerator((uint)Numerator.Count);
            }
        }
    }
}
