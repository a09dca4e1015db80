/*
 * Request activity entry holding an action time and an activity id; two constants name specific
 * ids.
 */
using System;

namespace Extractor.Core.Domain
{
    public class RequestActivity : Entity<string>
    {
        public const long ReleasedOrder = 2;
        public const long CompleteUpdate = 10;

        public virtual DateTime ActionDateTime { get; set; }
        public virtual long ActivityId { get; set; }
    }
}
