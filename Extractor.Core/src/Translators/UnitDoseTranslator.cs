/*
 * Produces medication-order events from unit-dose records. Records that fail validation or have an
 * empty RxNorm value yield nothing. Otherwise the value is resolved under one code-system OID, and
 * each Medication category on the matched code yields one order.
 */
using System.Collections.Generic;
using System.Linq;
using Cqm.Models.Qrda;
using Cqm.Models.Vsac;
using Cqm.Services;
using Extractor.Core.Domain;
using Extractor.Core.Transforms;

namespace Extractor.Core.Translators;

public class UnitDoseTranslator
{
    private readonly ICodeSetService codeSetService;

    public UnitDoseTranslator(ICodeSetService codeSetService)
    {
        this.codeSetService = codeSetService;
    }

    public IEnumerable<EventRef> Translate(IList<UnitDose> unitDoses)
    {
        return unitDoses.SelectMany(Translate);
    }

    private IEnumerable<EventRef> Translate(UnitDose unitDose)
    {
        if (unitDose.IsValid())
        {
            if (string.IsNullOrEmpty(unitDose.RxNorm))
            {
                yield break;
            }

            // The single-code overload returns null when the code is not found, and the null check
            // below then ends the sequence.
            var code = codeSetService.GetCodeSetByCode(unitDose.RxNorm, ["2.16.840.1.113883.6.88"]);

            if (code is null)
            {
                yield break;
            }

            foreach (var category in code.QdmCategories)
            {
                if (category == "Medication")
                {
                    yield return unitDose.CreateMedicationOrder(code);
                }
            }
        }
    }
}
