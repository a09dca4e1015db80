/*
 * Merges two snapshots of the same QRDA Category 1 record, in which the newer snapshot wins. Merge
 * builds a fresh object and matches clinical entries by SourceId and providers by NPI.
 * MergeWithOld instead writes into the old object and matches entries by their default equality.
 * Both methods take the patient from the new snapshot and put new entries ahead of any old entries
 * they keep.
 */
using System.Linq;
using Cqm.Models.Qrda;
using MoreLinq;

namespace Cqm.Services 
{
    public class Cat1RootRefMergeService : ICat1RootRefMergeService
    {
        public Cat1RootRef Merge(Cat1RootRef oldQrda, Cat1RootRef newQrda)
        {
            // A new root is built, so neither input is changed here; the lists are fresh, but the
            // entry objects inside them are shared with the inputs.
            var merged = new Cat1RootRef();
            merged.Patient = newQrda.Patient;
            // For each list, all new entries come first, followed by the old entries whose
            // SourceId appears nowhere in the new list. For example, new {A, B} and old {A, C}
            // give new A, new B, old C. Union then also drops entries that are equal by the type's
            // default equality, and a null list on either side makes LINQ throw.
            merged.Encounters = newQrda.Encounters.Union(oldQrda.Encounters.ExceptBy(newQrda.Encounters, x => x.SourceId)).ToList();
            merged.Diagnosis = newQrda.Diagnosis.Union(oldQrda.Diagnosis.ExceptBy(newQrda.Diagnosis, x => x.SourceId)).ToList();
            merged.Medications = newQrda.Medications.Union(oldQrda.Medications.ExceptBy(newQrda.Medications, x => x.SourceId)).ToList();
            merged.Procedures = newQrda.Procedures.Union(oldQrda.Procedures.ExceptBy(newQrda.Procedures, x => x.SourceId)).ToList();
            merged.Symptoms = newQrda.Symptoms.Union(oldQrda.Symptoms.ExceptBy(newQrda.Symptoms, x => x.SourceId)).ToList();
            merged.Communications = newQrda.Communications.Union(oldQrda.Communications.ExceptBy(newQrda.Communications, x => x.SourceId)).ToList();
            merged.PhysicalExamsPerformed = newQrda.PhysicalExamsPerformed.Union(oldQrda.PhysicalExamsPerformed.ExceptBy(newQrda.PhysicalExamsPerformed, x => x.SourceId)).ToList();
            merged.AssessmentPerformed = newQrda.AssessmentPerformed.Union(oldQrda.AssessmentPerformed.ExceptBy(newQrda.AssessmentPerformed, x => x.SourceId)).ToList();
            merged.AllergyIntoleranceActivities = newQrda.AllergyIntoleranceActivities.Union(oldQrda.AllergyIntoleranceActivities.ExceptBy(newQrda.AllergyIntoleranceActivities, x => x.SourceId)).ToList();
            merged.InterventionPerformed = newQrda.InterventionPerformed.Union(oldQrda.InterventionPerformed.ExceptBy(newQrda.InterventionPerformed, x => x.SourceId)).ToList();
            merged.OrderActivities = newQrda.OrderActivities.Union(oldQrda.OrderActivities.ExceptBy(newQrda.OrderActivities, x => x.SourceId)).ToList();
            merged.Activities = newQrda.Activities.Union(oldQrda.Activities.ExceptBy(newQrda.Activities, x => x.SourceId)).ToList();
            merged.ResultActivities = newQrda.ResultActivities.Union(oldQrda.ResultActivities.ExceptBy(newQrda.ResultActivities, x => x.SourceId)).ToList();
            // Providers are matched by NPI rather than SourceId, so an old provider with the same
            // NPI as a new one is replaced by it.
            merged.Providers = newQrda.Providers.Union(oldQrda.Providers.ExceptBy(newQrda.Providers, x => x.NPI)).ToList();
            
            // An empty or null SourceId on the new snapshot leaves the merged SourceId at whatever
            // value Cat1RootRef starts with; it does not fall back to the old SourceId.
            if (!string.IsNullOrEmpty(newQrda.SourceId))
            {
                merged.SourceId = newQrda.SourceId;
            }

            return merged;
        }

        /// <summary>
        /// Mutates and returns oldQrda itself, so callers holding that reference see the change.
        /// Its SourceId is left untouched.
        /// </summary>
        public Cat1RootRef MergeWithOld(Cat1RootRef oldQrda, Cat1RootRef newQrda)
        {
            oldQrda.Patient = newQrda.Patient;
            // Except uses default equality, not SourceId, so an old entry with a new entry's
            // SourceId is kept as a duplicate unless the type treats the two as equal.
            oldQrda.Encounters = newQrda.Encounters.Union(oldQrda.Encounters.Except(newQrda.Encounters)).ToList();
            oldQrda.Diagnosis = newQrda.Diagnosis.Union(oldQrda.Diagnosis.Except(newQrda.Diagnosis)).ToList();
            oldQrda.Medications = newQrda.Medications.Union(oldQrda.Medications.Except(newQrda.Medications)).ToList();
            oldQrda.Procedures = newQrda.Procedures.Union(oldQrda.Procedures.Except(newQrda.Procedures)).ToList();
            oldQrda.Symptoms = newQrda.Symptoms.Union(oldQrda.Symptoms.Except(newQrda.Symptoms)).ToList();
            oldQrda.Communications = newQrda.Communications.Union(oldQrda.Communications.Except(newQrda.Communications)).ToList();
            oldQrda.PhysicalExamsPerformed = newQrda.PhysicalExamsPerformed.Union(oldQrda.PhysicalExamsPerformed.Except(newQrda.PhysicalExamsPerformed)).ToList();
            oldQrda.AssessmentPerformed = newQrda.AssessmentPerformed.Union(oldQrda.AssessmentPerformed.Except(newQrda.AssessmentPerformed)).ToList();
            oldQrda.AllergyIntoleranceActivities = newQrda.AllergyIntoleranceActivities.Union(oldQrda.AllergyIntoleranceActivities.Except(newQrda.AllergyIntoleranceActivities)).ToList();
            oldQrda.InterventionPerformed = newQrda.InterventionPerformed.Union(oldQrda.InterventionPerformed.Except(newQrda.InterventionPerformed)).ToList();
            oldQrda.OrderActivities = newQrda.OrderActivities.Union(oldQrda.OrderActivities.Except(newQrda.OrderActivities)).ToList();
            oldQrda.Activities = newQrda.Activities.Union(oldQrda.Activities.Except(newQrda.Activities)).ToList();
            oldQrda.ResultActivities = newQrda.ResultActivities.Union(oldQrda.ResultActivities.Except(newQrda.ResultActivities)).ToList();
            oldQrda.Providers = newQrda.Providers.Union(oldQrda.Providers.Except(newQrda.Providers)).ToList();

            return oldQrda;
        }
    }
}
