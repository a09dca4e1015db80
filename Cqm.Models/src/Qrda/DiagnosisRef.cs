/*
 * A diagnosis activity with optional priority, severity and target-site codes, a reason and an
 * author date, kept in Cat1RootRef.Diagnosis.
 */
using System;

namespace Cqm.Models.Qrda
{
    public class DiagnosisRef: ActivityRef
    {
        public CodeSetRef PriorityCode { get; set; }
        public CodeSetRef SeverityCode { get; set; }
        public CodeSetRef TargetSiteCode { get; set; }
        public ReasonRef Reason { get; set; }
        public DateTime? AuthorDate { get; set; }
    }
}
