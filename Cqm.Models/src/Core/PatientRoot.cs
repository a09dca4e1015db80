/*
 * Wraps a Cat1RootRef for one patient and exposes its entries as typed views. Most views filter
 * one of the root's shared collections on an exact template identifier string, so collections such
 * as Medications, ResultActivities, Activities, Procedures, Encounters and OrderActivities are
 * each split across several properties. Every view is a deferred LINQ query: it reads the root's
 * lists when enumerated and runs again on each enumeration. The constructor needs a populated
 * Patient because it derives Birth from it.
 */
using Cqm.Models.Qrda;

namespace Cqm.Models.Core
{
    public class PatientRoot
    {
        /// <summary>
        /// Every view reads through this reference, so changes to the root's collections appear in
        /// later enumerations.
        /// </summary>
        private readonly Cat1RootRef root;
        public PatientRoot(Cat1RootRef cat1)
        {
            root = cat1;
            // Builds an event whose range has only Low set to the birth time, so birth has the
            // same EventRef shape as other timed entries. A null cat1 or a null Patient throws at
            // this point.
            Birth = new EventRef { EffectiveTime = new DateRangeRef { Low = root.Patient.BirthTime } };
        }

        public PatientRef PatientRef => root.Patient;

        public EventRef Birth { get; }

        /// <summary>
        /// String == is ordinal and case-sensitive, so a template that differs only in case or
        /// whitespace is left out of every view. Where also throws ArgumentNullException when the
        /// root collection is null, and it does so when the property is read, not when it is
        /// enumerated.
        /// </summary>
        public IEnumerable<EncounterRef> EncountersPerformed => root.Encounters.Where(e => e.Template == "2.16.840.1.113883.10.20.24.3.23");
        public IEnumerable<EncounterRef> EncounterOrders => root.Encounters.Where(e => e.Template == "2.16.840.1.113883.10.20.24.3.22");

        public IEnumerable<DiagnosisRef> ProblemsActive => root.Diagnosis.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.137");

        public IEnumerable<MedicationRef> MedicationsActive => root.Medications.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.41");
        public IEnumerable<MedicationRef> MedicationsDischarge => root.Medications.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.105");
        public IEnumerable<MedicationRef> MedicationsOrdered => root.Medications.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.47");


        public IEnumerable<ResultActivityRef> LaboratoryTestPerformed => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.38");
        public IEnumerable<ResultActivityRef> LaboratoryTestResults => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.40");
        public IEnumerable<OrderActivityRef> LaboratoryTestOrders => root.OrderActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.37");

        /// <summary>
        /// These two views split only on Negation and apply no template filter: non-negated entries
        /// land here and negated ones land in InterventionPerformedRefusals.
        /// </summary>
        public IEnumerable<ResultActivityRef> InterventionPerformed => root.InterventionPerformed.Where(d => d.Negation == false);
        public IEnumerable<ResultActivityRef> InterventionPerformedRefusals => root.InterventionPerformed.Where(d => d.Negation == true);
        /// <summary>
        /// The order views draw from ResultActivities rather than InterventionPerformed. Under a
        /// single template they are split by Negation, the same way as the performed views.
        /// </summary>
        public IEnumerable<ResultActivityRef> InterventionOrders => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.31" && d.Negation == false);
        public IEnumerable<ResultActivityRef> InterventionOrdersRefusals => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.31" && d.Negation == true);

        public IEnumerable<CommunicationRef> CommunicationPerformed => root.Communications.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.156");

        public IEnumerable<ResultActivityRef> PhysicalExamFindings => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.57");
         /// <summary>
         /// This view returns the root collection unfiltered, as AssessmentPerformed, Symptoms and
         /// AllergyIntolerance do.
         /// </summary>
         public IEnumerable<PhysicalExamPerformedRef> PhysicalExamsPerformed => root.PhysicalExamsPerformed;


        public IEnumerable<AssessmentPerformedRef> AssessmentPerformed => root.AssessmentPerformed;

        public IEnumerable<ProcedureRef> ProceduresPerformed => root.Procedures.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.64");
        public IEnumerable<ActivityRef> ProcedureOrders => root.Activities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.63");

        public IEnumerable<MedicationRef> MedicationsAdministered => root.Medications.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.42");
        
        public IEnumerable<MedicationRef> MedicationAllergies => root.Medications.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.44");


        public IEnumerable<ResultActivityRef> DiagnosticStudyPerformed => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.18");
        public IEnumerable<OrderActivityRef> DiagnosticStudyOrders => root.OrderActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.17");

        public IEnumerable<ActivityRef> PatientCharacteristicsClinicalTrial => root.Activities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.51");
        public IEnumerable<ActivityRef> PatientCharacteristicExpired => root.Activities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.54");
        public IEnumerable<ActivityRef> PatientCharacteristicTobaccoUse => root.Activities.Where(d => d.Template == "2.16.840.1.113883.10.20.22.4.85");


        public IEnumerable<ResultActivityRef> FunctionalStatusResults => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.28");
        /// <summary>
        /// It uses the same template filter as ProblemsActive, so both properties yield the same
        /// diagnoses.
        /// </summary>
        public IEnumerable<DiagnosisRef> Diagnosis => root.Diagnosis.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.137");
        public IEnumerable<SymptomRef> Symptoms => root.Symptoms;
        public IEnumerable<ResultActivityRef> ImmunizationAdministered => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.140");

        public IEnumerable<ResultActivityRef> DeviceOrderd => root.ResultActivities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.9");
        public IEnumerable<ProcedureRef> DeviceApplied => root.Procedures.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.7");

        public IEnumerable<ActivityRef> TransferFrom => root.Activities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.141");
        public IEnumerable<ActivityRef> AdverseEvent => root.Activities.Where(d => d.Template == "2.16.840.1.113883.10.20.24.3.146");
        public IEnumerable<AllergyIntoleranceRef> AllergyIntolerance => root.AllergyIntoleranceActivities;
    }
}
