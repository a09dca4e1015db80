/*
 * Aggregate for one patient: demographics, address, insurance and social answers, plus one list
 * per kind of clinical record. The constructor creates every list empty, so records can be
 * appended without null checks. Nullable and tuple members start unset. As a health event, the
 * patient spans from the end of the birth day with no upper bound.
 */
using FluentDateTime;

namespace Extractor.Core.Domain;

public class Patient : Entity<string>, IHealthEvent
{
    public Patient()
    {
        Problems = new List<Problem>();
        Allergies = new List<PatientAllergies>();
        Immunizations = new List<VImmunization>();
        PastCpts = new List<VCpt>();
        Exams = new List<VExam>();
        MedicationOrders = new List<MedOrder>();
        Refusals = new List<PatientRefusalServiceNmi>();
        Consultations = new List<RequestConsultation>();
        Referrals = new List<RcisReferral>();
        UnitDoses = new List<UnitDose>();
        NonVerifiedOrders = new List<NonVerifiedOrders>();
        MedicationLogs = new List<BcmaMedicationLog>();
        PastRadiologies = new List<VRadiology>();
        PastLabs = new List<VLab>();
        PastProcedures = new List<VProcedure>();
        PastMedications = new List<VMedication>();
        PastPovs = new List<VPurposeOfVisit>();
        PastMeasurements = new List<VMeasurement>();
        LabOrders = new List<LabOrder>();
        Visits = new List<Visit>();
        BiContradictions = new List<PatientBiContraindication>();
        ReproductiveFactors = new List<ReproductiveFactors>();
        InsurerTypes = new List<InsuranceSummaryModel>();
        // Most strings start empty, but Age and HouseholdIncomePeriod are not set here and stay
        // null, as do HomelessQuestion and MigrantQuestion.
        FullName = string.Empty;
        Sex = string.Empty;
        Race = string.Empty;
        Ethnicity = string.Empty;
        MedicareNumber = string.Empty;
        MedicaidNumber = string.Empty;
        MostRecentMbi = string.Empty;
        EligibilityStatus = string.Empty;
        StreetLine1 = string.Empty;
        City = string.Empty;
        State = string.Empty;
        ZipCode = string.Empty;
        EmailAddress = string.Empty;
        GestationalAgeWeeks = string.Empty;
        BirthWeightInGrams = string.Empty;
    }

    public string FullName { get; set; }
    public string Sex { get; set; }
    public string Race { get; set; }
    /// <summary>
    /// Kept separately from Race; it defaults to a pair of nulls.
    /// </summary>
    public (string, string) RaceInfo { get; set; }
    public string Ethnicity { get; set; }
    public (string, string) EthnicityInfo { get; set; }
    public string Age { get; set; }
    /// <summary>
    /// If never set, this stays DateTime.MinValue, and Low is then computed from that value.
    /// </summary>
    public DateTime DateOfBirth { get; set; }
    public DateTime? DateOfDeath { get; set; }
    public string MedicareNumber { get; set; }
    public string MedicaidNumber { get; set; }
    public string MostRecentMbi { get; set; }
    public string EligibilityStatus { get; set; }
    /// <summary>
    /// A new Name is parsed from FullName on every read, so edits to the returned object are lost;
    /// change FullName instead.
    /// </summary>
    public Name Name => new(FullName);
    public string StreetLine1 { get; set; }
    public string City { get; set; }
    public string State { get; set; }
    public string ZipCode { get; set; }
    public string EmailAddress { get; set; }
    public List<InsuranceSummaryModel> InsurerTypes { get; set; }
    public List<Visit> Visits { get; set; }
    public List<PatientAllergies> Allergies { get; set; }
    public List<VImmunization> Immunizations { get; set; }
    public List<Problem> Problems { get; set; }
    public List<VCpt> PastCpts { get; set; }
    public List<VExam> Exams { get; set; }
    public List<MedOrder> MedicationOrders { get; set; }
    public List<PatientRefusalServiceNmi> Refusals { get; set; }
    public List<RequestConsultation> Consultations { get; set; }
    public List<RcisReferral> Referrals { get; set; }
    public List<UnitDose> UnitDoses { get; set; }
    public List<NonVerifiedOrders> NonVerifiedOrders { get; set; }
    public List<BcmaMedicationLog> MedicationLogs { get; set; }
    public List<VRadiology> PastRadiologies { get; set; }
    public List<VLab> PastLabs { get; set; }
    public List<VProcedure> PastProcedures { get; set; }
    public List<VMedication> PastMedications { get; set; }
    public List<VPurposeOfVisit> PastPovs { get; set; }
    public List<VMeasurement> PastMeasurements { get; set; }
    public List<LabOrder> LabOrders { get; set; }
    public List<PatientBiContraindication> BiContradictions { get; set; }
    public List<ReproductiveFactors> ReproductiveFactors { get; set; }
    public string GestationalAgeWeeks { get; set; }
    public string BirthWeightInGrams { get; set; }

    /// <summary>
    /// An address counts as valid whenever State is non-empty, regardless of street, city or zip.
    /// </summary>
    public bool HasValidAddress => !string.IsNullOrEmpty(State);
    /// <summary>
    /// Nullable, so an unknown value stays distinct from false.
    /// </summary>
    public bool? IsVeteran { get; set; }
    public int? NumberInHousehold { get; set; }
    public double? TotalHouseholdIncome { get; set; }
    public string HouseholdIncomePeriod { get; set; }
    public HomelessQuestion HomelessQuestion { get; set; }
    public MigrantQuestion MigrantQuestion { get; set; }

    public override string ToString()
    {
        return $"Id: {Id},FullName: {FullName} ";
    }

    /// <summary>
    /// Low is the last moment of the birth day, so a birth at 08:00 still yields the end of that
    /// day. The null High leaves the interval open.
    /// </summary>
    public DateTime Low => DateOfBirth.EndOfDay();

    public DateTime? High => null;

    public string FileNumber => "9000001";
}
