using System.Collections.Generic;

namespace Extractor.Core.Translators
{
    /// <summary>
    /// Code constants used in code set lookups. Each lookup names the code system separately, so a
    /// constant must be passed with the system its group note gives.
    /// </summary>
    public static class CodeSets
    { 
        /// <summary>
        /// NOTE: THESE ARE SNOMED CODES
        /// </summary>
        public const string SeverityModifier_Severe = "24484000";
        public const string PrincipalQualifier = "63161005";
        /// <summary>
        /// AmiTranslator looks this up under SNOMED CT to build the EKG diagnostic study.
        /// </summary>
        public const string StandardElectrocardiogram = "164847006";              // NOTE: THIS IS A SNOMED CODE, NOT A LOINC CODE

        /// <summary>
        /// NOTE: THESE ARE 'NORMAL' LOINC CODES
        /// </summary>
        public const string SystolicBloodPressure = "8480-6";
        public const string DiastolicBloodPressure = "8462-4";

        /// <summary>
        /// RPMS measurement type codes (the measurement's TypeCode).
        /// </summary>
        public static class MeasurementTypeCode
        {
            public const string Weight = "WT";
            public const string BloodPressure = "BP";
        }

        /// <summary>
        /// NOTE: THESE ARE SNOMED CODES
        /// </summary>
        public const string EstimatedFetalGestationalAgeAtDelivery = "444135009";
        public const string TimeOfDelivery = "397836004";

        public const string HospitalAdmission_Encounter = "32485007";
        public const string Location_ICU = "309904001";

        /// <summary>
        /// NOTE: THESE ARE SNOMED CODES
        /// </summary>
        public const string EncounterType_ElectiveCode = "103390000";
        public const string ObservationUnit_Encounter = "448951000124107";
        public const string DaySurgery_Encounter = "110468005";

        /// <summary>
        /// NOTE: THESE ARE LOINC CODES
        /// </summary>
        public const string BirthDate = "21112-8";
        public const string GestationalAgeAtBirth = "76516-4";
        public const string EstimatedGestationalAge = "49051-6";
        public const string BirthWeightMeasured = "8339-4";
        public const string Dead = "419099009";

        /// <summary>
        /// Payer codes held as strings. Medicare, Medicaid and IndianHealthServices match the
        /// values SOPCodes gives "MEDICARE", "MEDICAID" and "INDIAN PATIENT". SOPCodes keys are
        /// compared case-sensitively, and adding a key already present throws when the class first
        /// loads.
        /// </summary>
        public const string Medicare_SOP = "1";
        public const string Medicaid_SOP = "2";
        public const string IndianHealthServices_SOP = "33";
        public const string Other_SOP = "349";
        public const string OtherMiscellaneous_SOP = "9";
        public const string UnavailableNoPayerSpecifiedBlank_SOP = "9999";
        public const string PositiveFinding = "441773004"; // positive for valvular abnormality

        /// <summary>
        /// NOTE: THIS IS THE SPECIAL MAPPING WE USE FOR INSURANCE
        /// </summary>
        public static Dictionary<string, string> SOPCodes = new Dictionary<string, string>
        {
            {"HMO", "71" },
            {"MEDICARE SUPPL", "523" }, //<!-- Medigap -->         
            {"MEDICAID FI", "2" },       //<!-- Medicaid (Fee for Service) -->
            {"MEDICAID", "2"  },         //<!-- Medicaid (Fee for Service) -->
            {"MEDICARE", "1"  },         //<!-- Medicare (Fee for Service) -->
            {"MEDICARE FI", "1"  },
            {"MCR PART C", "1" },
            {"MCR PART D", "1" },
            {"MEDICARE HMO", "111" },    //<!-- Medicare HMO -->
            {"MCR MANAGED CARE", "11" }, //<!-- Medicare Managed Care -->
            {"PRIVATE", "5" },           //<!-- Commercial (Insurance) -->
            {"WORKMEN'S COMP", "95" },   //<!-- Workers Compensation -->
            {"CHAMPUS", "311" },         //<!-- Tricare / CHAMPUS -->          
            {"INDIAN PATIENT", "33" },   //<!-- Indian Health Service -->
            {"CHIP (KIDSCARE)", "23" },  //<!-- SCHIP -->
            {"VETERANS ADMINISTRATION", "321" }   //<!-- VA -->
        };


        /// <summary>
        /// NOTE: THESE ARE SNOMED CODES
        /// </summary>
        public const string IntravenousRoute = "47625008";
        /// <summary>
        /// Like IntravenousRoute above, this is looked up under SNOMED CT by
        /// BcmaMedicationLogTranslator from injection site text.
        /// </summary>
        public const string SubcutaneousRoute = "34206005";

        /// <summary>
        /// NOTE: THESE ARE SNOMED CODES
        /// </summary>
        public const string HospitalAdmissionEmergencyFromEmergencyRoomAccidentalInjuryProcedure = "10378005";
        public const string HospitalEnvironment = "22232009";
        public const string OutpatientEnvironment = "440655000";
        public const string PatientDeceasedDuringStay = "371828006";
        public const string DishchargeToAcuteCare = "434781000124105";

        /// <summary>
        /// StandardElectrocardiogram, not these, is the code AmiTranslator uses for EKG events.
        /// </summary>
        public const string EKG12ChannelPanel = "34534-8";
        public const string EKGStudy = "11524-6";
        public const string InfluenzaVaccinationDeclined = "315640000";
        public const string RefusalOfTreatmentByPatient = "105480006";
        public const string QualifierYes = "373066001";
        public const string HospiceCareMinimumDataSet = "45755-6";

        /// <summary>
        /// NOTE: THESE ARE SNOMED CODES
        /// </summary>
        public static List<string> BCQMDeactivatedCodes = new List<string>()
        {
            "74857009",
            "266938001",
            "405614004",
            "45618002",
            "56109004",
            "306705005",
            "32074000",
            "624800006"
        };

    }
}
