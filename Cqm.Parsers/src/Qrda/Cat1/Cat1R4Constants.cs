/*
 * Collects the XML element names, attribute names, matched values and template ids that the Cat1
 * parsers use to walk HL7 v3 QRDA documents. It also holds the timestamp formats and the QDM
 * category labels. The prefixes sort the members: E for element local names, A for attribute
 * names, V for values to compare against. Parsers import it with using static, so members appear
 * unqualified in Cat1R4DiagnosisR4V5 and Cat1R4V5Device. Every member is a compile-time constant
 * except DateTimeFormats, a static readonly array whose entries can still be replaced at run time.
 */
namespace Cqm.Parsers.Qrda.Cat1
{
    public class Cat1R4Constants
    {
        /// <summary>
        /// A section element is the container that entries are searched beneath.
        /// </summary>
        public const string ESection = "section";


        /// <summary>
        /// An entry is identified by a templateId child whose root attribute equals one of the
        /// V...RootId values, which is how Cat1R4V5Device filters its acts.
        /// </summary>
        public const string ETemplateId = "templateId";
        public const string ARoot = "root";
        public const string VPatientDataSection = "2.16.840.1.113883.10.20.17.2.4";


        /* IDs */
        public const string IdRoot = "1.3.6.1.4.1.115";



        /* Elements */

        public const string ETargetSiteCode = "targetSiteCode";
        /// <summary>
        /// These are element names for a medication's consumable and its route code.
        /// </summary>
        public const string EConsumable = "consumable";
        public const string ERouteCode = "routeCode";

        /// <summary>
        /// This is the period child, used with the PIVL_TS effective time type.
        /// </summary>
        public const string EPeriod = "period";



        #region

        /* recordTarget */
        public const string ERecordTarget = "recordTarget";
        /// <summary>
        /// In the patient header, patientRole sits under recordTarget and patient sits under
        /// patientRole.
        /// </summary>
        public const string EPatientRole = "patientRole";
        public const string EPatient = "patient";

        /* address */
        public const string EAddr = "addr";
        /// <summary>
        /// These are the child elements read from an addr element.
        /// </summary>
        public const string EStreetAddressLine = "streetAddressLine";
        public const string ECity = "city";
        public const string EState = "state";
        public const string EPostalCode = "postalCode";
        public const string ECountry = "country";

        /// <summary>
        /// The telecom element holds a contact point for the patient role.
        /// </summary>
        public const string ETelecom = "telecom";

        /* patient */
        public const string EId = "id";
        /// <summary>
        /// This is the extension attribute of an id element. Cat1R4V5Device takes SourceId from it
        /// once the id's root matches IdRoot.
        /// </summary>
        public const string AExtension = "extension";

        /* patient.name */
        public const string EName = "name";
        /// <summary>
        /// The given and family elements are children of name.
        /// </summary>
        public const string EGiven = "given";
        public const string EFamily = "family";

        /* patient.birthTime */
        public const string EBirthTime = "birthTime";

        /* patient.adminstrativeGenderCode */
        public const string EAdministrativeGenderCode = "administrativeGenderCode";

        /* patient.raceCode */
        public const string ERaceCode = "raceCode";

        /* patient.ethnicGroupCode */
        public const string EEthnicGroupCode = "ethnicGroupCode";
        /// <summary>
        /// A translation element carries an alternative coding nested in a code element.
        /// </summary>
        public const string ETranslation = "translation";
        /// <summary>
        /// This is the OID of the SNOMED CT code system, matched against a codeSystem attribute.
        /// </summary>
        public const string VCodeSystemSnomed = "2.16.840.1.113883.6.96";
        public const string VNullFlavorOther = "OTH";

        /// <summary>
        /// These are sex concept codes in the SNOMED system above, so they are compared together
        /// with VCodeSystemSnomed.
        /// </summary>
        public const string VSnomedSexFemale = "248152002";
        public const string VSnomedSexMale = "248153007";
        #endregion

        /// <summary>
        /// Accepted timestamp layouts, tried as a set, so a value must match one of them exactly,
        /// from a date alone up to seconds with an offset suffix of either sign. The offset is not
        /// applied (its digits are read as a fraction of a second), so the clock time is kept as
        /// written.
        /// </summary>
        public static readonly string[] DateTimeFormats =
        [
            "yyyyMMdd",
            "yyyyMMddHHmm",
            "yyyyMMddHHmmss",
            "yyyyMMddHHmms",
            "yyyyMMddHHmmss+ffff",
            "yyyyMMddHHmm+ffff",
            "yyyyMMddHHmmss-ffff",
            "yyyyMMddHHmm-ffff",
        ];

