/*
 * Translates one health event into zero or more event references.
 */
using Cqm.Models.Qrda;
using Extractor.Core.Domain;

namespace Extractor.Core.Translators;

public interface IVisitTranslator<T> where T : IHealthEvent
{
    IEnumerable<EventRef> Translate(T @event);
}
