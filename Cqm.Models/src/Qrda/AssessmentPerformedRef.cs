/*
 * A result activity with an optional author date, stored in Cat1RootRef.AssessmentPerformed.
 */
using System;

namespace Cqm.Models.Qrda
{
    public class AssessmentPerformedRef : ResultActivityRef
    {
        public DateTime? AuthorDate { get; set; }
    }
}