        /// <summary>
        /// This single format requires exactly fourteen digits, down to seconds with no offset. So
        /// a date-only value fails if it is parsed with this alone rather than with
        /// DateTimeFormats.
        /// </summary>
        public const string DateTimeFormat = "yyyyMMddHHmmss";

        public const string EEncounter = "encounter";

        /// <summary>
        /// ECode and ACode share the text "code": one names the element, the other the attribute on
        /// coded elements. The attribute sits alongside codeSystem, codeSystemName and valueSet.
        /// </summary>
        public const string ECode = "code";
        public const string ACode = "code";
        public const string ACodeSystem = "codeSystem";
        public const string ACodeSystemName = "codeSystemName";
        public const string AValueSet = "valueSet";

        public const string EStatusCode = "statusCode";
        public const string EEffectiveTime = "effectiveTime";

        /// <summary>
        /// The low and high children of effectiveTime carry their bound in the value attribute. A
        /// nullFlavor attribute may appear instead.
        /// </summary>
        public const string ELow = "low";
        public const string EHigh = "high";
        public const string AValue = "value";
        public const string ANullFlavor = "nullFlavor";

        public const string EDischargeDispositionCode = "dischargeDispositionCode";

        public const string VEncounterRootId = "2.16.840.1.113883.10.20.22.4.49";
        public const string VEncounterOrderRootId = "2.16.840.1.113883.10.20.22.4.40";

        public const string VVirtualCode = "VR";

        /// <summary>
        /// The entryRelationship typeCode tells reason entries (RSON, read by the device and
        /// assessment parsers) apart from REFR references.
        /// </summary>
        public const string EEntryRelationship = "entryRelationship";
        public const string ATypeCode = "typeCode";
        public const string VRson = "RSON";
        public const string VRefr = "REFR";
        /// <summary>
        /// The participant, participantRole and playingEntity elements nest in that order.
        /// </summary>
        public const string EParticipant = "participant";
        public const string EParticipantRole = "participantRole";
        public const string EPlayingEntity = "playingEntity";
        /// <summary>
        /// An author element's time child gives the author timestamp.
        /// </summary>
        public const string EAuthor = "author";
        public const string ETime = "time";

        /// <summary>
        /// The unit and type attributes go on quantities and on typed values.
        /// </summary>
        public const string AUnit = "unit";
        public const string AType = "type";


        public const string EObservation = "observation";

        public const string EValue = "value";
        public const string EPriorityCode = "priorityCode";
        public const string EText = "text";
        public const string EOriginalText = "originalText";

        public const string VInterventionRootId = "2.16.840.1.113883.10.20.22.4.12";


        /// <summary>
        /// The negationInd attribute on an entry marks that the activity did not happen.
        /// </summary>
        public const string EAct = "act";
        public const string ANegationInd = "negationInd";

        /// <summary>
        /// These are element names without the E prefix. Cat1R4V5Device uses Supply to find the
        /// supply element inside an order act.
        /// </summary>
        public const string RepeatNumber = "repeatNumber";
        public const string Supply = "supply";
        public const string Quantity = "quantity";
        public const string DoseQuantity = "doseQuantity";

        /// <summary>
        /// DEV is the participant typeCode that Cat1R4V5Device matches to find the device.
        /// </summary>
        public const string VDev = "DEV";
        public const string EProcedure = "procedure";

        public const string ESubstanceAdministrationElement = "substanceAdministration";


        /// <summary>
        /// These are QDM category labels. Cat1R4V5Device passes QdmDevice as the second argument of
        /// LoadCodeSet.
        /// </summary>
        public const string QdmDiagnosis = "Condition/Diagnosis/Problem";
        public const string QdmAssessment = "Assessment";
        public const string QdmCareExperience = "Care Experience";
        public const string QdmCareGoal = "Care Goal";
        public const string QdmCommunication = "Communication";
        public const string QdmDevice = "Device";
        public const string QdmDiagnosticStudy = "Diagnostic Study";
        public const string QdmEncounter = "Encounter";
        public const string QdmFamilyHistory = "Family History";
        public const string QdmImmunization = "Immunization";
        public const string QdmIndividualCharacteristic = "Individual Characteristic";
        public const string QdmIntervention = "Intervention";
        public const string QdmLaboratoryTest = "Laboratory Test";
        public const string QdmMedication = "Medication";
        public const string QdmPhysicalExam = "Physical Exam";
        public const string QdmProcedure = "Procedure";
        public const string QdmSubstance = "Substance";
        public const string QdmSymptom = "Symptom";
        public const string QdmTransferofCare = "Transfer of Care";
        public const string QdmAttribute = "Attribute";
    }
}
