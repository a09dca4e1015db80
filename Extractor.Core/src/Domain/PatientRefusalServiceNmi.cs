/*
 * Holds a declined or not-indicated service with its coded reason, exposed read-only through
 * properties over private backing fields. The constructor sets the string fields to empty; the two
 * date fields start at DateTime.MinValue. Low chooses the event time by replacing a date-only
 * decline date with the entry timestamp when both fall on the same day, so the record gains a time
 * of day. High equals Low, making the record a point event.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     PATIENT/IHS
    /// </summary>
    public class PatientRefusalServiceNmi : Entity<string>, IHealthEvent
    {
        private string CODE_LIST;
        private string CONCEPT_ID_FOR_REFUSED_SERVICE;
        private string CONCEPT_ID_REASON_NOT_DONE;
        private DateTime DATETIME_ENTERED;
        private DateTime DATE_DECLINEDNOT_INDICATED;
        private string POINTER_FILE;
        private string POINTER_VALUE;

        private string ROWID;
        private string SERVICE_TYPE;

        public PatientRefusalServiceNmi()
        {
            ROWID = string.Empty;
            SERVICE_TYPE = string.Empty;
            POINTER_FILE = string.Empty;
            POINTER_VALUE = string.Empty;
            CONCEPT_ID_REASON_NOT_DONE = string.Empty;
            CONCEPT_ID_FOR_REFUSED_SERVICE = string.Empty;
            CODE_LIST = string.Empty;
        }

        public int AGE { get; set; }

        /// <summary>
        /// Id comes from ROWID, which the constructor sets to empty rather than null.
        /// </summary>
        public override string Id => ROWID;
        public string ServiceType => SERVICE_TYPE;
        public string PointerFile => POINTER_FILE;
        public string PointerValue => POINTER_VALUE;

        public DateTime DateDeclined =>
            DATE_DECLINEDNOT_INDICATED;

        public string RefusedServiceCode => CONCEPT_ID_FOR_REFUSED_SERVICE;
        public string ReasonNotDoneCode => CONCEPT_ID_REASON_NOT_DONE;
        public DateTime DateEntered => DATETIME_ENTERED;
        public string CodeSet => CODE_LIST;

        /// <summary>
        /// TimeOfDay.Ticks is zero only at exact midnight. Example: declined at midnight of day D
        /// and entered on D at 14:30 gives D 14:30. If the entry is on the next day, D at midnight
        /// is kept. A decline date that already has a time is always used as is.
        /// </summary>
        public DateTime Low => DateDeclined.TimeOfDay.Ticks <= 0
            ? DateDeclined.Date == DateEntered.Date ? DateEntered : DateDeclined
            : DateDeclined;

        public DateTime? High => Low;
        public string FileNumber => "9000022";

        /// <summary>
        /// Lists every exposed value except AGE and the file number.
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(Id)}: {Id}, " +
                   $"{nameof(ServiceType)}: {ServiceType}, " +
                   $"{nameof(PointerFile)}: {PointerFile}, " +
                   $"{nameof(PointerValue)}: {PointerValue}, " +
                   $"{nameof(RefusedServiceCode)}: {RefusedServiceCode}, " +
                   $"{nameof(CodeSet)}: {CodeSet}, " +
                   $"{nameof(ReasonNotDoneCode)}: {ReasonNotDoneCode}, " +
                   $"{nameof(DateDeclined)}: {DateDeclined}, " +
                   $"{nameof(DateEntered)}: {DateEntered}";
        }
    }
}
