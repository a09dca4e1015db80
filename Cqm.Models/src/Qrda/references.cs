/*
 * Defines data holders for patient record content: address and social-status records, payer and
 * activity references, and the result attached to an activity. ResultActivityRef adds negation,
 * reason, result and provider to ActivityRef. ResultRef keeps its value as text and, for a TS
 * result type, derives a timestamp by parsing it against a fixed list of formats.
 */
using System;

namespace Cqm.Models.Qrda
{
    public class Address
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }

        /// <summary>
        /// Null parts interpolate as empty text, so the separators still appear.
        /// </summary>
        public override string ToString()
        {
            return $"{Street}, {City}, {State} - {PostalCode} - {Country}";
        }
    }

    public class Homeless
    {
        /// <summary>
        /// Nullable, so an unset date or status reads as null rather than a default date or false.
        /// </summary>
        public DateTime? HomelessStatusQuestionDate { get; set; }
        public bool? HomelessStatus { get; set; }
        public string HomelessType { get; set; }
    }

    public class MigrantWorker
    {
        public DateTime? MigrantWorkerQuestionDate { get; set; }
        public bool? MigrantWorkerStatus { get; set; }
        public string MigrantWorkerType { get; set; }
    }

    public class PayerRef : EventRef
    {
        public string SourceId { get; set; }
        public string Template { get; set; }
        public CodeSetRef ActivityCode { get; set; }
    }

    public class PhysicalExamPerformedRef : ResultActivityRef
    {
        public DateTime? AuthorDate { get; set; }
    }

    public class ProcedureRef : ResultActivityRef
    {
        [Obsolete]
        public CodeSetRef PriorityCode { get; set; }
        [Obsolete]
        public CodeSetRef DeviceCode { get; set; }
        public DateTime? AuthorDate { get; set; }
        public int Rank { get; set; }
    }

    public class CommunicationRef : ResultActivityRef { }

    public class ReasonRef
    {
        public DateRangeRef EffectiveTime { get; set; }
        public CodeSetRef ReasonCode { get; set; }

        public override string ToString()
        {
            return $"{ReasonCode}";
        }
    }

    public class ResultActivityRef : ActivityRef
    {
        public bool Negation { get; set; }
        public ReasonRef NegationReason { get; set; }
        public ResultRef Result { get; set; }
        public ProviderRef Provider { get; set; }

        public override string ToString()
        {
            // A negated activity shows its negation reason and leaves out the result.
            if (Negation)
            {
                return $"{base.ToString()}, Negation:{NegationReason}";
            }
            else
            {
                return $"{base.ToString()}, Result:{Result}";
            }
        }
    }

    public class ResultRef
    {
        /// <summary>
        /// ParseExact accepts Value if it matches any one of these formats and throws
        /// FormatException if none matches.
        /// </summary>
        public static readonly string[] DateTimeFormats = { "yyyyMMdd", "yyyyMMddHHmm", "yyyyMMddHHmmss", "yyyyMMddHHmms", "yyyyMMddHHmmss+ffff", "yyyyMMddHHmm+ffff", "yyyyMMddHHmmss-ffff", "yyyyMMddHHmm-ffff" };

        /// <summary>
        /// Value starts empty rather than null, so a TS result has nothing to parse until Value is
        /// filled.
        /// </summary>
        public ResultRef()
        {
            Value = string.Empty;
        }

        public string ResultType { get; set; }
        public CodeSetRef Code { get; set; }
        public string Value { get; set; }

        public string Unit { get; set; }

        private DateTime? _resultDateTime;
        public DateTime? ResultDateTime
        {
            get
            {
                // A stored timestamp takes precedence; Value is parsed only when none is stored.
                if (_resultDateTime.HasValue)
                    return _resultDateTime;

                // Parsed on every read, so with nothing stored the property follows later changes
                // to Value. An eight-digit Value matches yyyyMMdd and gives midnight of that day.
                if (ResultType.Equals("TS") && !string.IsNullOrEmpty(Value))
                    return DateTime.ParseExact(Value, DateTimeFormats, null, System.Globalization.DateTimeStyles.None);

                return null;
            }
            set
            {
                // Assigning null to a TS result that has a Value stores the parsed Value instead
                // of clearing it, so later edits to Value no longer change the timestamp.
                if (value == null && ResultType.Equals("TS") && !string.IsNullOrEmpty(Value))
                {
                    _resultDateTime = DateTime.ParseExact(Value, DateTimeFormats, null, System.Globalization.DateTimeStyles.None);
                }
                else
                {
                    _resultDateTime = value;
                }
            }
        }

        public bool IsTypeST
        {
            // string.Equals compares ordinally and is case-sensitive, so only the exact text ST
            // matches.
            get { return ResultType.Equals("ST"); }
        }

        public override string ToString()
        {
            return $"Type:{ResultType}, Value:{Value}, Unit:{Unit}, {Code}";
        }
    }

    public class SymptomRef : ActivityRef
    {
        public CodeSetRef Severity { get; set; }
    }
}
