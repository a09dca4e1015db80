/*
 * Attaches events that are both health events and visit entities to a list of encounter
 * references.
 */
using Cqm.Models.Qrda;
using Extractor.Core.Domain;

namespace Extractor.Core.Translators;

public interface IEncounterAttributes<T> where T : IHealthEvent, IVisitEntity
{
    void Attach(
        IEnumerable<T> events,
        IList<EncounterRef> encounters);
}
