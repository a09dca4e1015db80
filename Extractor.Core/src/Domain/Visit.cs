using System;
using System.Collections.Generic;
using System.Linq;

namespace Extractor.Core.Domain
{
    /*
    * A Visit that an eligible instance of a Patient had with a qualified provider.
    * Visits have the following attributes:
    * Value, Code List, HSLOC, Facility NPI.
    * Value is used to Define a set of Visits for which all other attributes are identical.
    * Code List is a Reference Code List and Visit matches a code using the Health Services Line of Business Code
       (HSLOC Codes). Example values for Visits include 'ED Visit', 'Acute Inpatient Visit', and 'Critical Access Hospital Visit'.
    * Visits are an abstraction of encounters that occur over the relevant 12 month period. Visits must include outpatient,
       emergency, and critical access hospital encounters
    * HSLOC Code must be present and fall under the HSLOCs listed in Group 4 below
    * A value set is a list of health-related codes. Used most commonly in quality measures,
       a set contains codes from many possible reference code lists that identify a clinical concept, such as Blood Pressure
    Group 4
    HSLOC Codes List                                                                 In Data Element Value Set
    Emergency Medicine																Emergency Care Visit
    Clinic - Advanced Practice Nurse Specialist Health Care Provider					Office Visit
    Clinic - Chiropractor Health Care Provider										Office Visit
    Clinic - Clinical Nurse Specialist Health Care Provider,							Office Visit
    Clinic - Counselor or Psychologist Health Care Provider							Office Visit
    Clinic or Group Practice or Partnership - Physician (M.D.) or Doctor (D.O.)		Office Visit
    Clinic - Licensed Experienced Nurse Practitioner Health Care Provider			Office Visit
    Clinic - Nurse Practitioner Health Care Provider									Office Visit
    Intermediate Care Visit															Office Visit
    */
    public class Visit : Entity<string>, IHealthEvent
    {
        /// <summary>
        /// Every collection and code set starts empty, so callers can count or iterate without null
        /// checks; the Count tests in this class rely on that.
        /// </summary>
        public Visit()
        {

            VDentalCodes = new List<VDental>();
            VCpts = new List<VCpt>();
            PurposeOfVisits = new List<VPurposeOfVisit>();
            VHospitalizations = new List<VHospitalization>();
            VExams = new List<VExam>();
            Admissions = new List<PatientAdmission>();
            VMeasurements = new List<VMeasurement>();
            VLabs = new List<VLab>();
            VRadiologies = new List<VRadiology>();
            VMicrobiologies = new List<VMicrobiology>();
            Procedures = new List<VProcedure>();
            VHealthFactors = new List<VHealthFactors>();
            Immunizations = new List<VImmunization>();
            VInfantFeedings = new List<VInfantFeeding>();
            VDeliveries = new List<VDelivery>();
            VAmis = new List<VAmi>();
            VPatientEducations = new List<VPatientEducation>();
            VReferrals = new List<VReferral>();
            ERVisits = new List<ERVisit>();
            VTreatmentRegimens = new List<VTreatmentRegimen>();
            VMedications = new List<VMedication>();
            InpatientProblems = new List<InpatientProblems>();

            WhereSeen = new Codes();
            FaceToFace = new Codes();
            Providers = new Codes();
            ChildVisits = new List<Visit>();
            // Starts empty rather than null, so a fresh visit passes IsValid and IsEncounterVisit
            // until a category is assigned.
            ServiceCategory = string.Empty;
        }

        public bool DeleteFlag { get; set; }
        public DateTime VisitDate { get; set; }
        public DateTime? CheckOutDate { get; set; }
        public string ServiceCategory { get; set; }
        public string ParentVisit { get; set; }
        public Codes WhereSeen { get; set; }
        public Codes FaceToFace { get; set; }
        public Codes Providers { get; set; }
        public List<VPurposeOfVisit> PurposeOfVisits { get; set; }
        public List<VCpt> VCpts { get; set; }
        public List<VLab> VLabs { get; set; }
        public IList<VRadiology> VRadiologies { get; set; }
        public IList<VMicrobiology> VMicrobiologies { get; set; }
        public IList<VProcedure> Procedures { get; set; }
        public IList<VHealthFactors> VHealthFactors { get; set; }
        public IList<VPatientEducation> VPatientEducations { get; set; }
        public IList<VReferral> VReferrals { get; set; }
        public List<VTreatmentRegimen> VTreatmentRegimens { get; set; }
        public IList<VImmunization> Immunizations { get; set; }
        public List<VExam> VExams { get; set; }
        public List<VInfantFeeding> VInfantFeedings { get; set; }
        public IList<VDelivery> VDeliveries { get; set; }
        public List<VMeasurement> VMeasurements { get; set; }
        public List<VMedication> VMedications { get; set; }
        public List<InpatientProblems> InpatientProblems { get; set; }

        public List<VAmi> VAmis { get; set; }
        public List<VHospitalization> VHospitalizations { get; set; }
        public List<ERVisit> ERVisits { get; set; }
        public IList<PatientAdmission> Admissions { get; set; }
        public List<VDental> VDentalCodes { get; set; }
        public List<Visit> ChildVisits { get; set; }
        public string HSLOCCode { get; set; }


