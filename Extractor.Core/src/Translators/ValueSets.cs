/*
 * Holds value-set OID strings that translators compare against the ValueSets collection of
 * resolved codes. For example, TreatmentRegimenTranslator checks five of them to choose between an
 * order and a performed intervention. Entries come in three forms: compile-time constants, static
 * string fields and shared lists that group several OIDs.
 */
using System.Collections.Generic;

namespace Extractor.Core.Translators;

public static class ValueSets
{
    /// <summary>
    /// Public constants are inlined into each caller at compile time and can be used as case
    /// labels.
    /// </summary>
    public const string Procedure_PCI = "2.16.840.1.113762.1.4.1045.67";
    public const string Labor = "2.16.840.1.113883.3.117.1.7.1.281";
    public const string Medication_FibrinolyticTherapy = "2.16.840.1.113883.3.666.5.736";
    public const string EncounterPerformed_EncounterInpatient = "2.16.840.1.113883.3.666.5.307";
    public const string EncounterPerformed_EmergencyDepartmentVisit = "2.16.840.1.113883.3.117.1.7.1.292";
    public const string EncounterPerformed_ObservationServices = "2.16.840.1.113762.1.4.1111.143";
    /// <summary>
    /// These private constants are reachable only through LaboratoryTest_Antibody below, so callers
    /// test antibody membership as a group rather than by individual name.
    /// </summary>
    private const string LaboratoryTest_RubellaAntibodyTestIgGAntibodypresence = "2.16.840.1.113883.3.464.1003.198.12.1064";
    private const string LaboratoryTest_MumpsAntibodyTestIgGAntibodypresence = "2.16.840.1.113883.3.464.1003.198.12.1062";
    private const string LaboratoryTest_MeaslesAntibodyTestIgGAntibodypresence = "2.16.840.1.113883.3.464.1003.198.12.1060";
    private const string LaboratoryTest_AntiHepatitisBVirusSurfaceAb = "2.16.840.1.113883.3.464.1003.198.12.1073";
    private const string LaboratoryTest_VaricellaZosterAntibodyTestIgGAntibodyPresence = "2.16.840.1.113883.3.464.1003.198.12.1067";
    private const string LaboratoryTest_AntiHepatitisAIgGAntigenTest = "2.16.840.1.113883.3.464.1003.198.12.1033";
    public const string LaboratoryTest_INR = "2.16.840.1.113883.3.117.1.7.1.213";
    public const string EstimatedGestationalAgeAtDelivery = "2.16.840.1.113762.1.4.1045.26";
    public const string InterventionOrder_DietaryRecommendations = "2.16.840.1.113883.3.600.1515";
    public const string InterventionOrder_FollowUpWithin4Weeks = "2.16.840.1.113883.3.526.3.1578";
    public const string InterventionOrder_FollowUpWithinOneYear = "2.16.840.1.113883.3.526.3.1579";
    public const string InterventionOrder_LifestyleRecommendation = "2.16.840.1.113883.3.526.3.1581";
    public const string InterventionOrder_RecommendationtoIncreasePhysicalActivity = "2.16.840.1.113883.3.600.1518";
    public const string InterventionOrder_ReferralorCounselingforAlcoholConsumption = "2.16.840.1.113883.3.526.3.1583";
    public const string InterventionOrder_ReferraltoPrimaryCareorAlternateProvider = "2.16.840.1.113883.3.526.3.1580";
    public const string InterventionOrder_WeightReductionRecommended = "2.16.840.1.113883.3.600.1510";
    public const string InterventionOrder_HospitalDietitianReferral = "2.16.840.1.113762.1.4.1095.91";
    public const string InterventionOrder_ReferralsWeightAssessment = "2.16.840.1.113883.3.600.1.1527";
    /// <summary>
    /// Along with the two follow-up orders and the dietitian referral, these are the value sets
    /// that make TreatmentRegimenTranslator emit an order instead of a performed intervention.
    /// </summary>
    public const string Intervention_AboveNormalFollowup = "2.16.840.1.113883.3.600.1.1525";
    public const string Intervention_BelowNormalFollowup = "2.16.840.1.113883.3.600.1.1528";
    /// <summary>
    /// These are static fields, not constants, so they are assigned at type initialization and
    /// cannot appear where a constant is required, such as a case label.
    /// </summary>
    public static string Diagnosis_UnilateralMastectomyUnspecifiedLaterality = "2.16.840.1.113883.3.464.1003.198.12.1071";
    public static string Diagnosis_LeftVentricularSystolicDysfunction = "2.16.840.1.113883.3.526.3.1091";
    public static string Diagnosis_DeliveryOfSingleton = "2.16.840.1.113762.1.4.1045.99";

    /// <summary>
    /// Each list is a single shared instance. Contains on a List&lt;string&gt; uses ordinal string
    /// equality, so a match requires the OID text to be identical, including case and surrounding
    /// whitespace.
    /// </summary>
    public static List<string> MedicationDischargeValueSets = new()
    {
        "2.16.840.1.113883.3.117.1.7.1.200", 
        "2.16.840.1.113762.1.4.1110.19",
        "2.16.840.1.113762.1.4.1110.52",
        "2.16.840.1.113762.1.4.1110.62"
    };

    public static List<string> MedicationAdministeredValueSets = new()
    {
        "2.16.840.1.113883.3.117.1.7.1.201"
    };

    /// <summary>
    /// The list's initializer reads the private constants declared above.
    /// </summary>
    public static List<string> LaboratoryTest_Antibody = new()
    {
        LaboratoryTest_RubellaAntibodyTestIgGAntibodypresence,
        LaboratoryTest_MumpsAntibodyTestIgGAntibodypresence,
        LaboratoryTest_MeaslesAntibodyTestIgGAntibodypresence,
        LaboratoryTest_AntiHepatitisBVirusSurfaceAb,
        LaboratoryTest_VaricellaZosterAntibodyTestIgGAntibodyPresence,
        LaboratoryTest_AntiHepatitisAIgGAntigenTest,
    };
}
