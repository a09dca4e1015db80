using System;


namespace Extractor.Core.Domain
{
    /**
     * The VMeasurement item defines a health issue item stored in Health Insight or Voalte.
     * It has properties used for all Vital Measurements.
     *     Last Body Height (117349006), Body Weight Ordered (56345001), Oxygen saturation in arterial blood (20564002), Body Temperature (Observable Entity) (386725007),
     *     Previous Esrd Treatment Method Low Qual (228116000), Erythropoietin Responder Assessment Low Qual (237241000), Epoetin Alfa Responder Assessment Low Qual (237248001),
     *     Epoetin Alfa Poor Responder Assessment Low Qual (237249009), Epoetin Alfa Hypo-Responder Assessment Low Qual (237250009), Anemia of Chronic Kidney Disease Low  Qual  (237251008)

     *
     * https://phinvads.cdc.gov/vads/SearchResults.action?dtree_mode=using&valueSetName=Procedure+Documentation_Standard&order=asc&sortField=valueSetName&conceptDomainName=&source=0&type=name&offset=0
     */
    public class VMeasurement : Entity<string>, IHealthEvent, IVisitEntity
    {

        public const string BloodPressure = "BP";
        public const string Weight = "WT";
        public const string PHQ2 = "PHQ2";
        public const string PHQ9 = "PHQ9";
        public const string PHQT = "PHQT";
        public const string O2= "O2";

        /// <summary>
        /// Value and TypeCode start empty rather than null, so string comparisons against the type
        /// constants above do not need null checks.
        /// </summary>
        public VMeasurement()
        {
            Snomeds = new Codes();
            Loincs = new Codes();
            VisitId = string.Empty;
            Value = string.Empty;
            TypeCode = string.Empty;
        }

        /// <summary>
        /// Every measurement is accepted, including ones flagged EnteredInError. Callers must check
        /// that flag themselves.
        /// </summary>
        public override bool IsValid()
        {
            return true;
        }

        public DateTime DateOfBirth { get; set; }

        public int AgeInYear
        {
            get
            {
                // The age is measured from today, not from the visit, and uses 365-day years. For
                // example, 3652 days gives 10.
                return (int)((DateTime.Now - DateOfBirth).TotalDays / 365);
            }
        }
        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }
        public DateTime? VitalsEnteredDateTime { get; set; }
        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public DateTime VisitDate { get; set; }
        public string Value { get; set; }
        public string TypeCode { get; set; }
        public bool EnteredInError { get; set; }
        public Codes Snomeds { get; set; }
        public Codes Loincs { get; set; }
        public Provider Provider { get; set; }

        public override string ToString()
        {
            return $"{nameof(Value)}: {Value}, {nameof(TypeCode)}: {TypeCode}, {nameof(EventDateTime)}: {EventDateTime},{nameof(EnteredDateTime)}: {EnteredDateTime},{nameof(EnteredInError)}: {EnteredInError}";
        }

        /// <summary>
        /// A measurement always takes the visit date, even when EventDateTime is recorded.
        /// </summary>
        public DateTime Low => VisitDate;

        public DateTime? High => Low;

        public string FileNumber => "9000010.01";
    }
}
