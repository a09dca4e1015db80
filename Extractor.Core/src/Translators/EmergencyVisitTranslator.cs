/*
 * Wraps ER visit translation: the sequence overload passes only the first visit to the per-visit
 * iterator, and a helper reads a visit's disposition of care.
 */
using System.Linq;
using System.Collections.Generic;
using Extractor.Core.Domain;

using Cqm.Models.Qrda;
using Cqm.Services;

namespace Extractor.Core.Translators
{
    /// <summary>
    /// Translate a HealthEvent of Type A04(ED Encounter)
    /// </summary>
    public class EmergencyVisitTranslator
    {
        private readonly ICodeSetService codeSetService;

        public EmergencyVisitTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(IEnumerable<ERVisit> erVisits)
        {
            // Take(1) means later visits are ignored, and an empty sequence yields nothing.
            return erVisits.Take(1).SelectMany(Translate);
        }

        public IEnumerable<EventRef> Translate(ERVisit erVisit)
        {
            if (erVisit.Visit.IsEmergencyVisit() && erVisit.IsMerged())
            {
            }
            yield break;
        }

        private static bool IsEncounterOrder(ERVisit erVisit)
        {
            // A null disposition gives false; the prefix test is case-sensitive, so only a leading
            // uppercase 'A' counts.
            return erVisit.DispositionOfCare != null && erVisit.DispositionOfCare.StartsWith("A");
        }
    }
}
