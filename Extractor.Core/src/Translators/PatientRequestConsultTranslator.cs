/*
 * Turns consultation-request records into intervention-order events. Each valid record's single
 * code and its code list are looked up in the code-set service under one code-system OID. The two
 * result sets are merged, and each matched code tagged with the Intervention category yields an
 * order carrying the record's provider.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class PatientRequestConsultTranslator(ICodeSetService codeSetService)
{
    public IEnumerable<EventRef> Translate(IList<RequestConsultation> refusals)
    {
        // The method group binds to the single-record overload, and the result is lazy, so no
        // lookup runs until the caller enumerates it.
        return refusals.SelectMany(Translate);
    }

    public IEnumerable<EventRef> Translate(RequestConsultation consult)
    {
        if (consult.IsValid() is false)
        {
            yield break;
        }

        var snomedCodes = codeSetService.GetCodeSetByCode([consult.Snomed], ["2.16.840.1.113883.6.96"]);
        var snomedCodes2 = codeSetService.GetCodeSetByCode(consult.Snomeds, ["2.16.840.1.113883.6.96"]);
        // Union drops entries that the returned type's default equality treats as equal, so a code
        // found by both lookups then yields one order rather than two.
        var result = snomedCodes.Union(snomedCodes2);

        foreach (var code in result)
        {
            foreach (var category in code.QdmCategories)
            {
                if (category is "Intervention")
                {
                    yield return consult.CreateInterventionOrder(code, consult.Provider.CreateProviderRef());
                }
            }
        }
    }
}
