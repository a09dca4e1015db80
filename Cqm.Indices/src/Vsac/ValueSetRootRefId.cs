/*
 * Declares only a nested Result shape that holds a string Id.
 */
using Cqm.Models.Vsac;
using Raven.Client.Documents.Indexes;

namespace Cqm.Indices.Vsac
{
    public class ValueSetRootRefId
    {
        public class Result
        {
            public string Id { get; set; }
        }
    }
}
