/*
 * Groups the fixed strings the models compare against: gender codes, and template identifiers held
 * in nested classes for each kind of activity. Cat1RootRefExtensions selects items by exact
 * equality between an item's Template and these values, so changing a value changes which items
 * each filter returns. Because they are const, the values are copied into any assembly that uses
 * them at compile time, and such assemblies must be rebuilt after a change.
 */
namespace Cqm.Models.Qrda
{
    public class Constants
    {

        public class GenderCode
        {
            public const string Male = "M";
            public const string Female = "F";
        }

        /// <summary>
        /// Performed and Order split the single Encounters list in EncountersPerformed and
        /// EncounterOrders.
        /// </summary>
        public class Encounter
        {
            public const string Performed = "2.16.840.1.113883.10.20.24.3.23";
            public const string Order = "2.16.840.1.113883.10.20.24.3.22";
        }

        public class Diagnosis
        {
            public const string TeamplateId = "2.16.840.1.113883.10.20.24.3.137";

        }

        public class Symptom
        {
            public const string Symptoms = "2.16.840.1.113883.10.20.24.3.138";
        }

        /// <summary>
        /// Order, Administered, Active and Discharge each select part of Cat1RootRef.Medications.
        /// MedicationRef.CreateMedicationDischarge writes Discharge's value as its own literal, so
        /// the two must change together.
        /// </summary>
        public class Medication
        {
            public const string Order = "2.16.840.1.113883.10.20.24.3.47";
            public const string Administered = "2.16.840.1.113883.10.20.24.3.42";
            public const string Dispensed = "2.16.840.1.113883.10.20.22.4.18";
            public const string Active = "2.16.840.1.113883.10.20.24.3.41";
            public const string Discharge = "2.16.840.1.113883.10.20.24.3.105";
            public const string Allergy = "2.16.840.1.113883.10.20.24.3.44";

        }

        public class AllergyIntolerances
        {
            public const string AllergyIntolerance = "2.16.840.1.113883.10.20.24.3.147";
        }

        /// <summary>
        /// AdverseEvent selects items from Activities in the AdverseEvents extension.
        /// </summary>
        public class AdverseEvents
        {
            public const string AdverseEvent = "2.16.840.1.113883.10.20.24.3.146";
        }

        /// <summary>
        /// Order selects items from ResultActivities in PlanOfCareActivityAct.
        /// </summary>
        public class Intervention
        {
            public const string Performed = "2.16.840.1.113883.10.20.24.3.32";
            public const string Order = "2.16.840.1.113883.10.20.24.3.31";
            public const string Result = "2.16.840.1.113883.10.20.24.3.34";
        }

        public class RiskCategoryAssessment
        {
            public const string TemplateId = "2.16.840.1.113883.10.20.24.3.69";
        }

        /// <summary>
        /// Performed selects items from Procedures in ProceduresPerformed.
        /// </summary>
        public class Procedure
        {
            public const string Performed = "2.16.840.1.113883.10.20.24.3.64";
            public const string Order = "2.16.840.1.113883.10.20.24.3.63";
            
        }
        /// <summary>
        /// PatientExpired selects items from Activities in the extension of the same name.
        /// </summary>
        public class PatientCharacteristic
        {
            public const string TobaccoUse = "2.16.840.1.113883.10.20.22.4.85";
            public const string Payer = "2.16.840.1.113883.10.20.24.3.55";
            public const string ClinicalTrialParticipant = "2.16.840.1.113883.10.20.24.3.51";
            public const string PatientExpired = "2.16.840.1.113883.10.20.24.3.54";
            
        }

        /// <summary>
        /// Performed is matched together with LaboratoryTest.Performed in ObservationPerformed, and
        /// Order together with LaboratoryTest.Order in PlanOfCareActivityObservation.
        /// </summary>
        public class DiagnosticStudy
        {
            public const string Order = "2.16.840.1.113883.10.20.24.3.17";
            public const string Result = "2.16.840.1.113883.10.20.24.3.20";
            public const string Performed = "2.16.840.1.113883.10.20.24.3.18";
        }

        public class LaboratoryTest
        {
            public const string Order = "2.16.840.1.113883.10.20.24.3.37";
            public const string Result = "2.16.840.1.113883.10.20.24.3.40";
            public const string Performed = "2.16.840.1.113883.10.20.24.3.38";
        }

        public class PhysicalExam
        {
            public const string Finding = "2.16.840.1.113883.10.20.24.3.57";
            public const string Performed = "2.16.840.1.113883.10.20.24.3.59";
        }
        public class FunctionalStatus
        {
            public const string Result= "2.16.840.1.113883.10.20.24.3.28";
        }

        public class Communication
        {
            public const string CommunicationPerformed = "2.16.840.1.113883.10.20.24.3.156";
        }
        /// <summary>
        /// From selects items from Activities in TransferFrom.
        /// </summary>
        public class Transfer
        {
            public const string From = "2.16.840.1.113883.10.20.24.3.141";
        }

        public class Assessment
        {
            public const string Performed = "2.16.840.1.113883.10.20.24.3.144";
        }

        /// <summary>
        /// Administered selects items from ResultActivities in ImmunizationAdministered.
        /// </summary>
        public class Immunization
        {
            public const string Administered = "2.16.840.1.113883.10.20.24.3.140";
        }

        /// <summary>
        /// Ordered is looked for in ResultActivities and Applied in Procedures, so the two device
        /// kinds are stored in different lists.
        /// </summary>
        public class Device
        {
            public const string Ordered = "2.16.840.1.113883.10.20.24.3.9";
            public const string Applied = "2.16.840.1.113883.10.20.24.3.7";
        }

        public class Participant
        {
            public const string FacilityLocation = "2.16.840.1.113883.10.20.24.3.100";
        }
    }

}
