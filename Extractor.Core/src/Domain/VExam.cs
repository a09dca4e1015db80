/*
 * Exam entry for a visit with SNOMED and LOINC lists and a provider. Low and High come from its
 * own VisitDate property rather than from Visit or EventDateTime, so VisitDate must be set for a
 * meaningful time; left unset, it is DateTime.MinValue.
 */
using System;

namespace Extractor.Core.Domain
{
    /// <summary>
    ///     VEXAM
    /// </summary>
    public class VExam : Entity<string>, IHealthEvent, IVisitEntity
    {
        public VExam()
        {
            Loincs = new Codes();
            Snomeds = new Codes();
            ExamCode = string.Empty;
            VisitId = string.Empty;
        }

        public string FileNumber => "9000010.13";

        public DateTime? EventDateTime { get; set; }
        public DateTime? EnteredDateTime { get; set; }
        public DateTime VisitDate { get; set; }
        public string ExamCode { get; set; }
        public Codes Snomeds { get; set; }
        public Codes Loincs { get; set; }
        public Visit Visit { get; set; }
        public string VisitId { get; set; }
        public Provider Provider { get; set; }

        public DateTime Low => VisitDate;
        public DateTime? High => Low;

        public override string ToString()
        {
            return
                $"{nameof(ExamCode)}: {ExamCode}, {nameof(EventDateTime)}: {EventDateTime}, {nameof(EnteredDateTime)}: {EnteredDateTime}";
        }
    }
}
