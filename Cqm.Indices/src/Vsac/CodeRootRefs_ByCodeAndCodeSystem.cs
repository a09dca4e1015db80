/*
 * Indexes CodeRootRef documents on their Code and CodeSystem pair for lookups.
 */
using System.Linq;
using Cqm.Models.Vsac;

namespace Cqm.Indices.Vsac
{
    public class CodeRootRefs_ByCodeAndCodeSystem : Raven.Client.Documents.Indexes.AbstractIndexCreationTask<CodeRootRef>
    {
        public CodeRootRefs_ByCodeAndCodeSystem()
        {
            // Both fields are indexed together, so queries can match on either or both.
            Map = codes => from code in codes
                           select new
                           {
                               code.Code,
                               code.CodeSystem
                           };
        }
    }
}
