/*
 * Holds one patient's record as typed lists of activities, plus extension methods that pick out
 * subsets by matching each item's Template against the identifiers in Constants. A record is built
 * by setting Patient and filling the lists, and the filter methods then read those lists lazily.
 * Several kinds of item share one list and are told apart only by Template. An item whose Template
 * matches none of the filters stays in its list but can be reached only through that list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cqm.Models.Qrda
{
    public class Cat1RootRef
    {
        /// <summary>
        /// Each list starts empty so the filter methods can run before anything is added; Patient
        /// is left null.
        /// </summary>
        public Cat1RootRef()
        {
            Providers = new List<ProviderRef>();
            Encounters = new List<EncounterRef>();
            Medications = new List<MedicationRef>();
            Diagnosis = new List<DiagnosisRef>();
            Activities = new List<ActivityRef>();
            ResultActivities = new List<ResultActivityRef>();
            Procedures = new List<ProcedureRef>();
            Communications = new List<CommunicationRef>();
            Symptoms = new List<SymptomRef>();
            PhysicalExamsPerformed = new List<PhysicalExamPerformedRef>();
            OrderActivities = new List<OrderActivityRef>();
            AllergyIntoleranceActivities = new List<AllergyIntoleranceRef>();
            AssessmentPerformed = new List<AssessmentPerformedRef>();
            InterventionPerformed = new List<InterventionPerformedRef>();

        }

        /// <summary>
        /// Reads through Patient, so it throws until Patient is set; ToString has the same
        /// precondition.
        /// </summary>
        public string Id => Patient.PatientId;

        public string SourceId { set; get; }
        public PatientRef Patient { get; set; }

        public List<ProviderRef> Providers { get; set; }

        public List<EncounterRef> Encounters { get; set; }
        public List<MedicationRef> Medications { get; set; }
        public List<DiagnosisRef> Diagnosis { get; set; }
        public List<SymptomRef> Symptoms { get; set; }
        public List<ActivityRef> Activities { get; set; }
        public List<ResultActivityRef> ResultActivities { get; set; }
        public List<AllergyIntoleranceRef> AllergyIntoleranceActivities { get; set; }
        public List<CommunicationRef> Communications { get; set; }
        public List<ProcedureRef> Procedures { get; set; }
        public List<PhysicalExamPerformedRef> PhysicalExamsPerformed { get; set; }
        public List<AssessmentPerformedRef> AssessmentPerformed { get; set; }
        public List<InterventionPerformedRef> InterventionPerformed { get; set; }
        public List<OrderActivityRef> OrderActivities { get; set; }

        public override string ToString()
        {
            return Patient.ToString();
        }
    }

    /// <summary>
    /// Each filter returns a deferred Where query over one list and compares Template by exact,
    /// case-sensitive string equality. Items added to the list before the result is enumerated are
    /// included, and a list set to null makes the call throw.
    /// </summary>
    public static class Cat1RootRefExtensions
    {
        public static IEnumerable<MedicationRef> MedicationDischarge(this Cat1RootRef root)
        {
            // Medications made by MedicationRef.CreateMedicationDischarge carry this template, so
            // they are returned here once added to Medications.
            return root.Medications.Where(d => d.Template == Constants.Medication.Discharge);
        }

        public static IEnumerable<MedicationRef> MedicationsAdministered(this Cat1RootRef root)
        {
            return root.Medications.Where(d => d.Template == Constants.Medication.Administered);
        }

        /// <summary>
        /// Returns the whole Communications list as it is, with no Template filter.
        /// </summary>
        public static IEnumerable<ResultActivityRef> Communication(this Cat1RootRef root)
        {
            return root.Communications;
        }

        public static IEnumerable<ProcedureRef> ProceduresPerformed(this Cat1RootRef root)
        {
            return root.Procedures.Where(d => d.Template == Constants.Procedure.Performed);
        }

        /// <summary>
        /// Looks in Procedures, not ResultActivities, so an applied device must be stored there to
        /// be found.
        /// </summary>
        public static IEnumerable<ProcedureRef> DeviceApplied(this Cat1RootRef root)
        {
            return root.Procedures.Where(d => d.Template == Constants.Device.Applied);
        }

        /// <summary>
        /// Filters ResultActivities on the device-ordered template, while DeviceApplied looks in
        /// Procedures for the applied one.
        /// </summary>
        public static IEnumerable<ResultActivityRef> PlanOfCareActivitySupply(this Cat1RootRef root)
        {
            return root.ResultActivities.Where(d => d.Template == Constants.Device.Ordered);
        }

        public static IEnumerable<ResultActivityRef> PlanOfCareActivityAct(this Cat1RootRef root)
        {
            return root.ResultActivities.Where(d => d.Template == Constants.Intervention.Order);
        }

        public static IEnumerable<ResultActivityRef> ImmunizationAdministered(this Cat1RootRef root)
        {
            return root.ResultActivities.Where(d => d.Template == Constants.Immunization.Administered);
        }

        /// <summary>
        /// Matches two templates in one pass, so the results keep the list's order rather than
        /// being grouped by template.
        /// </summary>
        public static IEnumerable<ResultActivityRef> ObservationPerformed(this Cat1RootRef root)
        {
            return root.ResultActivities.Where(d => d.Template == Constants.DiagnosticStudy.Performed ||
                d.Template == Constants.LaboratoryTest.Performed);
        }

        public static IEnumerable<MedicationRef> MedicationsActive(this Cat1RootRef root)
        {
            return root.Medications.Where(d => d.Template == Constants.Medication.Active);
        }

        public static IEnumerable<MedicationRef> MedicationsOrdered(this Cat1RootRef root)
        {
            return root.Medications.Where(d => d.Template == Constants.Medication.Order);
        }

        public static IEnumerable<ActivityRef> TransferFrom(this Cat1RootRef root)
        {
            return root.Activities.Where(d => d.Template == Constants.Transfer.From);
        }

        /// <summary>
        /// Encounters holds both performed and ordered encounters, and this method and
        /// EncounterOrders split it by template.
        /// </summary>
        public static IEnumerable<EncounterRef> EncountersPerformed(this Cat1RootRef root)
        {
            return root.Encounters.Where(e => e.Template == Constants.Encounter.Performed);
        }

        public static IEnumerable<EncounterRef> EncounterOrders(this Cat1RootRef root)
        {
            return root.Encounters.Where(e => e.Template == Constants.Encounter.Order);
        }

        public static IEnumerable<ActivityRef> PatientExpired(this Cat1RootRef root)
        {
            return root.Activities.Where(d => d.Template == Constants.PatientCharacteristic.PatientExpired);
        }
        
        /// <summary>
        /// Like Communication, this returns the list unfiltered.
        /// </summary>
        public static IEnumerable<AllergyIntoleranceRef> AllergyIntolerances(this Cat1RootRef root)
        {
            return root.AllergyIntoleranceActivities;
        }
        
        public static IEnumerable<ActivityRef> AdverseEvents(this Cat1RootRef root)
        {
            return root.Activities.Where(d => d.Template == Constants.AdverseEvents.AdverseEvent);
        }
        
        /// <summary>
        ///  Diagnostic Study Order, Laboratory Test Order
        /// </summary>
        public static IEnumerable<OrderActivityRef> PlanOfCareActivityObservation(this Cat1RootRef root)
        {
            // Reads only OrderActivities, so order items of these templates stored in any other
            // list are not found. Both templates are matched in one pass, which keeps list order.
            return root.OrderActivities.Where(d => d.Template == Constants.DiagnosticStudy.Order ||
                d.Template == Constants.LaboratoryTest.Order);
        }
    }
}