        public bool IsImmunizationVisit()
        {
            return Immunizations.Count > 0;
        }

        // for uds tests
        public override bool IsValid()
        {
            // A deleted visit is rejected before the category is looked at, whatever its category.
            if (DeleteFlag)
                return false;
            // A null category is rejected here along with the not-found, ancillary-daily and
            // daily-hospital-date categories. Every other value, including an empty string, counts
            // as valid.
            switch (ServiceCategory)
            {
                case null:
                case ServiceCategoryNotFound:
                case ServiceCategoryAncillaryPackageDaily:
                case ServiceCategoryDailyHospitalDate:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// True only for the telecommunications ("T") and telemedicine ("M") categories.
        /// </summary>
        public bool IsVirtual => ServiceCategory is ServiceCategoryTelecommunications or ServiceCategoryTelemedicine;

        public bool IsEventType()
        {
            // The empty check is redundant next to string.Equals, because an empty or null
            // category never equals "E".
            return !string.IsNullOrEmpty(this.ServiceCategory) && string.Equals(ServiceCategory, ServiceCategoryEvent);
        }

        public bool IsEncounterVisit()
        {
            // Chart reviews, events and a null category are not encounters. Unlike IsValid, this
            // does not check DeleteFlag or the not-found category.
            switch (ServiceCategory)
            {
                case null:
                case ServiceCategoryChartReview:
                case ServiceCategoryEvent:
                    return false;
                default:
                    return true;
            }
        }

        /*
         * A patient has HSLOC items that are in the emergency care list (NJ2C) (sites that are emergencies with a physician and urgent care centers)
         * Also have to check the ask at admission census has emergency care in it
         */
        public bool IsEmergencyVisit()
        {
            // Both conditions must hold: an ambulatory ("A") category alone is not enough without
            // at least one ER visit record.
            return ServiceCategory is
                ServiceCategoryAmbulatory &&
                this.ERVisits.Count > 0;
        }

        public bool IsHospitalVisit()
        {
            // Requires the hospitalization ("H") category and at least one hospitalization record.
            return ServiceCategory is
                ServiceCategoryHospitalization &&
                this.VHospitalizations.Count > 0;
        }



        /**
		 * Alternative to getCheckoutDate when checkoutfield is none existence.
		 * @return checkoutdate
		 */
        public DateTime GetCheckOutDate()
        {
            //If a visit's CheckOut Date is not null, we return that date
            if (CheckOutDate.HasValue)
            {
                // A recorded checkout always wins over the derived fallbacks below.
                return CheckOutDate.Value;
            }

            //If there are ER visits, we take the departure time from the first one
            if (ERVisits.Count > 0)
            {
                // Uses only the first ER visit in list order, not the latest departure.
                return ERVisits.First().DepartureTime;

            }
            // DE 185437 uds+ Changed back to the previous algorithm 12/28/2021
            //Otherwise, if the visit hour is 6pm or earlier, we assign the checkout until 11:59 PM on the same day  
            if (VisitDate.Hour <= 18)
                return new DateTime(VisitDate.Year, VisitDate.Month, VisitDate.Day, 23, 59, 0);
            //If not, we assign the checkout date to +8 hours from the arrival time
            return VisitDate.AddHours(8);
        }

        /**
		 * Alternative to getDischargeDate when discharge field is none existence.
		 * @return dischargedate
		 */
        public DateTime? GetDischargeDate(bool forceInpatientRule = false)
        {
            //If the visit is either inpatient or outpatient, we assume the discharge date as the inpatient discharge/checkout date
            if (forceInpatientRule)
            {
                // Under the forced rule a visit with no hospitalization has no discharge date,
                // instead of falling back to the derived checkout.
                if (VHospitalizations.Count > 0)
                    return VHospitalizations.First().DischargeDate;
                else
                    return null;
            }
            else
                return VHospitalizations.Count > 0 ? VHospitalizations.First().DischargeDate : GetCheckOutDate();
        }



        public DateTime Low => VisitDate;

        /// <summary>
        /// The derived discharge can come before VisitDate, for example a first ER departure that
        /// was recorded earlier. Nothing here orders High after Low.
        /// </summary>
        public DateTime? High => GetDischargeDate() ?? VisitDate;

        public string FileNumber => "9000010";

        public override string ToString()
        {
            return $"{nameof(Id)}: {Id}, {nameof(VisitDate)}: {VisitDate}, {nameof(ServiceCategory)}: {ServiceCategory},{nameof(CheckOutDate)}: {CheckOutDate}";
        }
        /// <summary>
        /// These single-letter codes are the values compared against ServiceCategory. Changing one
        /// changes IsValid, IsVirtual, IsEncounterVisit and the visit-type checks.
        /// </summary>
        public const string ServiceCategoryNotFound = "N";
        public const string ServiceCategoryDailyHospitalDate = "D";
        public const string ServiceCategoryAncillaryPackageDaily = "X";
        public const string ServiceCategoryEvent = "E";
        public const string ServiceCategoryAmbulatory = "A";
        public const string ServiceCategoryHospitalization = "H";
        public const string ServiceCategoryChartReview = "C";
        public const string ServiceCategoryTelecommunications = "T";
        public const string ServiceCategoryTelemedicine = "M";
    }
}
