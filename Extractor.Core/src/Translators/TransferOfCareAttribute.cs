/*
 * Adds a location participant to performed encounters when an emergency visit ended in a transfer.
 * Only the first visit in the sequence is examined, and a fixed code is resolved once and attached
 * to every encounter in the list.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class TransferOfCareAttribute(ICodeSetService codeSetService) : IEncounterAttributes<ERVisit>
{
    public void Attach(IEnumerable<ERVisit> erVisits, IList<EncounterRef> encounters)
    {
        // Later visits are ignored, and an empty sequence leaves the encounters untouched.
        var erVisit = erVisits.FirstOrDefault();

        if (erVisit is not null)
        {
            Attach(erVisit, encounters);
        }
    }

    private void Attach(ERVisit erVisit, IEnumerable<EncounterRef> performedEncounters)
    {
        if (erVisit.IsTransferred())
        {
            var codeRootRef = codeSetService.GetCodeSetByCode("22232009", ["2.16.840.1.113883.6.96"]);

            if (codeRootRef is not null)
            {
                foreach (var performedEncounter in performedEncounters)
                {
                    // The encounters are modified in place, so callers see the new participant on
                    // the objects they passed in.
                    performedEncounter.Participants.Add(erVisit.CreateParticipantRef(codeRootRef, "LOC"));
                }
            }
        }
    }
}
