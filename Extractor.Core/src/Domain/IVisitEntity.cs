/*
 * Marks an entity that holds a settable reference to its Visit.
 */
namespace Extractor.Core.Domain
{
    public interface IVisitEntity
    {
        Visit Visit { get; set; }
    }
}
