/*
 * Attaches health events to a list of encounter references, with no visit-entity constraint.
 */
using Cqm.Models.Qrda;
using Extractor.Core.Domain;

namespace Extractor.Core.Translators;

public interface IVisitAttributes<T> where T : IHealthEvent
{
    void Attach(IEnumerable<T> events, IList<EncounterRef> encounters);
}
