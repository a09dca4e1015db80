/*
 * A result activity with an optional author date, stored in Cat1RootRef.InterventionPerformed.
 */
using System;

namespace Cqm.Models.Qrda
{
    public class InterventionPerformedRef : ResultActivityRef
    {
        public DateTime? AuthorDate { get; set; }
    }
}
