/*
 * Turns a visit's where-seen codes into encounter-performed refs. It looks the codes up in one
 * code system and splits the results into attribute or general entries and the rest. For each
 * remaining code with an Encounter category, and only on encounter visits, it yields an encounter
 * whose location participant is the first attribute entry found.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators
{
    public class WhereSeenTranslator
    {
        private readonly ICodeSetService codeSetService;

        public WhereSeenTranslator(ICodeSetService codeSetService)
        {
            this.codeSetService = codeSetService;
        }

        public IEnumerable<EventRef> Translate(Visit visit)
        {
            // This mutates the visit's own WhereSeen collection before the lookup. As this is an
            // iterator, the removal and lookup happen only when the result is first enumerated.
            visit.WhereSeen.Remove("110468005");
            var routes = codeSetService.GetCodeSetByCode(visit.WhereSeen, new[] { "2.16.840.1.113883.6.96" }).ToList();
            var attributes = routes.Where(x => x.QdmCategories.Any(a => a == "Attribute" || a == "General")).ToList();
            // Only the first attribute or general entry is used. Any others are ignored.
            var attribute = attributes.FirstOrDefault();
            var encounters = routes.Except(attributes);
            foreach (var code in encounters)
            {
                foreach (var q in code.QdmCategories)
                {
                    // One encounter is yielded per Encounter category entry. A code listing that
                    // category twice yields two encounters.
                    if (q == "Encounter" && visit.IsEncounterVisit())
                    {
                        var encounterPerformed = TranslateEncounters(visit, code, attribute);
                        encounterPerformed.Virtual = visit.IsVirtual;
                        yield return encounterPerformed;
                    }
                }
            }
        }

        static EncounterRef TranslateEncounters(Domain.Visit @event, CodeRootRef code, CodeRootRef attribute)
        {
            EncounterRef encounterPerformed = CodeSetHelpers.CreateEncounterPerformed(@event, code, CodeSetHelpers.CreateEncounterClass(@event), null);
            // With no attribute entry, the encounter is returned without a location participant.
            if (attribute != null)
                encounterPerformed.Participants.Add(CodeSetHelpers.CreateParticipantRef(@event, attribute, "LOC"));

            return encounterPerformed;
        }
    }
}
